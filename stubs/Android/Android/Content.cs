// Part of the Android stand-in: Android.Content — contexts, intents, shared preferences, the
// package manager and resources, as the phone keeps them for TAC Mobile.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Android.App;
using Android.Content.PM;
using Android.Content.Res;
using Android.OS;
using StandIn;

namespace Android.Content
{
    public abstract class Context : Java.Lang.Object
    {
        public const string KeyguardService = "keyguard";
        public const string DevicePolicyService = "device_policy";
        public const string RestrictionsService = "restrictions";
        public const string NotificationService = "notification";

        public Context ApplicationContext => Device.Current.Application;

        public PackageManager PackageManager => new PackageManager();

        public Resources Resources => new Resources();

        public AssetManager Assets => new AssetManager();

        /// <summary>The phone's system services by name.</summary>
        public Java.Lang.Object GetSystemService(string name)
        {
            switch (name)
            {
                case KeyguardService: return new KeyguardManager();
                case DevicePolicyService: return new Android.App.Admin.DevicePolicyManager();
                case RestrictionsService: return new RestrictionsManager();
                case NotificationService: return new NotificationManager();
                case "power": return new PowerManager();
                case "window": return new Android.Views.WindowManager();
                // Only these six names give a service here; any other name gives null, while
                // Android serves many more, such as connectivity.
                default: return null;
            }
        }

        /// <summary>One preferences file per name in the app's data.</summary>
        public ISharedPreferences GetSharedPreferences(string name, FileCreationMode mode)
        {
            // The mode is ignored, and each call gives a new object that reads the file again on
            // every lookup; Android keeps one cached instance per name with its values in memory.
            return new SharedPreferences(name);
        }

        public void StartActivity(Intent intent)
        {
            Device.Current.StartActivity(intent, this as Activity, -1);
        }

        public void StartActivity(Type type)
        {
            this.StartActivity(new Intent(this, type));
        }
    }

    public class ContextWrapper : Context
    {
        public Context BaseContext => Device.Current.BaseContext;
    }

    public enum FileCreationMode
    {
        Private = 0,
    }

    [Flags]
    public enum ActivityFlags
    {
        GrantReadUriPermission = 0x1,
        NoHistory = 0x40000000,
        SingleTop = 0x20000000,
        NewTask = 0x10000000,
        ClearTop = 0x04000000,
        LaunchedFromHistory = 0x00100000,
        ClearTask = 0x00008000,
    }

    public class ActivityNotFoundException : Java.Lang.Exception
    {
        public ActivityNotFoundException(string message) : base(message)
        {
        }
    }

    public class DialogClickEventArgs : EventArgs
    {
        public DialogClickEventArgs(int which)
        {
            this.Which = which;
        }

        /// <summary>
        /// Which is internal here, so app code cannot read it; Xamarin's DialogClickEventArgs.Which
        /// is public.
        /// </summary>
        internal int Which { get; }
    }

    public class BroadcastReceiver : Java.Lang.Object
    {
    }

    public sealed class ComponentName : Java.Lang.Object
    {
        public ComponentName(Context context, Java.Lang.Class cls)
        {
            // The context is ignored and only the class is kept; Android's ComponentName also
            // holds the package, which its ToString shows as package/class.
            this.Type = cls.Type;
        }

        internal Type Type { get; }

        internal string ClassName => this.Type.FullName;

        public override string ToString()
        {
            return "ComponentInfo{" + this.ClassName + "}";
        }
    }

    public sealed class Intent : Java.Lang.Object
    {
        public const string ActionView = "android.intent.action.VIEW";
        public const string ActionMain = "android.intent.action.MAIN";
        public const string ActionSend = "android.intent.action.SEND";
        public const string ActionChooser = "android.intent.action.CHOOSER";
        public const string ExtraStream = "android.intent.extra.STREAM";
        public const string ExtraIntent = "android.intent.extra.INTENT";
        public const string CategoryDefault = "android.intent.category.DEFAULT";
        public const string CategoryBrowsable = "android.intent.category.BROWSABLE";

        private Bundle extras;

        public Intent()
        {
        }

        public Intent(string action)
        {
            this.Action = action;
        }

        public Intent(string action, Android.Net.Uri uri)
        {
            this.Action = action;
            this.Data = uri;
        }

        public Intent(Context context, System.Type type)
        {
            this.ComponentType = type;
        }

        public string Action { get; private set; }

        public Android.Net.Uri Data { get; private set; }

        public string Type { get; private set; }

        public ActivityFlags Flags { get; private set; }

