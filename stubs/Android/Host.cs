// The device side of the Android stand-in: the main thread with its message queue, the installed
// packages, the registered broadcast receivers, the dialog on screen and the platform services
// that Forms.Init gives Xamarin.Forms.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Android.Content;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Platform.Android;

namespace AndroidStandIn
{
    public static class Host
    {
        private static readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
        private static readonly Thread mainThread;
        private static int busy;
        private static EntryRenderer focused;

        public static string PackageName { get; set; } = "com.fendania.wms";
        public static Dictionary<string, int> InstalledPackages { get; } = new Dictionary<string, int>();
        internal static List<(BroadcastReceiver Receiver, IntentFilter Filter, Context Context)> Receivers { get; } = new List<(BroadcastReceiver, IntentFilter, Context)>();
        public static FormsAppCompatActivity Activity { get; internal set; }
        public static Dialog Dialog { get; internal set; }

        /// <summary>
        /// Work queued or running on the main thread.
        /// </summary>
        public static bool IsBusy => Volatile.Read(ref busy) > 0;
        public static bool IsMainThread => Thread.CurrentThread == mainThread;

        static Host()
        {
            mainThread = new Thread(() =>
            {
                SynchronizationContext.SetSynchronizationContext(new MainThreadContext());
                foreach (var action in queue.GetConsumingEnumerable())
                {
                    try
                    {
                        action();
                        Activity?.Update();
                    }
                    catch (Exception e)
                    {
                        Console.Error.WriteLine("Unhandled exception on the main thread: " + e);
                    }
                    finally
                    {
                        Interlocked.Decrement(ref busy);
                    }
                }
            }) { IsBackground = true, Name = "main" };
            mainThread.Start();
        }

        public static void Post(Action action)
        {
            Interlocked.Increment(ref busy);
            queue.Add(action);
        }

        /// <summary>
        /// Runs the action on the main thread and waits for it.
        /// </summary>
        public static T Run<T>(Func<T> action)
        {
            if (IsMainThread)
                return action();
            var done = new TaskCompletionSource<T>();
            Post(() =>
            {
                try
                {
                    done.SetResult(action());
                }
                catch (Exception e)
                {
                    done.SetException(e);
                }
            });
            return done.Task.GetAwaiter().GetResult();
        }

        public static void Run(Action action) => Run(() => { action(); return true; });

        /// <summary>
        /// A new device: no receivers, no dialog, no activity, nothing installed.
        /// </summary>
        public static void Reset()
        {
            Run(() =>
            {
                lock (Receivers)
                    Receivers.Clear();
                InstalledPackages.Clear();
                Dialog = null;
                Activity = null;
                focused = null;
            });
        }

        /// <summary>
        /// Delivers the intent on the main thread to every receiver whose filter holds its action.
        /// </summary>
        internal static void Broadcast(Intent intent)
        {
            Post(() =>
            {
                List<(BroadcastReceiver Receiver, IntentFilter Filter, Context Context)> receivers;
                lock (Receivers)
                    receivers = Receivers.Where(r => r.Filter.Actions.Contains(intent.Action)).ToList();
                foreach (var r in receivers)
                    r.Receiver.OnReceive(r.Context, intent);
            });
        }

        internal static bool Focus(EntryRenderer renderer, bool focus)
        {
            if (focus && focused != renderer)
            {
                focused?.SetFocus(false);
                focused = renderer;
                renderer.SetFocus(true);
            }
            else if (!focus && focused == renderer)
            {
                focused = null;
                renderer.SetFocus(false);
            }
            return true;
        }

        private class MainThreadContext : SynchronizationContext
        {
            public override void Post(SendOrPostCallback d, object state) => Host.Post(() => d(state));
            public override void Send(SendOrPostCallback d, object state) => Run(() => d(state));
        }
    }

    /// <summary>
    /// A dialog on screen (Page.DisplayAlert); the user answers it.
    /// </summary>
    public class Dialog
    {
        private readonly AlertArguments arguments;

