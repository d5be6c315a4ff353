// Headless stand-in for the phone platform (what Forms.Init and the Android renderers provide): platform services and the UI thread.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace Brain.Host
{
    /// <summary>The UI thread: one thread draining a queue; exceptions (also of async void handlers) are collected.</summary>
    public class UiThread : SynchronizationContext
    {
        readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
        readonly HashSet<Timer> timers = new HashSet<Timer>();
        readonly Thread thread;
        volatile bool stopped;
        public readonly List<Exception> Exceptions = new List<Exception>();
        /// <summary>Set while the UI thread waits for the person at the console.</summary>
        public volatile bool Waiting;

        public UiThread()
        {
            thread = new Thread(Loop) { IsBackground = true, Name = "UI" };
            thread.Start();
        }

        public bool IsCurrent => Thread.CurrentThread == thread;
        public int Pending => queue.Count;

        void Loop()
        {
            SetSynchronizationContext(this);
            while (!stopped)
            {
                Action a = queue.Take();
                try { a(); }
                catch (Exception e) { lock (Exceptions) Exceptions.Add(e); }
            }
        }

        public override void Post(SendOrPostCallback d, object state)
        {
            if (!stopped) queue.Add(() => d(state));
        }

        public override void Send(SendOrPostCallback d, object state) => Invoke(() => d(state));

        /// <summary>Runs on the UI thread and waits; false if it stays busy for a minute (not counting console waits).</summary>
        public bool Invoke(Action a)
        {
            if (IsCurrent) { a(); return true; }
            var done = new ManualResetEventSlim();
            Post(_ => { try { a(); } finally { done.Set(); } }, null);
            for (int s = 0; !done.Wait(1000);)
                if (!Waiting && ++s >= 60) return false;
            return true;
        }

        /// <summary>Device.StartTimer: posts the callback every interval while it returns true.</summary>
        public void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            Timer t = null;
            t = new Timer(_ => Post(__ =>
            {
                bool again = false;
                try { again = callback(); }
                finally
                {
                    if (again) t.Change(interval, Timeout.InfiniteTimeSpan);
                    else lock (timers) { timers.Remove(t); t.Dispose(); }
                }
            }, null));
            lock (timers) timers.Add(t);
            t.Change(interval, Timeout.InfiniteTimeSpan);
        }

        /// <summary>Ends the thread; later posts (timers included) are dropped.</summary>
        public void Stop() => Post(_ => stopped = true, null);
    }

    class PlatformServices : IPlatformServices
    {
        readonly UiThread ui;
        readonly Action<string> say;

        public PlatformServices(UiThread ui, Action<string> say) { this.ui = ui; this.say = say; }

        public bool IsInvokeRequired => !ui.IsCurrent;
        /// <summary>
        /// Always light, while Android reports the system's light or dark setting.
        /// </summary>
        public OSAppTheme RequestedTheme => OSAppTheme.Light;
        public string RuntimePlatform => Device.Android;
        public void BeginInvokeOnMainThread(Action action) => ui.Post(_ => action(), null);
        public Ticker CreateTicker() => new HostTicker(ui);
        public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies().Append(typeof(App).Assembly).Distinct().ToArray();
        public string GetHash(string input) => GetMD5Hash(input);
        public string GetMD5Hash(string input) => Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(input))).ToLowerInvariant();
        public Color GetNamedColor(string name) => Color.Default;
        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes) => size switch
        {
            NamedSize.Micro => 10, NamedSize.Small => 14, NamedSize.Medium => 17, NamedSize.Large => 22,
            NamedSize.Caption => 12, NamedSize.Title => 24, NamedSize.Header => 96, _ => 16
        };
        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint)
        {
            string text = (view as Label)?.Text ?? (view as Button)?.Text ?? "";
            // Text is measured as 9 units per character plus 16, capped at the width and always 40
            // high, whereas Android measures the native view; "OK" gives 34 × 40.
            return new SizeRequest(new Size(Math.Min(widthConstraint, 9 * text.Length + 16), 40));
        }
        public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) => new HttpClient().GetStreamAsync(uri, cancellationToken);
        /// <summary>
        /// Null, whereas Android gives the app's isolated storage.
        /// </summary>
        public IIsolatedStorageFile GetUserStoreForApplication() => null;
        /// <summary>
        /// The URI is only printed, whereas Android starts an activity to open it, so an exported
        /// file is just named on the console.
        /// </summary>
        public void OpenUriAction(Uri uri) => say("browser opens " + uri);
        public void QuitApplication() => ui.Stop();
        public void StartTimer(TimeSpan interval, Func<bool> callback) => ui.StartTimer(interval, callback);
    }

    class HostTicker : Ticker
    {
        readonly UiThread ui;
        Timer timer;
        public HostTicker(UiThread ui) { this.ui = ui; }
        protected override void EnableTimer() => timer = new Timer(_ => ui.Post(__ => SendSignals(), null), null, 16, 16);
        protected override void DisableTimer() { timer?.Dispose(); timer = null; }
    }

    class PhoneInfo : DeviceInfo
    {
        public override Size PixelScreenSize => new Size(Phone.Width * ScalingFactor, Phone.Height * ScalingFactor);
        public override Size ScaledScreenSize => new Size(Phone.Width, Phone.Height);
        public override double ScalingFactor => 3;
    }

    class SystemResources : ISystemResourcesProvider
    {
        /// <summary>
        /// Empty, while Android fills it with the Device.Styles entries.
        /// </summary>
        public IResourceDictionary GetSystemResources() => new ResourceDictionary();
    }

    /// <summary>Application.Properties kept in the app's data folder.</summary>
    class PropertyStore : IDeserializer
    {
        static string File => Path.Combine(Plugins.Host.DataFolder, "PropertyStore.forms");
        static readonly DataContractSerializer serializer = new DataContractSerializer(typeof(Dictionary<string, object>));

        public Task<IDictionary<string, object>> DeserializePropertiesAsync()
        {
            if (!System.IO.File.Exists(File)) return Task.FromResult<IDictionary<string, object>>(new Dictionary<string, object>());
            using (var s = System.IO.File.OpenRead(File))
                return Task.FromResult((IDictionary<string, object>)serializer.ReadObject(s));
        }

        public Task SerializePropertiesAsync(IDictionary<string, object> properties)
        {
            using (var s = System.IO.File.Create(File))
                serializer.WriteObject(s, new Dictionary<string, object>(properties));
            return Task.CompletedTask;
        }
    }
}
