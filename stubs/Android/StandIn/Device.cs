// Part of the Android stand-in: the phone itself. It boots the app, keeps the one back stack of
// activities and external screens, the open dialogs, the permission prompt, the notification tray
// and what happened outside the app, and runs all of it on its main thread.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Views;

namespace StandIn
{
    public sealed partial class Device
    {
        internal const string BrowserName = "Browser";

        private static readonly Dictionary<string, string> SystemScreens = new Dictionary<string, string>
        {
            { Intent.ActionChooser, "Share chooser" },
            { Android.Provider.Settings.ActionIgnoreBatteryOptimizationSettings, "Battery optimization settings" },
            { Android.App.Admin.DevicePolicyManager.ActionAddDeviceAdmin, "Device admin activation" },
            { Android.App.Admin.DevicePolicyManager.ActionSetNewPassword, "Set new password" },
            { Android.App.Admin.DevicePolicyManager.ActionStartEncryption, "Start encryption" },
            { Android.Security.KeyChain.ActionInstall, "Certificate installer" },
            { Android.App.KeyguardManager.ActionConfirmDeviceCredential, "Confirm screen lock" },
        };

        private readonly List<Record> stack = new List<Record>();
        private readonly List<string> events = new List<string>();
        private int started;
        private bool background;

        public Device(Assembly app, string dataFolder)
        {
            this.AppAssembly = app;
            this.DataFolder = Path.GetFullPath(dataFolder);
        }

        public static Device Current { get; private set; }

        public string DataFolder { get; }

        public Assembly AppAssembly { get; }

        public AppPackage App { get; private set; }

        public DeviceState State { get; private set; }

        public string HomeFolder => Path.Combine(this.DataFolder, "home");

        public string ExternalStorage => Path.Combine(this.DataFolder, "sdcard");

        internal MainThread Main { get; private set; }

        internal Application Application { get; private set; }

        internal Context BaseContext { get; private set; }

        internal List<Dialog> Dialogs { get; } = new List<Dialog>();

        internal PermissionPrompt Prompt { get; private set; }

        internal ContextMenuRecord ContextMenu { get; set; }

        internal List<TrayItem> Tray { get; } = new List<TrayItem>();

        internal List<object> LifecycleObservers { get; } = new List<object>();

        internal int WakeLocks { get; set; }

        /// <summary>The activity on top, or null when the top is an external screen or nothing.</summary>
        public Activity TopActivity => this.stack.Count == 0 || this.background ? null : this.stack[this.stack.Count - 1].Activity;

        /// <summary>The external screen on top (browser, system settings...), or null.</summary>
        public string TopScreen => this.stack.Count == 0 || this.background ? null : this.stack[this.stack.Count - 1].Screen;

        /// <summary>Creates the phone's folders, sets HOME as Xamarin's Personal folder, starts the app's Application.</summary>
        public void Boot()
        {
            Current = this;
            Directory.CreateDirectory(Path.Combine(this.HomeFolder, "Documents"));
            Directory.CreateDirectory(this.ExternalStorage);
            Directory.CreateDirectory(Path.Combine(this.DataFolder, "shared_prefs"));
            Directory.CreateDirectory(Path.Combine(this.DataFolder, "system", "bin"));
            System.Environment.SetEnvironmentVariable("HOME", this.HomeFolder);
            this.State = DeviceState.Load(Path.Combine(this.DataFolder, "device.json"));
            this.App = new AppPackage(this.AppAssembly);
            this.Main = new MainThread(this.Crash);
            this.BaseContext = new AppContext();
            this.Run(() =>
            {
                this.Application = (Application)Activator.CreateInstance(this.App.ApplicationType, IntPtr.Zero, Android.Runtime.JniHandleOwnership.DoNotTransfer);
                this.Application.OnCreate();
            });
        }

        internal void SaveState()
        {
            this.State.Save(Path.Combine(this.DataFolder, "device.json"));
        }

        internal void Event(string text)
        {
            lock (this.events)
            {
                this.events.Add(text);
            }
        }