        public string Title => arguments.Title;
        public string Message => arguments.Message;
        public string Accept => arguments.Accept;
        public string Cancel => arguments.Cancel;

        internal Dialog(AlertArguments arguments)
        {
            this.arguments = arguments;
        }

        /// <summary>
        /// true for the accept button; a dialog with one button answers with it.
        /// </summary>
        public void Answer(bool accept)
        {
            Host.Run(() =>
            {
                if (Host.Dialog == this)
                    Host.Dialog = null;
                arguments.SetResult(accept && Accept != null);
            });
        }
    }

    internal class PlatformServices : IPlatformServices
    {
        public bool IsInvokeRequired => !Host.IsMainThread;
        /// <summary>
        /// Xamarin.Forms on Android reports the system's light or dark setting here; this stub
        /// always answers Light.
        /// </summary>
        public OSAppTheme RequestedTheme => OSAppTheme.Light;
        public string RuntimePlatform => Device.Android;

        public void BeginInvokeOnMainThread(Action action) => Host.Post(action);

        public Ticker CreateTicker() => new StandInTicker();

        public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();

        public string GetHash(string input) => GetMD5Hash(input);

        public string GetMD5Hash(string input)
        {
            using (var md5 = MD5.Create())
                return string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(input)).Select(b => b.ToString("x2")));
        }

        /// <summary>
        /// Every named size gives 14 in this stub, whatever the size, element type or useOldSizes,
        /// whereas Xamarin.Forms on Android looks up a size for each NamedSize.
        /// </summary>
        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes) => 14;

        /// <summary>
        /// Every colour name gives Color.Default here, so no platform colour is ever found.
        /// </summary>
        public Color GetNamedColor(string name) => Color.Default;

        /// <summary>
        /// Loading a stream from a URI always throws NotSupportedException in this stub; the
        /// Android platform downloads it.
        /// </summary>
        public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) => throw new NotSupportedException();

        /// <summary>
        /// This stub always throws here instead of returning the application's isolated store.
        /// </summary>
        public IIsolatedStorageFile GetUserStoreForApplication() => throw new NotSupportedException();

        /// <summary>
        /// The URI is only written to standard output; no browser or other app opens, as it would
        /// on a device.
        /// </summary>
        public void OpenUriAction(Uri uri) => Console.Out.WriteLine("Open " + uri);

        public void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            Timer timer = null;
            timer = new Timer(state => Host.Post(() =>
            {
                if (!callback())
                    timer.Dispose();
            }), null, interval, interval);
        }

        public void QuitApplication() => Host.Activity?.Finish();

        /// <summary>
        /// Every view measures 100 by 40 here, whatever its content and constraints, unlike the
        /// Android renderers, which measure the native view.
        /// </summary>
        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) => new SizeRequest(new Size(100, 40));
    }

    internal class StandInTicker : Ticker
    {
        private Timer timer;

        protected override void EnableTimer()
        {
            timer = new Timer(state => Host.Post(() => SendSignals()), null, 16, 16);
        }

        protected override void DisableTimer()
        {
            timer?.Dispose();
            timer = null;
        }
    }

    internal class StandInDeviceInfo : DeviceInfo
    {
        /// <summary>
        /// The screen is fixed at 720 by 1280 pixels with scaling factor 2, where the real
        /// DeviceInfo reads the device's display.
        /// </summary>
        public override Size PixelScreenSize => new Size(720, 1280);
        public override Size ScaledScreenSize => new Size(360, 640);
        public override double ScalingFactor => 2;
    }

    internal class SystemResourcesProvider : ISystemResourcesProvider
    {
        /// <summary>
        /// The system resources come back empty, without the platform styles that Xamarin.Forms on
        /// Android provides.
        /// </summary>
        public IResourceDictionary GetSystemResources() => new ResourceDictionary();
    }
}
