// Stand-in for the phone's Xamarin.Forms platform (what the Android project's Forms.Init and renderers do): platform services, a main-thread queue with timers, page appearing.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Acr.UserDialogs;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace PhonePlatform
{
    /// <summary>
    /// The platform: <see cref="Init"/> once on the thread that plays the main thread, then
    /// <see cref="RunPending"/> or <see cref="RunUntil"/> on that thread to run what was queued for it.
    /// </summary>
    public static class FormsPlatform
    {
        static readonly object gate = new object();
        static readonly Queue<Action> queue = new Queue<Action>();
        static readonly List<Timer> timers = new List<Timer>();
        static readonly AutoResetEvent wake = new AutoResetEvent(false);
        static readonly Stopwatch clock = Stopwatch.StartNew();
        static List<Page> appeared = new List<Page>();
        static Thread main;
        static bool initialized;

        /// <summary>Set when the app asked to quit.</summary>
        public static bool QuitRequested { get; internal set; }

        /// <summary>The pages on screen, from the main (or top modal) page down to the shown child pages.</summary>
        public static IReadOnlyList<Page> VisiblePages => appeared;

        /// <summary>
        /// Makes the calling thread the main thread and sets up Forms as the phone's platform would (once; a later
        /// call, a new launch, only makes its thread the main thread and drops what the last launch left queued).
        /// </summary>
        public static void Init()
        {
            lock (gate)
            {
                queue.Clear();
                timers.Clear();
            }
            main = Thread.CurrentThread;
            SynchronizationContext.SetSynchronizationContext(new MainContext());
            Xamarin.Essentials.MainThread.IsMain = IsMainThread;
            Xamarin.Essentials.MainThread.Post = Post;
            if (initialized)
                return;
            initialized = true;
            Device.PlatformServices = new Services();
            Device.Info = new ScreenInfo();
            Device.SetIdiom(TargetIdiom.Phone);
            DependencyService.Register<ISystemResourcesProvider, SystemResources>();
            Ticker.SetDefault(new MainTicker());
            // Page.DisplayAlert asks the platform by message: it is shown as the other dialogs are.
            MessagingCenter.Subscribe<Page, AlertArguments>(gate, Page.AlertSignalName, async (page, alert) =>
            {
                if (alert.Accept == null)
                    await UserDialogs.Instance.AlertAsync(alert.Message, alert.Title, alert.Cancel);
                alert.SetResult(alert.Accept != null && await UserDialogs.Instance.ConfirmAsync(alert.Message, alert.Title, alert.Accept, alert.Cancel));
            });
        }

        public static bool IsMainThread() => Thread.CurrentThread == main;

        /// <summary>Queues an action for the main thread.</summary>
        public static void Post(Action action)
        {
            lock (gate)
                queue.Enqueue(action);
            wake.Set();
        }

        /// <summary>Runs the callback on the main thread every interval while it returns true.</summary>
        public static void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            lock (gate)
                timers.Add(new Timer { Due = clock.Elapsed + interval, Interval = interval, Callback = callback });
            wake.Set();
        }

        /// <summary>
        /// Runs the queued actions and due timers (and what they queue in turn) on the calling thread, and sends
        /// appearing/disappearing to pages that came on or left the screen. Returns how many steps ran (0: nothing to do).
        /// An exception thrown by an action comes out of here; the rest stays queued.
        /// </summary>
        public static int RunPending()
        {
            var ran = 0;
            while (ran < 10000)
            {
                Action next = null;
                lock (gate)
                {
                    if (queue.Count > 0)
                        next = queue.Dequeue();
                    else if (timers.FirstOrDefault(t => t.Due <= clock.Elapsed) is Timer due)
                    {
                        timers.Remove(due);
                        next = () =>
                        {
                            if (!due.Callback())
                                return;
                            due.Due = clock.Elapsed + due.Interval;
                            lock (gate)
                                timers.Add(due);
                        };
                    }
                }
                if (next == null && !UpdateAppearing())
                    break;
                next?.Invoke();
                ran++;
            }
            return ran;
        }

        /// <summary>Runs the main thread until the condition holds (true) or the time is up (false).</summary>
        public static bool RunUntil(Func<bool> condition, TimeSpan timeout)
        {
            var start = clock.Elapsed;
            while (true)
            {
                RunPending();
                if (condition())
                    return true;
                var left = timeout - (clock.Elapsed - start);
                if (left <= TimeSpan.Zero)
                    return false;
                lock (gate)
                    foreach (var timer in timers)
                        left = timer.Due - clock.Elapsed < left ? timer.Due - clock.Elapsed : left;
                wake.WaitOne(TimeSpan.FromMilliseconds(Math.Max(0, Math.Min(left.TotalMilliseconds, 50))));
            }
        }

        /// <summary>Sends Disappearing to pages no longer on screen and Appearing to new ones, as renderers do.</summary>
        static bool UpdateAppearing()
        {
            var app = Application.Current;
            var modals = app?.NavigationProxy.ModalStack;
            var now = new List<Page>();
            Collect(modals?.Count > 0 ? modals[modals.Count - 1] : app?.MainPage, now);
            if (now.SequenceEqual(appeared))
                return false;
            var gone = appeared.Except(now).Reverse().ToList();
            var come = now.Except(appeared).ToList();
            appeared = now;
            gone.ForEach(p => p.SendDisappearing());
            come.ForEach(p =>
            {
                p.IsPlatformEnabled = true;
                p.SendAppearing();
                foreach (var web in Descendants(p).OfType<WebView>())
                    ShowWebView(web);
            });
            return true;
        }

        static IEnumerable<Element> Descendants(Element element) => element.LogicalChildren.SelectMany(c => Enumerable.Prepend(Descendants(c), c));

        /// <summary>
        /// A web view's renderer: loads its address and each new one, raising Navigating then Navigated. There is no
        /// web here: the load of the address (which the screen shows) is reported done.
        /// </summary>
        static void ShowWebView(WebView web)
        {
            if (web.GetValue(ShownProperty) != null)
                return;
            web.SetValue(ShownProperty, true);
            void Load()
            {
                if (!(web.Source is UrlWebViewSource source) || string.IsNullOrEmpty(source.Url))
                    return;
                var controller = (IWebViewController)web;
                controller.SendNavigating(new WebNavigatingEventArgs(WebNavigationEvent.NewPage, source, source.Url));
                Post(() => controller.SendNavigated(new WebNavigatedEventArgs(WebNavigationEvent.NewPage, source, source.Url, WebNavigationResult.Success)));
            }
            web.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == WebView.SourceProperty.PropertyName)
                    Load();
            };
            Load();
        }

        static readonly BindableProperty ShownProperty = BindableProperty.CreateAttached("Shown", typeof(object), typeof(FormsPlatform), null);

        static void Collect(Page page, List<Page> pages)
        {
            if (page == null)
                return;
            pages.Add(page);
            if (page is FlyoutPage flyout)
            {
                Collect(flyout.Flyout, pages);
                Collect(flyout.Detail, pages);
            }
            else if (page is IPageContainer<Page> container)
            {
                if (page is NavigationPage navigation)
                {
                    ((INavigationPageController)navigation).PopRequested -= OnPopRequested;
                    ((INavigationPageController)navigation).PopRequested += OnPopRequested;
                }
                Collect(container.CurrentPage, pages);
            }
        }

        /// <summary>
        /// A renderer ends a pop when its transition is done, later than the request: here on the next main-thread
        /// step, so a second pop asked meanwhile waits for the first, as on the phone.
        /// </summary>
        static void OnPopRequested(object sender, NavigationRequestedEventArgs args)
        {
            var done = new TaskCompletionSource<bool>();
            Post(() => done.SetResult(true));
            args.Task = done.Task;
        }

        sealed class Timer
        {
            public TimeSpan Due;
            public TimeSpan Interval;
            public Func<bool> Callback;
        }

        /// <summary>The main thread of one launch: what a finished launch's work posts after it is dropped.</summary>
        sealed class MainContext : SynchronizationContext
        {
            static MainContext current;

            public MainContext() => current = this;

            public override void Post(SendOrPostCallback d, object state)
            {
                if (current == this)
                    FormsPlatform.Post(() => d(state));
            }

            public override void Send(SendOrPostCallback d, object state)
            {
                if (IsMainThread())
                {
                    d(state);
                    return;
                }
                using (var done = new ManualResetEventSlim())
                {
                    FormsPlatform.Post(() => { try { d(state); } finally { done.Set(); } });
                    done.Wait();
                }
            }

            public override SynchronizationContext CreateCopy() => this;
        }

        /// <summary>Animation frames every 16 ms on the main thread while animations run.</summary>
        sealed class MainTicker : Ticker
        {
            int generation;

            protected override void EnableTimer()
            {
                var mine = ++generation;
                StartTimer(TimeSpan.FromMilliseconds(16), () =>
                {
                    if (mine == generation)
                        SendSignals();
                    return mine == generation;
                });
            }

            protected override void DisableTimer() => generation++;
        }

        sealed class ScreenInfo : DeviceInfo
        {
            public override Size PixelScreenSize => new Size(1080, 1920);

            public override Size ScaledScreenSize => new Size(360, 640);

            public override double ScalingFactor => 3;
        }

        sealed class SystemResources : ISystemResourcesProvider
        {
            public IResourceDictionary GetSystemResources() => new ResourceDictionary();
        }

        sealed class Services : IPlatformServices
        {
            static readonly HttpClient http = new HttpClient();

            public bool IsInvokeRequired => !IsMainThread();

            public OSAppTheme RequestedTheme => OSAppTheme.Light;

            public string RuntimePlatform => Device.Android;

            public void BeginInvokeOnMainThread(Action action) => Post(action);

            public Ticker CreateTicker() => new MainTicker();

            public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();

            public string GetHash(string input) => GetMD5Hash(input);

            public string GetMD5Hash(string input)
            {
                using (var md5 = MD5.Create())
                    return string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(input)).Select(b => b.ToString("x2")));
            }

            /// <summary>Android's text sizes in scaled pixels.</summary>
            public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes)
            {
                switch (size)
                {
                    case NamedSize.Micro: return 10;
                    case NamedSize.Small: return 14;
                    case NamedSize.Medium: return 17;
                    case NamedSize.Large: return 22;
                    case NamedSize.Body: return 16;
                    case NamedSize.Caption: return 12;
                    case NamedSize.Header: return 96;
                    case NamedSize.Title: return 24;
                    case NamedSize.Subtitle: return 16;
                    default: return 14;
                }
            }

            public Color GetNamedColor(string name) => Color.Default;

            public async Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) =>
                await (await http.GetAsync(uri, cancellationToken)).Content.ReadAsStreamAsync();

            public IIsolatedStorageFile GetUserStoreForApplication() => throw new NotSupportedException("No isolated storage on this platform.");

            public void OpenUriAction(Uri uri) => Console.WriteLine("[browser] " + uri);

            public void StartTimer(TimeSpan interval, Func<bool> callback) => FormsPlatform.StartTimer(interval, callback);

            public void QuitApplication() => QuitRequested = true;

            public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) => new SizeRequest(Size.Zero);
        }
    }
}