        internal void RunOnMain(Action action)
        {
            if (this.Main.IsCurrent)
            {
                action();
            }
            else
            {
                this.Main.Post(action);
            }
        }

        /// <summary>An exception that escaped the app on the main thread ends it, as on a phone.</summary>
        private void Crash(Exception exception)
        {
            // On a phone, an uncaught exception ends the whole process. Here the back stack,
            // dialogs, prompt and context menu are dropped without lifecycle calls. The
            // Application object, static fields and tray stay as they were, so a later Launch runs
            // without a new Application.OnCreate.
            this.Event("TAC Mobile has stopped: " + exception);
            foreach (Record record in this.stack.ToList())
            {
                this.stack.Remove(record);
            }

            this.Dialogs.Clear();
            this.Prompt = null;
            this.ContextMenu = null;
            this.started = 0;
        }

        #region Activities

        /// <summary>Resolves the intent now (ActivityNotFoundException as on a phone) and queues the start.</summary>
        internal void StartActivity(Intent intent, Activity requester, int requestCode)
        {
            Type type = intent.ComponentType;
            string screen = null;
            if (type == null)
            {
                type = this.ResolveAppActivity(intent);
                if (type == null)
                {
                    screen = this.ResolveScreen(intent) ?? throw new ActivityNotFoundException("No Activity found to handle " + intent);
                }
            }
            else if (!this.App.Activities.Contains(type))
            {
                throw new ActivityNotFoundException("Unable to find explicit activity class " + type.FullName);
            }

            this.Main.Post(() =>
            {
                if (screen != null)
                {
                    this.OpenScreen(screen, intent, requester, requestCode);
                }
                else
                {
                    this.Launch(type, intent, requester, requestCode);
                }
            });
        }

        /// <summary>The app activity whose intent filter takes this VIEW intent's scheme, host and path.</summary>
        internal Type ResolveAppActivity(Intent intent)
        {
            Android.Net.Uri data = intent.Data;
            if (intent.Action != Intent.ActionView || data == null)
            {
                return null;
            }

            foreach (Type type in this.App.Activities)
            {
                foreach (IntentFilterAttribute filter in type.GetCustomAttributes<IntentFilterAttribute>())
                {
                    string[] schemes = filter.DataSchemes ?? (filter.DataScheme == null ? new string[0] : new[] { filter.DataScheme });
                    // Categories are not compared here. Android delivers an implicit startActivity
                    // only to filters that list CATEGORY_DEFAULT.
                    if (filter.Actions.Contains(intent.Action) &&
                        schemes.Contains(data.Scheme, StringComparer.OrdinalIgnoreCase) &&
                        (filter.DataHost == null || string.Equals(filter.DataHost, data.Host, StringComparison.OrdinalIgnoreCase)) &&
                        (filter.DataPathPrefix == null || (data.Path ?? string.Empty).StartsWith(filter.DataPathPrefix, StringComparison.Ordinal)))
                    {
                        return type;
                    }
                }
            }

            return null;
        }

        /// <summary>The external screen for a system action, or the installed app (a browser for http and https) that takes a VIEW intent's scheme.</summary>
        internal string ResolveScreen(Intent intent)
        {
            if (intent.Action != null && SystemScreens.TryGetValue(intent.Action, out string name))
            {
                return name;
            }

            string scheme = intent.Action == Intent.ActionView ? intent.Data?.Scheme : null;
            if (scheme == null)
            {
                return null;
            }

            if (scheme.Equals("http", StringComparison.OrdinalIgnoreCase) || scheme.Equals("https", StringComparison.OrdinalIgnoreCase))
            {
                return BrowserName;
            }

            return this.State.Apps.Where(app => string.Equals(app.Value.Scheme, scheme, StringComparison.OrdinalIgnoreCase)).Select(app => app.Key).FirstOrDefault();
        }

        private Record Top => this.stack.Count == 0 ? null : this.stack[this.stack.Count - 1];

