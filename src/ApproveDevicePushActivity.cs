/*
 * Shows a login approval request and sends the user's Approve or Block answer through
 * DeviceInformation.SendPushData. The request details and the site are static properties read in
 * OnCreate and ProcessPush, so they must be set before the activity starts. OnCreate fills the
 * text fields and grays both buttons after saving their default colors. OnStart disables the
 * buttons and runs a one-second timer that unlocks them and restores those colors after about
 * three seconds. After an answer is sent, or if the app is not in the foreground, the activity
 * opens MainTabWidget and finishes.
 */
using System;
using System.Threading;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Net;
using Android.OS;
using Android.Views;
using Android.Widget;
using BelvoVik.Tac.TacMobile.Core;
using Timer = System.Timers.Timer;

namespace BelvoVik.Tac.TacMobile
{
    // Note. NoHistory = true: So the app will open with Main Activity, if needed.

    [Activity(NoHistory = true)]
    public class ApproveDevicePushActivity : Activity
    {
        /// <summary>
        /// Becomes true in OnStart only when the app is in the foreground, and is cleared in Finish
        /// and OnDestroy; it is readable from anywhere but set only here.
        /// </summary>
        public static bool IsBusy { get; private set; }

        /// <summary>
        /// Site whose server receives the answer in ProcessPush.
        /// </summary>
        internal static SiteEntry Site { get; set; }

        // ********************
        // From request fields:
        
        public static string User { get; set; }

        public static string SiteAddress { get; set; }

        public static string Browser { get; set; }

        internal static string Location { get; set; }

        /// <summary>
        /// RequestToken, RequestPushId and RequestPushMagic are passed unchanged to SendPushData in
        /// ProcessPush.
        /// </summary>
        internal static string RequestToken { get; set; }

        internal static string RequestPushId { get; set; }

        internal static string RequestPushMagic { get; set; }

        // ********************

        // OnStart() starts a timer and after timer run does:
        //  (1) Make the Approve/Block enabled and restore their text color.
        //  (2) Make the lock text invisible.

        private int _approveColor;

        /// <summary>
        /// _approveColor and _blockColor hold the default text colors captured in OnCreate, which
        /// are restored when the countdown ends.
        /// </summary>
        private int _blockColor;

        /// <summary>
        /// Seconds left before unlock; reset to 3 on each OnStart and decremented on each timer
        /// tick.
        /// </summary>
        private int _counter = 3;

        private Timer _timer;

        protected override void OnStart()
        {
            if (Tracer.IsVerbose)
                Tracer.WriteLine("ApproveDevicePushActivity.OnStart(). FG: " + TacApp.IsForeground + ".",
                    TraceLevel.Verbose);

            base.OnStart();

            // In the background the request is not shown; control passes to MainTabWidget before
            // IsBusy is set or the timer starts.
            if (!TacApp.IsForeground)
            {
                SwitchToMain();
                return;
            }

            IsBusy = true;

            _counter = 3;
            var timerTextView = (TextView)FindViewById(Resource.Id.timerText);
            // The text shows 3 here and again on the first tick at one second, then 2 at two
            // seconds; the third tick unlocks the buttons.
            timerTextView.Text = $"Controls will unlock in {_counter} seconds...";
            timerTextView.Visibility = ViewStates.Visible;

            var approveButton = (Button)FindViewById(Resource.Id.approveButton);
            approveButton.Enabled = false;

            var blockButton = (Button)FindViewById(Resource.Id.blockButton);
            blockButton.Enabled = false;

            // A timer left from an earlier OnStart is stopped and disposed, so a restart does not
            // leave two timers changing _counter.
            if (_timer != null)
            {
                // Note. _timer might still be running the first time.

                _timer.Stop();
                _timer.Dispose();
            }

            _timer = new Timer();
            _timer.Interval = 1000;

            // Elapsed runs on a thread-pool thread, so every view change is posted with
            // RunOnUiThread.
            _timer.Elapsed += (sender, e) =>
            {
                // With _counter at 3, the ticks at 1 s and 2 s show 3 and 2 and decrement; the
                // tick at 3 s sees 1 and unlocks.
                if (_counter <= 1)
                {
                    //NOTE: Stop _timer, since it will be restarted when the Web Interface asks for the next auth login.
                    _timer.Stop();
                    RunOnUiThread(() =>
                    {
                        // Timer done unlock the buttons and the label text. 
                        FindViewById(Resource.Id.timerText).Visibility = ViewStates.Invisible;

                        var button = (Button)FindViewById(Resource.Id.approveButton);
                        button.Enabled = true;
                        button.SetTextColor(new Color(_approveColor));

                        button = (Button)FindViewById(Resource.Id.blockButton);
                        button.Enabled = true;
                        button.SetTextColor(new Color(_blockColor));
                    });

                    return;
                }

                // Timer not yet done. Update label text with this tick's value and keep counting.
                int counter = _counter;
                // The local copy keeps the shown value fixed, because the decrement below can run
                // before the UI thread executes the posted action.
                RunOnUiThread(() =>
                {
                    var timerTextView = (TextView)FindViewById(Resource.Id.timerText);
                    timerTextView.Text = $"Controls will unlock in {counter} seconds...";
                });

                --_counter;
            };

            _timer.Start();
        }

