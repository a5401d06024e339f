/*
 * Requests storage, keyguard, internet, boot-completed and wake-lock permissions at runtime on
 * Android 6.0 and later, then reacts to the user's answer. ConfigureDevicePermissions collects
 * every permission not yet granted and sends them in one request. The activity's permission-result
 * callback is expected to pass the results to ProcessOnRequestPermissionsResult. A refusal shows a
 * blocking dialog whose OK button finishes the activity, and the dialog is held in the static
 * field until then.
 */
using System.Collections.Generic;

namespace BelvoVik.Tac.TacMobile
{
    using Android.App;
    using Android.Content;
    using Android.Content.PM;
    using Android.OS;
    using Android.Support.V4.App;
    using Android.Support.V4.Content;
    using Android.Widget;

    public static class PermissionHelper
    {
        private static AlertDialog _permissionAlert;
        /// <summary>
        /// Returns true when nothing needs asking; false means a request dialog is now pending and
        /// the caller should wait for the result callback.
        /// </summary>
        public static bool ConfigureDevicePermissions(Context context, Activity activity)
        {
            if (Build.VERSION.SdkInt < BuildVersionCodes.M)
            {
                // Not required for older versions
                return true;
            }

            var requestedPermissions = new List<string>();

            // The storage pair is added only when both read and write are ungranted, so holding
            // either one skips the storage request entirely.
            if (ContextCompat.CheckSelfPermission(context, Android.Manifest.Permission.WriteExternalStorage) != Permission.Granted &&
                ContextCompat.CheckSelfPermission(context, Android.Manifest.Permission.ReadExternalStorage) != Permission.Granted)
            {
                requestedPermissions.Add(Android.Manifest.Permission.ReadExternalStorage);
                requestedPermissions.Add(Android.Manifest.Permission.WriteExternalStorage);
            }

            if (ContextCompat.CheckSelfPermission(context, Android.Manifest.Permission.DisableKeyguard) != Permission.Granted)
            {
                requestedPermissions.Add(Android.Manifest.Permission.DisableKeyguard);
            }

            if (ContextCompat.CheckSelfPermission(context, Android.Manifest.Permission.Internet) != Permission.Granted)
            {
                requestedPermissions.Add(Android.Manifest.Permission.Internet);
            }

            if (ContextCompat.CheckSelfPermission(context, Android.Manifest.Permission.ReceiveBootCompleted) != Permission.Granted)
            {
                requestedPermissions.Add(Android.Manifest.Permission.ReceiveBootCompleted);
            }

            if (ContextCompat.CheckSelfPermission(context, Android.Manifest.Permission.WakeLock) != Permission.Granted)
            {
                requestedPermissions.Add(Android.Manifest.Permission.WakeLock);
            }

            if (requestedPermissions.Count > 0)
            {
                // Request code 0 is fixed; the result handler does not inspect requestCode, so any
                // code reaching it is treated alike.
                ActivityCompat.RequestPermissions(activity, requestedPermissions.ToArray(), 0);

                return false;
            }

            // Permissions ok
            return true;
        }

        public static bool ProcessOnRequestPermissionsResult(Context context, Activity activity, int requestCode, string[] permissions, Permission[] grantResults)
        {
            var atLeastOneDeniedPermissions = false;
            // Null, empty or length-mismatched arrays skip the check and fall through to returning
            // true, as if everything was granted.
            if (permissions != null && permissions.Length > 0 && grantResults != null && grantResults.Length > 0 && permissions.Length == grantResults.Length)
            {
                // Stops at the first refusal, so only that permission is logged even when several
                // were denied.
                for (var i = 0; i < permissions.Length; i++)
                {
                    var hasGrant = grantResults[i] == Permission.Granted;

                    if (!hasGrant)
                    {
                        Tracer.WriteLine("User or system denied required permission: \"" + permissions[i] + "\".", TraceLevel.Error);

                        atLeastOneDeniedPermissions = true;
                        break;
                    }
                }
            }

            if (atLeastOneDeniedPermissions)
            {
                var builder = new AlertDialog.Builder(context);
                builder.SetTitle("TAC Mobile");
                builder.SetMessage("Application can't function without required permission(s) on your device. Please restart application and grant requested permission(s).");
                // Not cancelable, so back or an outside tap cannot dismiss it; OK is the only way
                // out.
                builder.SetCancelable(false);
                builder.SetPositiveButton("OK", (sender, args) =>
                {
                    _permissionAlert = null;
                    // With a null activity, OK just closes the dialog without ending anything.
                    activity?.Finish();
                });

                // Kept in a static field until OK, so a later denial replaces the reference to the
                // previous dialog.
                _permissionAlert = builder.Create();
                _permissionAlert.Show();
                return false;
            }

            return true;
        }
    }
}