        private void Launch(Type type, Intent intent, Activity requester, int requestCode)
        {
            this.background = false;
            ActivityAttribute info = type.GetCustomAttribute<ActivityAttribute>();
            List<Record> cleared = new List<Record>();
            if ((intent.Flags & ActivityFlags.ClearTask) != 0 && (intent.Flags & ActivityFlags.NewTask) != 0)
            {
                cleared.AddRange(this.stack);
            }

            Record existing = this.stack.LastOrDefault(r => r.Activity != null && r.Activity.GetType() == type && !cleared.Contains(r));
            // Only SingleInstance reuses a running instance here. On Android, a SingleTask
            // activity already in the task, or a SingleTop one already on top, is also reused
            // through OnNewIntent; this code creates a new instance for them.
            if (existing != null && info.LaunchMode == LaunchMode.SingleInstance)
            {
                this.BringToFront(existing, intent);
                return;
            }

            if (existing != null && (intent.Flags & ActivityFlags.ClearTop) != 0)
            {
                // A standard activity is finished with everything above it and created again.
                cleared.AddRange(this.stack.Skip(this.stack.IndexOf(existing)));
            }

            Record previous = this.Top;
            if (previous?.Activity != null && previous.Resumed)
            {
                this.Pause(previous);
            }

            var activity = (Activity)Activator.CreateInstance(type);
            var record = new Record { Activity = activity, Intent = intent, Requester = requester, RequestCode = requestCode };
            activity.Record = record;
            activity.Intent = intent;
            this.stack.Add(record);
            activity.PerformCreate();
            if (!activity.Finishing)
            {
                this.Start(record);
                this.Resume(record);
            }

            foreach (Record old in cleared.AsEnumerable().Reverse())
            {
                this.Destroy(old);
            }

            if (previous != null && !cleared.Contains(previous))
            {
                this.Cover(previous);
            }
        }

        private void BringToFront(Record record, Intent intent)
        {
            Record previous = this.Top;
            if (previous == record)
            {
                if (record.Resumed)
                {
                    this.Pause(record);
                }

                record.Activity.PerformNewIntent(intent);
                this.Start(record);
                this.Resume(record);
                return;
            }

            if (previous?.Activity != null && previous.Resumed)
            {
                this.Pause(previous);
            }

            this.stack.Remove(record);
            this.stack.Add(record);
            record.Activity.PerformNewIntent(intent);
            this.Start(record);
            this.Resume(record);
            if (previous != null)
            {
                this.Cover(previous);
            }
        }

        /// <summary>An activity that something else now covers stops; a NoHistory one is finished.</summary>
        private void Cover(Record record)
        {
            if (record.Activity == null)
            {
                return;
            }

            this.Stop(record);
            if (record.Activity.GetType().GetCustomAttribute<ActivityAttribute>().NoHistory)
            {
                this.Destroy(record);
            }
        }

        private void OpenScreen(string screen, Intent intent, Activity requester, int requestCode)
        {
            this.background = false;
            Record previous = this.Top;
            if (previous?.Activity != null && previous.Resumed)
            {
                this.Pause(previous);
            }

            this.stack.Add(new Record { Screen = screen, Intent = intent, Requester = requester, RequestCode = requestCode });
            this.Event(DescribeScreen(screen, intent));
            if (previous != null)
            {
                this.Cover(previous);
            }
        }

        internal void Finish(Activity activity)
        {
            activity.Finishing = true;
            this.Main.Post(() =>
            {
                Record record = this.stack.FirstOrDefault(r => r.Activity == activity);
                if (record != null)
                {
                    // A finished activity always reports Canceled to its requester, and
                    // PerformActivityResult below always gets null data. Android returns the code
                    // and data the activity set with SetResult.
                    this.Remove(record, Android.App.Result.Canceled);
                }
            });
        }

