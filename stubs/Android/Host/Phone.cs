// The Android system of this stand-in (what Android's ActivityManager, services and system UI do
// for one app): a main thread with its Looper, the app's package read from its manifest and
// component attributes, activities started from intents with their lifecycles, services,
// broadcasts, push delivery, and the system state (lock screen, DND access, volumes). Runs and
// tests drive the phone as a user would through its public members; each thing the user would
// see is printed as one line.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Media;
using Android.OS;
using Android.Runtime;
using Firebase.Messaging;

namespace Android.Host
{
    public sealed class Package
    {
        static readonly XNamespace android = "http://schemas.android.com/apk/res/android";

        public string Name { get; private set; }

        public string Label { get; private set; }

        public string VersionName { get; private set; }

        public Assembly Assembly { get; private set; }

        internal Type[] Types { get; private set; }

        internal static Package Read(Assembly assembly)
        {
            using var stream = assembly.GetManifestResourceStream("AndroidManifest.xml")
                ?? throw new InvalidOperationException($"{assembly.GetName().Name} has no AndroidManifest.xml");
            var manifest = XDocument.Load(stream).Root;
            var label = (string)manifest.Element("application")?.Attribute(android + "label") ?? "";
            return new Package
            {
                Name = (string)manifest.Attribute("package"),
                VersionName = (string)manifest.Attribute(android + "versionName"),
                Label = label,
                Assembly = assembly,
                Types = assembly.GetTypes(),
            };
        }

        internal void ResolveLabel() => Label = Android.Views.AppResources.Text(Label);
    }

    public sealed class Dialog
    {
        readonly Action<string, string> answer;

        internal Dialog(string kind, string title, string message, IEnumerable<string> buttons, Action<string, string> answer)
        {
            Kind = kind;
            Title = title;
            Message = message;
            Buttons = buttons.Where(b => b != null).ToList();
            this.answer = answer;
        }

        public string Kind { get; }

        public string Title { get; }

        public string Message { get; }

        public IReadOnlyList<string> Buttons { get; }

        // Taps a button (for a prompt, after typing text); the dialog closes.
        public void Answer(string button, string text = null) => Phone.Invoke(() =>
        {
            if (!Buttons.Contains(button))
                throw new ArgumentException($"The {Kind} \"{Title}\" has no button \"{button}\"; it has: {string.Join(", ", Buttons)}");
            if (!Phone.CloseDialog(this))
                throw new InvalidOperationException($"The {Kind} \"{Title}\" is not open");
            Phone.Print($"{Kind} answered: {button}{(text != null ? " \"" + text + "\"" : "")}");
            answer(button, text);
        });

