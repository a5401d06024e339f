// Part of the Android stand-in: Android.App — the component attributes, Activity, Application,
// Service, dialogs, notifications and the keyguard, each doing plainly what the phone does.
using System;
using System.Collections.Generic;
using System.Reflection;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Views;
using StandIn;

namespace Android.App
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Label { get; set; }

        public string Theme { get; set; }

        public string Icon { get; set; }

        public bool MainLauncher { get; set; }

        public bool NoHistory { get; set; }

        public ScreenOrientation ScreenOrientation { get; set; }

        public LaunchMode LaunchMode { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ApplicationAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ServiceAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BroadcastReceiverAttribute : Attribute
    {
        public string Permission { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class MetaDataAttribute : Attribute
    {
        public MetaDataAttribute(string name)
        {
            this.Name = name;
        }

        public string Name { get; }

        public string Resource { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class IntentFilterAttribute : Attribute
    {
        public IntentFilterAttribute(string[] actions)
        {
            this.Actions = actions;
        }

        public string[] Actions { get; }

        public string[] Categories { get; set; }

        public string DataScheme { get; set; }

        public string[] DataSchemes { get; set; }

        public string DataHost { get; set; }

        public string DataPathPrefix { get; set; }

        public bool AutoVerify { get; set; }
    }

    public enum Result
    {
        Canceled = 0,
        FirstUser = 1,
        Ok = -1,
    }

    public enum ActionBarNavigationMode
    {
        Standard = 0,
        List = 1,
        Tabs = 2,
    }

    public class Application : ContextWrapper
    {
        public Application(IntPtr handle, Android.Runtime.JniHandleOwnership transfer)
        {
        }

        /// <summary>The running app's Application object.</summary>
        public static Context Context => Device.Current.Application;

        public virtual void OnCreate()
        {
        }
    }

    public class Service : ContextWrapper
    {
    }

    public class Activity : ContextWrapper
    {
        private readonly Dictionary<int, Dialog> managedDialogs = new Dictionary<int, Dialog>();
        private Android.Views.Menu optionsMenu;
        private bool noTitle;

        public Activity()
        {
            this.Window = new Window(this);
        }

        public Intent Intent { get; set; }

        public Window Window { get; }

        public MenuInflater MenuInflater => new MenuInflater(this);

        internal Device.Record Record { get; set; }

        internal bool Finishing { get; set; }

        public bool IsFinishing => this.Finishing;

        internal View ContentView { get; private set; }

        internal bool ShowsWhenLocked => (this.Window.Flags & WindowManagerFlags.ShowWhenLocked) != 0;

        /// <summary>The activity's label (the app's when it has none); none without a title bar.</summary>
        internal string Title
        {
            get
            {
                string label = this.GetType().GetCustomAttribute<ActivityAttribute>()?.Label;
                return this.noTitle || label == string.Empty ? null : Device.Current.App.Text(label) ?? Device.Current.App.Label;
            }
        }

        public void SetContentView(int layoutResId)
        {
            this.ContentView = Device.Current.App.Inflate(layoutResId, this);
        }

        public T FindViewById<T>(int id) where T : View
        {
            return this.ContentView?.FindViewById<T>(id);
        }

        public View FindViewById(int id)
        {
            return this.ContentView?.FindViewById(id);
        }

        public bool RequestWindowFeature(WindowFeatures feature)
        {
            // Each call keeps only whether this feature is NoTitle, so a later call with any other
            // feature brings the title back; on Android, requested features add up.
            this.noTitle = feature == WindowFeatures.NoTitle;
            return true;
        }

        /// <summary>Runs at once on the main thread; from another thread it is queued.</summary>
        public void RunOnUiThread(Action action)
        {
            Device.Current.RunOnMain(action);
        }

        public void StartActivityForResult(Intent intent, int requestCode)
        {
            Device.Current.StartActivity(intent, this, requestCode);
        }

        public virtual void Finish()
        {
            Device.Current.Finish(this);
        }

        /// <summary>OnCreateDialog(id) is asked the first time for each id; the dialog is kept.</summary>
        public void ShowDialog(int id)
        {
            if (!this.managedDialogs.TryGetValue(id, out Dialog dialog))
            {
                dialog = this.OnCreateDialog(id);
                // A null from OnCreateDialog is stored too, so that id is never asked again;
                // Android keeps nothing for a null dialog and asks again on the next ShowDialog.
                this.managedDialogs[id] = dialog;
            }

            dialog?.Show();
        }

        public virtual bool OnCreateOptionsMenu(IMenu menu)
        {
            return true;
        }

        public virtual bool OnOptionsItemSelected(IMenuItem item)
        {
            return false;
        }

        public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults)
        {
        }

        protected virtual Dialog OnCreateDialog(int id)
        {
            return null;
        }

        protected virtual void OnCreate(Bundle savedInstanceState)
        {
        }

        /// <summary>The first app activity to start brings the app to the foreground (ProcessLifecycleOwner).</summary>
        protected virtual void OnStart()
        {
            Device.Current.ActivityStarted(true);
        }

        protected virtual void OnResume()
        {
        }

        protected virtual void OnPause()
        {
        }

        protected virtual void OnStop()
        {
            Device.Current.ActivityStarted(false);
        }

        protected virtual void OnDestroy()
        {
        }

        protected virtual void OnNewIntent(Intent intent)
        {
        }

        protected virtual void OnActivityResult(int requestCode, Result resultCode, Intent data)
        {
        }

        internal Android.Views.Menu OptionsMenu()
        {
            if (this.optionsMenu == null)
            {
                this.optionsMenu = new Android.Views.Menu();
                this.OnCreateOptionsMenu(this.optionsMenu);
            }

            return this.optionsMenu;
        }

        internal void PerformCreate()
        {
            // A null bundle is always passed, so no saved state reaches OnCreate, unlike Android
            // when an activity is recreated.
            this.OnCreate(null);
        }

        internal virtual void PerformStart()
        {
            this.OnStart();
        }

        internal virtual void PerformResume()
        {
            this.OnResume();
        }

        internal virtual void PerformPause()
        {
            this.OnPause();
        }

        internal void PerformStop()
        {
            this.OnStop();
        }

        internal virtual void PerformDestroy()
        {
            this.OnDestroy();
        }

        internal void PerformNewIntent(Intent intent)
        {
            this.OnNewIntent(intent);
        }

        internal void PerformActivityResult(int requestCode, Result resultCode, Intent data)
        {
            this.OnActivityResult(requestCode, resultCode, data);
        }
    }

    public class Dialog : Java.Lang.Object
    {
        internal Dialog(Context context)
        {
            this.Owner = context as Activity ?? Device.Current.TopActivity;
        }

        public bool IsShowing { get; private set; }

        internal Activity Owner { get; }

        internal string Title { get; set; }

        internal string Message { get; set; }

        internal View ContentView { get; set; }

        internal bool Cancelable { get; set; } = true;

        internal List<DialogButton> Buttons { get; } = new List<DialogButton>();

        /// <summary>Runs when the dialog closes (a DialogFragment then removes itself).</summary>
        internal Action Dismissed { get; set; }

        public void Show()
        {
            this.IsShowing = true;
            Device.Current.RunOnMain(() =>
            {
                if (this.IsShowing && !Device.Current.Dialogs.Contains(this))
                {
                    Device.Current.Dialogs.Add(this);
                }
            });
        }

        public void Dismiss()
        {
            this.IsShowing = false;
            Device.Current.RunOnMain(() =>
            {
                if (Device.Current.Dialogs.Remove(this))
                {
                    this.Dismissed?.Invoke();
                }
            });
        }

        public void Cancel()
        {
            // Cancel only dismisses here; Android also runs the dialog's cancel listener.
            this.Dismiss();
        }

        /// <summary>A button runs its handler, then the dialog closes.</summary>
        internal void Click(DialogButton button)
        {
            button.Handler?.Invoke(this, new DialogClickEventArgs(button.Which));
            this.Dismiss();
        }

        internal void SetButton(int which, string text, EventHandler<DialogClickEventArgs> handler)
        {
            this.Buttons.RemoveAll(b => b.Which == which);
            this.Buttons.Add(new DialogButton { Which = which, Text = text, Handler = handler });
        }

        internal sealed class DialogButton
        {
            public int Which;
            public string Text;
            public EventHandler<DialogClickEventArgs> Handler;
        }
    }

    public class AlertDialog : Dialog
    {
        private AlertDialog(Context context) : base(context)
        {
        }

        public void SetTitle(string title)
        {
            this.Title = title;
        }

        public void SetMessage(string message)
        {
            this.Message = message;
        }

        public void SetButton(string text, EventHandler<DialogClickEventArgs> handler)
        {
            this.SetButton(-1, text, handler);
        }

        public void SetButton2(string text, EventHandler<DialogClickEventArgs> handler)
        {
            this.SetButton(-2, text, handler);
        }

        public class Builder
        {
            private readonly AlertDialog dialog;

            public Builder(Context context)
            {
                this.dialog = new AlertDialog(context);
            }

            public Builder SetTitle(string title)
            {
                this.dialog.Title = title;
                return this;
            }

            public Builder SetMessage(string message)
            {
                this.dialog.Message = message;
                return this;
            }

            public Builder SetCancelable(bool cancelable)
            {
                this.dialog.Cancelable = cancelable;
                return this;
            }

            public Builder SetView(View view)
            {
                this.dialog.ContentView = view;
                return this;
            }

            public Builder SetPositiveButton(string text, EventHandler<DialogClickEventArgs> handler)
            {
                this.dialog.SetButton(-1, text, handler);
                return this;
            }

            public Builder SetNegativeButton(string text, EventHandler<DialogClickEventArgs> handler)
            {
                this.dialog.SetButton(-2, text, handler);
                return this;
            }

            public AlertDialog Create()
            {
                // The same dialog is returned on every call; Android's Builder.create builds a new
                // AlertDialog each time.
                return this.dialog;
            }

            public AlertDialog Show()
            {
                this.dialog.Show();
                return this.dialog;
            }
        }
    }

    [Flags]
    public enum PendingIntentFlags
    {
        OneShot = 0x40000000,
    }

    public sealed class PendingIntent : Java.Lang.Object
    {
        private PendingIntent(Intent intent)
        {
            this.Intent = intent;
        }

        internal Intent Intent { get; }

        public static PendingIntent GetActivity(Context context, int requestCode, Intent intent, PendingIntentFlags flags)
        {
            // The request code and flags are ignored, so OneShot has no effect and two intents are
            // never told apart by request code, as Android does.
            return new PendingIntent(intent);
        }
    }

    public sealed class Notification : Java.Lang.Object
    {
        internal string ChannelId;
        internal string Title;
        internal string Text;
        internal PendingIntent ContentIntent;
        internal bool AutoCancel;
    }

    public enum NotificationImportance
    {
        Default = 3,
    }

    public sealed class NotificationChannel : Java.Lang.Object
    {
        public NotificationChannel(string id, string name, NotificationImportance importance)
        {
            // The name, importance and description are not kept; only the id reaches the phone
            // state.
            this.Id = id;
        }

        internal string Id { get; }

        public string Description { get; set; }
    }

    public sealed class NotificationManager : Java.Lang.Object
    {
        public void CreateNotificationChannel(NotificationChannel channel)
        {
            if (!Device.Current.State.NotificationChannels.Contains(channel.Id))
            {
                // A channel is stored once by id; a later call with new settings changes nothing,
                // whereas Android updates the existing channel's name and description.
                Device.Current.State.NotificationChannels.Add(channel.Id);
                Device.Current.SaveState();
            }
        }

        public void Notify(int id, Notification notification)
        {
            Device.Current.Notify(id, notification);
        }
    }

    public sealed class KeyguardManager : Java.Lang.Object
    {
        internal const string ActionConfirmDeviceCredential = "android.app.action.CONFIRM_DEVICE_CREDENTIAL";

        /// <summary>True while the phone has a screen lock.</summary>
        public bool IsKeyguardSecure => Device.Current.State.LockPassword != null;

        /// <summary>The confirm-screen-lock intent; null when the phone has no lock.</summary>
        public Intent CreateConfirmDeviceCredentialIntent(string title, string description)
        {
            if (!this.IsKeyguardSecure)
            {
                return null;
            }

            var intent = new Intent(ActionConfirmDeviceCredential);
            // Only the title goes into the intent; Android also carries the description and aims
            // the intent at the system's lock screen.
            intent.PutExtra("title", title);
            return intent;
        }
    }
}