        /// <summary>Takes a record off the stack; the one that comes to the top is started and resumed.</summary>
        private void Remove(Record record, Android.App.Result result)
        {
            bool wasTop = record == this.Top;
            if (record.Activity != null && record.Resumed)
            {
                this.Pause(record);
            }

            this.stack.Remove(record);
            Record top = this.Top;
            if (wasTop && top?.Activity != null && !this.background)
            {
                if (record.Requester == top.Activity && record.RequestCode >= 0)
                {
                    top.Activity.PerformActivityResult(record.RequestCode, result, null);
                }

                this.Start(top);
                this.Resume(top);
            }

            this.Destroy(record);
        }

        private void Start(Record record)
        {
            if (!record.Started && record.Activity != null && !record.Destroyed)
            {
                record.Started = true;
                record.Activity.PerformStart();
            }
        }

        private void Resume(Record record)
        {
            if (!record.Resumed && record.Activity != null && !record.Destroyed)
            {
                record.Resumed = true;
                record.Activity.PerformResume();
            }
        }

        private void Pause(Record record)
        {
            if (record.Resumed)
            {
                record.Resumed = false;
                record.Activity.PerformPause();
            }
        }

        private void Stop(Record record)
        {
            this.Pause(record);
            if (record.Started)
            {
                record.Started = false;
                record.Activity.PerformStop();
            }
        }

        private void Destroy(Record record)
        {
            this.stack.Remove(record);
            if (record.Activity == null || record.Destroyed)
            {
                return;
            }

            this.Stop(record);
            record.Destroyed = true;
            record.Activity.Finishing = true;
            this.Dialogs.RemoveAll(d => d.Owner == record.Activity);
            if (this.Prompt?.Activity == record.Activity)
            {
                this.Prompt = null;
            }

            record.Activity.PerformDestroy();
        }

        /// <summary>Called from Activity.OnStart and OnStop: ProcessLifecycleOwner's start and stop.</summary>
        internal void ActivityStarted(bool isStart)
        {
            this.started += isStart ? 1 : -1;
            // ON_START is dispatched when the count first reaches one, and ON_STOP as soon as it
            // reaches zero. Android's ProcessLifecycleOwner delays ON_STOP by a short timeout, so
            // an app that is left and reopened within that time gets no ON_STOP there.
            if ((isStart && this.started == 1) || (!isStart && this.started == 0))
            {
                Type attribute = isStart ? typeof(Android.Arch.Lifecycle.Lifecycle.Event.OnStartAttribute) : typeof(Android.Arch.Lifecycle.Lifecycle.Event.OnStopAttribute);
                foreach (object observer in this.LifecycleObservers)
                {
                    foreach (MethodInfo method in observer.GetType().GetMethods().Where(m => m.GetCustomAttribute(attribute) != null))
                    {
                        method.Invoke(observer, null);
                    }
                }
            }
        }

        /// <summary>True while at least one app activity is started (the app is in the foreground).</summary>
        public bool IsForeground => this.started > 0;

        #endregion

        #region Permissions

        internal Permission CheckPermission(string permission)
        {
            return this.State.GrantedPermissions.Contains(permission) ||
                   (this.App.Permissions.Contains(permission) && !IsDangerous(permission))
                ? Permission.Granted
                : Permission.Denied;
        }

        private static bool IsDangerous(string permission)
        {
            // Only the two external storage permissions count as dangerous here, so any other
            // declared permission is granted without a prompt. Android also treats camera,
            // location, contacts, microphone and other groups as runtime permissions that need the
            // user's consent.
            return permission == Android.Manifest.Permission.ReadExternalStorage || permission == Android.Manifest.Permission.WriteExternalStorage;
        }

        /// <summary>Declared dangerous permissions not yet granted are asked for in one prompt; the rest are answered at once.</summary>
        internal void RequestPermissions(Activity activity, string[] permissions, int requestCode)
        {
            string[] ask = permissions.Where(p => IsDangerous(p) && this.App.Permissions.Contains(p) && this.CheckPermission(p) != Permission.Granted).ToArray();
            this.Main.Post(() =>
            {
                var prompt = new PermissionPrompt { Activity = activity, Permissions = permissions, Asked = ask, RequestCode = requestCode };
                if (ask.Length == 0)
                {
                    this.AnswerPrompt(prompt, false);
                    return;
                }

                this.Prompt = prompt;
                Record record = this.stack.FirstOrDefault(r => r.Activity == activity);
                if (record != null)
                {
                    this.Pause(record);
                }
            });
        }