        public override string ToString() => $"{Kind}: {Title} | {Message} [{string.Join(" / ", Buttons)}]";
    }

    public static class Phone
    {
        const string MessagingEvent = "com.google.firebase.MESSAGING_EVENT";
        const string PolicyAccessChanged = NotificationManager.ActionNotificationPolicyAccessGrantedChanged;

        sealed class ServiceRecord
        {
            public Service Service;
            public int LastStartId;
            public int ForegroundId;
        }

        sealed class ActivityRecord
        {
            public Activity Activity;
            public Activity ResultTo;
            public int RequestCode;
            public bool Resumed;
            public bool Stopped;
        }

        static readonly object gate = new object();
        static readonly List<string> lines = new List<string>();
        static readonly List<ActivityRecord> stack = new List<ActivityRecord>();
        static readonly Dictionary<Type, ServiceRecord> services = new Dictionary<Type, ServiceRecord>();
        static readonly List<Dialog> dialogs = new List<Dialog>();
        static readonly List<(BroadcastReceiver Receiver, IntentFilter Filter)> receivers = new List<(BroadcastReceiver, IntentFilter)>();
        static Thread mainThread;
        static string lastScreen;
        static readonly Lazy<NotificationManager> notificationManager = new Lazy<NotificationManager>(() => new NotificationManager());
        static readonly Lazy<AudioManager> audioManager = new Lazy<AudioManager>(() => new AudioManager());

        public static Package Package { get; private set; }

        // The lock screen is showing: a full-screen notification opens its screen at once.
        public static bool Locked { get; set; }

        // The system-wide dark theme.
        public static bool DarkMode { get; set; }

        public static NotificationManager NotificationManager => notificationManager.Value;

        public static AudioManager AudioManager => audioManager.Value;

        public static IReadOnlyList<string> Lines
        {
            get { lock (lines) return lines.ToList(); }
        }

        public static IReadOnlyList<Dialog> OpenDialogs
        {
            get { lock (dialogs) return dialogs.ToList(); }
        }

        public static Activity TopActivity
        {
            get { lock (gate) return stack.LastOrDefault()?.Activity; }
        }

        public static IReadOnlyList<Activity> Activities
        {
            get { lock (gate) return stack.Select(r => r.Activity).ToList(); }
        }

        public static IReadOnlyList<Service> RunningServices
        {
            get { lock (gate) return services.Values.Select(r => r.Service).ToList(); }
        }

        // The main thread's crash, if an exception escaped it (the app has then stopped).
        public static Exception Crash => Looper.MainLooper?.Crash;

        // Starts the app's process: the main thread, then the Application's OnCreate.
        public static void Boot(Assembly app)
        {
            if (Package != null)
                return; // already running
            if (mainThread == null)
            {
                using var ready = new ManualResetEventSlim();
                mainThread = new Thread(() =>
                {
                    Looper.PrepareMainLooper();
                    ready.Set();
                    Looper.Loop();
                }) { Name = "main", IsBackground = true };
                mainThread.Start();
                ready.Wait();
            }
            Invoke(() =>
            {
                Package = Package.Read(app);
                ResourceIdManager.UpdateIdValues();
                Package.ResolveLabel();
                var type = Package.Types.Single(t => typeof(Android.App.Application).IsAssignableFrom(t) && !t.IsAbstract);
                var ctor = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { typeof(IntPtr), typeof(JniHandleOwnership) }, null);
                var application = (Android.App.Application)(ctor != null
                    ? ctor.Invoke(new object[] { IntPtr.Zero, JniHandleOwnership.DoNotTransfer })
                    : Activator.CreateInstance(type, true));
                Android.App.Application.Context = application;
                application.OnCreate();
            });
            if (FirebaseMessaging.Instance.Token == null)
                _ = RenewPushToken(); // the first start; the token outlives the process
        }

        // The user goes to the home screen: the app's activities stop, its process runs on.
        public static void Home() => Invoke(() =>
        {
            foreach (var r in Enumerable.Reverse(stack.ToList()))
                StopActivity(r);
            ShowScreen("Screen: (home)");
        });

        // The user leaves the app (home), the system ends its process once its main thread has no
        // work due, and the user starts it again (launcher icon, else the intent): activities,
        // services, dialogs and the screen are gone, a new main thread runs Application.OnCreate
        // again; the data folder, notifications, push token and system settings stay.
        public static void Restart(Intent intent = null)
        {
            var app = Package.Assembly;
            Home();
            // The main thread ends in the same turn that finds no work due, so nothing is queued in
            // between and lost (such as a timer that a static flag of the app waits for).
            WaitUntil(() =>
            {
                var quiet = Looper.MainLooper.Quiet(100);
                if (quiet)
                    Looper.MainLooper.Quit();
                return quiet;
            }, TimeSpan.FromSeconds(5));
            Stop();
            lock (gate)
            {
                stack.Clear();
                services.Clear();
                receivers.Clear();
            }
            lock (dialogs)
                dialogs.Clear();
            mainThread = null;
            Package = null;
            Screen.Reset();
            Xamarin.Forms.Forms.IsInitialized = false;
            Print("Process: ended");
            Boot(app);
            Launch(intent);
        }

        // The intent the home screen's icon sends: the MAIN action to the MainLauncher activity.
        public static Intent LauncherIntent()
        {
            var launcher = Package.Types.Single(t => t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true);
            return new Intent(Intent.ActionMain) { Component = launcher }.AddFlags(ActivityFlags.NewTask);
        }

        public static void Launch(Intent intent = null) => StartActivity(intent ?? LauncherIntent(), null, -1);

        // Ends the process: the main thread stops.
        public static void Stop()
        {
            Looper.MainLooper?.Quit();
            mainThread?.Join();
        }

        public static void Invoke(Action action) => Invoke<object>(() => { action(); return null; });

        // Runs the function on the main thread and waits for it.
        public static T Invoke<T>(Func<T> func)
        {
            if (Thread.CurrentThread == mainThread)
                return func();
            T result = default;
            ExceptionDispatchInfo error = null;
            using var done = new ManualResetEventSlim();
            if (!Looper.MainLooper.Enqueue(() =>
            {
                try { result = func(); }
                catch (Exception e) { error = ExceptionDispatchInfo.Capture(e); }
                finally { done.Set(); }
            }, 0))
                throw new InvalidOperationException("The app's main thread has stopped", Crash);
            while (!done.Wait(100))
                if (Crash != null)
                    throw new InvalidOperationException("The app crashed", Crash);
            error?.Throw();
            return result;
        }

        // Waits until the condition, checked on the main thread, holds; false on timeout.
        public static bool WaitUntil(Func<bool> condition, TimeSpan timeout)
        {
            var end = DateTime.UtcNow + timeout;
            while (true)
            {
                if (Invoke(condition))
                    return true;
                if (DateTime.UtcNow > end)
                    return false;
                Thread.Sleep(20);
            }
        }

        // The system back button: closes the top dialog, else goes to the top activity.
        public static void Back() => Invoke(() =>
        {
            var dialog = OpenDialogs.LastOrDefault();
            if (dialog != null)
                dialog.Answer(dialog.Buttons.Last());
            else
                TopActivity?.OnBackPressed();
        });

        // A push message arrives: FCM hands it to the app's messaging service on a worker thread.
        public static Task ReceivePush(IDictionary<string, string> data) =>
            Messaging(s => s.OnMessageReceived(new RemoteMessage(data)));

        // FCM replaces the device's push token (e.g. after the app's data was cleared) and tells the app.
        public static Task RenewPushToken()
        {
            var token = FirebaseMessaging.Instance.Token = Guid.NewGuid().ToString("N") + ":APA91b" + Guid.NewGuid().ToString("N");
            return Messaging(s => s.OnNewToken(token));
        }

        // FCM dropped messages it kept too long for an offline device and tells the app.
        public static Task DropPushMessages() => Messaging(s => s.OnDeletedMessages());

        // The user switches the app's do-not-disturb access in the system settings.
        public static void SetNotificationPolicyAccess(bool granted) => Invoke(() =>
        {
            if (NotificationManager.IsNotificationPolicyAccessGranted == granted)
                return;
            NotificationManager.IsNotificationPolicyAccessGranted = granted;
            Print($"Settings: do-not-disturb access {(granted ? "allowed" : "denied")}");
            SendBroadcast(new Intent(PolicyAccessChanged));
        });

        // The user turns do-not-disturb on or off.
        public static void SetInterruptionFilter(InterruptionFilter filter) => NotificationManager.UserSetInterruptionFilter(filter);

        public static void Print(string line)
        {
            line = line.Replace("\r", "").Replace("\n", "\\n");
            lock (lines)
                lines.Add(line);
            Console.WriteLine(line);
        }

        // Prints what now fills the screen, when that changed.
        static void ShowScreen(string line)
        {
            if (line == lastScreen)
                return;
            lastScreen = line;
            Print(line);
        }

        internal static void ShowToast(string text, Android.Widget.ToastLength duration) => Print($"Toast: {text}");

        /// <summary>
        /// Only the notification and audio services are known here, and any other name gives null;
        /// Android returns the matching system service for each name it defines.
        /// </summary>
        internal static Java.Lang.Object GetSystemService(string name) => name switch
        {
            Context.NotificationService => NotificationManager,
            Context.AudioService => AudioManager,
            _ => null,
        };

        internal static void OpenDialog(Dialog dialog)
        {
            lock (dialogs)
                dialogs.Add(dialog);
            Print(dialog.ToString());
        }

        internal static bool CloseDialog(Dialog dialog)
        {
            lock (dialogs)
                return dialogs.Remove(dialog);
        }

        static void Post(Action action)
        {
            if (Looper.MainLooper?.Enqueue(action, 0) != true)
                throw new InvalidOperationException("The app's main thread is not running");
        }

        static IEnumerable<(Type Type, IntentFilterAttribute Filter)> Filters<TBase>() =>
            Package.Types.Where(t => typeof(TBase).IsAssignableFrom(t) && !t.IsAbstract)
                .SelectMany(t => t.GetCustomAttributes<IntentFilterAttribute>().Select(f => (t, f)));

        /// <summary>
        /// Only the action, data scheme and data host are compared here; Android also matches
        /// categories and data types, and an implicit activity start also needs the DEFAULT
        /// category in the filter.
        /// </summary>
        static bool Matches(IntentFilterAttribute filter, Intent intent) =>
            filter.Actions.Contains(intent.Action) &&
            (filter.DataScheme == null || filter.DataScheme == intent.Data?.Scheme) &&
            (filter.DataHost == null || filter.DataHost == intent.Data?.Host);

        static Type Resolve<TBase>(Intent intent) =>
            intent.Component ?? Filters<TBase>().FirstOrDefault(f => Matches(f.Filter, intent)).Type;

        // Activities ---------------------------------------------------------------------------

        internal static void StartActivity(Intent intent, Activity resultTo, int requestCode)
        {
            var type = Resolve<Activity>(intent);
            if (type == null)
            {
                if (intent.Action == Android.Provider.Settings.ActionNotificationPolicyAccessSettings)
                {
                    Post(() => OpenPolicySettings(resultTo, requestCode));
                    return;
                }
                // Android throws ActivityNotFoundException here, while this stub throws
                // InvalidOperationException with that name in its message.
                throw new InvalidOperationException($"ActivityNotFoundException: No Activity found to handle {intent}");
            }
            Post(() => StartActivity(type, intent, resultTo, requestCode));
        }

        static void StartActivity(Type type, Intent intent, Activity resultTo, int requestCode)
        {
            var attr = type.GetCustomAttribute<ActivityAttribute>();
            var singleTop = attr?.LaunchMode == LaunchMode.SingleTop || (intent.Flags & ActivityFlags.SingleTop) != 0;
            List<ActivityRecord> snapshot;
            lock (gate)
                snapshot = stack.ToList();
            if ((intent.Flags & (ActivityFlags.NewTask | ActivityFlags.ClearTask)) == (ActivityFlags.NewTask | ActivityFlags.ClearTask))
            {
                foreach (var r in Enumerable.Reverse(snapshot))
                    Destroy(r);
            }
            else if ((intent.Flags & ActivityFlags.ClearTop) != 0 && snapshot.FindLastIndex(r => r.Activity.GetType() == type) is var at && at >= 0)
            {
                foreach (var r in Enumerable.Reverse(snapshot.Skip(at + 1)))
                    Destroy(r);
                if (!singleTop)
                    Destroy(snapshot[at]);
            }
            var top = stack.LastOrDefault();
            if (singleTop && top?.Activity.GetType() == type)
            {
                Pause(top);
                top.Activity.PerformNewIntent(intent);
                Resume(top);
                return;
            }
            var record = new ActivityRecord
            {
                Activity = (Activity)Activator.CreateInstance(type),
                ResultTo = resultTo,
                RequestCode = requestCode,
            };
            record.Activity.Intent = intent;
            if (top != null)
                Pause(top);
            lock (gate)
                stack.Add(record);
            record.Activity.PerformCreate(null);
            if (!stack.Contains(record))
                return; // finished in OnCreate
            record.Activity.PerformStart();
            Resume(record);
            if (top != null)
                StopActivity(top);
        }

        internal static void Finish(Activity activity) => Post(() =>
        {
            var record = stack.FirstOrDefault(r => r.Activity == activity);
            if (record == null)
                return;
            var wasTop = record == stack.Last();
            Pause(record);
            lock (gate)
                stack.Remove(record);
            var below = wasTop ? stack.LastOrDefault() : null;
            if (record.ResultTo != null && record.RequestCode >= 0)
                record.ResultTo.PerformActivityResult(record.RequestCode, Result.Canceled, null);
            if (below != null)
                Resume(below);
            Destroy(record);
            if (stack.Count == 0)
                ShowScreen("Screen: (home)");
        });

        internal static void FinishAll() => Post(() =>
        {
            foreach (var r in Enumerable.Reverse(stack.ToList()))
                Destroy(r);
            ShowScreen("Screen: (home)");
        });

        static void Resume(ActivityRecord r)
        {
            if (r.Resumed)
                return;
            if (r.Stopped)
            {
                r.Stopped = false;
                r.Activity.PerformStart();
            }
            r.Resumed = true;
            r.Activity.PerformResume();
            ShowScreen($"Activity: {r.Activity.GetType().Name}");
        }

        static void Pause(ActivityRecord r)
        {
            if (!r.Resumed)
                return;
            r.Resumed = false;
            r.Activity.PerformPause();
        }

        static void StopActivity(ActivityRecord r)
        {
            Pause(r);
            if (r.Stopped)
                return;
            r.Stopped = true;
            r.Activity.PerformStop();
        }

        static void Destroy(ActivityRecord r)
        {
            StopActivity(r);
            lock (gate)
                stack.Remove(r);
            r.Activity.IsFinishing = true;
            r.Activity.PerformDestroy();
        }

        // The system's do-not-disturb access screen: it covers the app until the user leaves it.
        static void OpenPolicySettings(Activity resultTo, int requestCode)
        {
            var top = stack.LastOrDefault();
            if (top != null)
                StopActivity(top);
            lastScreen = null;
            OpenDialog(new Dialog("Settings", "Do Not Disturb access", Package.Label, new[] { "Allow", "Deny", "Back" }, (button, _) =>
            {
                if (button != "Back")
                    SetNotificationPolicyAccess(button == "Allow");
                if (resultTo != null && requestCode >= 0)
                    resultTo.PerformActivityResult(requestCode, Result.Canceled, null);
                var back = stack.LastOrDefault();
                if (back != null)
                    Resume(back);
            }));
        }

        // Services -----------------------------------------------------------------------------

        internal static void StartService(Intent intent)
        {
            var type = Resolve<Service>(intent) ?? throw new InvalidOperationException($"Unable to start service {intent}: not found");
            Post(() => Start(type).Service.OnStartCommand(intent, 0, services[type].LastStartId));
        }

        static ServiceRecord Start(Type type)
        {
            if (!services.TryGetValue(type, out var record))
            {
                record = new ServiceRecord { Service = (Service)Activator.CreateInstance(type) };
                lock (gate)
                    services[type] = record;
                record.Service.OnCreate();
            }
            record.LastStartId++;
            return record;
        }

        internal static void StartForeground(Service service, int id, Notification notification)
        {
            NotificationManager.Notify(id, notification);
            lock (gate)
                if (services.TryGetValue(service.GetType(), out var record) && record.Service == service)
                    record.ForegroundId = id;
        }

        internal static void StopForeground(Service service, bool removeNotification)
        {
            var id = 0;
            lock (gate)
            {
                if (services.TryGetValue(service.GetType(), out var record) && record.Service == service)
                {
                    id = record.ForegroundId;
                    record.ForegroundId = 0;
                }
            }
            if (removeNotification && id != 0)
                NotificationManager.Cancel(id);
        }

        // Stops the service unless a later start came in; its OnDestroy follows on the main thread.
        internal static bool StopService(Service service, int startId)
        {
            lock (gate)
            {
                if (!services.TryGetValue(service.GetType(), out var record) || record.Service != service ||
                    (startId >= 0 && startId != record.LastStartId))
                    return false;
                services.Remove(service.GetType());
                if (record.ForegroundId != 0)
                    NotificationManager.Cancel(record.ForegroundId);
            }
            Post(service.OnDestroy);
            return true;
        }

        static Task Messaging(Action<FirebaseMessagingService> deliver)
        {
            var type = Package.Types.FirstOrDefault(t => typeof(FirebaseMessagingService).IsAssignableFrom(t) &&
                t.GetCustomAttributes<IntentFilterAttribute>().Any(f => f.Actions.Contains(MessagingEvent)));
            if (type == null)
                return Task.CompletedTask;
            var record = Invoke(() => Start(type));
            var startId = record.LastStartId;
            return Task.Run(() =>
            {
                lock (record)
                {
                    try
                    {
                        deliver((FirebaseMessagingService)record.Service);
                    }
                    catch (Exception e)
                    {
                        Console.Error.WriteLine($"FATAL EXCEPTION: Firebase-Messaging-Intent-Handle\n{e}");
                        // In this stub the exception only faults the Task that the caller gets
                        // back, whereas on Android an exception that escapes the messaging
                        // handler's thread ends the app's process.
                        throw;
                    }
                    finally
                    {
                        Post(() => StopService(record.Service, startId));
                    }
                }
            });
        }

        // Broadcasts ---------------------------------------------------------------------------

        internal static void SendBroadcast(Intent intent)
        {
            // Android sends the change of do-not-disturb access to registered receivers alone.
            if (intent.Action != PolicyAccessChanged)
                foreach (var (type, _) in Filters<BroadcastReceiver>().Where(f => Matches(f.Filter, intent)))
                    if (type.GetCustomAttribute<BroadcastReceiverAttribute>()?.Enabled != false)
                        Post(() => ((BroadcastReceiver)Activator.CreateInstance(type)).OnReceive(Android.App.Application.Context, intent));
            List<BroadcastReceiver> registered;
            lock (gate)
                registered = receivers.Where(r => r.Filter.Action == intent.Action).Select(r => r.Receiver).ToList();
            foreach (var receiver in registered)
                Post(() => receiver.OnReceive(Android.App.Application.Context, intent));
        }

        internal static void RegisterReceiver(BroadcastReceiver receiver, IntentFilter filter)
        {
            lock (gate)
                receivers.Add((receiver, filter));
        }

        internal static void UnregisterReceiver(BroadcastReceiver receiver)
        {
            lock (gate)
                receivers.RemoveAll(r => r.Receiver == receiver);
        }
    }
}
