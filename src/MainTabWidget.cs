/*
 * Hosts the main screen: three action-bar tabs whose Portals, Info and About fragments are swapped
 * into main_content by tab position, plus a settings fragment opened from the options menu. On
 * every start it applies the debug-log preference and handles the static BackToApp and SiteUrl
 * state. It may then ask for credential confirmation through Core.AppLockHelper before running
 * PerformStart. PerformStart checks Google Play services when notifications are available,
 * creating the notification channel on success, and opens a pending SiteUrl before finishing.
 */
using System;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Gms.Common;
using Android.OS;
using Android.Runtime;
using Android.Support.V4.App;
using Android.Support.V7.App;
using Android.Support.V7.Preferences;
using Android.Views;
using ActionBar = Android.Support.V7.App.ActionBar;
using AlertDialog = Android.App.AlertDialog;
using FragmentTransaction = Android.Support.V4.App.FragmentTransaction;

namespace BelvoVik.Tac.TacMobile
{
	[Activity(Label = "@string/app_name", Theme = "@style/Theme.AppCompat", Icon = "@drawable/icon", ScreenOrientation = ScreenOrientation.Portrait, LaunchMode = LaunchMode.SingleInstance)]
	class MainTabWidget : AppCompatActivity, ActionBar.ITabListener
	{
		/// <summary>
		/// Dialog ids handled by OnCreateDialog, which builds the matching dialog for each.
		/// </summary>
		public const int DialogsAlertSecurityCodeInfo = 1;
		public const int DialogsAlertClearLogFile = 2;
		/// <summary>
		/// Shared static state: OnStart and PerformStart read BackToApp and SiteUrl and reset them
		/// to false and null once acted on, so each request is handled once.
		/// </summary>
		public static bool BackToApp {get; set;}
		public static AppUrl SiteUrl;
		const int REQUEST_GOOGLE_PLAY_SERVICES = 1972;

		/// <summary>
		/// Holds the last dialog built by OnCreateDialog so the next call can cancel and dispose it
		/// first.
		/// </summary>
		Dialog _dialog;
		/// <summary>
		/// Tab fragments indexed by ActionBar tab position; OnCreate fills it in the same order the
		/// tabs are added.
		/// </summary>
		Android.Support.V4.App.Fragment[] _fragments;
		Android.Support.V4.App.Fragment _settingsFragment;

		public void OnTabReselected (ActionBar.Tab tab, FragmentTransaction ft) { }

		public override bool OnCreateOptionsMenu (IMenu menu)
		{
			MenuInflater.Inflate(Resource.Menu.menu_actions, menu);
			// When menu is null, item stays null and the hide step is skipped.
			var item = menu?.FindItem(Resource.Id.menu_battery);

			// Hide battery menu item before Android M.
			if (Build.VERSION.SdkInt < BuildVersionCodes.M && item != null)
				item.SetVisible(false);

			return true;
		}

		public override bool OnOptionsItemSelected(IMenuItem item)
		{
			switch (item.ItemId) 
			{
				// Up arrow while settings are shown: removes the settings fragment, restores tab
				// navigation and reapplies the debug-log preference the user may have just
				// changed; break lets the base class also see the item.
				case Android.Resource.Id.Home:
					SupportFragmentManager.BeginTransaction().Remove(_settingsFragment).Commit();
					SupportActionBar.SetDisplayHomeAsUpEnabled(false);
					SupportActionBar.NavigationMode = (int)Android.App.ActionBarNavigationMode.Tabs;
					HandleUserSettings(this);

					break;
				case Resource.Id.menu_settings:
					// Settings replace the current tab's fragment in main_content; standard
					// navigation hides the tabs, and the up arrow returns through the Home case.
					SupportFragmentManager.BeginTransaction().Replace(Resource.Id.main_content, _settingsFragment).Commit();
					SupportActionBar.SetDisplayHomeAsUpEnabled(true);
					SupportActionBar.NavigationMode = (int)Android.App.ActionBarNavigationMode.Standard;

					return true;
				case Resource.Id.menu_battery:
					// ActionIgnoreBatteryOptimizationSettings exists from Android M (API 23) on;
					// the item is hidden below that, and both branches report the item as handled.
					if (Android.OS.Build.VERSION.SdkInt >= BuildVersionCodes.M)
					{
						Intent intent = new Intent();
						intent.SetAction(Android.Provider.Settings.ActionIgnoreBatteryOptimizationSettings);
						StartActivity(intent);
						return true;
					}
					else
						return true;
			}

			return base.OnOptionsItemSelected(item);
		}

