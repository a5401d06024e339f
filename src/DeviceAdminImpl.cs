/*
 * Receives device-admin callbacks from the system. Each failed password attempt opens
 * PasswordResetActivity as a new task. Enabling the admin is only traced.
 */
using Android.App;
using Android.App.Admin;
using Android.Content;

namespace BelvoVik.Tac.TacMobile
{
	[BroadcastReceiver(Permission = "android.permission.BIND_DEVICE_ADMIN")]
	[MetaData("android.app.device_admin", Resource = "@xml/admin")]
	[IntentFilter(new[] { DeviceAdminReceiver.ActionDeviceAdminEnabled })]
	public class DeviceAdminImpl : DeviceAdminReceiver
	{
		public override void OnPasswordFailed(Context context, Intent intent)
		{
			base.OnPasswordFailed(context, intent);
			DeviceInformation.Initialize(context);

			Tracer.WriteLine("DeviceAdminImpl.OnPasswordFailed().",  TraceLevel.Verbose);

			Intent intentResetPwd = new Intent(Intent.ActionMain);
			intentResetPwd.SetClass(context, typeof(PasswordResetActivity));
			// NewTask is required to start an activity from a receiver context, and NoHistory
			// drops the screen once the user leaves it.
			intentResetPwd.SetFlags(ActivityFlags.NoHistory | ActivityFlags.NewTask);

			context.StartActivity(intentResetPwd);
		}

		public override void OnEnabled(Context context, Intent intent)
		{
			base.OnEnabled(context, intent);

			Tracer.WriteLine("DeviceAdminImpl.OnEnabled().",  TraceLevel.Verbose);
		}
	}
}
