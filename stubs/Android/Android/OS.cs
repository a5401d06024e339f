// Part of the Android stand-in: Android.OS — bundles, the stand-in phone's build values
// (API 28), its storage and wake locks.
using System.Collections.Generic;
using System.Linq;
using StandIn;

namespace Android.OS
{
    public sealed class Bundle : Java.Lang.Object
    {
        private readonly Dictionary<string, object> values;

        public Bundle()
        {
            this.values = new Dictionary<string, object>();
        }

        internal Bundle(Bundle other)
        {
            this.values = new Dictionary<string, object>(other.values);
        }

        public ICollection<string> KeySet()
        {
            return this.values.Keys.ToList();
        }

        public object Get(string key)
        {
            return this.values.TryGetValue(key, out object value) ? value : null;
        }

        public string GetString(string key)
        {
            return this.Get(key) as string;
        }

        public bool ContainsKey(string key)
        {
            return this.values.ContainsKey(key);
        }

        public void PutString(string key, string value)
        {
            this.values[key] = value;
        }

        internal void Put(string key, object value)
        {
            this.values[key] = value;
        }

        public override string ToString()
        {
            return "Bundle[{" + string.Join(", ", this.values.Select(v => v.Key + "=" + v.Value)) + "}]";
        }
    }

    public enum BuildVersionCodes
    {
        Lollipop = 21,
        M = 23,
        O = 26,
        P = 28,
    }

    /// <summary>The one stand-in phone.</summary>
    public static class Build
    {
        public static string Brand => "standin";

        public static string Board => "standin";

        public static string CpuAbi => "x86_64";

        public static string CpuAbi2 => string.Empty;

        public static string Device => "standin";

        public static string Hardware => "standin";

        public static string Manufacturer => "StandIn";

        public static string Model => "Phone 28";

        public static string Product => "standin_phone";

        public static string Serial => "unknown";

        public static string Tags => "release-keys";

        public static class VERSION
        {
            public static BuildVersionCodes SdkInt => BuildVersionCodes.P;

            public static string Release => "9";
        }
    }

    /// <summary>External storage is a folder of the phone's data, always mounted.</summary>
    public static class Environment
    {
        public static string ExternalStorageState => "mounted";

        public static Java.IO.File ExternalStorageDirectory => new Java.IO.File(StandIn.Device.Current.ExternalStorage);

        public static bool IsExternalStorageRemovable => false;

        public static bool IsExternalStorageEmulated => true;
    }

    public enum WakeLockFlags
    {
        Partial = 1,
    }

    public sealed class PowerManager : Java.Lang.Object
    {
        public static PowerManager FromContext(Android.Content.Context context)
        {
            return (PowerManager)context.GetSystemService("power");
        }

        public WakeLock NewWakeLock(WakeLockFlags flags, string tag)
        {
            // Flags and tag are ignored; every lock here only changes the device's counter.
            return new WakeLock();
        }

        /// <summary>The device counts the wake locks held.</summary>
        public sealed class WakeLock : Java.Lang.Object
        {
            public void Acquire()
            {
                lock (StandIn.Device.Current)
                {
                    StandIn.Device.Current.WakeLocks++;
                }
            }

            public void Release()
            {
                lock (StandIn.Device.Current)
                {
                    // Releasing more often than acquiring drives the count below zero here, while
                    // Android throws for an under-locked reference-counted wake lock.
                    StandIn.Device.Current.WakeLocks--;
                }
            }
        }
    }
}