		internal static void HandleUserSettings(Activity activity)
		{
			if (Tracer.IsVerbose)
				Tracer.WriteLine("MainTabWidget.HandleUserSettings(). Enter.",  TraceLevel.Verbose);

			try
			{
				// A missing preference reads as false, giving Info level; only an enabled debug
				// log switches to Verbose.
				if (PreferenceManager.GetDefaultSharedPreferences(activity).GetBoolean("debuglog_enabled_preference", false))
					Tracer.SetLogLevel(TraceLevel.Verbose);
				else
					Tracer.SetLogLevel(TraceLevel.Info);
			}
			catch (Exception exception)
			{
				Tracer.DumpException("Error processing setting: dbg.", exception);
			}
		}

		public void OnTabSelected (ActionBar.Tab tab, FragmentTransaction ft)
		{
			// Positions 0, 1 and 2 select the Portals, Info and About fragments, matching the
			// order of the AddTabToActionBar calls in OnCreate.
			Android.Support.V4.App.Fragment fragmentWidget = _fragments[tab.Position];
			ft.Replace(Resource.Id.main_content, fragmentWidget);
		}

		public void OnTabUnselected(ActionBar.Tab tab, FragmentTransaction ft) { }

		void ShowErrorMessage(string message)
		{
			// The dialog is built inside RunOnUiThread so this method can be called from any
			// thread; its OK button relaunches this activity.
			RunOnUiThread(() =>
				{
					var builder = new AlertDialog.Builder(this);
					builder.SetTitle("TAC Mobile");
					builder.SetMessage(message);
					builder.SetCancelable(false);
					builder.SetPositiveButton("OK", delegate (object sender, DialogClickEventArgs args) 
						{
							if (Tracer.IsVerbose)
								Tracer.WriteLine("Call MainTabWidget. #7846",  TraceLevel.Verbose);

							StartActivity(typeof (MainTabWidget));
						});
					builder.Show();
				});
		}

		protected override void OnActivityResult(int requestCode, [Android.Runtime.GeneratedEnum] Result resultCode, Intent data)
		{
			if (Tracer.IsVerbose)
				Tracer.WriteLine("MainTabWidget.OnActivityResult(). requestCode: " + requestCode + ". resultCode: " + resultCode + ". data: " + data,  TraceLevel.Verbose);

			base.OnActivityResult(requestCode, resultCode, data);

			// Only the credential-confirmation result is handled: the outcome goes to
			// AppLockHelper, and PerformStart runs only on Result.Ok, completing the start that
			// OnStart skipped.
			if (requestCode == Core.AppLockHelper.REQUEST_CODE_CONFIRM_DEVICE_CREDENTIALS)
			{
				Core.AppLockHelper.NotifyUnlock(resultCode);

				if (resultCode == Result.Ok)
					PerformStart();
			}
		}