        private void AnswerPrompt(PermissionPrompt prompt, bool allow)
        {
            if (allow)
            {
                this.State.GrantedPermissions.AddRange(prompt.Asked.Except(this.State.GrantedPermissions));
                this.SaveState();
            }

            this.Prompt = null;
            Permission[] results = prompt.Permissions.Select(this.CheckPermission).ToArray();
            prompt.Activity.OnRequestPermissionsResult(prompt.RequestCode, prompt.Permissions, results);
            Record record = this.stack.FirstOrDefault(r => r.Activity == prompt.Activity);
            if (record != null && record == this.Top && !this.background)
            {
                this.Resume(record);
            }
        }

        #endregion

        #region Services and notifications

        /// <summary>Creates the app's service whose intent filter takes the action, as Android binds it.</summary>
        internal object CreateService(string action)
        {
            Type type = this.App.Services.FirstOrDefault(t => t.GetCustomAttributes<IntentFilterAttribute>().Any(f => f.Actions.Contains(action)));
            // The service is only constructed: no OnCreate runs, and each call makes a new
            // instance. Android creates a service once, calls OnCreate, and keeps that instance
            // while it runs.
            return type == null ? null : Activator.CreateInstance(type);
        }

        /// <summary>A notification shows only on a channel the app created.</summary>
        internal void Notify(int id, Notification notification)
        {
            if (!this.State.NotificationChannels.Contains(notification.ChannelId))
            {
                this.Event("notification dropped: no channel \"" + notification.ChannelId + "\"");
                return;
            }

            this.RunOnMain(() =>
            {
                this.Tray.RemoveAll(t => t.Id == id && t.Intent == null);
                this.Tray.Add(new TrayItem { Id = id, Title = notification.Title, Text = notification.Text, Pending = notification.ContentIntent, AutoCancel = notification.AutoCancel });
            });
        }

        #endregion

        internal static string DescribeScreen(string screen, Intent intent)
        {
            string text = screen + " opened";
            if (intent.Data != null)
            {
                text += " " + intent.Data;
            }

            if (intent.Action == Intent.ActionChooser && intent.Extras?.Get(Intent.ExtraIntent) is Intent shared)
            {
                text += ": share " + shared.Type + " " + (shared.Extras?.Get(Intent.ExtraStream) ?? shared.Data);
            }
            else if (intent.Extras != null && intent.Extras.KeySet().Count > 0)
            {
                text += " (" + string.Join(", ", intent.Extras.KeySet().Select(k => k + "=" + Shorten(intent.Extras.Get(k)))) + ")";
            }

            return text;
        }

        private static string Shorten(object value)
        {
            string text = value is byte[] bytes ? bytes.Length + " bytes" : Convert.ToString(value);
            return text.Length > 60 ? text.Substring(0, 57) + "..." : text;
        }

        internal sealed class Record
        {
            public Activity Activity;
            public string Screen;
            public Intent Intent;
            public Activity Requester;
            public int RequestCode = -1;
            public bool Started;
            public bool Resumed;
            public bool Destroyed;
        }

        internal sealed class PermissionPrompt
        {
            public Activity Activity;
            public string[] Permissions;
            public string[] Asked;
            public int RequestCode;
        }

        internal sealed class ContextMenuRecord
        {
            public Android.Support.V4.App.Fragment Owner;
            public Android.Views.Menu Menu;
        }

        internal sealed class TrayItem
        {
            public int Id;
            public string Title;
            public string Text;
            public PendingIntent Pending;
            public Intent Intent;
            public bool AutoCancel;
        }

        /// <summary>The app's base context: what Application, services and receivers are given.</summary>
        private sealed class AppContext : Context
        {
        }
    }
}
