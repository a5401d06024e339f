namespace BelvoVik.Tac.TacMobile
{
    using Android.App;
    using Android.Content;
    using Android.Net;
    using Android.OS;
    using Android.Support.V4.Content;
    using Android.Views;
    using Android.Widget;
    using Core;
    using Java.IO;
    using System;

    /// <summary>
    /// View/controller for the about application fragment.
    /// </summary>
    public class AboutFragment : Android.Support.V4.App.Fragment
    {
        /// <summary>
        /// Number of times version field clicked.
        /// </summary>
        private int _logClickCount;

        /// <summary>
        /// Builds the about view: version text, a brand link, and the hidden gestures on the
        /// version field that share the diagnostic log.
        /// </summary>
        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            // Create a new view.
            var view = inflater.Inflate(Resource.Layout.about, null);

            // Grab the version field and insert the version text information.
            TextView versionTextView = view.FindViewById<TextView>(Resource.Id.aboutVersionTextView);
            versionTextView.Text = "Version: " + DeviceInformation.LoadDeviceInformation().AppVersion;

            TextView brandTextView = view.FindViewById<TextView>(Resource.Id.lblbrand);
            brandTextView.Click += (o, e) =>
            {
                // The same address is passed for both URL arguments of StartUrl.
                Utils.StartUrl(this.Context, false, true, "http://www.belvovik.com", "http://www.belvovik.com");
            };

            // Since this is a crash dump text view, we need to register to capture the long clicks.
            versionTextView.LongClick += LblVersionLongClick;
            // Ten short taps on the version field open the clear-log dialog; a long press shares
            // the log. Both handlers reset the same counter.
            versionTextView.Click += LblVersionClick;

            // Return the inflated view.
            return view;
        }

        /// <summary>
        /// User clicked the version field.
        /// </summary>
        private void LblVersionClick(object sender, System.EventArgs e)
        {
            this._logClickCount++;
            // The count is held only in this fragment instance, and pausing or destroying the
            // fragment resets it. The ten taps must therefore come in one visit to the page.
            if (this._logClickCount >= 10)
            {
                // Reset before showing the dialog so an eleventh tap starts a new count of ten
                // instead of reopening the dialog.
                this._logClickCount = 0;
                // The null check covers a tap that arrives after the fragment has been detached
                // from its activity.
                Activity?.ShowDialog(MainTabWidget.DialogsAlertClearLogFile);
            }
        }

        /// <summary>
        /// User long pressed dump text view field.
        /// </summary>
        private void LblVersionLongClick(object sender, View.LongClickEventArgs e)
        {
            // Reset click counter.
            this._logClickCount = 0;

            // The FileProvider authority string must match the provider declared in the app
            // manifest, or GetUriForFile throws and the catch below only logs it.
            try
            {
                // Get the log file, and wrap it in a provider URI.
                var fileUrl = FileProvider.GetUriForFile(
                    this.Context,
                    "com.belvovik.android.tacmobile.fileProvider",
                    new File(Tracer.LogFilePath));

                // Create the intent.
                var intent = new Intent(Intent.ActionSend);
                // Data and type are set together: each one alone clears the other.
                intent.SetDataAndType(fileUrl, "text/plain");
                intent.PutExtra(Intent.ExtraStream, fileUrl);
                // SetFlags replaces all existing flags. Without the read grant, the receiving app
                // cannot open the content URI.
                intent.SetFlags(ActivityFlags.GrantReadUriPermission);  // FLAG_GRANT_READ_URI_PERMISSION.

                // Start the command intent.
                Intent receiveIntent = Intent.CreateChooser(intent, "TacMobileLog.txt");
                this.StartActivity(receiveIntent);
            }
            catch (Exception exp)
            {
                // Failures are only logged and nothing is shown to the user. The path goes into
                // the log message to help diagnose provider path mismatches.
                Tracer.DumpException("Error starting log file intent. Path: \"" + Tracer.LogFilePath + "\".", exp);
            }
        }

        /// <summary>
        /// User path forward from this activity.
        /// </summary>
        public override void OnPause()
        {
            // The base call comes first, as the fragment lifecycle requires.
            base.OnPause();

            // Reset log click counter.
            this._logClickCount = 0;
        }

        /// <summary>
        /// Called when fragment is destroyed. Happens when user leaves application.
        /// </summary>
        public override void OnDestroy()
        {
            // The base call comes first, as the fragment lifecycle requires.
            base.OnDestroy();

            // Reset log click counter.
            this._logClickCount = 0;
        }
    }
}
