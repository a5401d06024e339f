/*
 * Shows a pending site's address, owner and fingerprint and makes the user approve or block it,
 * with both buttons locked until a countdown timer runs out. The caller fills the static
 * properties before starting the activity. OnCreate copies them into the views, and OnStart
 * restarts the countdown each time the screen becomes visible. Either button stores NewSite
 * through SiteDataManager with an approve or block state, then opens MainTabWidget and finishes;
 * only approval passes OriginalOpenUrl on. OnDestroy clears the static properties once the
 * activity is finishing and disposes the timer.
 */
using System;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

using Android.Graphics;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Net;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;

using Org.BouncyCastle.X509;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Security;

namespace BelvoVik.Tac.TacMobile
{
    /// <summary>Asks user to confirm site data before adding it - to prevent attacks.</summary>
    [Activity(NoHistory = true)]
    public class ApproveSiteActivity : Activity
    {
        #region Data
        /// <summary>
        /// Countdown length in one-second timer ticks; OnStart copies it into _counter.
        /// </summary>
        private const int SecsToWait = 6;
        /// <summary>
        /// Fires on a thread-pool thread, not the UI thread, so every view change it causes goes
        /// through RunOnUiThread. It is replaced on each OnStart and disposed in OnDestroy.
        /// </summary>
        private System.Timers.Timer _timer = null;
        /// <summary>
        /// Button text colors captured in OnCreate before the buttons are grayed out, and put back
        /// when the countdown unlocks them.
        /// </summary>
        private int _approveColor;
        private int _blockColor;
        /// <summary>
        /// Remaining seconds for the label. OnStart resets it before starting the timer, so the
        /// initial 5 is overwritten before any tick reads it.
        /// </summary>
        private int _counter = 5;
        #endregion

        #region Properties
        /// <summary>
        /// Set by the caller before each launch and cleared in OnDestroy once the screen finishes,
        /// so a screen the system recreates keeps them. NewSite must be non-null by the time
        /// either button is clicked.
        /// </summary>
        public static string SiteAddress  { get; set; }
        public static AppUrl OriginalOpenUrl { get; set; }
        public static string SiteOwner { get; set; }
        public static string SiteIdentity { get; set; }
        internal static SiteEntry NewSite { get; set; }
        #endregion

        #region Overrides
        /// <summary>
        /// Runs after OnCreate on every start, including a return from the background, so the
        /// buttons are locked and the countdown restarted each time the screen is shown again.
        /// </summary>
        protected override void OnStart()
        {
            base.OnStart();

            // by Android specs the buttons must be active 5 sec. after notification
            FindViewById<TextView>(Resource.Id.count_down).Text = string.Format("Controls will unlock in {0} seconds...", SecsToWait);
            FindViewById<TextView>(Resource.Id.count_down).Visibility = Android.Views.ViewStates.Visible;
            FindViewById<Button>(Resource.Id.approve).Enabled = false;
            FindViewById<Button>(Resource.Id.block).Enabled = false;

            // A timer left from an earlier start is stopped and disposed first, so two countdowns
            // never drive the same label.
            if (_timer != null)
            {
                _timer.Stop();
                _timer.Dispose();
            }

            _timer = new System.Timers.Timer(1000);
            _counter = SecsToWait;
            // Trace with SecsToWait 6: ticks one to five show 6, 5, 4, 3, 2 and lower _counter to
            // 1. Tick six sees _counter <= 1, stops the timer and unlocks, so the buttons open
            // about six seconds after Start.
            _timer.Elapsed += (object sender, System.Timers.ElapsedEventArgs e) =>
            {
                if (_counter <= 1)
                {
                    // elapsed
                    _timer.Stop();
                    // View changes must run on the UI thread. The saved colors replace the gray
                    // set in OnCreate.
                    this.RunOnUiThread(delegate ()
                    {
                        FindViewById<TextView>(Resource.Id.count_down).Visibility = Android.Views.ViewStates.Invisible;
                        FindViewById<Button>(Resource.Id.approve).Enabled = true;
                        FindViewById<Button>(Resource.Id.approve).SetTextColor(new Color(_approveColor));

                        FindViewById<Button>(Resource.Id.block).Enabled = true;
                        FindViewById<Button>(Resource.Id.block).SetTextColor(new Color(_blockColor));
                    });
                }
                else
                {
                    // update label with this tick's value, before the decrement below
                    int counter = this._counter;
                    this.RunOnUiThread(delegate ()
                    {
                        FindViewById<TextView>(Resource.Id.count_down).Text = string.Format("Controls will unlock in {0} seconds...", counter);
                    });

                    // next second
                    _counter--;
                }
            };

            _timer.Start();
        }

