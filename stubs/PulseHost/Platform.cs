// Stand-in for the phone platform that Android's and iOS's Forms.Init and LoadApplication set up:
// the Xamarin.Forms platform services (one main thread with its message loop, timers, an animation
// ticker, named sizes), the system resources, and the page lifecycle a renderer drives (a page
// appears when it becomes the visible one and disappears when it is left).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace Pulse.Host
{
    public sealed class Platform : SynchronizationContext, IPlatformServices
    {
        private class LoopTimer
        {
            public DateTime Due;
            public TimeSpan Interval;
            public Func<bool> Callback;
        }

        private readonly object _lock = new object();
        private readonly Queue<(SendOrPostCallback callback, object state)> _queue = new Queue<(SendOrPostCallback, object)>();
        private readonly List<LoopTimer> _timers = new List<LoopTimer>();
        private Thread _mainThread;

        private Platform()
        {
        }

        /// <summary>
        /// What Forms.Init does on a phone: installs the platform services and system resources.
        /// </summary>
        public static Platform Init()
        {
            var platform = new Platform();
            Device.PlatformServices = platform;
            DependencyService.Register<ISystemResourcesProvider, SystemResources>();
            return platform;
        }

        /// <summary>
        /// What LoadApplication does: from now on the visible page of the app is told when it
        /// appears and disappears.
        /// </summary>
        public void LoadApplication(Application app)
        {
            Page shown = null;
            void Show(Page page)
            {
                if (page == shown)
                    return;
                shown?.SendDisappearing();
                shown = page;
                page?.SendAppearing();
            }
            void Follow(object sender, System.ComponentModel.PropertyChangedEventArgs e)
            {
                if (e.PropertyName == nameof(NavigationPage.CurrentPage))
                {
                    Show(((NavigationPage)sender).CurrentPage);
                }
            }
            app.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == nameof(Application.MainPage))
                {
                    if (app.MainPage is NavigationPage navigation)
                    {
                        navigation.PropertyChanged += Follow;
                        Show(navigation.CurrentPage);
                    }
                    else
                    {
                        Show(app.MainPage);
                    }
                }
            };
        }

        /// <summary>
        /// Runs the main thread's loop until <paramref name="main"/> has finished: posted work and
        /// due timers run on this thread, one at a time, as on a phone's UI thread. The loop starts
        /// with no timers, so each run begins afresh.
        /// </summary>
        public void Run(Func<Task> main)
        {
            var previous = Current;
            lock (_lock)
            {
                _queue.Clear();
                _timers.Clear();
                _mainThread = Thread.CurrentThread;
            }
            SetSynchronizationContext(this);
            try
            {
                var task = main();
                while (!task.IsCompleted)
                {
                    RunOne();
                }
                task.GetAwaiter().GetResult();
            }
            finally
            {
                SetSynchronizationContext(previous);
            }
        }

        private void RunOne()
        {
            Action work = null;
            lock (_lock)
            {
                var now = DateTime.UtcNow;
                if (_queue.Count != 0)
                {
                    var (callback, state) = _queue.Dequeue();
                    work = () => callback(state);
                }
                else if (_timers.OrderBy(t => t.Due).FirstOrDefault() is LoopTimer timer)
                {
                    if (timer.Due <= now)
                    {
                        timer.Due = now + timer.Interval;
                        work = () =>
                        {
                            if (!timer.Callback())
                            {
                                lock (_lock)
                                {
                                    _timers.Remove(timer);
                                }
                            }
                        };
                    }
                    else
                    {
                        Monitor.Wait(_lock, timer.Due - now);
                    }
                }
                else
                {
                    Monitor.Wait(_lock, 100);
                }
            }
            work?.Invoke();
        }

        public override void Post(SendOrPostCallback d, object state)
        {
            lock (_lock)
            {
                _queue.Enqueue((d, state));
                Monitor.Pulse(_lock);
            }
        }

        public override void Send(SendOrPostCallback d, object state)
        {
            if (!IsInvokeRequired)
            {
                d(state);
                return;
            }
            using (var done = new ManualResetEventSlim())
            {
                Post(s => { try { d(s); } finally { done.Set(); } }, state);
                done.Wait();
            }
        }

        public bool IsInvokeRequired => Thread.CurrentThread != _mainThread;

        public void BeginInvokeOnMainThread(Action action) => Post(_ => action(), null);

        public void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            lock (_lock)
            {
                _timers.Add(new LoopTimer { Due = DateTime.UtcNow + interval, Interval = interval, Callback = callback });
                Monitor.Pulse(_lock);
            }
        }

        public Ticker CreateTicker() => new LoopTicker(this);

        public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();

        public string GetHash(string input) => GetMD5Hash(input);

        public string GetMD5Hash(string input)
        {
            using (var md5 = MD5.Create())
            {
                return string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(input)).Select(b => b.ToString("x2")));
            }
        }

        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes)
        {
            switch (size)
            {
                case NamedSize.Micro:
                    return 10;
                case NamedSize.Small:
                    return 12;
                case NamedSize.Large:
                    return 18;
                default:
                    return 14;
            }
        }

        public Color GetNamedColor(string name) => Color.Default;

        /// <summary>
        /// Always Light here, whatever the device's setting, where a phone reports its current
        /// theme.
        /// </summary>
        public OSAppTheme RequestedTheme => OSAppTheme.Light;

        /// <summary>
        /// Every URI gives an empty stream here, where a phone downloads the URI's content.
        /// </summary>
        public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) => Task.FromResult<Stream>(new MemoryStream());

        public IIsolatedStorageFile GetUserStoreForApplication() => throw new NotSupportedException("The stand-in platform has no isolated storage.");

        /// <summary>
        /// Does nothing here, where a phone hands the URI to the system to open.
        /// </summary>
        public void OpenUriAction(Uri uri)
        {
        }

        public string RuntimePlatform => "PulseHost";

        public void QuitApplication()
        {
        }

        /// <summary>
        /// Every view measures 100 by 20 here, whatever its content or constraints, where a phone
        /// measures the native view.
        /// </summary>
        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) => new SizeRequest(new Size(100, 20));

        /// <summary>
        /// Drives animations from the main loop, about 60 times a second while any runs.
        /// </summary>
        private class LoopTicker : Ticker
        {
            private readonly Platform _platform;
            private int _run;

            public LoopTicker(Platform platform)
            {
                _platform = platform;
            }

            protected override void EnableTimer()
            {
                int run = ++_run;
                _platform.StartTimer(TimeSpan.FromMilliseconds(16), () =>
                {
                    if (run == _run)
                    {
                        SendSignals();
                    }
                    return run == _run;
                });
            }

            protected override void DisableTimer()
            {
                _run++;
            }
        }

        private class SystemResources : ISystemResourcesProvider
        {
            /// <summary>
            /// Empty here, where a phone supplies the platform's styles behind Device.Styles.
            /// </summary>
            public IResourceDictionary GetSystemResources() => new ResourceDictionary();
        }
    }
}
