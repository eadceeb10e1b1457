/*
 * Builds the device details page in code: a fixed header with back and settings buttons above a
 * pull-to-refresh, scrollable body. Most visibility, text and colour values are bound to paths
 * under BLEDeviceModel on the binding context. Pairing, connection, charging and cartridge states
 * are shown by stacking opposite-bound elements in the same grid row and letting the bindings pick
 * which one is visible. Static helpers build repeated pieces and read styles and sizes from
 * application resources, the idiom and the platform.
 */
using FFImageLoading.Svg.Forms;
using GraphQL;
using Lottie.Forms;
using Quavefen.Converters;
using Quavefen.Resources;
using Quavefen.Services;
using Quavefen.ViewModels.DevicesModels;
using XamEffects;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.PancakeView;
using Xamarin.Forms.Xaml;

namespace Quavefen.Pages.DevicesPages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DetailsDevicePage : ContentPage
    {
        DetailsDeviceViewModel ViewModel => (DetailsDeviceViewModel)BindingContext;

        public DetailsDevicePage()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The constructor runs this once. A single InverseBoolConverter is stored in Resources and
        /// reused, so each state has a twin bound to the opposite value; the not-paired and paired
        /// layouts in row 1 are one such pair.
        /// </summary>
        private void InitializeComponent()
        {
            var inverseBoolConverter = new InverseBoolConverter();
            Resources = new ResourceDictionary();
            Resources.Add("inverseBoolConverter", inverseBoolConverter);

            SetValue(Xamarin.Forms.PlatformConfiguration.iOSSpecific.Page.UseSafeAreaProperty, true);
            SetDynamicResource(BackgroundColorProperty, "PageBackgroundColor");
            NavigationPage.SetHasNavigationBar(this, false);

            var rootGrid = new Grid
            {
                ColumnSpacing = 0,
                RowSpacing = 0,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand
            };
            rootGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            rootGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });

            // Header with back and settings buttons
            var header = new Grid
            {
                Margin = new Thickness(0),
                Padding = new Thickness(5, 0, 5, 0),
                HeightRequest = 50
            };
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = 50 });
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = 50 });
            Grid.SetRow(header, 0);

            var backButton = new BorderView
            {
                Margin = new Thickness(0),
                Padding = new Thickness(0),
                HeightRequest = 40,
                WidthRequest = 40,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
                Content = new SvgCachedImage
                {
                    Margin = new Thickness(0),
                    HeightRequest = 20,
                    HorizontalOptions = LayoutOptions.Center,
                    VerticalOptions = LayoutOptions.Center,
                    Source = "arrow_left.svg"
                }
            };
            backButton.SetBinding(Commands.TapProperty, "BackBtnCommand");
            backButton.SetDynamicResource(TouchEffect.ColorProperty, "TouchEffectColor");
            backButton.SetValue(BorderView.CornerRadiusProperty, 20d);
            Grid.SetColumn(backButton, 0);
            header.Children.Add(backButton);

            var settingsIcon = new SvgCachedImage
            {
                Margin = new Thickness(0),
                HeightRequest = 20,
                Source = "settings.svg"
            };
            AbsoluteLayout.SetLayoutBounds(settingsIcon, new Rectangle(0.5, 0.5, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
            AbsoluteLayout.SetLayoutFlags(settingsIcon, AbsoluteLayoutFlags.PositionProportional);

            var updateBadge = new Frame
            {
                Margin = new Thickness(16, 2, 0, 0),
                Padding = new Thickness(0),
                CornerRadius = 10f,
                HasShadow = false,
                HeightRequest = 20,
                WidthRequest = 20,
                Content = new Label
                {
                    Margin = new Thickness(1, 0, 0, 0),
                    Style = StaticStyle("BadgeNotificationLabelStyle"),
                    Text = "1"
                }
            };
            AbsoluteLayout.SetLayoutBounds(updateBadge, new Rectangle(0, 0, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
            AbsoluteLayout.SetLayoutFlags(updateBadge, AbsoluteLayoutFlags.PositionProportional);
            updateBadge.SetDynamicResource(BackgroundColorProperty, "DeleteButtonLabelTextColor");
            updateBadge.SetBinding(IsVisibleProperty, "BLEDeviceModel.IsFirmwareUpdateAvailable");

            var settingsLayout = new AbsoluteLayout
            {
                Margin = new Thickness(0),
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand
            };
            settingsLayout.Children.Add(settingsIcon);
            settingsLayout.Children.Add(updateBadge);

            var settingsButton = new BorderView
            {
                Margin = new Thickness(0),
                Padding = new Thickness(0),
                HeightRequest = 40,
                WidthRequest = 40,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
                Content = settingsLayout
            };
            settingsButton.SetBinding(Commands.TapProperty, "SettingsDeviceCommand");
            settingsButton.SetDynamicResource(TouchEffect.ColorProperty, "TouchEffectColor");
            settingsButton.SetValue(BorderView.CornerRadiusProperty, 20d);
            settingsButton.SetBinding(IsVisibleProperty, "IsOneDeviceInDB");
            Grid.SetColumn(settingsButton, 2);
            header.Children.Add(settingsButton);

            rootGrid.Children.Add(header);

            // Scrollable body
            var refreshView = new RefreshView
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand
            };
            refreshView.SetBinding(RefreshView.CommandProperty, "BLEDeviceModel.RefreshCommand");
            refreshView.SetBinding(RefreshView.IsRefreshingProperty, "BLEDeviceModel.IsRefreshing");
            Grid.SetRow(refreshView, 1);

            var scrollView = new ScrollView
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                VerticalScrollBarVisibility = ScrollBarVisibility.Never
            };

            var bodyGrid = new Grid
            {
                ColumnSpacing = 0,
                RowSpacing = 0,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand
            };
            var swipeBack = new SwipeGestureRecognizer { Direction = SwipeDirection.Right };
            swipeBack.SetBinding(SwipeGestureRecognizer.CommandProperty, "BackBtnCommand");
            bodyGrid.GestureRecognizers.Add(swipeBack);
            bodyGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            bodyGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            bodyGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            bodyGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });

            // Row 0: serial number
            var serialLabel = new Label
            {
                Margin = new Thickness(25, 10, 25, 10),
                Style = StaticStyle("TitleLabelStyle")
            };
            serialLabel.SetBinding(Label.TextProperty, "BLEDeviceModel.SerialNumber");
            Grid.SetRow(serialLabel, 0);
            bodyGrid.Children.Add(serialLabel);

            // Row 1: pairing / connection status
            var notPairedLayout = new StackLayout
            {
                Margin = new Thickness(25, 0, 0, 25),
                Padding = new Thickness(0),
                Orientation = StackOrientation.Horizontal,
                Spacing = 0
            };
            notPairedLayout.SetBinding(IsVisibleProperty, new Binding("BLEDeviceModel.IsPaired", converter: inverseBoolConverter));
            notPairedLayout.Children.Add(StatusDot("FrameDisconnectedDeviceColor"));
            notPairedLayout.Children.Add(new Label
            {
                Margin = new Thickness(10, 0, 0, 0),
                Style = StaticStyle("StatusDeviceLabelStyle"),
                Text = "Device not paired"
            });
            Grid.SetRow(notPairedLayout, 1);
            bodyGrid.Children.Add(notPairedLayout);

            var pairedLayout = new StackLayout
            {
                Margin = new Thickness(25, 0, 0, 25),
                Padding = new Thickness(0),
                Orientation = StackOrientation.Vertical,
                Spacing = 0
            };
            pairedLayout.SetBinding(IsVisibleProperty, "BLEDeviceModel.IsPaired");

            var connectedLayout = new StackLayout
            {
                Margin = new Thickness(0),
                Padding = new Thickness(0),
                Orientation = StackOrientation.Horizontal,
                Spacing = 0
            };
            connectedLayout.SetBinding(IsVisibleProperty, "BLEDeviceModel.IsConnected");
            connectedLayout.Children.Add(StatusDot("FrameConnectedDeviceColor"));
            connectedLayout.Children.Add(new Label
            {
                Margin = new Thickness(10, 0, 0, 0),
                Style = StaticStyle("StatusDeviceLabelStyle"),
                Text = AppResources.StatusDeviceConnected
            });
            pairedLayout.Children.Add(connectedLayout);

            var disconnectedLayout = new StackLayout
            {
                Margin = new Thickness(0),
                Padding = new Thickness(0),
                HorizontalOptions = LayoutOptions.Start,
                Orientation = StackOrientation.Horizontal,
                Spacing = 0
            };
            disconnectedLayout.SetBinding(IsVisibleProperty, new Binding("BLEDeviceModel.IsConnected", converter: inverseBoolConverter));
            disconnectedLayout.Children.Add(StatusDot("FrameDisconnectedDeviceColor"));
            var lastSyncedLabel = new Label
            {
                Margin = new Thickness(10, 0, 0, 0),
                Style = StaticStyle("StatusDeviceLabelStyle")
            };
            lastSyncedLabel.SetBinding(Label.TextProperty, new Binding("BLEDeviceModel.LastSynced", stringFormat: "Last synced: {0:dd/MM/yyyy}"));
            disconnectedLayout.Children.Add(lastSyncedLabel);
            var connectingIndicator = new ActivityIndicator
            {
                Margin = new Thickness(15, 0, 0, 0),
                HeightRequest = 20,
                WidthRequest = 20,
                IsRunning = true
            };
            connectingIndicator.SetBinding(IsVisibleProperty, "BLEDeviceModel.IsConnecting");
            connectingIndicator.SetDynamicResource(ActivityIndicator.ColorProperty, "ActivityIndicatorColor");
            disconnectedLayout.Children.Add(connectingIndicator);
            pairedLayout.Children.Add(disconnectedLayout);

            Grid.SetRow(pairedLayout, 1);
            bodyGrid.Children.Add(pairedLayout);

            // Row 2: device animations and battery
            var waveAnimation = new AnimationView
            {
                Margin = new Thickness(0),
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                RepeatMode = RepeatMode.Reverse
            };
            waveAnimation.SetBinding(AnimationView.AnimationProperty, "BLEDeviceModel.SkuModel.WaveAnimationFile");
            waveAnimation.SetBinding(IsVisibleProperty, "BLEDeviceModel.IsPuffing");
            Grid.SetRow(waveAnimation, 2);
            bodyGrid.Children.Add(waveAnimation);

            var deviceAnimation = new AnimationView
            {
                Margin = new Thickness(15),
                HeightRequest = DeviceAnimationHeight()
            };
            deviceAnimation.SetBinding(AnimationView.AnimationProperty, "BLEDeviceModel.SkuModel.AnimationFile");
            Grid.SetRow(deviceAnimation, 2);
            bodyGrid.Children.Add(deviceAnimation);

            var batteryLayout = new StackLayout
            {
                Margin = new Thickness(0),
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                Orientation = StackOrientation.Horizontal,
                Spacing = 0
            };

            var batteryIcon = BatteryIcon("battery.svg");
            batteryIcon.SetBinding(IsVisibleProperty, new Binding("BLEDeviceModel.IsCharging", converter: inverseBoolConverter));
            batteryLayout.Children.Add(batteryIcon);

            var chargingLayout = new StackLayout
            {
                Margin = new Thickness(0),
                Padding = new Thickness(0),
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.FillAndExpand
            };
            chargingLayout.SetBinding(IsVisibleProperty, "BLEDeviceModel.IsCharging");
            var chargingIcon = BatteryIcon("battery_charging.svg");
            chargingIcon.SetBinding(IsVisibleProperty, new Binding("BLEDeviceModel.IsCharged", converter: inverseBoolConverter));
            chargingLayout.Children.Add(chargingIcon);
            var chargedIcon = BatteryIcon("battery_charged.svg");
            chargedIcon.SetBinding(IsVisibleProperty, "BLEDeviceModel.IsCharged");
            chargingLayout.Children.Add(chargedIcon);
            batteryLayout.Children.Add(chargingLayout);

            var batteryUnknownLabel = new Label
            {
                Style = StaticStyle("InfoDeviceLabelStyle"),
                Text = "- %"
            };
            batteryUnknownLabel.SetBinding(IsVisibleProperty, new Binding("BLEDeviceModel.IsConnected", converter: inverseBoolConverter));
            batteryUnknownLabel.SetBinding(Label.TextColorProperty, "BLEDeviceModel.BatteryLabelColor");
            batteryLayout.Children.Add(batteryUnknownLabel);

            var batteryLevelLabel = new Label
            {
                Style = StaticStyle("InfoDeviceLabelStyle")
            };
            batteryLevelLabel.SetBinding(IsVisibleProperty, "BLEDeviceModel.IsConnected");
            batteryLevelLabel.SetBinding(Label.TextProperty, new Binding("BLEDeviceModel.BatteryLevel", stringFormat: "{0:F0} %"));
            batteryLevelLabel.SetBinding(Label.TextColorProperty, "BLEDeviceModel.BatteryLabelColor");
            batteryLayout.Children.Add(batteryLevelLabel);

            var batteryFrame = new Frame
            {
                Margin = new Thickness(0, 0, 0, 20),
                Padding = new Thickness(0),
                BackgroundColor = Color.Transparent,
                CornerRadius = 17.5f,
                HasShadow = false,
                HeightRequest = 35,
                WidthRequest = 90,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.End,
                Content = batteryLayout
            };
            batteryFrame.SetDynamicResource(Frame.BorderColorProperty, "FrameBorderColor");
            Grid.SetRow(batteryFrame, 2);
            bodyGrid.Children.Add(batteryFrame);

            // Row 3: pair button or cartridge section
            var pairButton = new Button
            {
                Margin = new Thickness(20, 0, 20, 25),
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.End,
                Style = StaticStyle("PrimaryButtonStyle"),
                Text = "Pair device"
            };
            pairButton.SetBinding(Button.CommandProperty, "BLEDeviceModel.PairDeviceCommand");
            pairButton.SetBinding(IsVisibleProperty, new Binding("BLEDeviceModel.IsPaired", converter: inverseBoolConverter));
            Grid.SetRow(pairButton, 3);
            bodyGrid.Children.Add(pairButton);

            var sonicLayout = new StackLayout
            {
                Margin = new Thickness(0, 35, 0, 0),
                Padding = new Thickness(0),
                Orientation = StackOrientation.Vertical,
                Spacing = 0,
                VerticalOptions = LayoutOptions.End
            };
            sonicLayout.SetBinding(IsVisibleProperty, "BLEDeviceModel.IsPaired");

            var sonicEmptyView = new PancakeView
            {
                Margin = new Thickness(0),
                Padding = new Thickness(0),
                BackgroundColor = Color.FromRgb(239, 239, 239),
                CornerRadius = new CornerRadius(40, 40, 0, 0),
                HeightRequest = 80,
                Content = new Label
                {
                    Style = StaticStyle("SonicEmptySectionLabelStyle"),
                    Text = AppResources.SonicEmptySectionLabel
                }
            };
            sonicEmptyView.SetBinding(IsVisibleProperty, new Binding("BLEDeviceModel.IsSonicInserted", converter: inverseBoolConverter));
            sonicLayout.Children.Add(sonicEmptyView);

            var sonicGrid = new Grid
            {
                ColumnSpacing = 0,
                RowSpacing = 0,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand
            };
            sonicGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0.5, GridUnitType.Star) });
            sonicGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0.5, GridUnitType.Star) });

            var sonicImage = new SvgCachedImage
            {
                Margin = new Thickness(25),
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
                Source = "sonic2.svg",
                WidthRequest = ByIdiom(80, 100)
            };
            Grid.SetColumn(sonicImage, 0);
            sonicGrid.Children.Add(sonicImage);

            var liquidConsumedLabel = new Label
            {
                Margin = new Thickness(0, 20, 0, 0),
                FontSize = ByIdiom(16, 20),
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
                Style = StaticStyle("InformationSonicLabelStyle")
            };
            liquidConsumedLabel.SetBinding(Label.TextProperty, new Binding("BLEDeviceModel.DBSonicModel.LiquidConsumed", stringFormat: "{0:F0} %"));
            liquidConsumedLabel.SetBinding(Label.TextColorProperty, "BLEDeviceModel.DBSonicModel.Strength.LabelColor");
            Grid.SetColumn(liquidConsumedLabel, 0);
            sonicGrid.Children.Add(liquidConsumedLabel);

            var sonicInfoLayout = new StackLayout
            {
                Margin = new Thickness(0, 15, 0, 15),
                Padding = new Thickness(0),
                Orientation = StackOrientation.Vertical,
                Spacing = 0,
                VerticalOptions = LayoutOptions.Center
            };

            var flavorTitle = SonicTitleLabel(AppResources.FlavorLabel);
            flavorTitle.Margin = new Thickness(0);
            sonicInfoLayout.Children.Add(flavorTitle);
            sonicInfoLayout.Children.Add(SonicValueLabel("BLEDeviceModel.DBSonicModel.Flavor.Name", null, new Thickness(0, 0, 0, 10)));
            sonicInfoLayout.Children.Add(SonicTitleLabel(AppResources.StrengthLabel));
            sonicInfoLayout.Children.Add(SonicValueLabel("BLEDeviceModel.DBSonicModel.Strength.Value", "{0:F1} mg", new Thickness(0, 0, 0, 10)));
            sonicInfoLayout.Children.Add(SonicTitleLabel(AppResources.ConsumedLabel));
            sonicInfoLayout.Children.Add(SonicValueLabel("BLEDeviceModel.DBSonicModel.PuffConsumed", "{0:F0} inhalations", null));

            Grid.SetColumn(sonicInfoLayout, 1);
            sonicGrid.Children.Add(sonicInfoLayout);

            var sonicView = new PancakeView
            {
                Margin = new Thickness(0),
                Padding = new Thickness(0),
                CornerRadius = new CornerRadius(40, 40, 0, 0),
                Content = sonicGrid
            };
            sonicView.SetBinding(BackgroundColorProperty, "BLEDeviceModel.DBSonicModel.Strength.Color");
            sonicView.SetBinding(IsVisibleProperty, "BLEDeviceModel.IsSonicInserted");
            sonicLayout.Children.Add(sonicView);

            Grid.SetRow(sonicLayout, 3);
            bodyGrid.Children.Add(sonicLayout);

            scrollView.Content = bodyGrid;
            refreshView.Content = scrollView;
            rootGrid.Children.Add(refreshView);

            Content = rootGrid;
        }

        static Style StaticStyle(string key)
        {
            // Throws if the key is missing from the application resources, so every style named on
            // this page must be defined there before the page is built. TryGetValue also searches
            // the style dictionary merged two levels down; the indexer looks only one level deep.
            if (!Application.Current.Resources.TryGetValue(key, out var style))
                throw new System.Collections.Generic.KeyNotFoundException(key);
            return (Style)style;
        }

        /// <summary>
        /// Any idiom other than phone or tablet returns 0, which then becomes a width or font size.
        /// On a tablet, ByIdiom(80, 100) gives 100.
        /// </summary>
        static double ByIdiom(double phone, double tablet)
        {
            switch (Device.Idiom)
            {
                case TargetIdiom.Phone:
                    return phone;
                case TargetIdiom.Tablet:
                    return tablet;
                default:
                    return 0;
            }
        }

        static double DeviceAnimationHeight()
        {
            // On iOS the height depends on idiom: 360 on phone, 550 on tablet, 0 otherwise.
            // Android gets 330 on every idiom, and other platforms get 0.
            switch (Device.RuntimePlatform)
            {
                case Device.iOS:
                    return ByIdiom(360, 550);
                case Device.Android:
                    return 330;
                default:
                    return 0;
            }
        }

        static Frame StatusDot(string colorKey)
        {
            // A corner radius of 7 on a 14 by 14 frame draws a circle. The colour is a dynamic
            // resource, so it follows theme changes.
            var dot = new Frame
            {
                Padding = new Thickness(0),
                CornerRadius = 7f,
                HasShadow = false,
                HeightRequest = 14,
                WidthRequest = 14,
                VerticalOptions = LayoutOptions.Center
            };
            dot.SetDynamicResource(BackgroundColorProperty, colorKey);
            return dot;
        }

        static SvgCachedImage BatteryIcon(string source)
        {
            return new SvgCachedImage
            {
                Margin = new Thickness(0, 0, 10, 0),
                HeightRequest = 18,
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                Source = source
            };
        }

        static Label SonicTitleLabel(string text)
        {
            var label = new Label
            {
                FontSize = ByIdiom(14, 18),
                Style = StaticStyle("TitleInformationSonicLabelStyle"),
                Text = text
            };
            label.SetBinding(Label.TextColorProperty, "BLEDeviceModel.DBSonicModel.Strength.LabelColor");
            return label;
        }

        static Label SonicValueLabel(string path, string stringFormat, Thickness? margin)
        {
            var label = new Label
            {
                FontSize = ByIdiom(16, 20),
                Style = StaticStyle("InformationSonicLabelStyle")
            };
            // A null margin keeps whatever the style sets. A null stringFormat shows the bound
            // value unformatted.
            if (margin.HasValue)
                label.Margin = margin.Value;
            label.SetBinding(Label.TextProperty, new Binding(path, stringFormat: stringFormat));
            label.SetBinding(Label.TextColorProperty, "BLEDeviceModel.DBSonicModel.Strength.LabelColor");
            return label;
        }
    }
}