		void PerformStart()
		{
			if (Tracer.IsVerbose)
				Tracer.WriteLine("MainTabWidget.PerformStart(). BackToApp: " + BackToApp + ". SiteUrl: \"" + (SiteUrl?.ToString()) + "\".",  TraceLevel.Verbose);

			// A pending BackToApp request closes the activity without any start work, clearing the
			// shared state first.
			if (BackToApp)
			{
				BackToApp = false;
				SiteUrl = null;
				Finish();

				return;
			}

			if (BelvoVik.Tac.TacMobile.DeviceInformation.IsDeviceNotificationAvailable)
			{
				// Anything but ConnectionResult.Success is logged; only user-resolvable errors
				// show the Play services error dialog, and the notification channel is created
				// only on success.
				int result = GoogleApiAvailability.Instance.IsGooglePlayServicesAvailable(this);

				if (result != ConnectionResult.Success)
				{
					Tracer.WriteLine("SplashActivity.PerformStart(). GoogleApiAvailability: " + result,  TraceLevel.Warning);

					if (GoogleApiAvailability.Instance.IsUserResolvableError(result))
					{
						string resultMessage = GoogleApiAvailability.Instance.GetErrorString(result);
						Tracer.WriteLine("SplashActivity.PerformStart(). User msg: " + resultMessage + ". Code: " + result + ".",  TraceLevel.Warning);

						GoogleApiAvailability.Instance.GetErrorDialog(this, result, REQUEST_GOOGLE_PLAY_SERVICES).Show();
					}
				}
				else
				{
					CreateNotificationChannel();
				}
			}
			else
			{
				Tracer.WriteLine("MainTabWidget.PerformStart(). No notifications available.",  TraceLevel.Warning);
			}

			Tracer.WriteLine("MainTabWidget.PerformStart(). SiteUrl: " + SiteUrl,  TraceLevel.Verbose);
			// The static SiteUrl is copied and cleared before launching so a later start does not
			// open it again; the activity then finishes.
			if (!String.IsNullOrEmpty(SiteUrl?.TargetUrl))
			{
				AppUrl siteUrl = SiteUrl;
				SiteUrl = null;
				Utils.StartUrl(global::Android.App.Application.Context, true, false, siteUrl.TargetUrl, siteUrl.FallbackUrl);
				Finish();
			}
		}

		protected override void OnStart() {
			if (Tracer.IsVerbose)
				Tracer.WriteLine("MainTabWidget.OnStart(). Enter. BackToApp: " + BackToApp + ". FG: " + BelvoVik.Tac.TacMobile.Core.TacApp.IsForeground + ".",  TraceLevel.Verbose);

			base.OnStart();
			// The log level is applied before the rest of the start logic traces anything.
			HandleUserSettings(this);

			// Both branches consume BackToApp and SiteUrl, but the activity finishes only when
			// Core.TacApp.IsForeground is true; otherwise it continues to the unlock check.
			if (BackToApp)
			{
				if (!BelvoVik.Tac.TacMobile.Core.TacApp.IsForeground)
				{
					BackToApp = false;
					SiteUrl = null;
				}
				else
				{
					BackToApp = false;
					SiteUrl = null;
					Finish();
					return;
				}
			}

			// When RequestUnlockDevice returns true, PerformStart is skipped here and runs later
			// from OnActivityResult after a confirmed unlock.
			if (Core.AppLockHelper.RequestUnlockDevice(this))
				return;

			PerformStart();
		}
		public override void Finish()
		{
			base.Finish();

			if (Tracer.IsVerbose)
				Tracer.WriteLine("MainTabWidget.Finish(). Enter.",  TraceLevel.Verbose);
		}

		void CreateNotificationChannel()
		{
			Tracer.WriteLine("MainTabWidget.CreateNotificationChannel(). Enter. API: " + Build.VERSION.SdkInt + ".",  TraceLevel.Verbose);

			// Notification channels exist only from Android O (API 26); earlier versions need
			// none.
			if (Build.VERSION.SdkInt < BuildVersionCodes.O)
				return;

			var channel = new NotificationChannel(BelvoVik.Tac.TacMobile.Globals.LocalNotificationChannelId, BelvoVik.Tac.TacMobile.Globals.LocalNotificationChannelName, Android.App.NotificationImportance.Default)
			{
				Description = "Notifications",
			};

			var notificationManager = (NotificationManager)GetSystemService(NotificationService);
			// If GetSystemService yields null, no channel is created.
			notificationManager?.CreateNotificationChannel(channel);
		}

