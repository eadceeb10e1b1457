/*
 * Boots the app: the constructor loads the XAML resources, creates the shared database service,
 * merges a style dictionary chosen by screen size, builds static in-memory catalogs of flavors and
 * device SKUs, registers service implementations with DependencyService, and only then shows the
 * launch screen. OnStart runs after construction and starts version tracking, App Center analytics
 * and crash reporting, and the Firebase push subscription, keeps the device token in a static
 * property, and starts a 30-second sync timer. OnSleep and OnResume only flip the static
 * IsInForeground flag. All shared state lives in static members, so other code reads Flavors,
 * Skus, Database and FirebaseToken through the App type rather than through an instance.
 */
using GraphQL.Client.Http;
using Microsoft.AppCenter;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;
using Quavefen.Helpers;
using Quavefen.Models;
using Quavefen.Services;
using Quavefen.Pages;
using Plugin.FirebasePushNotification;
using System;
using System.Collections.Generic;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Quavefen
{
    /// <summary>
    /// The app class.
    /// </summary>
    public partial class App : Application
    {
        #region Properties
        /// <summary>
        /// The flavors.
        /// </summary>
        public static List<FlavorModel> Flavors;

        /// <summary>
        /// The skus.
        /// </summary>
        public static List<SkuModel> Skus;

        /// <summary>
        /// The database.
        /// </summary>
        public static DatabaseService Database;

        /// <summary>
        /// Gets or Sets the device's firebase token.
        /// </summary>
        public static string FirebaseToken { get; set; }

        /// <summary>
        /// Gets or Sets a value indicating whether the app is in foreground.
        /// </summary>
        public static bool IsInForeground { get; set; }
        #endregion

        /// <summary>
        /// Initializes a new instance of the <see cref="T:Quavefen.App"/>
        /// class.
        /// </summary>
        public App()
        {
            // Must run first: it loads the XAML, which creates the dictionary field that
            // LoadStyles merges into and supplies the resources that LoadFlavors reads.
            InitializeComponent();

            // The database service is created before the catalogs, the service registrations and
            // the first page, so anything built later in the constructor can use App.Database.
            InitDatabaseInstance();
            // Sharpnado.Shades is set up before MainPage is assigned, so any page that uses its
            // shadow views finds the library ready.
            Sharpnado.Shades.Initializer.Initialize(false, false, null, null);
            // LoadStyles runs before LoadFlavors, so the color lookups in LoadFlavors search the
            // XAML resources and also whichever size-specific dictionary was just merged.
            LoadStyles();
            LoadFlavors();
            LoadSkus();

            // DependencyService.Register only maps each interface to its implementation;
            // DependencyService.Get creates the instance on first request and by default reuses it
            // as a global instance. Registering here, before MainPage is set, lets the launch
            // screen resolve these services.
            DependencyService.Register<ICustomerDeviceService, CustomerDeviceService>();
            DependencyService.Register<ICustomerSonicService, CustomerSonicService>();
            DependencyService.Register<IConsumptionService, ConsumptionService>();
            DependencyService.Register<IUtilService, UtilService>();
            DependencyService.Register<IRESTService, RESTService>();

            // MainPage is assigned last, so the launch screen's constructor sees the database, the
            // catalogs, the styles and the registered services already in place.
            MainPage = new LaunchscreenPage();
        }

        /// <summary>
        /// Each App construction replaces the static Database with a new DatabaseService, and every
        /// caller shares that one instance.
        /// </summary>
        private void InitDatabaseInstance()
        {
            Database = new DatabaseService();
        }

        /// <summary>
        /// Override Start method.
        /// </summary>
        protected override void OnStart()
        {
            // Xamarin.Essentials VersionTracking has to be tracked before other code reads its
            // first-launch or version history values. Because this runs in OnStart, it happens
            // after the constructor and the launch screen's constructor.
            VersionTracking.Track();
            // OnStart raises the foreground flag; OnSleep and OnResume keep it current from then
            // on.
            IsInForeground = true;

            // App Center Analytics and Crashes start only here, so a failure in the App
            // constructor happens before crash reporting is running.
            AppCenter.Start("ios=<APPCENTER_IOS_APP_SECRET>;android=<APPCENTER_ANDROID_APP_SECRET>;", typeof(Analytics), typeof(Crashes));

            // Subscribes this device to the "general" push topic, so messages sent to that topic
            // reach every installed copy.
            CrossFirebasePushNotification.Current.Subscribe("general");

            // The token read here is only the value the plugin holds at start-up. The refresh
            // handler below overwrites FirebaseToken whenever the plugin issues a new one, so
            // readers should take the property at the time of use rather than cache it.
            FirebaseToken = CrossFirebasePushNotification.Current.Token;

            // The handler is attached in OnStart rather than in the constructor, next to the first
            // token read, so updates from start-up onward are captured.
            CrossFirebasePushNotification.Current.OnTokenRefresh += (s, p) =>
            {
                // Replaces the stored token outright; the old token is not kept anywhere.
                FirebaseToken = p.Token;
            };

            // Sends what the database holds for the back end (deleted and updated devices, sonics,
            // consumption events) twice a minute while the app runs.
            new TimerService(TimeSpan.FromSeconds(30), () => _ = SyncHelper.SynchronizeAsync()).Start();
        }

        /// <summary>
        /// Override OnSleep method.
        /// </summary>
        protected override void OnSleep()
        {
            // Only the flag changes when the app sleeps; the sync timer started in OnStart is not
            // stopped here.
            IsInForeground = false;
        }

        /// <summary>
        /// Override OnResume method.
        /// </summary>
        protected override void OnResume()
        {
            // Resuming only restores the flag. OnStart's topic subscription, token handler and
            // timer are not set up again, so they are not duplicated.
            IsInForeground = true;
        }

        /// <summary>
        /// Merges exactly one of the two shared style instances into the XAML-declared dictionary,
        /// picked once at construction. A later change in screen size or orientation does not swap
        /// the styles.
        /// </summary>
        private void LoadStyles()
        {
            // The test runs once, using whatever orientation the display has at launch.
            if (IsASmallDevice())
            {
                // SharedInstance is a single object, so every App construction merges the same
                // small-device style dictionary.
                dictionary.MergedDictionaries.Add(Styles.SmallDevicesStyle.SharedInstance);
            }
            else
            {
                // Any device that fails the small-size test gets the general style, including one
                // that is narrow but taller than the height limit.
                dictionary.MergedDictionaries.Add(Styles.GeneralDevicesStyle.SharedInstance);
            }
        }

        /// <summary>
        /// Indicates if the current device is a small device or not.
        /// </summary>
        /// <returns><c>true</c>, if a small device, <c>false</c> otherwise.</returns>
        public static bool IsASmallDevice()
        {
            // Both limits must hold: Xamarin.Essentials reports Width and Height in pixels for the
            // current orientation, so a screen within the width limit but over the height limit
            // returns false. Because width and height swap when the device rotates, the result can
            // differ between portrait and landscape if the two limits differ.
            return DeviceDisplay.MainDisplayInfo.Width <= Constants.smallWidthResolution && DeviceDisplay.MainDisplayInfo.Height <= Constants.smallHeightResolution;
        }

        #region Private Methods
        /// <summary>
        /// Builds the static flavor catalog of five flavors, each with the same six strength levels
        /// listed from strongest to weakest: 17, 11, 5, 1, 0.5 and 0. Every color comes from a
        /// resource key built as flavor name plus strength plus Color, with 05 standing for 0.5. A
        /// missing key or a resource that is not a Color throws and aborts the App constructor.
        /// </summary>
        private void LoadFlavors()
        {
            // The flavor codes in this list are 0, 1, 5, 7 and 8, so a flavor's position in
            // Flavors is not its code; look flavors up by Code.
            Flavors = new List<FlavorModel>
            {
                //Flavor #0
                new FlavorModel
                {
                    // Flavor Code is a string, while strength Code is an int, so comparisons must
                    // use the matching type.
                    Name = "Unflavored",
                    Code = "0",
                    StrengthModels = new List<StrengthModel>
                    {
                        new StrengthModel
                        {
                            // Strength Code equals the whole-number Value for 17, 11, 5, 1 and 0,
                            // but the 0.5 entry uses Code 61. Code and Value therefore cannot be
                            // swapped for one another. For 0.5 and 0, LabelColor also switches
                            // from the flavor's LabelColor key to its 0LabelColor key, while
                            // LabelPlainColor is the 0LabelColor key at all six levels.
                            Value = 17f,
                            Code = 17,
                            Color = (Color)Current.Resources["Unflavored17Color"],
                            LabelColor = (Color)Current.Resources["UnflavoredLabelColor"],
                            LabelPlainColor = (Color)Current.Resources["Unflavored0LabelColor"]
                        },
                        new StrengthModel
                        {
                            Value = 11f,
                            Code = 11,
                            Color = (Color)Current.Resources["Unflavored11Color"],
                            LabelColor = (Color)Current.Resources["UnflavoredLabelColor"],
                            LabelPlainColor = (Color)Current.Resources["Unflavored0LabelColor"]
                        },
                        new StrengthModel
                        {
                            Value = 5f,
                            Code = 5,
                            Color = (Color)Current.Resources["Unflavored5Color"],
                            LabelColor = (Color)Current.Resources["UnflavoredLabelColor"],
                            LabelPlainColor = (Color)Current.Resources["Unflavored0LabelColor"]
                        },
                        new StrengthModel
                        {
                            Value = 1f,
                            Code = 1,
                            Color = (Color)Current.Resources["Unflavored1Color"],
                            LabelColor = (Color)Current.Resources["UnflavoredLabelColor"],
                            LabelPlainColor = (Color)Current.Resources["Unflavored0LabelColor"]
                        },
                        new StrengthModel
                        {
                            Value = 0.5f,
                            Code = 61,
                            Color = (Color)Current.Resources["Unflavored05Color"],
                            LabelColor = (Color)Current.Resources["Unflavored0LabelColor"],
                            LabelPlainColor = (Color)Current.Resources["Unflavored0LabelColor"]
                        },
                        new StrengthModel
                        {
                            Value = 0f,
                            Code = 0,
                            Color = (Color)Current.Resources["Unflavored0Color"],
                            LabelColor = (Color)Current.Resources["Unflavored0LabelColor"],
                            LabelPlainColor = (Color)Current.Resources["Unflavored0LabelColor"]
                        }
                    }
                },
                //Flavor #1
                new FlavorModel
                {
                    Name = "Red Tobacco",
                    Code = "1",
                    StrengthModels = new List<StrengthModel>
                    {
                        new StrengthModel
                        {
                            // Red Tobacco repeats the Unflavored layout: the same six values and
                            // codes, including Code 61 for 0.5, with every resource key prefixed
                            // RedTobacco.
                            Value = 17f,
                            Code = 17,
                            Color = (Color)Current.Resources["RedTobacco17Color"],
                            LabelColor = (Color)Current.Resources["RedTobaccoLabelColor"],
                            LabelPlainColor = (Color)Current.Resources["RedTobacco0LabelColor"]
                        },
                        new StrengthModel
                        {
                            Value = 11f,
                            Code = 11,
                            Color = (Color)Current.Resources["RedTobacco11Color"],
                            LabelColor = (Color)Current.Resources["RedTobaccoLabelColor"],
                            LabelPlainColor = (Color)Current.Resources["RedTobacco0LabelColor"]
                        },
                        new StrengthModel
                        {
                            Value = 5f,
                            Code = 5,
                            Color = (Color)Current.Resources["RedTobacco5Color"],
                            LabelColor = (Color)Current.Resources["RedTobaccoLabelColor"],
                            LabelPlainColor = (Color)Current.Resources["RedTobacco0LabelColor"]
                        },
                        new StrengthModel
                        {
                            Value = 1f,
                            Code = 1,
                            Color = (Color)Current.Resources["RedTobacco1Color"],
                            LabelColor = (Color)Current.Resources["RedTobaccoLabelColor"],
                            LabelPlainColor = (Color)Current.Resources["RedTobacco0LabelColor"]
                        },
                        new StrengthModel
                        {
                            Value = 0.5f,
                            Code = 61,
                            Color = (Color)Current.Resources["RedTobacco05Color"],
                            LabelColor = (Color)Current.Resources["RedTobacco0LabelColor"],
                            LabelPlainColor = (Color)Current.Resources["RedTobacco0LabelColor"]
                        },
                        new StrengthModel
                        {
                            Value = 0f,
                            Code = 0,
                            Color = (Color)Current.Resources["RedTobacco0Color"],
                            LabelColor = (Color)Current.Resources["RedTobacco0LabelColor"],
                            LabelPlainColor = (Color)Current.Resources["RedTobacco0LabelColor"]
                        }
                    }
                },
                //Flavor #5
                new FlavorModel
                {
                    Name = "Spearmint",
                    Code = "5",
                    StrengthModels = new List<StrengthModel>
                    {
                        new StrengthModel
                        {
                            // Spearmint follows the same six-level pattern under the Spearmint key
                            // prefix; a new strength level would have to be added to every flavor
                            // to keep the lists parallel.
                            Value = 17f,
                            Code = 17,
                            Color = (Color)Current.Resources["Spearmint17Color"],
                            LabelColor = (Color)Current.Resources["SpearmintLabelColor"],
                            LabelPlainColor = (Color)Current.Resources["Spearmint0LabelColor"]
                        },
                        new StrengthModel
                        {
                            Value = 11f,
                            Code = 11,
                            Color = (Color)Current.Resources["Spearmint11Color"],
                            LabelColor = (Color)Current.Resources["SpearmintLabelColor"],
                            LabelPlainColor = (Color)Current.Resources["Spearmint0LabelColor"]
                        },
                        new StrengthModel
                        {
                            Value = 5f,
                            Code = 5,
                            Color = (Color)Current.Resources["Spearmint5Color"],
                            LabelColor = (Color)Current.Resources["SpearmintLabelColor"],
                            LabelPlainColor = (Color)Current.Resources["Spearmint0LabelColor"]
                        },
                        new StrengthModel
                        {
                            Value = 1f,
                            Code = 1,
                            Color = (Color)Current.Resources["Spearmint1Color"],
                            LabelColor = (Color)Current.Resources["SpearmintLabelColor"],
                            LabelPlainColor = (Color)Current.Resources["Spearmint0LabelColor"]
                        },
                        new StrengthModel
                        {
                            Value = 0.5f,
                            Code = 61,
                            Color = (Color)Current.Resources["Spearmint05Color"],
                            LabelColor = (Color)Current.Resources["Spearmint0LabelColor"],
                            LabelPlainColor = (Color)Current.Resources["Spearmint0LabelColor"]
                        },
                        new StrengthModel
                        {
                            Value = 0f,
                            Code = 0,
                            Color = (Color)Current.Resources["Spearmint0Color"],
                            LabelColor = (Color)Current.Resources["Spearmint0LabelColor"],
                            LabelPlainColor = (Color)Current.Resources["Spearmint0LabelColor"]
                        }
                    }
                },
                //Flavor #7
                new FlavorModel
                {
                    Name = "Double Apple",
                    Code = "7",
                    StrengthModels = new List<StrengthModel>
                    {
                        new StrengthModel
                        {
                            // Double Apple uses the same values and codes, and its keys take the
                            // DoubleApple prefix, without a space, even though the display Name
                            // has one.
                            Value = 17f,
                            Code = 17,
                            Color = (Color)Current.Resources["DoubleApple17Color"],
                            LabelColor = (Color)Current.Resources["DoubleAppleLabelColor"],
                            LabelPlainColor = (Color)Current.Resources["DoubleApple0LabelColor"]
                        },
                        new StrengthModel
                        {
                            Value = 11f,
                            Code = 11,
                            Color = (Color)Current.Resources["DoubleApple11Color"],
                            LabelColor = (Color)Current.Resources["DoubleAppleLabelColor"],
                            LabelPlainColor = (Color)Current.Resources["DoubleApple0LabelColor"]
                        },
                        new StrengthModel
                        {
                            Value = 5f,
                            Code = 5,
                            Color = (Color)Current.Resources["DoubleApple5Color"],
                            LabelColor = (Color)Current.Resources["DoubleAppleLabelColor"],
                            LabelPlainColor = (Color)Current.Resources["DoubleApple0LabelColor"]
                        },
                        new StrengthModel
                        {
                            Value = 1f,
                            Code = 1,
                            Color = (Color)Current.Resources["DoubleApple1Color"],
                            LabelColor = (Color)Current.Resources["DoubleAppleLabelColor"],
                            LabelPlainColor = (Color)Current.Resources["DoubleApple0LabelColor"]
                        },
                        new StrengthModel
                        {
                            Value = 0.5f,
                            Code = 61,
                            Color = (Color)Current.Resources["DoubleApple05Color"],
                            LabelColor = (Color)Current.Resources["DoubleApple0LabelColor"],
                            LabelPlainColor = (Color)Current.Resources["DoubleApple0LabelColor"]
                        },
                        new StrengthModel
                        {
                            Value = 0f,
                            Code = 0,
                            Color = (Color)Current.Resources["DoubleApple0Color"],
                            LabelColor = (Color)Current.Resources["DoubleApple0LabelColor"],
                            LabelPlainColor = (Color)Current.Resources["DoubleApple0LabelColor"]
                        }
                    }
                },
                //Flavor #8
                new FlavorModel
                {
                    Name = "Grape",
                    Code = "8",
                    StrengthModels = new List<StrengthModel>
                    {
                        new StrengthModel
                        {
                            // Grape is the last flavor in the list and follows the same six-level
                            // pattern under the Grape key prefix.
                            Value = 17f,
                            Code = 17,
                            Color = (Color)Current.Resources["Grape17Color"],
                            LabelColor = (Color)Current.Resources["GrapeLabelColor"],
                            LabelPlainColor = (Color)Current.Resources["Grape0LabelColor"]
                        },
                        new StrengthModel
                        {
                            Value = 11f,
                            Code = 11,
                            Color = (Color)Current.Resources["Grape11Color"],
                            LabelColor = (Color)Current.Resources["GrapeLabelColor"],
                            LabelPlainColor = (Color)Current.Resources["Grape0LabelColor"]
                        },
                        new StrengthModel
                        {
                            Value = 5f,
                            Code = 5,
                            Color = (Color)Current.Resources["Grape5Color"],
                            LabelColor = (Color)Current.Resources["GrapeLabelColor"],
                            LabelPlainColor = (Color)Current.Resources["Grape0LabelColor"]
                        },
                        new StrengthModel
                        {
                            Value = 1f,
                            Code = 1,
                            Color = (Color)Current.Resources["Grape1Color"],
                            LabelColor = (Color)Current.Resources["GrapeLabelColor"],
                            LabelPlainColor = (Color)Current.Resources["Grape0LabelColor"]
                        },
                        new StrengthModel
                        {
                            Value = 0.5f,
                            Code = 61,
                            Color = (Color)Current.Resources["Grape05Color"],
                            LabelColor = (Color)Current.Resources["Grape0LabelColor"],
                            LabelPlainColor = (Color)Current.Resources["Grape0LabelColor"]
                        },
                        new StrengthModel
                        {
                            Value = 0f,
                            Code = 0,
                            Color = (Color)Current.Resources["Grape0Color"],
                            LabelColor = (Color)Current.Resources["Grape0LabelColor"],
                            LabelPlainColor = (Color)Current.Resources["Grape0LabelColor"]
                        }
                    }
                }
            };
        }

        /// <summary>
        /// Builds the static SKU list of two device colors. Each entry pairs a two-letter Code with
        /// a reveal animation and a wave animation under the Animations folder, plus an image file
        /// named without a folder.
        /// </summary>
        private void LoadSkus()
        {
            // Unlike the flavor colors, these entries hold plain file names and are not looked up
            // in resources, so a wrong name fails only when the file is loaded, not here.
            Skus = new List<SkuModel>
            {
                new SkuModel
                {
                    // Name and Code are separate values: Brown uses BR and Blue uses BL, so match
                    // on Code rather than on the first letters of Name.
                    Name = "Brown",
                    Code = "BR",
                    AnimationFile = "Animations/brown_device_reveal.json",
                    ImageFile = "brown_device.png",
                    WaveAnimationFile = "Animations/wave_brown.json"
                },
                new SkuModel
                {
                    Name = "Blue",
                    Code = "BL",
                    AnimationFile = "Animations/blue_device_reveal.json",
                    ImageFile = "blue_device.png",
                    WaveAnimationFile = "Animations/wave_blue.json"
                }
            };
        }
        #endregion
    }
}
