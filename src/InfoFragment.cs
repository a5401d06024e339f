namespace BelvoVik.Tac.TacMobile
{
    using Android.App;
    using Android.Graphics;
    using Android.OS;
    using Android.Text;
    using Android.Text.Style;
    using Android.Views;
    using Android.Widget;
    using Core;
    using System;
    using System.Threading;

    /// <summary>
    /// Fragment for app information.
    /// </summary>
    public class InfoFragment : Android.Support.V4.App.Fragment
    {
        /// <summary>
        /// Information field receiving security code.
        /// </summary>
        private TextView _securityCodeTextView;

        /// <summary>
        /// Main information table.
        /// </summary>
        private TableLayout _table;

        /// <summary>
        /// Timer for rendering security code update.
        /// </summary>
        private Timer _timer;

        /// <summary>
        /// View is being created.
        /// </summary>
        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            // Create a new view. This one is created from the resource not an existing view.
            View view = inflater.Inflate(Resource.Layout.info, null);
            // Device information is read once per view creation. Only the security code is
            // refreshed after that.
            DeviceInformation info = DeviceInformation.LoadDeviceInformation();

            // Grab information table and put each field into the table.
            this._table = view.FindViewById<TableLayout>(Resource.Id.infoTable);
            this._table.FindViewById<TextView>(Resource.Id.infoHiddenIdField).Text = info.HiddenId;
            this._table.FindViewById<TextView>(Resource.Id.infoScreenSizeField).Text = info.ScreenSize;
            this._table.FindViewById<TextView>(Resource.Id.infoOsField).Text = info.Version;
            this._table.FindViewById<TextView>(Resource.Id.infoModelField).Text = info.Model;
            // The device is shown as managed whenever any MDM key is present.
            this._table.FindViewById<TextView>(Resource.Id.infoManagedField).Text = string.IsNullOrEmpty(info.MdmKey) ? "No" : "Yes";
            this._securityCodeTextView = this._table.FindViewById<TextView>(Resource.Id.infoSecurityCodeField);
            if (this._securityCodeTextView != null)
            {
                // The handler is only attached when the layout has the field. BindSecurityCode
                // checks for null for the same reason.
                this._securityCodeTextView.Click += this.SecurityCodeTextView_Click;
            }

            // Create and kick off timer to update security code. The timer of an earlier view is
            // disposed first.
            this._timer?.Dispose();
            this._timer = new Timer(this.TimerUpdate, null, 0, 1000);
            // The timer's first tick runs on a pool thread and marshals back to the UI thread.
            // This direct call fills the field at once on the UI thread.
            this.BindSecurityCode();

            return view;
        }

        /// <summary>
        /// Security code field clicked.
        /// </summary>
        private void SecurityCodeTextView_Click(object sender, EventArgs e)
        {
            // Create and show a new security code dialog.
            Activity?.ShowDialog(MainTabWidget.DialogsAlertSecurityCodeInfo);
        }

        /// <summary>
        /// User code generation timer. Fires off update in context of main application thread.
        /// </summary>
        private void TimerUpdate(object state)
        {
            // This runs on a thread-pool thread. An exception escaping a Timer callback would end
            // the process, so everything is caught and logged.
            try
            {
                // Update code data in context of main application UI thread.
                Activity?.RunOnUiThread(this.BindSecurityCode);
            }
            catch (Exception exp)
            {
                Tracer.DumpException("InfoFragment.TimerUpdate().", exp);
            }
        }

        /// <summary>
        /// Bind security code information into the UI.
        /// </summary>
        private void BindSecurityCode()
        {
            try
            {
                // Grab the next security code.
                int secondsLeft;
                // secondsLeft is the time remaining before the code rotates. It is shown as two
                // digits after the code.
                string securityCode = SecurityCode.GetCode(out secondsLeft);
                if (securityCode.Length > 3)
                {
                    // The code is split after the third character. For example, "123456" becomes
                    // "123 456".
                    securityCode = securityCode.Substring(0, 3) + " " + securityCode.Substring(3);
                }

                // Append the seconds remaining.
                securityCode = securityCode + " " + secondsLeft.ToString("00");

                var formattedCode = new SpannableString(securityCode);
                // The span offsets assume a six-character code. "123 456 07" is 10 characters: 0–8
                // covers the code plus the trailing space, and 8–10 covers the seconds. A shorter
                // result makes SetSpan throw, and the catch below only logs it, leaving the old
                // text on screen.
                formattedCode.SetSpan(new RelativeSizeSpan(1.25f), 0, 10, 0);
                formattedCode.SetSpan(new StyleSpan(TypefaceStyle.Bold), 0, 8, 0);
                formattedCode.SetSpan(new RelativeSizeSpan(0.60f), 8, 10, 0);
                formattedCode.SetSpan(new ForegroundColorSpan(Color.DarkGray), 8, 10, 0);

                // Update the security field
                if (this._securityCodeTextView != null)
                {
                    // TextFormatted keeps the spans. Setting Text would drop the styling.
                    this._securityCodeTextView.TextFormatted = formattedCode;
                }
                else if (Tracer.IsVerbose)
                {
                    Tracer.WriteLine("InfoFragment.BindSecurityCode(). Field is null.", TraceLevel.Verbose);
                }
            }
            catch (Exception exp)
            {
                Tracer.DumpException("InfoFragment.BindSecurityCode().", exp);
            }
        }
    }
}