        /// <summary>
        /// The layout is set before any FindViewById, and OnStart relies on these views existing.
        /// The static properties are read only here, so they must be set before the activity is
        /// started.
        /// </summary>
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            SetContentView(Resource.Layout.approve_site);

            // populate fields
            Typeface tf = Typeface.CreateFromAsset(Assets, "Fonts/DroidSansMonoSlashed.ttf");

            FindViewById<TextView>(Resource.Id.site_address).Text = SiteAddress;
            FindViewById<TextView>(Resource.Id.site_address).Typeface = tf;

            FindViewById<TextView>(Resource.Id.site_owner).Text = SiteOwner;
            FindViewById<TextView>(Resource.Id.site_owner).Typeface = tf;

            FindViewById<TextView>(Resource.Id.site_fingerprint).Text = SiteIdentity;
            FindViewById<TextView>(Resource.Id.site_fingerprint).Typeface = tf;

            FindViewById<Button>(Resource.Id.approve).Click += OkButtonClick;
            // The default color must be read before SetTextColor(Gray) below, otherwise the gray
            // would be saved and later restored.
            _approveColor = FindViewById<Button>(Resource.Id.approve).TextColors.DefaultColor;
            // mark as inactive
            FindViewById<Button>(Resource.Id.approve).SetTextColor(Color.Gray);

            FindViewById<Button>(Resource.Id.block).Click += BlockButtonClick;
            _blockColor = FindViewById<Button>(Resource.Id.block).TextColors.DefaultColor;
            // mark as inactive
            FindViewById<Button>(Resource.Id.block).SetTextColor(Color.Gray);

        }
        #endregion

        #region Event implementaion
        /// <summary>
        /// Stores the site as permanently blocked and returns to the main screen without handing
        /// OriginalOpenUrl on.
        /// </summary>
        private void BlockButtonClick(object sender, EventArgs e)
        {
            SiteDataManager.AddNewSite(
                    NewSite.Url, 
                    NewSite.Address, 
                    SiteApproveState.BlockedPermanently,
                    0, 
                    NewSite.Guid,
                    NewSite.Certificate,
                    false);

            SwitchToMain();
        }

        /// <summary>
        /// Finish after starting MainTabWidget removes this screen and makes IsFinishing true in
        /// OnDestroy, so the static site data gets cleared.
        /// </summary>
        private void SwitchToMain()
        {
            if (Tracer.IsVerbose)
            {
                Tracer.WriteLine("ApproveSiteActivity.SwitchToMain(). Call MainTabWidget.", TraceLevel.Verbose);
            }

            Intent intent = new Intent(this, typeof(MainTabWidget)); 
            StartActivity(intent);
            Finish();
        }

        /// <summary>
        /// Stores the site as always approved, then assigns OriginalOpenUrl to
        /// MainTabWidget.SiteUrl before SwitchToMain starts that activity.
        /// </summary>
        private void OkButtonClick(object sender, EventArgs e)
        {
            SiteDataManager.AddNewSite(
                    NewSite.Url, 
                    NewSite.Address, 
                    SiteApproveState.ApprovedAlways,
                    0, 
                    NewSite.Guid,
                    NewSite.Certificate,
                    false);

            MainTabWidget.SiteUrl = OriginalOpenUrl;
            SwitchToMain();
        }
        #endregion

        #region Override for IDisposable pattern
        protected override void OnDestroy()
        {
            base.OnDestroy();
            // Static state is cleared so a later launch never shows the previous site's data. A
            // screen destroyed only to be recreated (a rotation) keeps it.
            if (IsFinishing)
            {
                NewSite = null;
                SiteIdentity = null;
                SiteOwner = null;
                OriginalOpenUrl = null;
                SiteAddress = null;
            }

            // The timer is stopped and dropped even when the screen is only being recreated; the
            // next OnStart builds a new one.
            if (_timer != null)
            {
                _timer.Stop();
                _timer.Dispose();
                _timer = null;
            }
        }
        #endregion
    }
}