        public override void Finish()
        {
            if (Tracer.IsVerbose)
                Tracer.WriteLine("ApproveDevicePushActivity.Finish().", TraceLevel.Verbose);

            base.Finish();

            // IsBusy drops as soon as the activity finishes, not only when it is destroyed.
            IsBusy = false;
        }

        protected override void OnPause()
        {
            base.OnPause();

            if (Tracer.IsVerbose)
                Tracer.WriteLine("ApproveDevicePushActivity.OnPause().", TraceLevel.Verbose);
        }

        protected override void OnResume()
        {
            base.OnResume();

            if (Tracer.IsVerbose)
                Tracer.WriteLine("ApproveDevicePushActivity.OnResume().", TraceLevel.Verbose);
        }

        protected override void OnCreate(Bundle savedInstanceState)
        {
            if (Tracer.IsVerbose)
                Tracer.WriteLine("ApproveDevicePushActivity.OnCreate().",
                    TraceLevel.Verbose);

            base.OnCreate(savedInstanceState);

            // Create your application here.
            SetContentView(Resource.Layout.LayoutApproveDevicePush);

            // One monospaced font from the app assets is applied to all four request fields.
            var font = Typeface.CreateFromAsset(Assets, "Fonts/DroidSansMonoSlashed.ttf");

            var textView = (TextView)FindViewById(Resource.Id.textUser);
            textView.Text = User;
            textView.Typeface = font;

            textView = (TextView)FindViewById(Resource.Id.textSiteAddress);
            textView.Text = SiteAddress;
            textView.Typeface = font;

            textView = (TextView)FindViewById(Resource.Id.textBrowser);
            textView.Text = Browser;
            textView.Typeface = font;

            textView = (TextView)FindViewById(Resource.Id.textLocation);
            textView.Text = Location;
            textView.Typeface = font;

            var button = (Button)FindViewById(Resource.Id.approveButton);
            button.Click += OkButtonClick;
            // Default colors are saved before graying because the timer started in OnStart
            // restores them; OnCreate runs before OnStart, so they are set by then.
            _approveColor = button.TextColors.DefaultColor;
            button.SetTextColor(Color.Gray);

            button = (Button)FindViewById(Resource.Id.blockButton);
            button.Click += BlockButtonClick;
            _blockColor = button.TextColors.DefaultColor;
            button.SetTextColor(Color.Gray);
        }

        // Did not use Android.App.AlertDialog.Builder().SetPositiveButton(). The dialog box do not go away after the first "touch".
        private void BlockButtonClick(object sender, EventArgs e)
        {
            // OK sends the denial; CANCEL only closes the dialog and leaves the buttons usable.
            var alert = new AlertDialog.Builder(this).Create();
            alert.SetMessage("Are you sure you want to Deny this login?");
            alert.SetButton("OK", (c, ev) => { ProcessPush(false); });

            alert.SetButton2("CANCEL", (c, ev) => { });

            alert.Show();
        }

        private void SwitchToMain()
        {
            if (Tracer.IsVerbose)
                Tracer.WriteLine("ApproveDevicePushActivity.SwitchToMain(). Call MainTabWidget.", TraceLevel.Verbose);

            var intent = new Intent(this, typeof(MainTabWidget));
            StartActivity(intent);
            // Finish also clears IsBusy, and NoHistory keeps this activity out of the back stack.
            Finish();
        }

        private void OkButtonClick(object sender, EventArgs e)
        {
            ProcessPush(true);
        }

        private void ProcessPush(bool approve)
        {
            Tracer.WriteLine("ApproveDevicePushActivity.ProcessPush(). approve: " + approve,
                TraceLevel.Verbose);

            var approveButton = (Button)FindViewById(Resource.Id.approveButton);
            // Both buttons are disabled before the send, so a second tap cannot queue another
            // answer.
            approveButton.Enabled = false;

            var blockButton = (Button)FindViewById(Resource.Id.blockButton);
            blockButton.Enabled = false;

            // The network call runs on the thread pool to keep the UI thread free; the errMsg
            // filled by SendPushData decides what happens next.
            ThreadPool.QueueUserWorkItem(state =>
            {
                // Send to web server on a different thread...
                string errMsg;
                DeviceInformation.SendPushData(Site, RequestToken, null, RequestPushId, RequestPushMagic, approve,
                    out errMsg);

                // A non-empty errMsg shows an error dialog whose OK leads to MainTabWidget;
                // otherwise the switch happens at once.
                RunOnUiThread(() =>
                {
                    // Must run on UI thread.

                    if (!string.IsNullOrEmpty(errMsg))
                    {
                        var alert = new AlertDialog.Builder(this).Create();
                        alert.SetTitle("Error");
                        alert.SetMessage(errMsg);
                        alert.SetButton("OK", (c, ev) => { SwitchToMain(); });

                        alert.Show();
                        return;
                    }

                    SwitchToMain();
                });
            });
        }

        protected override void OnDestroy()
        {
            Tracer.WriteLine("ApproveDevicePushActivity.OnDestroy().", TraceLevel.Verbose);

            base.OnDestroy();

            IsBusy = false;

            // Stopping and releasing the timer keeps its Elapsed handler from posting changes to
            // the views of a destroyed activity.
            if (_timer != null)
            {
                _timer.Stop();
                _timer.Dispose();
                _timer = null;
            }
        }
    }
}
