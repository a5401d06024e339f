/*
 * Launcher activity that takes plain app starts, custom-scheme and verified https deep links, and
 * push-notification extras, and decides whether to open the main tab screen or to process a site
 * request. OnCreate and OnNewIntent turn notification extras into _intentData and
 * _intentFromNotification. OnStart otherwise takes the intent's data, then waits for device unlock
 * and permissions before PerformStart, which OnActivityResult or OnRequestPermissionsResult can
 * also call later. PerformStart drops calls that come too soon, then either opens MainTabWidget
 * and finishes, or shows a blocking dialog and runs ProcessTacCommand on a pool thread. That
 * worker checks the link and its command id, matches the site host against stored sites, and then
 * processes the request, shows an error, or opens site approval.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Web;

using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;

using BelvoVik.Tac.TacMobile.Core;

namespace BelvoVik.Tac.TacMobile
{
	/// <summary>
	/// With SingleInstance launch mode, a later launch, link or notification reaches the running
	/// instance through OnNewIntent instead of creating a new one. The first filter accepts two
	/// custom schemes; the second accepts auto-verified https app links under a fixed path prefix.
	/// </summary>
	[Activity(MainLauncher = true, Theme = "@style/Theme.Splash", NoHistory = false, LaunchMode = LaunchMode.SingleInstance, ScreenOrientation = ScreenOrientation.Portrait)]
    [IntentFilter(
        new[] { Intent.ActionView, Intent.ActionView }, 
        DataSchemes = new[] { "pstacmobile", "belvoviktac" },
        Categories = new[] { Intent.CategoryDefault, Intent.CategoryBrowsable })]
    [IntentFilter(
        new[] { Intent.ActionView },
        Categories = new[] { Intent.CategoryBrowsable, Intent.CategoryDefault },
        DataScheme = "https",
        DataHost = "taclogin.belvovik.com",
        DataPathPrefix = "/app/", 
        AutoVerify = true
        )]
    public class SplashActivity : Activity
	{
		// Used only in trace lines, so that log output from separate instances can be told apart.
		private readonly Guid _instanceId = Guid.NewGuid();

        // Static, so it is shared by every instance and survives this activity being finished. It
        // is kept sorted case-insensitively, which BinarySearch in ProcessAppNotification depends
        // on. It holds at most six ids: at six entries the next new id first removes two, leaving
        // five.
        private static readonly List<string> _processedMessages = new List<string>();

        // Guards _lastStartCall, which PerformStart reads and writes from whichever callback
        // reached it.
        private static readonly object StartSyncRoot = new object();
        // MinValue makes the first PerformStart call in the process always pass the two-second
        // check.
        private static DateTime _lastStartCall = DateTime.MinValue;

        // True when an error dialog has been left open for the user; the finally block of
        // ProcessTacCommand then does not finish the activity. It is written from both the worker
        // thread and the UI thread.
        private bool _errorMessageShown;
        // The link PerformStart acts on; null means a plain start that only opens the main tab
        // screen.
        private Android.Net.Uri _intentData;
        // True when _intentData came from notification extras, so OnStart keeps it instead of
        // replacing it with the intent's data.
        private bool _intentFromNotification;

        // Created and shown by PerformStart; HideProcessingDialog dismisses it and sets it back to
        // null.
        private AlertDialog _processingDialog;
        // Set when OnStart stopped to ask for permissions, so that OnRequestPermissionsResult
        // knows to resume with PerformStart.
        private bool _usePendingStart;

		// Runs only when a new instance is created. Notification extras are parsed here so that
		// the OnStart call that follows already sees _intentFromNotification and _intentData.
		protected override void OnCreate(Bundle bundle)
		{
            Tracer.WriteLine(string.Format("SplashActivity.OnCreate(). Enter. _instanceId: \"{0}\".", _instanceId), TraceLevel.Verbose);

            base.OnCreate(bundle);

            // AppLockHelper is initialised here, before OnStart asks it to check the device lock.
            AppLockHelper.Init(this);

		    if (Intent?.Extras != null)
		    {
		        ProcessAppNotification(Intent.Extras);
		    }

            // Process-wide setting: HTTP requests made through ServicePointManager send their body
            // at once instead of first waiting for a 100-Continue reply.
            ServicePointManager.Expect100Continue = false;
        }

        // Sets _intentData only when the extras hold both an absolute-URI appData value and a
        // google.message_id value, and that message id has not been seen before. For example,
        // extras with only appData clear both fields and leave _intentData null, so PerformStart
        // opens the main tab screen.
        private void ProcessAppNotification(Bundle notificationData)
        {
            if (Tracer.IsVerbose)
            {
                Tracer.WriteLine("SplashActivity.ProcessAppNotification(). notificationData: " + notificationData, TraceLevel.Verbose);
            }

            if (notificationData == null)
                return;

            var keySet = notificationData.KeySet();

            if (keySet == null)
            {
                if (Tracer.IsVerbose)
                {
                    Tracer.WriteLine("SplashActivity.ProcessAppNotification(). No keyset.", TraceLevel.Verbose);
                }

                return;
            }

            // The reset comes before parsing, so a link from an earlier intent is not reused when
            // the new extras lack valid data.
            _intentFromNotification = false;
            _intentData = null;

            string messageId = null;
            string appData = null;

            // Parse relevant data stored in keys.
            foreach (var key in keySet)
            {
                var data = notificationData.Get(key);

                if (Tracer.IsVerbose)
                {
                    Tracer.WriteLine("SplashActivity.ProcessAppNotification(). Intent data. Key: \"" + key + "\". Value: \"" + data + "\".", TraceLevel.Verbose);
                }

                // Keys are matched case-insensitively, so if two keys differ only by case, the one
                // read last wins.
                if (StringComparer.OrdinalIgnoreCase.Equals(key, "appData") && data != null)
                {
                    var dataString = data.ToString();

                    // Relative or malformed values are ignored, which leaves appData null and
                    // skips the notification.
                    if (!string.IsNullOrEmpty(dataString) && Uri.TryCreate(dataString, UriKind.Absolute, out Uri dataUri))
                    {
                        // Contains reference on site URL with embedded certificate.
                        appData = dataString;
                    }
                }
                if (StringComparer.OrdinalIgnoreCase.Equals(key, "google.message_id") && data != null)
                {
                    messageId = data.ToString();
                }
            }

            if (Tracer.IsVerbose)
            {
                Tracer.WriteLine("SplashActivity.ProcessAppNotification(). messageId: \"" + messageId + "\". appData: \"" + appData + "\".", TraceLevel.Verbose);
            }

            if (!string.IsNullOrEmpty(appData) && !string.IsNullOrEmpty(messageId))
            {
                if (Tracer.IsVerbose)
                {
                    Tracer.WriteLine("SplashActivity.ProcessAppNotification(). Valid data in notification. messageId: \"" + messageId + "\".", TraceLevel.Verbose);
                }

                var isProcessed = false;

                // The list is static and can be reached from more than one instance, so every read
                // and change happens under its own lock.
                lock (_processedMessages)
                {
                    // Protection from overflow.
                    if (_processedMessages.Count > 5)
                    {
                        // Removes the two ids that sort lowest, not the two oldest ones, because
                        // the list is ordered by value.
                        _processedMessages.RemoveRange(0, 2);
                    }

                    // When the id is not found, BinarySearch returns the bitwise complement of the
                    // insertion point. For example, searching "b" in ["a","c"] returns -2, and
                    // ~(-2) = 1 inserts it between them, keeping the order.
                    var index = _processedMessages.BinarySearch(messageId, StringComparer.OrdinalIgnoreCase);

                    if (index > -1)
                    {
                        if (Tracer.IsVerbose)
                        {
                            Tracer.WriteLine("SplashActivity.OnCreate(). Message is already processed.", TraceLevel.Verbose);
                        }

                        // Already processed.
                    }
                    else
                    {
                        _processedMessages.Insert(~index, messageId);
                        isProcessed = true;
                    }
                }

                // A repeated message id sets BackToApp to false and leaves _intentData null, so
                // the same notification is not processed twice.
                if (isProcessed)
                {
                    // As we are created new instance set this for proper Finish behavior.
                    MainTabWidget.BackToApp = true;

                    _intentData = Android.Net.Uri.Parse(appData);
                    _intentFromNotification = true;
                }
                else
                {
                    MainTabWidget.BackToApp = false;
                }
            }
        }

        // Empties the extras, action, data and flags of the current intent before finishing, so it
        // no longer carries the link or notification data. Each step has its own try block, so a
        // failure in one does not skip the others or base.Finish.
        public override void Finish()
        {
            Tracer.WriteLine(string.Format("SplashActivity.Finish(). Enter. _instanceId: \"{0}\".", _instanceId), TraceLevel.Verbose);

            try
            {
                Intent?.ReplaceExtras(new Bundle());
            }
            catch { /* NOP */ }

            try
            {
                Intent?.SetAction(string.Empty);
            }
            catch { /* NOP */ }

            try
            {
                Intent?.SetData(null);
            }
            catch { /* NOP */ }

            try
            {
                Intent?.SetFlags(0);
            }
            catch { /* NOP */ }

            base.Finish();

            Tracer.WriteLine(string.Format("SplashActivity.Finish(). _instanceId: \"{0}\".", _instanceId), TraceLevel.Verbose);
        }

        // Runs on the existing instance for every later launch, because of SingleInstance. OnStart
        // runs afterwards and reads the replaced Intent.
        protected override void OnNewIntent(Intent intent)
        {
            Tracer.WriteLine("SplashActivity.OnNewIntent(). Enter. type: \"" + intent?.Type + "\". action: \"" + intent?.Action + "\". Extras: " + (intent?.Extras != null) + ".", TraceLevel.Verbose);

            base.OnNewIntent(intent);

            if (intent != null)
            {
                // The new request replaces the one this instance was started with, and is not
                // from a notification unless its extras say so.
                Intent = intent;
                _intentFromNotification = false;

                // The "message" extra is only traced; nothing else reads it.
                var messageText = intent.GetStringExtra("message");

                Tracer.WriteLine("SplashActivity.OnNewIntent(). message: \"" + messageText + "\".", TraceLevel.Verbose);

                if (intent.Extras != null)
                {
                    ProcessAppNotification(intent.Extras);
                }
            }
        }

        // Every visible start goes through here, including a return from the lock screen or the
        // permission dialog. A later PerformStart can still be dropped by its two-second check.
        protected override void OnStart()
		{
		    try
		    {
		        // Any failure in user settings is logged and swallowed, so startup goes on with
		        // the intent handling below.
		        MainTabWidget.HandleUserSettings(this);
		    }
		    catch (Exception ex)
		    {
                // Handle all excepitons due to defect reported by the Google.
		        try { Tracer.DumpException("SplashActivity.OnStart(). Error processing user settings.", ex); }
                catch { /* NOP */ }
		    }

            Tracer.WriteLine("SplashActivity.OnStart(). Enter. API: " + Build.VERSION.SdkInt + " (" + (int) Build.VERSION.SdkInt + "). _intentFromNotification: " + _intentFromNotification + ". _instanceId: \"" + _instanceId.ToString() +
			               "\". Flags: \"" + Intent?.Flags + "\". Lock.Busy: " + AppLockHelper.IsBusy + ". Data: " + Intent?.Data + ".", TraceLevel.Verbose);

			base.OnStart();

            // When the notification path already set _intentData, neither the intent's data nor
            // the history check below changes it.
            if (!_intentFromNotification)
            {
                // Do not overwrite for intent from notification.
                _intentData = Intent?.Data;

                // Apply only for initial loading of app.
                if (Intent != null && (Intent.Flags & ActivityFlags.LaunchedFromHistory) == ActivityFlags.LaunchedFromHistory)
                {
                    // Do not process intent which is opened from the history.
                    // This is one time intent.
                    _intentData = null;
                }
            }

            // A true result means the credential prompt was started. OnActivityResult picks up
            // from there.
            if (AppLockHelper.RequestUnlockDevice(this))
            {
                // Device lock is active. 
                // The processing will continue after unlock (if success) with call to PerformStart().
                // If failed will be called in OnActivityResult().
                return;
            }

            // A false result means permissions were requested. _usePendingStart lets
            // OnRequestPermissionsResult resume.
            if (!PermissionHelper.ConfigureDevicePermissions(BaseContext, this))
            {
                Tracer.WriteLine("SplashActivity.OnStart(). Will use pending start.", TraceLevel.Verbose);

                _usePendingStart = true;
                // We will continue after permissions are granted.
                return;
            }

            PerformStart();
        }

        // Reached from OnStart, OnActivityResult and OnRequestPermissionsResult. It drops calls
        // that come within two seconds of the last accepted call. It then either opens the main
        // tab screen and finishes, or starts background processing of _intentData.
        private void PerformStart()
		{
            if (Tracer.IsVerbose)
            {
                Tracer.WriteLine("SplashActivity.PerformStart(). Enter. _lastStartCall: \"" + _lastStartCall + "\".", TraceLevel.Verbose);
            }

            // Some issue in Mono/Android causes 'bugged' start when activity with single istance is started as a result of intent
            // in some cases some code of activity is not fired and start is unsuccesfull.
            var isFastCall = false;
		    lock (StartSyncRoot)
		    {
		        var now = DateTime.UtcNow;
		        // Only accepted calls move _lastStartCall. For example, with an accepted call at 0
		        // s, a call at 1.5 s is dropped and one at 2.1 s is accepted. A dropped call
		        // returns without opening anything or finishing.
		        var startSpan = now.Subtract(_lastStartCall);

		        if (startSpan.TotalSeconds < 2f)
		        {
		            isFastCall = true;
		        }
		        else
		        {
		            _lastStartCall = DateTime.UtcNow;
		        }
		    }

		    if (isFastCall)
		    {
		        Tracer.WriteLine("SplashActivity.PerformStart(). Too fast call.", TraceLevel.Info);
		        return;
		    }

            // Runs before both paths, so device information is ready for the tab screen and for
            // request processing.
            DeviceInformation.Initialize(BaseContext);

            if (_intentData == null)
            {
                // Direct app call - show TabWidget (tabbed control) and exit.             
                if (Tracer.IsVerbose)
                {
                    Tracer.WriteLine("SplashActivity.PerformStart(). Call MainTabWidget. BackToApp: " + MainTabWidget.BackToApp + ".", TraceLevel.Verbose);
                }

                // Issue-97. Hide apps without valid call.
                MainTabWidget.BackToApp = false;

                var widgetIntent = new Intent(this, typeof(MainTabWidget));
                // NewTask with ClearTask starts MainTabWidget as the root of a fresh task. This
                // activity then finishes itself.
                widgetIntent.AddFlags(ActivityFlags.NewTask | ActivityFlags.ClearTask | ActivityFlags.ClearTop);

                StartActivity(widgetIntent);
                Finish();
                return;
            }

            // Call from other app or custom URL or push notification.
            // Continue processing.
            var processingDialogBuilder = new AlertDialog.Builder(this);

            processingDialogBuilder.SetTitle("TAC Mobile");
            processingDialogBuilder.SetMessage("Processing site request...");
            // Not cancelable, so the user cannot dismiss it while the worker runs. Only
            // HideProcessingDialog removes it.
            processingDialogBuilder.SetCancelable(false);

            _processingDialog = processingDialogBuilder.Create();
            _processingDialog.Show();

            // Network and DNS calls happen off the UI thread. Every UI change from the worker goes
            // through RunOnUiThread.
            ThreadPool.QueueUserWorkItem(ProcessTacCommand, _intentData);
        }

	    // Static flag that is true while a ProcessTacCommand call runs; its finally block clears
	    // it. It is set and read without a lock.
	    public static bool IsCommandProcessing => _isCommandProcessing;
	    private static bool _isCommandProcessing;

        // Shared across instances. It holds trimmed, lower-cased command ids with the newest
        // first, at most 100 of them, and is searched with ordinal comparison.
        private static readonly List<string> ProcessCommandIds = new List<string>();

        // Runs on a pool thread with the link from PerformStart. It ends in one of four ways: an
        // error dialog stays on screen; the tab screen opens and this activity finishes (aborted);
        // the request is handed to SiteRequestProcessor; or ApproveSiteActivity is opened. In the
        // last two cases the finally block finishes this activity.
        private void ProcessTacCommand(object state)
        {
            _errorMessageShown = false;

            var dataUri = (Android.Net.Uri)state;

            Tracer.WriteLine("SplashActivity.ProcessTacCommand(). URI: " + dataUri, TraceLevel.Verbose);

            // Clears any site URL from an earlier request before this one is handled.
            MainTabWidget.SiteUrl = null;

            var dialogProcessed = false;
            var isErrorOcccured = false;

            _isCommandProcessing = true;

            try
            {
                // A malformed link throws here; the outer catch then marks the call aborted.
                var uri = new Uri(dataUri.ToString());

                // Detect app links here. 
                if (StringComparer.OrdinalIgnoreCase.Equals(uri.Scheme, "https") || StringComparer.OrdinalIgnoreCase.Equals(uri.Scheme, "https"))
                {
                    var isAppLink = false;

                    if (!string.IsNullOrEmpty(uri.Query))
                    {
                        // There is some issue in Uri.Query - it decodes Uri incorrectlu.
                        var queryStringInternalUrl = HttpUtility.ParseQueryString(uri.Query)["appLnk"];

                        if (!string.IsNullOrEmpty(queryStringInternalUrl))
                        {
                            // ParseQueryString has already URL-decoded the value, so "%3A" in the
                            // query arrives here as ":".
                            uri = new Uri(queryStringInternalUrl);

                            Tracer.WriteLine("SplashActivity.ProcessTacCommand(). new URI: \"" + uri + "\".", TraceLevel.Verbose);

                            dataUri = Android.Net.Uri.Parse(queryStringInternalUrl);

                            isAppLink = true;
                        }
                    }

                    if (!isAppLink)
                    {
                        // App link is not found. Assume error or hacking is made.
                        isErrorOcccured = true;

                        return;
                    }
                }

                // Reads siteUrl and cmdId from the inner link. Without siteUrl the call is aborted
                // with no error dialog.
                var siteQueryStringParams = HttpUtility.ParseQueryString(uri.Query);

                var siteUrl = siteQueryStringParams["siteUrl"];
                if (string.IsNullOrEmpty(siteUrl))
                {
                    isErrorOcccured = true;

                    return;
                }

                var cmdId = siteQueryStringParams["cmdId"];

                Tracer.WriteLine("SplashActivity.ProcessTacCommand(). cmdId: \"" + cmdId + "\".", TraceLevel.Verbose);

                if (!string.IsNullOrEmpty(cmdId))
                {
                    // Trimming and lower-casing make " ABC " and "abc" the same command. A repeat
                    // is aborted quietly instead of being run twice.
                    cmdId = cmdId.Trim().ToLower();

                    lock (ProcessCommandIds)
                    {
                        if (ProcessCommandIds.IndexOf(cmdId) > -1)
                        {
                            // Found. Command is already processed.
                            Tracer.WriteLine("SplashActivity.ProcessTacCommand(). Command already processed.", TraceLevel.Verbose);
                            isErrorOcccured = true;
                            return;
                        }

                        ProcessCommandIds.Insert(0, cmdId);

                        if (ProcessCommandIds.Count > 100)
                        {
                            // Drops the tail past 100 entries, which holds the oldest ids; for
                            // example, 101 entries gives RemoveRange(100, 1).
                            ProcessCommandIds.RemoveRange(100, ProcessCommandIds.Count - 100);
                        }
                    }
                }

                var siteUri = new Uri(siteUrl);

                var siteDataList = SiteDataManager.LoadSites();

                SiteEntry foundSite = null;

                foreach (var siteData in siteDataList)
                {
                    // Stored sites are matched by host only, ignoring case, scheme and port. The
                    // loop stops at the first entry for that host that is either blocked or valid.
                    if (StringComparer.OrdinalIgnoreCase.Equals(siteData.Address, siteUri.Host))
                    {
                        // Do not check with SiteData.IsValidEntry() here - it will continue processing - we use strict mode here.

                        // Untrusted - return message to user.
                        if (siteData.ApproveState == SiteApproveState.BlockedPermanently)
                        {
                            // Cannot approve this site.
                            MainTabWidget.BackToApp = false;
                            _errorMessageShown = true;
                            Tracer.WriteLine("SplashActivity.ProcessTacCommand(). Site is blocked permanently.", TraceLevel.Verbose);
                            // _errorMessageShown is set before the UI work is posted, so the
                            // finally block leaves the activity open for the error dialog.
                            RunOnUiThread(delegate
                            {
                                HideProcessingDialog();
                                dialogProcessed = true;
                                ShowErrorMessage("Requesting site is marked as untrusted.");
                            });

                            return;
                        }

                        if (siteData.IsValidEntry())
                        {
                            foundSite = siteData;
                            break;
                        }
                    }
                }

                if (foundSite != null)
                {
                    // IsValidAppUrl checks the inner link against the stored site. ProcessUrl then
                    // gets the same link as a string, and its callback hides the dialog.
                    if (SiteRequestProcessor.IsValidAppUrl(uri, foundSite))
                    {
                        try
                        {
                            SiteRequestProcessor.ProcessUrl(true, this, foundSite, dataUri?.ToString(), () =>
                            {
                                HideProcessingDialog();
                                dialogProcessed = true;
                            });
                        }
                        catch (Exception ex)
                        {
                            // Any exception from ProcessUrl becomes an error dialog that shows the
                            // exception message. The finally block then leaves the activity open.
                            MainTabWidget.BackToApp = false;
                            _errorMessageShown = true;
                            Tracer.DumpException("SplashActivity.ProcessTacCommand(). Error in ProcessUrl() call. URL: \"" + dataUri + "\".", ex);
                            RunOnUiThread(delegate
                            {
                                HideProcessingDialog();
                                dialogProcessed = true;
                                ShowErrorMessage("Error during site request processing. Message: " + ex.Message);
                            });
                        }
                    }
                    else
                    {
                        // Important security setting - incorrectly signed call will not be procesed no matter security settings are.
                        MainTabWidget.BackToApp = false;
                        _errorMessageShown = true;
                        Tracer.WriteLine("SplashActivity.ProcessTacCommand(). Signature is not valid. URL: \"" + dataUri + "\".", TraceLevel.Warning);

                        RunOnUiThread(delegate
                        {
                            HideProcessingDialog();
                            dialogProcessed = true;
                            ShowErrorMessage("Request is not valid. Wrong signature. Please contact site's administrator.");
                        });
                    }
                }
                else
                {
                    // For an unknown host, the site's data is fetched from siteUrl. A null result
                    // aborts quietly; an error result or an empty site id shows an error dialog.
                    var result = new SiteRequestProcessor().GetSiteData(siteUrl);

                    if (result != null)
                    {
                        if (result.IsError)
                        {
                            MainTabWidget.BackToApp = false;
                            _errorMessageShown = true;

                            RunOnUiThread(delegate
                            {
                                HideProcessingDialog();
                                dialogProcessed = true;
                                ShowErrorMessage(result.Message);
                            });
                        }
                        else
                        {
                            if (string.IsNullOrEmpty(result.SiteId))
                            {
                                MainTabWidget.BackToApp = false;
                                _errorMessageShown = true;

                                RunOnUiThread(delegate
                                {
                                    HideProcessingDialog();
                                    dialogProcessed = true;
                                    ShowErrorMessage("Parsed site data is invalid.");
                                });

                                return;
                            }

                            // The link is opened again once the site is approved, so its command id is not kept.
                            lock (ProcessCommandIds)
                            {
                                // When cmdId is null, Remove finds nothing and the list stays the
                                // same.
                                ProcessCommandIds.Remove(cmdId);
                            }

                            var fullHostName = siteUri.Host;

                            try
                            {
                                var hostIPs = Dns.GetHostEntry(siteUri.DnsSafeHost).AddressList;

                                if (hostIPs != null && hostIPs.Length > 0)
                                {
                                    fullHostName += "\r\n(";
                                    for (var i = 0; i < hostIPs.Length; i++)
                                    {
                                        fullHostName += hostIPs[i] + ", ";
                                    }
                                    // Removes the trailing ", " left by the loop. The host at the
                                    // front has no comma or space at its ends to remove.
                                    fullHostName = fullHostName.Trim(',', ' ');
                                    fullHostName += ")";
                                }
                            }
                            catch (Exception ex)
                            {
                                Tracer.DumpException("SplashActivity.ProcessTacCommand(). DNS resolution error. Host: " + siteUri.DnsSafeHost + ".", ex);
                            }

                            // Passes the pending site to ApproveSiteActivity through its static
                            // members, which are all set before it starts. The finally block posts
                            // Finish after this delegate, so approval opens before this activity
                            // closes.
                            RunOnUiThread(delegate
                            {
                                HideProcessingDialog();
                                dialogProcessed = true;

                                ApproveSiteActivity.SiteAddress = fullHostName;

                                if (string.IsNullOrEmpty(result.SiteOwner))
                                {
                                    ApproveSiteActivity.SiteOwner = "Warning! Site doesn't have valid owner identity.";
                                }
                                else
                                {
                                    ApproveSiteActivity.SiteOwner = result.SiteOwner + " (Verified)";
                                }

                                if (result.RemoteCertSubject != null)
                                {
                                    ApproveSiteActivity.SiteIdentity = string.Empty;
                                    ApproveSiteActivity.SiteIdentity += Utils.GetStringFromDistinguishedName(result.RemoteCertSubject) + "\r\n" +
                                                            "Issued by: " + Utils.GetStringFromDistinguishedName(result.RemoteCertIssuer);
                                }
                                else
                                {
                                    ApproveSiteActivity.SiteIdentity = "N/A";

                                    // The "http:/" prefix matches plain http only, because
                                    // "https:/" has an "s" at the fifth character.
                                    if (siteUrl.StartsWith("http:/", StringComparison.OrdinalIgnoreCase))
                                    {
                                        ApproveSiteActivity.SiteIdentity += " (Non Secure Connection)";
                                    }
                                }

                                // The new entry takes the host from siteUrl, but the base URL,
                                // certificate and id from the fetched data.
                                ApproveSiteActivity.NewSite = new SiteEntry
                                {
                                    Address = siteUri.Host,
                                    Url = result.BaseUrl,
                                    Certificate = result.SiteCert,
                                    Guid = result.SiteId
                                };

                                // Keeps the link that was processed, which is the inner link for
                                // app links.
                                ApproveSiteActivity.OriginalOpenUrl = new AppUrl(dataUri.ToString(), null);

                                var intent = new Intent(this, typeof(ApproveSiteActivity));
                                intent.AddFlags(ActivityFlags.NewTask | ActivityFlags.ClearTask | ActivityFlags.ClearTop);

                                StartActivity(intent);
                            });
                        }
                    }
                    else
                    {
                        if (Tracer.IsVerbose)
                        {
                            Tracer.WriteLine("SplashActivity.ProcessTacCommand(). result object is null.", TraceLevel.Verbose);
                        }
                        isErrorOcccured = true;
                    }
                }
            }
            catch (Exception ex)
            {
                Tracer.DumpException("SplashActivity.ProcessTacCommand(). Error. Url: \"" + dataUri + "\".", ex);
                isErrorOcccured = true;
            }
            finally
            {
                // Always runs, including after the early returns above.
                _isCommandProcessing = false;

                if (Tracer.IsVerbose)
                {
                    Tracer.WriteLine("SplashActivity.ProcessTacCommand(). Finally. _errorMessageShown: " + _errorMessageShown + ". dialogProcessed: " + dialogProcessed + ". aborted: " + isErrorOcccured + ".", TraceLevel.Verbose);
                }

                // UI delegates that set dialogProcessed may not have run yet, so the dialog can be
                // hidden twice. HideProcessingDialog handles that through its null check.
                if (!dialogProcessed)
                {
                    HideProcessingDialog();
                }

                // When an error dialog is showing, the activity stays so the dialog can be used.
                // Otherwise an aborted call opens the tab screen and finishes, and a successful
                // one only finishes.
                if (!_errorMessageShown)
                {
                    // If error not occured in background thread - close the activity.
                    if (Tracer.IsVerbose)
                    {
                        Tracer.WriteLine("SplashActivity.ProcessTacCommand(). Will call Finish. aborted: " + isErrorOcccured + ".", TraceLevel.Verbose);
                    }

                    if (isErrorOcccured)
                    {
                        try
                        {
                            RunOnUiThread(delegate
                            {
                                var widgetIntent = new Intent(this, typeof(MainTabWidget));
                                widgetIntent.AddFlags(ActivityFlags.NewTask | ActivityFlags.ClearTask | ActivityFlags.ClearTop);

                                StartActivity(widgetIntent);
                                Finish();
                            });
                        }
                        catch { /* NOP */ }
                    }
                    else
                    {
                        RunOnUiThread(Finish);
                    }
                }
            }
        }

        // Handles only the credential prompt started by AppLockHelper. Its result is always
        // reported back, and only Result.Ok resumes with PerformStart. Any other result leaves the
        // activity without starting anything.
        protected override void OnActivityResult(int requestCode, Result resultCode, Intent data)
        {
            if (Tracer.IsVerbose)
            {
                Tracer.WriteLine("SplashActivity.OnActivityResult(). requestCode: " + requestCode + ". resultCode: " + resultCode + ". data: " + data + ".", TraceLevel.Verbose);
            }

            if (requestCode == AppLockHelper.REQUEST_CODE_CONFIRM_DEVICE_CREDENTIALS)
            {
                AppLockHelper.NotifyUnlock(resultCode);

                var isSuccess = resultCode == Result.Ok;
                if (isSuccess)
                {
                    PerformStart();
                }
            }
        }

        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults)
        {
            if (Tracer.IsVerbose)
            {
                Tracer.WriteLine("SplashActivity.OnRequestPermissionsResult(). _usePendingStart: " + _usePendingStart + ". requestCode: " + requestCode + ". permissions: " + permissions?.Length + ". grantResults: " + grantResults?.Length + ".", TraceLevel.Verbose);
            }

            try
            {
                // The log path is set up again once permission results arrive. Failures here are
                // ignored so the result handling below still runs.
                Tracer.InitLogPath();
            }
            catch
            {
                // NOP.
            }

            base.OnRequestPermissionsResult(requestCode, permissions, grantResults);

            // Don't continue processing - some dangerous permissions still need to be granted.
            if (!PermissionHelper.ProcessOnRequestPermissionsResult(this, this, requestCode, permissions, grantResults)) return;

            // Only a start that OnStart postponed for permissions resumes here. A permission
            // result without that flag does nothing more.
            if (_usePendingStart)
            {
                PerformStart();
            }
        }

        // Always posts to the UI thread, so the worker and UI code can both call it. The null
        // check lets repeated calls pass without error, and any failure is logged.
        private void HideProcessingDialog()
        {
            RunOnUiThread(delegate
            {
                try
                {
                    if (_processingDialog != null && _processingDialog.IsShowing)
                    {
                        _processingDialog.Dismiss();
                    }

                    _processingDialog?.Dispose();
                    _processingDialog = null;
                }
                catch (Exception ex)
                {
                    Tracer.DumpException("SplashActivity.HideProcessingDialog(). Error.", ex);
                }
            });
        }

        // The flag is set at once on the calling thread, before the dialog is posted, so the
        // worker's finally block already sees it. The dialog cannot be canceled; OK opens the tab
        // screen but does not finish this activity.
        private void ShowErrorMessage(string message)
        {
            _errorMessageShown = true;

            RunOnUiThread(delegate
            {
                AlertDialog.Builder alert = new AlertDialog.Builder(this);

                alert.SetTitle("TAC Mobile");
                alert.SetMessage(message);
                alert.SetCancelable(false);

                alert.SetPositiveButton("OK", (sender, args) =>
                {
                    if (Tracer.IsVerbose)
                    {
                        Tracer.WriteLine("SplashActivity.ShowErrorMessage(). Call MainTabWidget.", TraceLevel.Verbose);
                    }

                    var widgetIntent = new Intent(this, typeof(MainTabWidget));
                    widgetIntent.AddFlags(ActivityFlags.NewTask | ActivityFlags.ClearTask | ActivityFlags.ClearTop);

                    StartActivity(widgetIntent);
                });

                alert.Show();
            });
        }
    }
}