        /// <summary>A copy of the extras, or null when there are none.</summary>
        public Bundle Extras => this.extras == null ? null : new Bundle(this.extras);

        internal System.Type ComponentType { get; private set; }

        public static Intent CreateChooser(Intent target, string title)
        {
            var chooser = new Intent(ActionChooser);
            chooser.PutExtra(ExtraIntent, target);
            chooser.PutExtra("android.intent.extra.TITLE", title);
            return chooser;
        }

        public Intent SetClass(Context context, System.Type type)
        {
            this.ComponentType = type;
            return this;
        }

        public Intent SetAction(string action)
        {
            this.Action = action;
            return this;
        }

        /// <summary>Clears the type, as Android does.</summary>
        public Intent SetData(Android.Net.Uri data)
        {
            this.Data = data;
            this.Type = null;
            return this;
        }

        /// <summary>Clears the data, as Android does.</summary>
        public Intent SetType(string type)
        {
            this.Type = type;
            this.Data = null;
            return this;
        }

        public Intent SetDataAndType(Android.Net.Uri data, string type)
        {
            this.Data = data;
            this.Type = type;
            return this;
        }

        public Intent SetFlags(ActivityFlags flags)
        {
            this.Flags = flags;
            return this;
        }

        public Intent AddFlags(ActivityFlags flags)
        {
            this.Flags |= flags;
            return this;
        }

        public Intent PutExtra(string name, object value)
        {
            this.extras = this.extras ?? new Bundle();
            this.extras.Put(name, value);
            return this;
        }

        public string GetStringExtra(string name)
        {
            return this.extras?.GetString(name);
        }

        public Intent ReplaceExtras(Bundle extras)
        {
            this.extras = extras == null ? null : new Bundle(extras);
            return this;
        }

        public override string ToString()
        {
            return "Intent { " + (this.Action != null ? "act=" + this.Action + " " : string.Empty) +
                   (this.Data != null ? "dat=" + this.Data + " " : string.Empty) +
                   (this.Flags != 0 ? "flg=0x" + ((int)this.Flags).ToString("x") + " " : string.Empty) +
                   (this.ComponentType != null ? "cmp=" + this.ComponentType.Name + " " : string.Empty) + "}";
        }
    }

    public interface ISharedPreferences : IDisposable
    {
        string GetString(string key, string defValue);

        bool GetBoolean(string key, bool defValue);

        ISharedPreferencesEditor Edit();
    }

    public interface ISharedPreferencesEditor : IDisposable
    {
        ISharedPreferencesEditor PutString(string key, string value);

        ISharedPreferencesEditor Remove(string key);

        bool Commit();
    }

    /// <summary>A preferences file, data/shared_prefs/NAME.xml, in Android's map format.</summary>
    internal sealed class SharedPreferences : Java.Lang.Object, ISharedPreferences, ISharedPreferencesEditor
    {
        private static readonly object Sync = new object();
        private readonly string path;
        private readonly Dictionary<string, object> edits = new Dictionary<string, object>();

        public SharedPreferences(string name)
        {
            this.path = Path.Combine(Device.Current.DataFolder, "shared_prefs", name + ".xml");
        }

        public string GetString(string key, string defValue)
        {
            // A stored value of another type gives the default here; Android throws
            // ClassCastException in that case. GetBoolean does the same.
            return this.Read().TryGetValue(key, out object value) && value is string text ? text : defValue;
        }

        public bool GetBoolean(string key, bool defValue)
        {
            return this.Read().TryGetValue(key, out object value) && value is bool flag ? flag : defValue;
        }

        public ISharedPreferencesEditor Edit()
        {
            return new SharedPreferences(Path.GetFileNameWithoutExtension(this.path));
        }

        public ISharedPreferencesEditor PutString(string key, string value)
        {
            this.edits[key] = value;
            return this;
        }

        internal void PutBoolean(string key, bool value)
        {
            this.edits[key] = value;
        }

        public ISharedPreferencesEditor Remove(string key)
        {
            this.edits[key] = null;
            return this;
        }

        public bool Commit()
        {
            lock (Sync)
            {
                Dictionary<string, object> values = this.Read();
                foreach (var edit in this.edits)
                {
                    if (edit.Value == null)
                    {
                        values.Remove(edit.Key);
                    }
                    else
                    {
                        values[edit.Key] = edit.Value;
                    }
                }

                this.edits.Clear();
                new XElement("map", values.Select(v => v.Value is bool flag
                    ? new XElement("boolean", new XAttribute("name", v.Key), new XAttribute("value", flag ? "true" : "false"))
                    : new XElement("string", new XAttribute("name", v.Key), v.Value))).Save(this.path);
                // Always true; a write failure throws from Save instead of making Commit return
                // false as Android does.
                return true;
            }
        }

