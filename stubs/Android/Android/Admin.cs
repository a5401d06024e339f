// Part of the Android stand-in: Android.App.Admin — device administrators and their password,
// lock and encryption policies, kept in the phone's state; a policy that the admin's xml does
// not declare throws SecurityException, as on a phone.
using System;
using System.Linq;
using Android.Content;
using StandIn;

namespace Android.App.Admin
{
    public enum EncryptionStatus
    {
        Unsupported = 0,
        Inactive = 1,
        Activating = 2,
        Active = 3,
    }

    public enum PasswordQuality
    {
        Unspecified = 0,
        Something = 0x8000,
        Numeric = 0x20000,
        NumericComplex = 0x30000,
        Alphabetic = 0x40000,
        Alphanumeric = 0x50000,
        Complex = 0x60000,
    }

    [Flags]
    public enum ResetPasswordFlags
    {
        None = 0,
    }

    public class DeviceAdminReceiver : BroadcastReceiver
    {
        public const string ActionDeviceAdminEnabled = "android.app.action.DEVICE_ADMIN_ENABLED";

        public virtual void OnEnabled(Context context, Intent intent)
        {
        }

        public virtual void OnPasswordFailed(Context context, Intent intent)
        {
        }
    }

    public sealed class DevicePolicyManager : Java.Lang.Object
    {
        public const string ActionAddDeviceAdmin = "android.app.action.ADD_DEVICE_ADMIN";
        public const string ExtraDeviceAdmin = "android.app.extra.DEVICE_ADMIN";
        public const string ActionSetNewPassword = "android.app.action.SET_NEW_PASSWORD";
        public const string ActionStartEncryption = "android.app.action.START_ENCRYPTION";

        private static DeviceState State => Device.Current.State;

        /// <summary>
        /// This stub reports only Active or Inactive, taken from the phone state; Android can also
        /// report Unsupported, Activating and other statuses.
        /// </summary>
        public EncryptionStatus StorageEncryptionStatus => State.EncryptionActive ? EncryptionStatus.Active : EncryptionStatus.Inactive;

        /// <summary>True when the screen lock meets the strongest quality and longest length any admin asks for.</summary>
        public bool IsActivePasswordSufficient
        {
            get
            {
                this.Policy(null, "limit-password");
                return Meets(State.LockPassword ?? string.Empty);
            }
        }

        public bool IsAdminActive(ComponentName admin)
        {
            // Only the class name is compared here, so two admins with the same class name in
            // different packages count as one; Android compares the package as well.
            return State.Admins.ContainsKey(admin.ClassName);
        }

        public bool GetStorageEncryption(ComponentName admin)
        {
            return this.IsAdminActive(admin) && State.Admins[admin.ClassName].StorageEncryption;
        }

        public int SetStorageEncryption(ComponentName admin, bool encrypt)
        {
            this.Policy(admin, "encrypted-storage").StorageEncryption = encrypt;
            Device.Current.SaveState();
            return (int)this.StorageEncryptionStatus;
        }

        public void SetPasswordQuality(ComponentName admin, PasswordQuality quality)
        {
            this.Policy(admin, "limit-password").PasswordQuality = (int)quality;
            Device.Current.SaveState();
        }

        /// <summary>One admin's quality, or with null the strongest of all.</summary>
        public PasswordQuality GetPasswordQuality(ComponentName admin)
        {
            return (PasswordQuality)(admin == null ? State.Admins.Values.Select(a => a.PasswordQuality).DefaultIfEmpty(0).Max()
                : this.IsAdminActive(admin) ? State.Admins[admin.ClassName].PasswordQuality : 0);
        }

        public void SetPasswordMinimumLength(ComponentName admin, int length)
        {
            this.Policy(admin, "limit-password").PasswordMinimumLength = length;
            Device.Current.SaveState();
        }

        /// <summary>One admin's minimum length, or with null the longest of all.</summary>
        public int GetPasswordMinimumLength(ComponentName admin)
        {
            return admin == null ? State.Admins.Values.Select(a => a.PasswordMinimumLength).DefaultIfEmpty(0).Max()
                : this.IsAdminActive(admin) ? State.Admins[admin.ClassName].PasswordMinimumLength : 0;
        }

        public int GetPasswordMaximumLength(PasswordQuality quality)
        {
            return 16;
        }

        /// <summary>Sets the screen lock when the password meets every admin's policy; an empty one removes the lock.</summary>
        public bool ResetPassword(string password, ResetPasswordFlags flags)
        {
            this.Policy(null, "reset-password");
            if (!Meets(password ?? string.Empty))
            {
                return false;
            }

            Device.Current.SetLock(password);
            return true;
        }

        public void SetMaximumTimeToLock(ComponentName admin, long timeMs)
        {
            this.Policy(admin, "force-lock").MaximumTimeToLock = timeMs;
            Device.Current.SaveState();
        }

        public void LockNow()
        {
            this.Policy(null, "force-lock");
            // Here LockNow only passes an event to the Device; on Android it locks the screen at
            // once.
            Device.Current.Event("device locked");
        }

        private static bool Meets(string password)
        {
            var manager = new DevicePolicyManager();
            int quality = (int)manager.GetPasswordQuality(null);
            return QualityOf(password) >= quality && (quality == 0 || password.Length >= manager.GetPasswordMinimumLength(null));
        }

        /// <summary>The quality a password has: digits only are numeric (complex without runs over 3 like 1234 or 4444).</summary>
        private static int QualityOf(string password)
        {
            if (password.Length == 0)
            {
                return (int)PasswordQuality.Unspecified;
            }

            bool letters = password.Any(char.IsLetter);
            bool digits = password.Any(char.IsDigit);
            if (password.Any(c => !char.IsLetterOrDigit(c)))
            {
                return (int)PasswordQuality.Complex;
            }

            if (!letters)
            {
                int run = 1;
                int longest = 1;
                for (int i = 1; i < password.Length; i++)
                {
                    int step = password[i] - password[i - 1];
                    bool ordered = Math.Abs(step) <= 1;
                    run = ordered && (run == 1 || step == password[i - 1] - password[i - 2]) ? run + 1 : ordered ? 2 : 1;
                    longest = Math.Max(longest, run);
                }

                return (int)(longest > 3 ? PasswordQuality.Numeric : PasswordQuality.NumericComplex);
            }

            return (int)(digits ? PasswordQuality.Alphanumeric : PasswordQuality.Alphabetic);
        }

        /// <summary>The admin's policy record; throws unless it is active and its xml declares the policy.</summary>
        private AdminPolicy Policy(ComponentName admin, string policy)
        {
            string name = admin?.ClassName ?? State.Admins.Keys.FirstOrDefault(a => this.Declares(a, policy));
            if (name == null || !State.Admins.ContainsKey(name))
            {
                throw new Java.Lang.SecurityException("No active admin owned by " + Device.Current.App.PackageName);
            }

            if (!this.Declares(name, policy))
            {
                throw new Java.Lang.SecurityException("Admin " + name + " did not specify uses-policy for: " + policy);
            }

            return State.Admins[name];
        }

        private bool Declares(string admin, string policy)
        {
            Type receiver = Device.Current.App.Receivers.FirstOrDefault(r => r.FullName == admin);
            return receiver != null && Device.Current.AdminPolicies(receiver).Contains(policy);
        }
    }
}
