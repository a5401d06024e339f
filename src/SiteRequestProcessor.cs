/*
 * Handles app-launch URLs whose host names a command (sitePush, openUrl, openUrlFull, profileInit,
 * certInst, or any other host, which is sent as "submit"), and checks sites through a signed
 * discovery document. ProcessUrl reads the query parameters and drops repeated cmdIds. It rewrites
 * siteUrl for a requested URL scheme, then opens a push-approval screen, opens a browser, or sends
 * device information and acts on the reply. GetSiteData downloads /tacgw/cs-discovery.xml while a
 * process-wide TLS callback records the server certificate's names in certCache;
 * ValidateSiteDiscoveryData then checks the embedded site certificate against two bundled CA
 * certificates and checks the XML signature. IsValidAppUrl checks an app URL's signature against a
 * stored site certificate and reloads discovery data when the certificate thumbprint differs.
 * ProcessCommandIds and certCache are static and are accessed under locks in the shown code.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Web;
using System.Xml;
using Android.App;
using Android.Content;
using Newtonsoft.Json;
using Org.BouncyCastle.Security;
using BelvoVik.Tac.TacMobile.Core;

namespace BelvoVik.Tac.TacMobile
{
    /// <summary>
    /// Instances carry no fields; GetSiteData is the only instance method and works only on the
    /// static state below.
    /// </summary>
    internal class SiteRequestProcessor
    {
        /// <summary>
        /// Holds normalized command ids with the newest first, capped at 100 entries, so a repeated
        /// cmdId is ignored; it is locked on itself for every read and write.
        /// </summary>
        static readonly List<string> ProcessCommandIds = new List<string>();
        public const int REQUEST_CODE_ENABLE_ADMIN = 10;
        public const int REQUEST_CODE_SET_PASSWORD = 11;
        /// <summary>
        /// Loaded once from embedded PEM resources; RootCaCert is the last link of the chain built
        /// in ValidateSiteDiscoveryData and checks TacCaCert's signature as well as its own.
        /// </summary>
        public static readonly X509Certificate2 RootCaCert;
        /// <summary>
        /// Second link of the discovery chain; its public key checks the site certificate taken
        /// from the discovery XML.
        /// </summary>
        public static readonly X509Certificate2 TacCaCert;
        /// <summary>
        /// BouncyCastle signer name used only by IsValidAppUrl; the discovery document names its
        /// own algorithm in signature/algo.
        /// </summary>
        private const string SignatureHashAlgorithm = "SHA256WithRSA";
        /// <summary>
        /// Keyed by host name, case-insensitively. ValidateServerCertificate fills it during a TLS
        /// handshake, and GetSiteData reads it after the request to report the remote certificate
        /// names.
        /// </summary>
        public static Dictionary<string, CertificateInfo> certCache;

        /// <summary>
        /// Runs once before first use of the type; OrdinalIgnoreCase makes "Site.Example" and
        /// "site.example" share one cache entry.
        /// </summary>
        static SiteRequestProcessor()
        {
            certCache = new Dictionary<string, CertificateInfo>(StringComparer.OrdinalIgnoreCase);
            RootCaCert = new X509Certificate2(Utils.GetResourceData(
                System.Reflection.Assembly.GetExecutingAssembly(),
                "BelvoVik.Tac.TacMobile.Resources.PS-Root-CA-Cert.pem"));
            TacCaCert = new X509Certificate2(Utils.GetResourceData(
                System.Reflection.Assembly.GetExecutingAssembly(),
                "BelvoVik.Tac.TacMobile.Resources.PS-TAC-CA-cert.pem"));
        }

        /// <summary>
        /// Returns silently when actionUrl, siteUrl or token is empty or the cmdId was already
        /// seen. Throws InvalidOperationException when push data cannot be loaded or parsed, or
        /// when device information returns a reply that no branch consumes. UI work happens only
        /// when isInteractive is true; resetUi is invoked on the UI thread just before a
        /// ProcessingActivity is started.
        /// </summary>
        public static void ProcessUrl(bool isInteractive, Activity view, SiteEntry site, string actionUrl, Action resetUi)
        {
            Tracer.WriteLine(
                "SiteRequestProcessor.ProcessUrl(). isInteractive: " + isInteractive + ". actionUrl: \"" + actionUrl + "\".",
                TraceLevel.Verbose);

            if (string.IsNullOrEmpty(actionUrl))
            {
                Tracer.WriteLine(
                    "SiteRequestProcessor.ProcessUrl(). isInteractive: " + isInteractive + ". actionUrl: \"" + actionUrl + "\". No actionUrl.",
                    TraceLevel.Info);

                return;
            }

            // new Uri throws for a relative or malformed actionUrl, so only absolute URLs reach
            // the parsing below; ParseQueryString also URL-decodes the values.
            Uri actionUri = new Uri(actionUrl);
            NameValueCollection queryParams = HttpUtility.ParseQueryString(actionUri.Query);

            string siteUrl = queryParams["siteUrl"];
            string token = queryParams["token"];
            string cmdId = queryParams["cmdId"];
            string host = actionUri.Host;
            // fallbackUrl keeps siteUrl as received, before any scheme rewriting; it is the second
            // choice when the rewritten URL has no handler, and it is also passed to AppUrl and
            // StartUrl.
            string fallbackUrl = siteUrl;

            // Both parameters are required for every command; the method returns here without
            // logging.
            if (string.IsNullOrEmpty(siteUrl) || string.IsNullOrEmpty(token))
            {
                return;
            }

            // First, check if we have to process this particular command.

            Tracer.WriteLine("SiteRequestProcessor.ProcessUrl(). cmdId: \"" + cmdId + "\".", TraceLevel.Verbose);

            if (!string.IsNullOrEmpty(cmdId))
            {
                // Trimming and lowercasing make "ABC " and "abc" count as the same command.
                cmdId = cmdId.Trim().ToLower();

                lock (ProcessCommandIds)
                {
                    // The id is recorded before the command runs, so a command that later throws
                    // is still treated as done if the same cmdId arrives again.
                    if (ProcessCommandIds.IndexOf(cmdId) > -1)
                    {
                        Tracer.WriteLine("SiteRequestProcessor.ProcessUrl(). Command already processed.", TraceLevel.Verbose);
                        return;
                    }

                    ProcessCommandIds.Insert(0, cmdId);

                    if (ProcessCommandIds.Count > 100)
                    {
                        // The newest ids sit at index 0, so trimming from index 100 drops the
                        // oldest; for example, the 101st insert gives Count 101 and
                        // RemoveRange(100, 1) removes the single oldest id. Repeats are detected
                        // only within the last 100 ids.
                        ProcessCommandIds.RemoveRange(100, ProcessCommandIds.Count - 100);
                    }
                }
            }

            // Check for special URL schema commands.

            string urlSchema = "";
            bool backToApp = false;

            try
            {
                // A missing urlSchema gives null; the checks below use IsNullOrEmpty and ordinal
                // comparison, and both accept null.
                if (queryParams != null) urlSchema = queryParams["urlSchema"];
            }
            catch
            {
            }

            try
            {
                // Only the exact value "1" (case-insensitive) sets backToApp; at the end this
                // makes the method set MainTabWidget.BackToApp instead of opening a browser.
                if (queryParams != null && StringComparer.OrdinalIgnoreCase.Equals(queryParams["bta"], "1"))
                {
                    backToApp = true;
                }
            }
            catch
            {
            }

            // "close" is cleared here, so it causes no scheme rewriting.
            if (!string.IsNullOrEmpty(urlSchema) && StringComparer.OrdinalIgnoreCase.Equals(urlSchema, "close"))
            {
                urlSchema = string.Empty;
            }

            // In case user has Google Chrome installed but default browser is different, lets use
            // Google Chrome as a dafault browser.

            bool chromeSchema = false;

            // Both spellings map to the same navigate prefix; chromeSchema later makes the new URL
            // the prefix plus the whole original URL.
            if (StringComparer.OrdinalIgnoreCase.Equals(urlSchema, "googlechrome")
                || StringComparer.OrdinalIgnoreCase.Equals(urlSchema, "googlechromes"))
            {
                urlSchema = "googlechrome://navigate?url=";
                chromeSchema = true;
            }

            if (!string.IsNullOrEmpty(urlSchema))
            {
                bool supportsSchema = false;

                try
                {
                    // If the check throws, supportsSchema stays false and siteUrl is used
                    // unchanged.
                    supportsSchema = Utils.CanOpenUrlScheme(urlSchema);
                }
                catch (Exception exc)
                {
                    Tracer.WriteLine(
                        "SiteRequestProcessor.ProcessUrl(). urlSchema: \"" + urlSchema + "\". Error checking for open. Error: " + exc,
                        TraceLevel.Warning);
                }

                if (supportsSchema)
                {
                    string newSiteUrl = siteUrl;

                    // prefixIndex is greater than zero only when "://" follows at least one
                    // character; a siteUrl without "://" keeps its value unless chromeSchema is
                    // set.
                    int prefixIndex = newSiteUrl.IndexOf("://", StringComparison.Ordinal);

                    if (prefixIndex > 0)
                    {
                        // Assume old URL format. Strip protocol part.

                        newSiteUrl = urlSchema + newSiteUrl.Substring(prefixIndex);

                        if (StringComparer.OrdinalIgnoreCase.Equals(host, "openUrlFull"))
                        {
                            // Old URL formatting issue fix. Some Tac versions may return chrome://www.blah...
                            // URLs instead of chrome:www.blah..., we need to fix it.

                            newSiteUrl = urlSchema + ":" + siteUrl;
                        }
                    }

                    if (chromeSchema)
                    {
                        newSiteUrl = urlSchema + fallbackUrl;
                    }

                    Tracer.WriteLine(
                        "SiteRequestProcessor.ProcessUrl(). new siteUrl: \"" + newSiteUrl + "\".",
                        TraceLevel.Verbose);

                    siteUrl = newSiteUrl;
                }
            }

            // Process request. ...

            if (StringComparer.OrdinalIgnoreCase.Equals(host, "sitePush"))
            {
                // Clears any pending site URL before push handling starts.
                MainTabWidget.SiteUrl = null;

                Tracer.WriteLine(
                    "SiteRequestProcessor.ProcessUrl(). Will process site push. Load data.",
                    TraceLevel.Verbose);

                string pushId = queryParams["pushId"];
                string data = null;
                string loadError = null;

                // While the approval screen is handling another push, nothing is loaded; the
                // method resets BackToApp and SiteUrl and returns.
                if (ApproveDevicePushActivity.IsBusy)
                {
                    Tracer.WriteLine(
                        "SiteRequestProcessor.ProcessUrl(). Push approve is busy.",
                        TraceLevel.Verbose);

                    MainTabWidget.BackToApp = false;
                    MainTabWidget.SiteUrl = null;

                    return;
                }

                // Without a pushId, data stays null and the check below throws with a null
                // loadError.
                if (!string.IsNullOrEmpty(pushId))
                {
                    data = DeviceInformation.LoadPushData(site, token, null, pushId, out loadError);
                }

                if (string.IsNullOrEmpty(data))
                {
                    // The exception is not caught here, so it reaches the caller of ProcessUrl.
                    throw new InvalidOperationException("Unable to load data from site. Error: " + loadError);
                }

                string pushSite = null;
                string pushIp = null;
                string pushLocation = null;
                string pushIsp = null;
                string pushBrowser = null;
                string pushMagic = null;
                string pushUser = null;

                try
                {
                    // Any parse failure is logged with the raw data and rethrown as
                    // InvalidOperationException. This includes a null result from the
                    // deserializer, which throws when its fields are read.
                    DevicePushMessage pushData = JsonConvert.DeserializeObject<DevicePushMessage>(data);

                    pushMagic = pushData.Mgc;
                    pushSite = pushData.Site;
                    pushBrowser = pushData.Browser;
                    pushIp = pushData.Ip;
                    pushLocation = pushData.IpLocation;
                    pushIsp = pushData.IpIsp;
                    pushUser = pushData.User;
                }
                catch (Exception exc2)
                {
                    Tracer.DumpException("SiteRequestProcessor.ProcessUrl(). Error during push data parsing. Data: \"" + data + "\".", exc2);
                    throw new InvalidOperationException("Unable to load data from site. Error: " + exc2.Message);
                }

                // When not interactive, the push data is still loaded and parsed, but no screen is
                // shown.
                if (isInteractive)
                {
                    // The request travels to ApproveDevicePushActivity through its static
                    // properties, which are set before the activity starts. Location is shown as
                    // three lines: IP, location and ISP joined by CRLF.
                    view.RunOnUiThread(() =>
                    {
                        ApproveDevicePushActivity.Site = site;
                        ApproveDevicePushActivity.SiteAddress = pushSite;
                        ApproveDevicePushActivity.Browser = pushBrowser;
                        ApproveDevicePushActivity.Location = pushIp + "\r\n" + pushLocation + "\r\n" + pushIsp;
                        ApproveDevicePushActivity.User = pushUser;
                        ApproveDevicePushActivity.RequestPushId = pushId;
                        ApproveDevicePushActivity.RequestToken = token;
                        ApproveDevicePushActivity.RequestPushMagic = pushMagic;

                        Intent intent = new Intent(Application.Context, typeof(ApproveDevicePushActivity));

                        // ClearTask with NewTask starts the approval screen in a fresh task from
                        // the application context, replacing the app's existing activities.
                        intent.AddFlags(ActivityFlags.ClearTop);
                        intent.AddFlags(ActivityFlags.NewTask);
                        intent.AddFlags(ActivityFlags.ClearTask);

                        Application.Context?.StartActivity(intent);
                    });
                }

                return;
            }

            // Opens siteUrl, which may have been rewritten, with ACTION_VIEW. If no app handles
            // it, the original fallbackUrl is opened instead; other errors are only logged.
            // Because this runs inside the UI-thread lambda, these exceptions never reach
            // ProcessUrl's caller.
            if (StringComparer.OrdinalIgnoreCase.Equals(host, "openUrl")
                || StringComparer.OrdinalIgnoreCase.Equals(host, "openUrlFull"))
            {
                if (isInteractive)
                {
                    view.RunOnUiThread(() =>
                    {
                        try
                        {
                            Android.Net.Uri siteUri = Android.Net.Uri.Parse(siteUrl);

                            Intent intent = new Intent(Intent.ActionView, siteUri);

                            intent.SetFlags(ActivityFlags.ClearTop | ActivityFlags.NewTask | ActivityFlags.ClearTask);

                            MainTabWidget.SiteUrl = null;

                            Application.Context?.StartActivity(intent);
                        }
                        catch (ActivityNotFoundException)
                        {
                            Tracer.WriteLine(
                                "SiteRequestProcessor.ProcessUrl(). Unable to open URL (no activity): \"" + siteUrl + "\".",
                                TraceLevel.Warning);

                            Android.Net.Uri fallbackUri = Android.Net.Uri.Parse(fallbackUrl);

                            Intent intent = new Intent(Intent.ActionView, fallbackUri);

                            intent.SetFlags(ActivityFlags.ClearTop | ActivityFlags.NewTask | ActivityFlags.ClearTask);

                            MainTabWidget.SiteUrl = null;

                            Application.Context?.StartActivity(intent);
                        }
                        catch (Exception exc)
                        {
                            Tracer.WriteLine(
                                "SiteRequestProcessor.ProcessUrl(). Unable to open URL: \"" + siteUrl + "\". Error: " + exc,
                                TraceLevel.Warning);
                        }
                    });
                }

                // Both open commands return here, even when not interactive, without sending
                // device information.
                return;
            }

            // For every other host, siteUrl stays pending in MainTabWidget while device
            // information is sent; the throw path and the normal exit below clear it again.
            MainTabWidget.SiteUrl = new AppUrl(siteUrl, fallbackUrl);

            // certInst sends "getcert", profileInit sends "profileInit", and any other host sends
            // "submit". A non-empty reply counts as an error message unless the certInst or
            // profileInit branch consumes it.
            bool isProfileCmd = StringComparer.OrdinalIgnoreCase.Equals(host, "profileInit");
            bool isCertCmd = StringComparer.OrdinalIgnoreCase.Equals(host, "certInst");
            string result = DeviceInformation.SendDeviceInformation(
                Application.Context,
                site,
                token,
                null,
                true,
                isCertCmd ? "getcert" : isProfileCmd ? "profileInit" : "submit");

            if (isCertCmd && isInteractive)
            {
                if (Tracer.IsVerbose)
                {
                    Tracer.WriteLine(
                        "SiteRequestProcessor.ProcessUrl(). certInst. MSG: " + result + ".",
                        TraceLevel.Verbose);
                }

                try
                {
                    // Parse cert data.

                    XmlDocument doc = new XmlDocument();

                    // A null XmlResolver stops DTDs and external entities in the reply from being
                    // resolved.
                    doc.XmlResolver = null;
                    doc.LoadXml(result);

                    // "//cert" matches the first cert element at any depth in the reply.
                    XmlNode certNode = doc.SelectSingleNode("//cert");

                    if (certNode != null && !string.IsNullOrEmpty(certNode.InnerText))
                    {
                        if (Tracer.IsVerbose)
                        {
                            Tracer.WriteLine(
                                "SiteRequestProcessor.ProcessUrl(). Found cert.",
                                TraceLevel.Verbose);
                        }

                        result = null;

                        // resetUi is posted to the UI thread, and this thread starts the activity
                        // without waiting for it.
                        view.RunOnUiThread(() =>
                        {
                            if (resetUi != null)
                            {
                                resetUi();
                            }
                        });

                        if (Tracer.IsVerbose)
                        {
                            Tracer.WriteLine(
                                "SiteRequestProcessor.ProcessUrl(). Before activity call.",
                                TraceLevel.Verbose);
                        }

                        Intent intent = new Intent(Application.Context, typeof(ProcessingActivity));

                        intent.SetFlags(ActivityFlags.ClearTask | ActivityFlags.NewTask | ActivityFlags.ClearTop);
                        // ProcessingActivity receives the command "INSTALL_CERT", the cert
                        // element's text as received, and the site address.
                        intent.PutExtra("Message", "INSTALL_CERT");
                        intent.PutExtra("CertData", certNode.InnerText);
                        intent.PutExtra("SiteAddress", site.Address);

                        Application.Context.StartActivity(intent);

                        if (Tracer.IsVerbose)
                        {
                            Tracer.WriteLine(
                                "SiteRequestProcessor.ProcessUrl(). After activity call.",
                                TraceLevel.Verbose);
                        }

                        return;
                    }

                    if (Tracer.IsVerbose)
                    {
                        Tracer.WriteLine(
                            "SiteRequestProcessor.ProcessUrl(). No data in XML: " + doc.OuterXml,
                            TraceLevel.Verbose);
                    }
                }
                catch (Exception exc)
                {
                    // Errors are logged and processing continues. A reply that fails to parse, or
                    // that has no non-empty cert element, is still non-empty, so it is thrown
                    // below with the raw reply as its message.
                    Tracer.DumpException("SiteRequestProcessor.ProcessUrl(). Error during cert processing.", exc);
                }
            }

            // A non-empty profileInit reply is passed to ProcessingActivity as its Message,
            // together with the site's current device policy as JSON. An empty reply falls through
            // to the normal exit.
            if (isProfileCmd && isInteractive)
            {
                Tracer.WriteLine(
                    "SiteRequestProcessor.ProcessUrl(). profileInit. MSG: " + result + ".",
                    TraceLevel.Verbose);

                if (!string.IsNullOrEmpty(result))
                {
                    view.RunOnUiThread(() =>
                    {
                        if (resetUi != null)
                        {
                            resetUi();
                        }
                    });

                    Intent intent = new Intent(Application.Context, typeof(ProcessingActivity));

                    intent.SetFlags(ActivityFlags.ClearTask | ActivityFlags.NewTask | ActivityFlags.ClearTop);
                    intent.PutExtra("Message", result);
                    intent.PutExtra("DevicePolicy", JsonConvert.SerializeObject(site.CurrentDevicePolicy));

                    Application.Context.StartActivity(intent);

                    return;
                }
            }

            // Any reply not consumed above becomes the exception message; an empty reply means
            // success.
            if (!string.IsNullOrEmpty(result))
            {
                MainTabWidget.SiteUrl = null;

                throw new InvalidOperationException(result);
            }

            Tracer.WriteLine(
                "SiteRequestProcessor.ProcessUrl(). Exit. siteUrl: \"" + siteUrl + "\". backToApp: " + backToApp + ". isInteractive: " + isInteractive + ".",
                TraceLevel.Verbose);

            MainTabWidget.SiteUrl = null;

            // backToApp takes priority over opening the browser, and it applies even when
            // isInteractive is false.
            if (backToApp)
            {
                MainTabWidget.BackToApp = true;

                return;
            }

            if (!isInteractive)
            {
                return;
            }

            // Opens the possibly rewritten siteUrl, with the original URL as the fallback.
            Utils.StartUrl(Application.Context, true, false, siteUrl, fallbackUrl);
        }

        /// <summary>
        /// Holds the subject and issuer names seen in the latest TLS handshake with a host.
        /// </summary>
        internal class CertificateInfo
        {
            public X500DistinguishedName Subject;
            public X500DistinguishedName Issuer;
        }

        /// <summary>
        /// Records the presented certificate's names per host before deciding, so the cache is
        /// filled even for a rejected certificate. It accepts only when there are no policy errors;
        /// otherwise it logs the chain details and returns false. A certificate that is not an
        /// X509Certificate2 is not cached.
        /// </summary>
        internal static bool ValidateServerCertificate(
            Uri siteUri,
            object sender,
            X509Certificate certificate,
            X509Chain chain,
            System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            X509Certificate2 cert2 = certificate as X509Certificate2;

            Tracer.WriteLine(
                "SiteRequestProcessor.GetSiteData().ServerCertificateValidationCallback(). certificate: \"" + certificate + "\". sslPolicyErrors: " + sslPolicyErrors + ".",
                TraceLevel.Verbose);

            try
            {
                // Each trace is wrapped in its own try, so an error while decoding the subject or
                // issuer name cannot stop validation.
                Tracer.WriteLine(
                    "SiteRequestProcessor.GetSiteData().ServerCertificateValidationCallback(). (S): \"" + cert2?.SubjectName?.Decode(X500DistinguishedNameFlags.UseCommas) + "\".",
                    TraceLevel.Verbose);
            }
            catch (Exception exc)
            {
                Tracer.DumpException("SiteRequestProcessor.GetSiteData().ServerCertificateValidationCallback(). Subject check.", exc);
            }

            try
            {
                Tracer.WriteLine(
                    "SiteRequestProcessor.GetSiteData().ServerCertificateValidationCallback(). (I): \"" + cert2?.IssuerName?.Decode(X500DistinguishedNameFlags.UseCommas) + "\".",
                    TraceLevel.Verbose);
            }
            catch (Exception exc)
            {
                Tracer.DumpException("SiteRequestProcessor.GetSiteData().ServerCertificateValidationCallback(). Issuer check.", exc);
            }

            if (cert2 != null)
            {
                // Cache site certificate info.

                lock (certCache)
                {
                    // Removing first lets the latest handshake replace the entry; Dictionary.Add
                    // alone throws on a key that is already present.
                    if (certCache.ContainsKey(siteUri.Host))
                    {
                        certCache.Remove(siteUri.Host);
                    }

                    certCache.Add(siteUri.Host, new CertificateInfo
                    {
                        Subject = cert2.SubjectName,
                        Issuer = cert2.IssuerName
                    });

                }
            }

            // Only SslPolicyErrors.None is accepted; the logging below never changes the outcome.
            if (sslPolicyErrors == System.Net.Security.SslPolicyErrors.None)
            {
                return true;
            }

            try
            {
                Tracer.WriteLine(
                    "SiteRequestProcessor.GetSiteData().ServerCertificateValidationCallback(). sslPolicyErrors: " + sslPolicyErrors + ". certificate: \"" + certificate?.Subject + "\". issuer: \"" + certificate?.Issuer + "\". TBP: \"" + certificate?.GetCertHashString() + "\".",
                    TraceLevel.Info);

                if (chain != null)
                {
                    Tracer.WriteLine(
                        "SiteRequestProcessor.GetSiteData().ServerCertificateValidationCallback() chain: " + chain.ChainElements?.Count + ". Status: " + chain.ChainStatus?.Length + ".",
                        TraceLevel.Info);

                    if (chain.ChainStatus != null)
                    {
                        foreach (var s in chain.ChainStatus)
                        {
                            Tracer.WriteLine(
                                "SiteRequestProcessor.GetSiteData().ServerCertificateValidationCallback() status: \"" + s.Status + "\". info: \"" + s.StatusInformation + "\".",
                                TraceLevel.Info);
                        }
                    }

                    if (chain.ChainElements != null)
                    {
                        foreach (var e in chain.ChainElements)
                        {
                            Tracer.WriteLine(
                                "SiteRequestProcessor.GetSiteData().ServerCertificateValidationCallback() chainElem.Certificate: \"" + e.Certificate?.Subject + "\". chainElem.Information: \"" + e.Information + "\".",
                                TraceLevel.Info);
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                Tracer.DumpException("SiteRequestProcessor.GetSiteData().ServerCertificateValidationCallback(). Chain processing. sslPolicyErrors: " + sslPolicyErrors + ".", exc);
            }

            return false;
        }

        public SiteRequestProcessorResult GetSiteData(string siteUrl)
        {
            Uri siteUri = new Uri(siteUrl);

            string requestUrl = siteUri.Scheme + "://" + siteUri.Host + "/tacgw/cs-discovery.xml";

            Tracer.WriteLine(
                "SiteRequestProcessor.GetSiteData(). requestUrl: \"" + requestUrl + "\".",
                TraceLevel.Verbose);

            string data = null;

            try
            {
                // ServicePointManager's callback is process-wide, so it applies to every TLS
                // request made until the finally block clears it.
                ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, sslPolicyErrors) =>
                    ValidateServerCertificate(siteUri, sender, certificate, chain, sslPolicyErrors);

                HttpWebRequest discoveryRequest = (HttpWebRequest)WebRequest.Create(requestUrl);

                discoveryRequest.UserAgent = DeviceInformation.GetTacCsUserAgent();
                discoveryRequest.KeepAlive = true;
                // Both the connection and the stream reads time out after 30 000 ms.
                discoveryRequest.ReadWriteTimeout = 30 * 1000;
                discoveryRequest.Timeout = 30 * 1000;

                using (HttpWebResponse discoveryResponse = (HttpWebResponse)discoveryRequest.GetResponse())
                {
                    using (Stream dataStream = discoveryResponse.GetResponseStream())
                    {
                        if (dataStream != null)
                        {
                            using (StreamReader reader = new StreamReader(dataStream))
                            {
                                data = reader.ReadToEnd();
                            }
                        }
                    }

                    discoveryResponse.Close();
                }
            }
            catch (Exception exc)
            {
                Tracer.DumpException("SiteRequestProcessor.GetSiteData(). Error during site request download. URL: " + requestUrl, exc);

                return new SiteRequestProcessorResult(
                    "Site request failed. Error: " + exc.Message + ".",
                    true);
            }
            finally
            {
                ServicePointManager.ServerCertificateValidationCallback = null;
            }

            if (Tracer.IsVerbose)
            {
                Tracer.WriteLine(
                    "SiteRequestProcessor.GetSiteData(). After data load. Data: \"" + data + "\".",
                    TraceLevel.Verbose);
            }

            if (string.IsNullOrEmpty(data))
            {
                Tracer.WriteLine(
                    "SiteRequestProcessor.GetSiteData(). URL: \"" + siteUri + "\". No discovery data.",
                    TraceLevel.Warning);

                return new SiteRequestProcessorResult(
                    "Site request didn't return expected discovery data.",
                    true);
            }

            try
            {
                SiteRequestProcessorResult result = ValidateSiteDiscoveryData(data);

                if (result != null)
                {
                    CertificateInfo certInfo;

                    lock (certCache)
                    {
                        // The cache is read after the request completes. If no TLS callback ran
                        // for this host, for example over http, certInfo is null and both remote
                        // certificate fields stay null.
                        certCache.TryGetValue(siteUri.Host, out certInfo);
                    }

                    result.RemoteCertIssuer = certInfo?.Issuer;
                    result.RemoteCertSubject = certInfo?.Subject;
                    result.BaseUrl = siteUri.Scheme + "://" + siteUri.Host + "/";
                    result.SiteHostName = siteUri.Host;

                    string siteId = result.SiteId;

                    try
                    {
                        XmlDocument doc = new XmlDocument();

                        doc.XmlResolver = null;
                        doc.LoadXml(data);

                        XmlNode guidNode = doc.SelectSingleNode("//discovery/site/guid");

                        if (guidNode != null)
                        {
                            string newSiteId = guidNode.InnerText;

                            Tracer.WriteLine(
                                "SiteRequestProcessor.GetSiteData(). Site data check. Site: \"" + result.BaseUrl + "\". GUID. New: \"" + newSiteId + "\". Current: \"" + siteId + "\".",
                                TraceLevel.Verbose);

                            if (!string.IsNullOrEmpty(newSiteId) && !StringComparer.OrdinalIgnoreCase.Equals(newSiteId, result.SiteId))
                            {
                                siteId = newSiteId;

                                Tracer.WriteLine(
                                    "SiteRequestProcessor.GetSiteData(). Site data check. Site: \"" + result.BaseUrl + "\". Will update GUID. New: \"" + newSiteId + "\". Old: \"" + result.SiteId + "\".",
                                    TraceLevel.Info);
                            }
                        }

                        // Stores the site as ApprovedAlways with the certificate that was just
                        // validated and the chosen GUID. A failure here is only logged, and the
                        // validated result is still returned.
                        SiteDataManager.AddNewSite(
                            result.BaseUrl,
                            siteUri.Host,
                            SiteApproveState.ApprovedAlways,
                            0,
                            siteId,
                            result.SiteCert,
                            true);
                    }
                    catch (Exception exc)
                    {
                        Tracer.DumpException("SiteRequestProcessor.GetSiteData(). Site data update error.", exc);
                    }
                }

                // The two traces below are guarded separately, so a failure while formatting a
                // certificate name cannot replace the result.
                try
                {
                    if (Tracer.IsVerbose)
                    {
                        Tracer.WriteLine(
                            "SiteRequestProcessor.GetSiteData(). After data validate. (i): \"" + result?.RemoteCertIssuer + "\".",
                            TraceLevel.Verbose);
                    }
                }
                catch
                {
                }

                try
                {
                    if (Tracer.IsVerbose)
                    {
                        Tracer.WriteLine(
                            "SiteRequestProcessor.GetSiteData(). After data validate. (s): \"" + result?.RemoteCertSubject + "\".",
                            TraceLevel.Verbose);
                    }
                }
                catch (Exception exc)
                {
                    Tracer.DumpException("SiteRequestProcessor.GetSiteData(). After data validate. Trace cert subject.", exc);
                }

                return result;
            }
            catch (Exception exc)
            {
                Tracer.DumpException("SiteRequestProcessor.GetSiteData(). Error during ValidateSiteDiscoveryData. URL: " + requestUrl, exc);

                // Any validation exception, such as a bad signature, an expired certificate or a
                // missing node, is returned as an error result carrying the exception message.
                return new SiteRequestProcessorResult(exc.Message, true);
            }
        }

        public static bool IsValidAppUrl(Uri uri, SiteEntry site)
        {
            if (uri is null || site is null || site.CertificateBytes is null)
            {
                return false;
            }

            var queryParams = HttpUtility.ParseQueryString(uri.Query);

            // Must have digital signature.

            if (string.IsNullOrEmpty(queryParams["sig"]))
            {
                return false;
            }

            // Must have certificate hash.

            if (string.IsNullOrEmpty(queryParams["crt"]))
            {
                return false;
            }

            // Validate against hash.

            var cert2 = new X509Certificate2(site.CertificateBytes);
            var cert = Org.BouncyCastle.Security.DotNetUtilities.FromX509Certificate(cert2);
            // Thumbprint is a hex string; separators are stripped, and the comparison with crt
            // ignores case.
            string tmpHash = cert2.Thumbprint.Replace("-", "").Replace(" ", "").Trim();

            if (!StringComparer.OrdinalIgnoreCase.Equals(queryParams["crt"], tmpHash))
            {
                Tracer.WriteLine(
                    "SiteRequestProcessor.IsValidAppUrl(). Invalid cert. Current cert: " + tmpHash + ". Request: " + queryParams["crt"] + ". site: " + site.Address + ". Date: " + site.ApproveDate + ".",
                    TraceLevel.Warning);

                // Try to reload site data.

                SiteRequestProcessorResult requestInfo = new SiteRequestProcessor().GetSiteData(site.Url);

                if (requestInfo != null)
                {
                    if (!requestInfo.IsError)
                    {
                        // The reloaded data is accepted only when its GUID matches the stored Guid
                        // or its host matches the stored Address.
                        if (StringComparer.OrdinalIgnoreCase.Equals(requestInfo.SiteId, site.Guid) ||
                            StringComparer.OrdinalIgnoreCase.Equals(requestInfo.SiteHostName, site.Address))
                        {
                            // For the matching stored site, the certificate and GUID are replaced.
                            // The passed site is updated too, and the captured cert and tmpHash
                            // are reassigned, so the signature check below uses the reloaded key
                            // once this callback has run.
                            SiteDataManager.Update((tmpSite) =>
                            {
                                if (tmpSite.Guid == site.Guid || StringComparer.OrdinalIgnoreCase.Equals(tmpSite.Address, site.Address))
                                {
                                    tmpSite.Certificate = requestInfo.SiteCert;
                                    tmpSite.Guid = requestInfo.SiteId;

                                    site.Certificate = requestInfo.SiteCert;

                                    cert2 = new X509Certificate2(site.CertificateBytes);
                                    cert = Org.BouncyCastle.Security.DotNetUtilities.FromX509Certificate(cert2);
                                    tmpHash = cert2.Thumbprint.Replace("-", "").Replace(" ", "").Trim();

                                    Tracer.WriteLine(
                                        "SiteRequestProcessor.IsValidAppUrl(). New cert: " + tmpHash + ".",
                                        TraceLevel.Warning);

                                    if (!StringComparer.OrdinalIgnoreCase.Equals(queryParams["crt"], tmpHash))
                                    {
                                        Tracer.WriteLine(
                                            "SiteRequestProcessor.IsValidAppUrl(). Invalid new cert. Current cert: " + tmpHash + ". Request: " + queryParams["crt"] + ". site: " + site.Address + ". Date: " + site.ApproveDate + ".",
                                            TraceLevel.Warning);
                                    }
                                }
                            });
                        }
                        else
                        {
                            Tracer.WriteLine("SiteRequestProcessor.IsValidAppUrl(). Site discovery GUID doesn't match.", TraceLevel.Warning);
                        }
                    }
                    else
                    {
                        Tracer.WriteLine("SiteRequestProcessor.IsValidAppUrl(). Site discovery error: " + requestInfo.Message + ".", TraceLevel.Warning);
                    }
                }
                else
                {
                    Tracer.WriteLine("SiteRequestProcessor.IsValidAppUrl(). No site discovery data.", TraceLevel.Warning);
                }
            }

            // Line must be lowecase following cs-discovery. Because cs-discovery
            // lowercases data during signature process.

            string expression = (uri.Scheme + "://" + uri.Host).ToLower();
            byte[] signature;
            byte[] data;

            try
            {
                // The signature is Ascii85-encoded in the query; a decode error returns false
                // instead of throwing.
                signature = Ascii85.Decode(queryParams["sig"]);
            }
            catch (Exception exc)
            {
                Tracer.DumpException("SiteRequestProcessor.IsValidAppUrl(). Signature decode error.", exc);

                return false;
            }

            // An empty decoded signature cannot verify, so it is rejected before the signer is
            // built.
            if (signature is null || signature.Length == 0)
            {
                return false;
            }

            var verifier = SignerUtilities.GetSigner(SignatureHashAlgorithm);

            // false puts the signer in verify mode with the site certificate's public key.
            verifier.Init(false, cert.GetPublicKey());
            data = Encoding.UTF8.GetBytes(expression);
            verifier.BlockUpdate(data, 0, data.Length);

            return verifier.VerifySignature(signature);
        }

        /// <summary>
        /// Returns a result with the site owner, the GUID and the site certificate, or throws on
        /// any failure. It builds the chain [site certificate, TacCaCert, RootCaCert], checks each
        /// certificate's dates, checks each signature with the next certificate's key, then checks
        /// the XML signature with the site certificate's key.
        /// </summary>
        private SiteRequestProcessorResult ValidateSiteDiscoveryData(string discoveryData)
        {
            if (Tracer.IsVerbose)
            {
                Tracer.WriteLine(
                    "SiteRequestProcessor.ValidateSiteDiscoveryData(). Enter.",
                    TraceLevel.Verbose);
            }

            byte[] data;
            byte[] signature;

            XmlDocument doc = new XmlDocument();

            doc.XmlResolver = null;
            doc.LoadXml(discoveryData);

            // Validate the site cert.

            XmlNode certNode = doc.SelectSingleNode("//discovery/site/certificate");

            if (certNode == null)
            {
                throw new InvalidOperationException("Unable to parse site data. Certificate data is missing.");
            }

            var certificateChain = new List<X509Certificate2>();

            // A malformed base64 value throws FormatException, and GetSiteData turns it into an
            // error result.
            certificateChain.Add(new X509Certificate2(Convert.FromBase64String(certNode.InnerText))); // site.crt

            if (Tracer.IsVerbose)
            {
                Tracer.WriteLine(
                    "SiteRequestProcessor.ValidateSiteDiscoveryData(). Atfer cert #1 add.",
                    TraceLevel.Verbose);
            }

            certificateChain.Add(TacCaCert);
            certificateChain.Add(RootCaCert);

            // The site certificate's key is kept here for the XML signature check below.
            var bcCert = Org.BouncyCastle.Security.DotNetUtilities.FromX509Certificate(certificateChain[0]); // site.crt

            // Rejects any certificate whose validity window does not include the current local
            // time.
            for (var i = 0; i < certificateChain.Count; i++)
            {
                if (!IsValidCertificate(certificateChain[i]))
                {
                    throw new InvalidOperationException("Unable to validate site certificate. Certificate expired: \"" + certificateChain[i].Subject + "\".");
                }
            }

            if (certificateChain.Count != 3)
            {
                throw new InvalidOperationException("Unable to validate site certificate. Wrong number of certificates.");
            }

            // With i = 0 the site certificate is checked with TacCaCert's key, and with i = 1
            // TacCaCert is checked with RootCaCert's key. With i = 2 the root checks its own
            // signature. Verify throws when a signature does not match.
            for (var i = 0; i < certificateChain.Count; i++)
            {
                var cert = Org.BouncyCastle.Security.DotNetUtilities.FromX509Certificate(certificateChain[i]);

                if (!cert.IsValidNow)
                {
                    throw new InvalidOperationException("Unable to validate site certificate. Certificate is expired.");
                }

                // Find the next certificate in the chain and verify based on its public key

                var nextCert = Org.BouncyCastle.Security.DotNetUtilities.FromX509Certificate(i + 1 < certificateChain.Count ? certificateChain[i + 1] : certificateChain[i]);

                cert.Verify(nextCert.GetPublicKey());
            }

            if (Tracer.IsVerbose)
            {
                Tracer.WriteLine(
                    "SiteRequestProcessor.ValidateSiteDiscoveryData(). Atfer cert validate.",
                    TraceLevel.Verbose);
            }

            // Validate site XML data.

            XmlNode dataNode = doc.SelectSingleNode("//discovery/site");

            if (dataNode == null)
            {
                throw new InvalidOperationException("Unable to parse site data. Site data is missing.");
            }

            // The signed bytes are the UTF-8 form of the site element's InnerXml as serialized by
            // XmlDocument, so the signature must cover exactly that serialization.
            var dataString = dataNode.InnerXml;
            
            data = Encoding.UTF8.GetBytes(dataString);

            XmlNode signatureAlgoNode = doc.SelectSingleNode("//discovery/signature/algo");

            if (signatureAlgoNode == null)
            {
                throw new InvalidOperationException("Unable to parse site data. Site data doesn't contain signature algorithm.");
            }

            // The algorithm name comes from the document itself; BouncyCastle's GetSigner throws
            // for a name it does not know.
            var verifier = SignerUtilities.GetSigner(signatureAlgoNode.InnerText);

            verifier.Init(false, bcCert.GetPublicKey());
            verifier.BlockUpdate(data, 0, data.Length);

            XmlNode hashNode = doc.SelectSingleNode("//discovery/signature/hash");

            if (hashNode == null)
            {
                throw new InvalidOperationException("Unable to parse site data. Site data doesn't contain hash.");
            }

            // The hash element holds the base64 signature over the site data.
            signature = Convert.FromBase64String(hashNode.InnerText);

            if (!verifier.VerifySignature(signature))
            {
                throw new InvalidOperationException("Unable to verify site data signature.");
            }

            XmlNode ownerNode = doc.SelectSingleNode("//discovery/site/owner");

            if (ownerNode == null)
            {
                throw new InvalidOperationException("Unable to parse site data. Site data doesn't contain owner information.");
            }

            var result = new SiteRequestProcessorResult(null, false);

            result.SiteOwner = ownerNode.InnerText;

            XmlNode idNode = doc.SelectSingleNode("//discovery/site/guid");

            if (idNode == null)
            {
                throw new InvalidOperationException("Unable to parse site data. Site data doesn't contain ID information.");
            }

            result.SiteId = idNode.InnerText;
            // Stores the site certificate's DER bytes re-encoded as base64; GetSiteData saves this
            // value with the site.
            result.SiteCert = Convert.ToBase64String(certificateChain[0].RawData);

            // Done validating XML.

            if (Tracer.IsVerbose)
            {
                Tracer.WriteLine(
                    "SiteRequestProcessor.ValidateSiteDiscoveryData(). Final result: " + result + ".",
                    TraceLevel.Verbose);
            }

            return result;
        }

        /// <summary>
        /// Both date strings are produced and parsed in the current culture and local time and
        /// compared with the local DateTime.Now; both bounds are inclusive.
        /// </summary>
        private static bool IsValidCertificate(X509Certificate certificate)
        {
            return
                DateTime.Parse(certificate.GetEffectiveDateString()) <= DateTime.Now &&
                DateTime.Now <= DateTime.Parse(certificate.GetExpirationDateString());
        }
    }
}