		protected override void OnNewIntent(Intent intent)
		{
			Tracer.WriteLine("MainTabWidget.OnNewIntent(). Enter. Extras: " + (intent?.Extras != null) + ".",  TraceLevel.Verbose);

			base.OnNewIntent(intent);

			if (intent != null)
			{
				// With LaunchMode SingleInstance, later launches arrive here instead of creating a
				// new activity; the message extra is only traced.
				string message = intent.GetStringExtra("message");
				
				Tracer.WriteLine("MainTabWidget.OnNewIntent(). message: \"" + message + "\".",  TraceLevel.Verbose);
			}
		}

		protected override Dialog OnCreateDialog(int id)
		{
			// Any earlier dialog is cancelled and disposed before a new one replaces it in
			// _dialog.
			if (_dialog != null)
			{
				_dialog.Cancel();
				_dialog.Dispose();
				_dialog = null;
			}

			AlertDialog.Builder builder;

			switch (id)
			{
				case DialogsAlertSecurityCodeInfo:
					builder = new AlertDialog.Builder(this);
					// The rotation period in the text comes from
					// Core.SecurityCode.ValidityPeriodSeconds.
					builder.SetMessage("Use this 6 digit code to access your corporate resources, when prompted. Never share this code with other people. Code rotates every " + Core.SecurityCode.ValidityPeriodSeconds + " seconds.");
					builder.SetCancelable(false);
					builder.SetNegativeButton("OK", delegate { _dialog.Cancel(); });
					_dialog = builder.Create();

					break;
				case DialogsAlertClearLogFile:
					builder = new AlertDialog.Builder(this);
					builder.SetMessage("Clear log file?");
					builder.SetCancelable(false);
					// Errors while clearing are swallowed so a failing log file cannot break the
					// dialog handler.
					builder.SetPositiveButton("OK", delegate { 
						try
						{
							Tracer.ClearLogFile();
						}
						catch
						{}
					});
					builder.SetNegativeButton("Cancel", delegate { _dialog.Cancel(); });
					_dialog = builder.Create();

					break;
			}

			// An unknown id leaves _dialog null, so null is returned.
			return _dialog;
		}

		protected override void OnCreate(Bundle savedInstanceState)
		{
			base.OnCreate(savedInstanceState);
			
			// Device information is initialised before any other setup runs.
			BelvoVik.Tac.TacMobile.DeviceInformation.Initialize(BaseContext);

			_settingsFragment = new MySettingsFragment();

			// Set up the action bar.
			SupportActionBar.SetDisplayShowHomeEnabled(true);
			SupportActionBar.SetIcon(Resource.Drawable.logo_mtb);
			SupportActionBar.NavigationMode = (int)Android.App.ActionBarNavigationMode.Tabs;

			// Set the view from the layout resource.
			SetContentView(Resource.Layout.activity_main);

			// Filled before the tabs are added, because adding a tab can select it and
			// OnTabSelected indexes this array.
			_fragments = new Android.Support.V4.App.Fragment[] { new PortalsFragment(), new InfoFragment(), new AboutFragment() };

			// Add 3 tabs, specifying the tab's text and TabListener.
			AddTabToActionBar(Resource.String.title_section_portals, Resource.Drawable.globe_64x577ss);
			AddTabToActionBar(Resource.String.title_section_info, Resource.Drawable.icon);
			AddTabToActionBar(Resource.String.title_section_about, Resource.Drawable.question_mark_192);
		}

		void AddTabToActionBar (int labelResourceId, int iconResourceId) 
		{
			ActionBar.Tab tab = SupportActionBar.NewTab().SetText(labelResourceId).SetIcon(iconResourceId).SetTabListener(this);
			SupportActionBar.AddTab(tab);
		}
	}
}
