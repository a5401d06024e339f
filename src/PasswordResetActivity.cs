/*
 * Shows a token-protected screen over the lock screen that lets the user reset the device password
 * through DevicePolicyManager. The OK button stays disabled until a token is typed and, once the
 * password fields are visible, until both entries match. ResetPassword rejects tokens that are
 * already recorded or refused by Core.TokenValidator. It then lowers quality and minimum length
 * and tries to clear the password. If the device refuses, the password fields are revealed and the
 * next attempt sets the typed password. After a successful reset the device is locked, the screen
 * finishes and the token is recorded as used.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Android.Text;
using Android.Views;
using Android.Widget;

namespace BelvoVik.Tac.TacMobile
{
	[Activity(Label = "", Theme = "@android:style/Theme.NoTitleBar")]
	public class PasswordResetActivity : Activity
    {
		/// <summary>
		/// Dialog ids passed to ShowDialog; OnCreateDialog maps each to its message.
		/// </summary>
		const int DialogsInvalidTokenId = 1;
		const int DialogsNotAdminId = 2;
		const int DialogsResetFailedId = 3;
		const int DialogsWrongPwdId = 4;

		Dialog _dialog;
		ComponentName _adminReceiverName;
		/// <summary>
		/// Policy values read after a refused reset; they are set before ShowDialog so the policy
		/// dialogs can quote them.
		/// </summary>
		int _minPwdLength;
		int _maxPwdLength;
		Android.App.Admin.PasswordQuality _passwordQuality;
		/// <summary>
		/// Settings key holding used tokens, each followed by ';'.
		/// </summary>
		const string settingName = "DictionaryTUPW";

		ComponentName AdminReceiverName
		{
			get
			{
				// Built lazily and cached; it names the DeviceAdminImpl receiver that the policy
				// calls act for.
				if (_adminReceiverName == null)
					_adminReceiverName = new ComponentName(BaseContext, Java.Lang.Class.FromType (typeof(DeviceAdminImpl)));

				return _adminReceiverName;
			}
		}

		Button OkButton
		{
			get {return FindViewById<Button>(Resource.Id.ptr_okbtn);}
		}

		protected override void OnCreate(Bundle bundle)
		{
			base.OnCreate(bundle);
			BelvoVik.Tac.TacMobile.DeviceInformation.Initialize(BaseContext);

			RequestWindowFeature(WindowFeatures.NoTitle);
			// TurnScreenOn and ShowWhenLocked let this screen appear above the keyguard, where
			// DeviceAdminImpl opens it after a failed password.
			Window.AddFlags(WindowManagerFlags.TurnScreenOn | WindowManagerFlags.ShowWhenLocked);

			SetContentView(Resource.Layout.passwordreset);

			FindViewById<Button>(Resource.Id.ptr_cancelbtn).Click += delegate
			{
				Finish();
			};

			// Each text change rechecks whether OK can be enabled.
			FindViewById<EditText>(Resource.Id.ptr_tokentext).AfterTextChanged += delegate
			{
				UpdateControls();
			};

			FindViewById<EditText>(Resource.Id.ptr_pwdtext).AfterTextChanged += delegate
			{
				UpdateControls();
			};

			FindViewById<EditText>(Resource.Id.ptr_confirmpwdtext).AfterTextChanged += delegate
			{
				UpdateControls();
			};

			FindViewById<Button>(Resource.Id.ptr_okbtn).Click += delegate
			{
				ResetPassword();
			};
		}

		void UpdateControls()
		{
			// The token is trimmed, as in ResetPassword, so a whitespace-only token keeps OK
			// disabled.
			OkButton.Enabled = FindViewById<TextView>(Resource.Id.ptr_tokentext).Text.Trim().Length > 0;

			// While the password fields are visible, OK also needs a non-empty password equal to
			// the confirmation; equality makes a separate emptiness check on the confirmation
			// unnecessary.
			if (OkButton.Enabled && FindViewById<EditText>(Resource.Id.ptr_pwdtext).Visibility == ViewStates.Visible)
				OkButton.Enabled = FindViewById<TextView>(Resource.Id.ptr_pwdtext).Text.Length > 0 && (FindViewById<TextView>(Resource.Id.ptr_pwdtext).Text == FindViewById<TextView>(Resource.Id.ptr_confirmpwdtext).Text);
		}

		protected override Dialog OnCreateDialog(int id)
		{
			// The previous dialog is cancelled and disposed before a new one is stored.
			if (_dialog != null)
			{
				_dialog.Cancel();
				_dialog.Dispose();
				_dialog = null;
			}

			AlertDialog.Builder builder;

			switch (id)
			{
				case DialogsInvalidTokenId:
					builder = new AlertDialog.Builder(this);
					builder.SetMessage("Token is invalid.");
					builder.SetCancelable(true);
					builder.SetNegativeButton("OK", delegate { _dialog.Cancel(); });
					_dialog = builder.Create();

					break;
				case DialogsNotAdminId:
					builder = new AlertDialog.Builder(this);
					builder.SetMessage("Tac Mobile application is not device administrator.");
					builder.SetCancelable(true);
					builder.SetNegativeButton("OK", delegate { _dialog.Cancel(); });
					_dialog = builder.Create();

					break;
				case DialogsResetFailedId:
					builder = new AlertDialog.Builder(this);
					builder.SetMessage("Password could not be reset to an empty value. Please enter a new password manually. Password should match current password policy:\r\nMin length: " + _minPwdLength + "\r\nMax length: " + _maxPwdLength + "\r\nQuality: " + _passwordQuality);
					builder.SetCancelable(true);
					builder.SetNegativeButton("OK", delegate { _dialog.Cancel(); });
					_dialog = builder.Create();

					break;
				case DialogsWrongPwdId:
					builder = new AlertDialog.Builder(this);
					builder.SetMessage("Password could not be set. Please enter a new password again. Password should match current password policy:\r\nMin length: " + _minPwdLength + "\r\nMax length: " + _maxPwdLength + "\r\nQuality: " + _passwordQuality);
					builder.SetCancelable(true);
					builder.SetNegativeButton("OK", delegate { _dialog.Cancel(); });
					_dialog = builder.Create();

					break;
			}

			// Unknown ids return null.
			return _dialog;
		}

		bool IsTokenValid (string token)
		{
			// Empty tokens are rejected without touching storage.
			if (string.IsNullOrEmpty(token))
				return false;

			using (SettingsHelper settings = new SettingsHelper(this))
			{
				string value = settings.GetSettingValue(settingName);
				if (!string.IsNullOrEmpty(value))
				{
					// A token counts as used when the stored list contains it followed by ';',
					// ignoring case: with "A1;B2;" stored, "b2" is refused.
					if (value.IndexOf(token + ";", System.StringComparison.OrdinalIgnoreCase) > -1)
					{
						Tracer.WriteLine("PasswordResetActivity.Test(). Used.",  TraceLevel.Verbose);
						return false;
					}
				}
			}

			// Tokens not yet used are checked by Core.TokenValidator against the device id from
			// DeviceInformation.
			BelvoVik.Tac.TacMobile.Core.TokenValidator validator = new BelvoVik.Tac.TacMobile.Core.TokenValidator(BelvoVik.Tac.TacMobile.DeviceInformation.LoadDeviceInformation().Id);

			return validator.IsTokenValid(token);
		}

		void ResetPassword()
		{
			if (Tracer.IsVerbose)
				Tracer.WriteLine("PasswordResetActivity.ResetPassword().",  TraceLevel.Verbose);
			
			// Trimmed so surrounding spaces change neither validation nor the recorded value.
			string token = FindViewById<TextView>(Resource.Id.ptr_tokentext).Text.Trim();
			Tracer.WriteLine("PasswordResetActivity.ResetPassword(). t: <hidden>",  TraceLevel.Verbose);

			if (!IsTokenValid (token))
			{
				// Wrong token.
				ShowDialog(DialogsInvalidTokenId);
				
				return;
			}

			var devicePolicyManager = (Android.App.Admin.DevicePolicyManager)BaseContext.GetSystemService(Context.DevicePolicyService);

			// Every reset path requires this app to be an active device admin; otherwise only a
			// dialog is shown.
			if (devicePolicyManager.IsAdminActive(AdminReceiverName))
			{
				// Visible password fields mean an earlier attempt to clear the password was
				// refused, so the typed password is used instead.
				if (FindViewById<EditText>(Resource.Id.ptr_pwdtext).Visibility == ViewStates.Visible)
				{
					if (!devicePolicyManager.ResetPassword(FindViewById<TextView>(Resource.Id.ptr_pwdtext).Text, Android.App.Admin.ResetPasswordFlags.None))
					{
						Tracer.WriteLine("PasswordResetActivity.ResetPassword(). Wrong custom password.", TraceLevel.Verbose);

						// Passing null reads the combined policy of all active admins; the maximum
						// length depends on the quality read just before it.
						_minPwdLength = devicePolicyManager.GetPasswordMinimumLength(null);
						_passwordQuality = devicePolicyManager.GetPasswordQuality(null);
						_maxPwdLength = devicePolicyManager.GetPasswordMaximumLength(_passwordQuality);

						ShowDialog(DialogsWrongPwdId);

						// Erase password fields.
						FindViewById<TextView>(Resource.Id.ptr_pwdtext).Text = string.Empty;
						FindViewById<TextView>(Resource.Id.ptr_confirmpwdtext).Text = string.Empty;
						UpdateControls();
					}
					else
					{
						// Sets a 3000 ms maximum time to lock and locks the device right away
						// before closing this screen.
						devicePolicyManager.SetMaximumTimeToLock(AdminReceiverName, 3000);
						devicePolicyManager.LockNow();
						Finish();
					}
				}
				else
				{
					// Quality and minimum length are lowered first so an empty password meets this
					// admin's own policy; ResetPassword can still return false, handled below.
					devicePolicyManager.SetPasswordQuality(AdminReceiverName, Android.App.Admin.PasswordQuality.Unspecified);
					devicePolicyManager.SetPasswordMinimumLength(AdminReceiverName, 0);
					var result = devicePolicyManager.ResetPassword("", Android.App.Admin.ResetPasswordFlags.None);
					if (result == false)
					{
						_minPwdLength = devicePolicyManager.GetPasswordMinimumLength(null);
						_passwordQuality = devicePolicyManager.GetPasswordQuality(null);
						_maxPwdLength = devicePolicyManager.GetPasswordMaximumLength(_passwordQuality);

						Tracer.WriteLine("PasswordResetActivity.ResetPassword(). Password couldn't be reset.",  TraceLevel.Verbose);

						ShowDialog(DialogsResetFailedId);

						// Revealing the fields switches the next OK press to the custom-password
						// branch; OK stays disabled until UpdateControls sees matching entries.
						FindViewById<EditText>(Resource.Id.ptr_pwdtext).Visibility = ViewStates.Visible;
						FindViewById<EditText>(Resource.Id.ptr_confirmpwdtext).Visibility = ViewStates.Visible;
						FindViewById<TextView>(Resource.Id.ptr_pwdtext).Text = string.Empty;
						FindViewById<TextView>(Resource.Id.ptr_confirmpwdtext).Text = string.Empty;
						FindViewById<Button>(Resource.Id.ptr_okbtn).Enabled = false;
					}
					else
					{
						devicePolicyManager.SetMaximumTimeToLock(AdminReceiverName, 3000);
						devicePolicyManager.LockNow();
						Finish();
					}
				}

				// The token is recorded as used once a reset has succeeded (the screen is then
				// finishing), so after a failed reset the same token still takes the new password.
				if (IsFinishing)
				{
					// The token is appended with a ';' separator; a missing value reads as null,
					// which string concatenation treats as empty.
					using (SettingsHelper settings = new SettingsHelper(this))
					{
						string value = settings.GetSettingValue(settingName);
						value += token + ";";
						settings.SetSettingValue(settingName, value);
					}
				}
			}
			else
			{
				// Not an admin.
				ShowDialog(DialogsNotAdminId);
			}
		}
	}
}