        private Dictionary<string, object> Read()
        {
            lock (Sync)
            {
                if (!File.Exists(this.path))
                {
                    return new Dictionary<string, object>();
                }

                // Every element other than boolean becomes its element text, which is empty for
                // Android's int, long and float entries because they keep their value in an
                // attribute; two entries with the same name make ToDictionary throw.
                return XDocument.Load(this.path).Root.Elements().ToDictionary(
                    e => (string)e.Attribute("name"),
                    e => e.Name.LocalName == "boolean" ? (object)((string)e.Attribute("value") == "true") : e.Value);
            }
        }
    }

    public sealed class RestrictionsManager : Java.Lang.Object
    {
        /// <summary>The MDM restrictions set on the phone for the app.</summary>
        public Bundle ApplicationRestrictions
        {
            get
            {
                var bundle = new Bundle();
                foreach (var pair in Device.Current.State.Restrictions)
                {
                    // Every restriction goes into the bundle as a string; Android keeps each
                    // managed configuration's own type, such as bool or int.
                    bundle.PutString(pair.Key, pair.Value);
                }

                return bundle;
            }
        }
    }
}

namespace Android.Content.PM
{
    public enum ScreenOrientation
    {
        Portrait = 1,
    }

    public enum LaunchMode
    {
        Multiple = 0,
        SingleTop = 1,
        SingleTask = 2,
        SingleInstance = 3,
    }

    public enum Permission
    {
        Granted = 0,
        Denied = -1,
    }

    [Flags]
    public enum PackageInfoFlags
    {
        MatchDefaultOnly = 0x10000,
    }

    public sealed class PackageInfo : Java.Lang.Object
    {
        public string VersionName { get; internal set; }

        public override string ToString()
        {
            return "PackageInfo{" + this.VersionName + "}";
        }
    }

    public sealed class ApplicationInfo : Java.Lang.Object
    {
    }

    public sealed class ResolveInfo : Java.Lang.Object
    {
    }

    /// <summary>Knows the app itself and the other apps installed on the phone.</summary>
    public sealed class PackageManager : Java.Lang.Object
    {
        public PackageInfo GetPackageInfo(string packageName, PackageInfoFlags flags)
        {
            if (packageName == Device.Current.App.PackageName)
            {
                return new PackageInfo { VersionName = Device.Current.App.VersionName };
            }

            if (Device.Current.State.Apps.TryGetValue(packageName, out InstalledApp app))
            {
                return new PackageInfo { VersionName = app.Version };
            }

            throw new NameNotFoundException(packageName);
        }

        public ApplicationInfo GetApplicationInfo(string packageName, PackageInfoFlags flags)
        {
            this.GetPackageInfo(packageName, flags);
            return new ApplicationInfo();
        }

        public Intent GetLaunchIntentForPackage(string packageName)
        {
            // The intent carries only the MAIN action, with no package or component; Android
            // returns an intent aimed at that app's launcher activity.
            return Device.Current.State.Apps.ContainsKey(packageName) ? new Intent(Intent.ActionMain) : null;
        }

        /// <summary>Matches the intent as StartActivity would; null when nothing takes it.</summary>
        public ResolveInfo ResolveActivity(Intent intent, PackageInfoFlags flags)
        {
            return Device.Current.ResolveAppActivity(intent) != null || Device.Current.ResolveScreen(intent) != null ? new ResolveInfo() : null;
        }

        public class NameNotFoundException : Java.Lang.Exception
        {
            public NameNotFoundException(string message) : base(message)
            {
            }
        }
    }
}

namespace Android.Content.Res
{
    public sealed class Resources : Java.Lang.Object
    {
        public Android.Util.DisplayMetrics DisplayMetrics => Android.Views.Display.Metrics();

        public class NotFoundException : Java.Lang.Exception
        {
            public NotFoundException(string message) : base(message)
            {
            }
        }
    }

    /// <summary>The app's Assets folder beside its assembly.</summary>
    public sealed class AssetManager : Java.Lang.Object
    {
        internal Stream Open(string fileName)
        {
            string path = Path.Combine(Device.Current.App.Folder, "Assets", fileName);
            if (!File.Exists(path))
            {
                throw new Java.IO.IOException(fileName);
            }

            return File.OpenRead(path);
        }
    }

    public sealed class ColorStateList : Java.Lang.Object
    {
        internal ColorStateList(int color)
        {
            this.DefaultColor = color;
        }

        public int DefaultColor { get; }
    }
}
