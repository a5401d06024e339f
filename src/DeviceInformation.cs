using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Xml;
using Android.Runtime;

namespace BelvoVik.Tac.TacMobile
{
    internal class DeviceInformation
    {
        public string MdmKey { get; private set; }
        public string MdmDeviceId { get; private set; }
        public string MdmActiveSyncId { get; private set; }
        public string MdmKeyExtra1 { get; private set; }
        public string MdmKeyExtra2 { get; private set; }
        public string MdmKeyExtra3 { get; private set; }
        public string MdmKeyExtra4 { get; private set; }
        public string MdmKeyExtra5 { get; private set; }
        public string Id { get; private set; }
        public string HiddenId { get; private set; }
        public string Type { get; private set; }
        public string Model { get; private set; }
        public string Version { get; private set; }
        public string ScreenSize { get; private set; }
        public string AppVersion { get; private set; }
        public float DisplayDensity { get; private set; }
        public bool IsRooted { get; private set; }

        public static void SetNotificationTokenId(Android.Content.Context context, string registrationId)
        {
            Tracer.WriteLine("DeviceInformation.SetNotificationTokenId(). registrationId: " + registrationId + ".", TraceLevel.Verbose);
            if (string.IsNullOrEmpty(registrationId)) return;
            using (SettingsHelper settings = new SettingsHelper(context))
            {
                string appVersion = context.PackageManager.GetPackageInfo(PackageId, 0).VersionName;
                settings.SetSettingValue("AppVersion", appVersion);
                settings.SetSettingValue("PrevDeviceRegId", settings.GetSettingValue("DeviceRegId"));
                settings.SetSettingValue("DeviceRegId", registrationId);
            }
        }

        private static string MaskDeviceId(string srcId)
        {
            if (string.IsNullOrEmpty(srcId)) return srcId;
            if (srcId.Length > 12)
            {
                return "'" + srcId.Substring(0, DeviceIdVisibleChars) + "..." + srcId.Substring(srcId.Length - DeviceIdVisibleChars, DeviceIdVisibleChars) + "'";
            }
            else
            {
                return srcId;
            }
        }

        private static string HideToken(string url, string token)
        {
            if (string.IsNullOrEmpty(url) || string.IsNullOrEmpty(token)) return url;
            return url.Replace(token, "***");
        }

        internal static string SendDeviceInformationToSite(Android.Content.Context context, string siteGuid)
        {
            Tracer.WriteLine("DeviceInformation.SendDeviceInformationToSite().", TraceLevel.Verbose);
            string res = string.Empty;
            List<string> processedSites = new List<string>();
            List<SiteEntry> siteEntries = SiteDataManager.LoadSites();
            foreach (SiteEntry site in siteEntries)
            {
                if (!StringComparer.OrdinalIgnoreCase.Equals(siteGuid, site.Guid)) continue;
                if (site.ApproveState != SiteApproveState.ApprovedAlways || processedSites.Contains(site.Guid)) continue;
                SiteRequestProcessorResult siteDiscoveryData = null;
                try
                {
                    siteDiscoveryData = new SiteRequestProcessor().GetSiteData(site.Url);
                }
                catch (Exception ex)
                {
                    Tracer.DumpException("DeviceInformation.SendDeviceInformationToSite(). Error during site processing. URL: \"" + site.Address + "\".", ex);
                    continue;
                }
                if (siteDiscoveryData == null || siteDiscoveryData.IsError)
                {
                    Tracer.WriteLine("DeviceInformation.SendDeviceInformationToSite(). Invalid discovery data. site: " +
                        site.Address + ". Date: " + site.ApproveDate.ToString() + ". siteDiscoveryData: \"" +
                        (siteDiscoveryData == null ? "(null)" : siteDiscoveryData.Message) + "\".",
                        TraceLevel.Warning);
                    res += string.Format("Site \"{0}\": {1}", site.Address, siteDiscoveryData?.Message) + "\r\n";
                    continue;
                }
                if (!StringComparer.OrdinalIgnoreCase.Equals(site.Certificate, siteDiscoveryData.SiteCert))
                {
                    Tracer.WriteLine("DeviceInformation.SendDeviceInformationToSite(). Invalid cert. site: " +
                        site.Address + ". Date: " + site.ApproveDate.ToString() + ".",
                        TraceLevel.Warning);
                    if (!StringComparer.OrdinalIgnoreCase.Equals(siteDiscoveryData.SiteId, site.Guid))
                    {
                        Tracer.WriteLine("DeviceInformation.SendDeviceInformationToSite(). Invalid site GUID.",
                            TraceLevel.Warning);
                    }
                    res += string.Format("Site \"{0}\": Invalid site certificate.", site.Address) + "\r\n";
                    continue;
                }
                string localRes = SendDeviceInformation(context, site, null, null, true, "resend");
                res += localRes + "\r\n";
                processedSites.Add(site.Guid);
            }
            return (res.TrimEnd(' ', '\t', '\r', '\n'));
        }

        public static string ResendDeviceInformation(Android.Content.Context context)
        {
            Tracer.WriteLine("DeviceInformation.ResendDeviceInformation()", TraceLevel.Verbose);
            return (string.Empty);
        }

        public static string GetTacCsUserAgent()
        {
            return ("TAC CS Android/" + LoadDeviceInformation().AppVersion);
        }

        internal static string SendDeviceInformation(Android.Content.Context context, SiteEntry site, string token, string baseSiteUrl, bool updateSite, string action)
        {
            Tracer.WriteLine("DeviceInformation.SendDeviceInformation(). Enter. Site: \"" + site.Address + "\".", TraceLevel.Verbose);
            string sendUrl = null;
            bool isProfileInit = StringComparer.OrdinalIgnoreCase.Equals(action, "profileInit");
            try
            {
                List<string> requestedExternalApps = new List<string>();
                sendUrl = (string.IsNullOrEmpty(baseSiteUrl) ? site.Url : baseSiteUrl);
                if (!sendUrl.EndsWith("/")) sendUrl += "/";
                sendUrl += "tacgw/taccs/mobileHandler.ashx?token=" + token;
                string commonUrl = sendUrl;
                sendUrl += "&action=load&deviceType=Android";
                string pageXml = null;
                Tracer.WriteLine("DeviceInformation.SendDeviceInformation(). URL: \"" + HideToken(sendUrl, token) + "\".", TraceLevel.Verbose);
                HttpWebRequest httpRequest = (HttpWebRequest)HttpWebRequest.Create(sendUrl);
                httpRequest.Timeout = 30000;
                httpRequest.ReadWriteTimeout = 30000;
                httpRequest.UserAgent = GetTacCsUserAgent();
                httpRequest.KeepAlive = true;
                using (HttpWebResponse response = (HttpWebResponse)httpRequest.GetResponse())
                {
                    using (Stream stream = response.GetResponseStream())
                    {
                        if (stream != null)
                        {
                            using (var sr = new StreamReader(stream))
                            {
                                pageXml = sr.ReadToEnd();
                            }
                        }
                    }
                    response.Close();
                }
                bool isProfileValid = true;
                bool isDevPolicyValid = true;
                site.CurrentDevicePolicy.Reset();
                if (pageXml != null && pageXml.Length > 20)
                {
                    Tracer.WriteLine("DeviceInformation.SendDeviceInformation(). Page XML: " + pageXml, TraceLevel.Verbose);
                    XmlDocument resDocument = new XmlDocument();
                    resDocument.LoadXml(pageXml);
                    XmlNodeList nodes = resDocument.SelectNodes("//android/packageCheck/name");
                    if (nodes != null)
                    {
                        foreach (XmlNode node in nodes)
                        {
                            if (string.IsNullOrEmpty(node.InnerText)) continue;
                            int foundIndex = requestedExternalApps.BinarySearch(node.InnerText, StringComparer.OrdinalIgnoreCase);
                            if (foundIndex < 0)
                            {
                                requestedExternalApps.Insert(~foundIndex, node.InnerText);
                            }
                        }
                    }
                    XmlNode devPolicyEnabledNode = resDocument.SelectSingleNode("//devicePolicy/enabled");
                    if (devPolicyEnabledNode != null && devPolicyEnabledNode.InnerText == "1")
                    {
                        Tracer.WriteLine("DeviceInformation.SendDeviceInformation(). Device policy enabled.", TraceLevel.Verbose);
                        bool devPolicyRequired = false;
                        bool isPinRequired = false;
                        bool isPinAlpha = false;
                        bool isPinSimple = false;
                        int minPwdLength = 0;
                        bool isPinReset = false;
                        bool isStorageEnc = false;
                        devPolicyEnabledNode = resDocument.SelectSingleNode("//devicePolicy/settings/add[@key='pinRequired']");
                        if (devPolicyEnabledNode != null && devPolicyEnabledNode.Attributes["value"] != null && devPolicyEnabledNode.Attributes["value"].InnerText == "1")
                        {
                            isPinRequired = true;
                        }
                        devPolicyEnabledNode = resDocument.SelectSingleNode("//devicePolicy/settings/add[@key='pinReset']");
                        if (devPolicyEnabledNode != null && devPolicyEnabledNode.Attributes["value"] != null && devPolicyEnabledNode.Attributes["value"].InnerText == "1")
                        {
                            isPinReset = true;
                        }
                        devPolicyEnabledNode = resDocument.SelectSingleNode("//devicePolicy/settings/add[@key='pinAlpha']");
                        if (devPolicyEnabledNode != null && devPolicyEnabledNode.Attributes["value"] != null && devPolicyEnabledNode.Attributes["value"].InnerText == "1")
                        {
                            isPinAlpha = true;
                        }
                        devPolicyEnabledNode = resDocument.SelectSingleNode("//devicePolicy/settings/add[@key='pinSimple']");
                        if (devPolicyEnabledNode != null && devPolicyEnabledNode.Attributes["value"] != null && devPolicyEnabledNode.Attributes["value"].InnerText == "1")
                        {
                            isPinSimple = true;
                        }
                        devPolicyEnabledNode = resDocument.SelectSingleNode("//devicePolicy/settings/add[@key='storageEnc']");
                        if (devPolicyEnabledNode != null && devPolicyEnabledNode.Attributes["value"] != null && devPolicyEnabledNode.Attributes["value"].InnerText == "1")
                        {
                            isStorageEnc = true;
                        }
                        devPolicyEnabledNode = resDocument.SelectSingleNode("//devicePolicy/settings/add[@key='pinMinLength']");
                        if (devPolicyEnabledNode != null && devPolicyEnabledNode.Attributes["value"] != null)
                        {
                            try
                            {
                                minPwdLength = int.Parse(devPolicyEnabledNode.Attributes["value"].InnerText);
                            }
                            catch
                            {
                                minPwdLength = 0;
                            }
                        }
                        if (isPinRequired || isPinReset || isStorageEnc)
                        {
                            devPolicyRequired = true;
                        }
                        site.CurrentDevicePolicy.MinPwdLength = minPwdLength;
                        site.CurrentDevicePolicy.PinAlpha = isPinAlpha;
                        site.CurrentDevicePolicy.PinRequired = isPinRequired;
                        site.CurrentDevicePolicy.PinReset = isPinReset;
                        site.CurrentDevicePolicy.PinSimple = isPinSimple;
                        site.CurrentDevicePolicy.StorageEnc = isStorageEnc;
                        if (devPolicyRequired)
                        {
                            Tracer.WriteLine("DeviceInformation.SendDeviceInformation(). Device policy required.", TraceLevel.Verbose);
                            Android.App.Admin.DevicePolicyManager dpm = (Android.App.Admin.DevicePolicyManager)context.GetSystemService(Android.Content.Context.DevicePolicyService);
                            Android.Content.ComponentName currentAdmin = Utils.GetAdminReceiverName(context);
                            if (!dpm.IsAdminActive(currentAdmin))
                            {
                                // app is not an admin.
                                Tracer.WriteLine("DeviceInformation.SendDeviceInformation(). App is not admin.", TraceLevel.Verbose);
                                isDevPolicyValid = false;
                                if (isProfileInit) return ("REQUIRE_ADMIN");
                            }
                            if (isStorageEnc && isDevPolicyValid)
                            {
                                switch (dpm.StorageEncryptionStatus)
                                {
                                    case Android.App.Admin.EncryptionStatus.Unsupported:
                                        Tracer.WriteLine("DeviceInformation.SendDeviceInformation(). Storage encryption requried, but device doesn't support it.", TraceLevel.Warning);
                                        break;
                                    case Android.App.Admin.EncryptionStatus.Active:
                                        break;
                                    default:
                                        Tracer.WriteLine("DeviceInformation.SendDeviceInformation(). Storage encryption requried.", TraceLevel.Verbose);
                                        if (isProfileInit) return ("REQUIRE_STORENC");
                                        isDevPolicyValid = false;
                                        break;
                                }
                            }
                            if (isPinRequired && isDevPolicyValid)
                            {
                                if (minPwdLength > 0 &&
                                    dpm.GetPasswordMinimumLength(Utils.GetAdminReceiverName(context)) < minPwdLength)
                                {
                                    Tracer.WriteLine("DeviceInformation.SendDeviceInformation(). Min password is wrong.", TraceLevel.Verbose);
                                    if (isProfileInit) return ("REQUIRE_PIN");
                                    isDevPolicyValid = false;
                                }
                                if (isDevPolicyValid)
                                {
                                    Utils.ConfigurePasswordPolicy(dpm, Utils.GetAdminReceiverName(context), isPinAlpha, isPinSimple, isPinRequired);
                                    if (minPwdLength > -1)
                                    {
                                        dpm.SetPasswordMinimumLength(Utils.GetAdminReceiverName(context), minPwdLength);
                                    }
                                    else
                                    {
                                        dpm.SetPasswordMinimumLength(Utils.GetAdminReceiverName(context), 0);
                                    }
                                    if (!dpm.IsActivePasswordSufficient)
                                    {
                                        Tracer.WriteLine("DeviceInformation.SendDeviceInformation(). Password doesn't match policy.", TraceLevel.Verbose);
                                        if (isProfileInit) return ("REQUIRE_PIN");
                                        isDevPolicyValid = false;
                                    }
                                }
                            }
                        }
                    }
                }
                if (isProfileInit && isDevPolicyValid)
                {
                    Tracer.WriteLine("DeviceInformation.SendDeviceInformation(). profileInit. Valid profile.", TraceLevel.Verbose);
                    return (string.Empty);
                }
                sendUrl = commonUrl + "&action=" + action;
                sendUrl +=  "&deviceType=Android";
                Tracer.WriteLine("DeviceInformation.SendDeviceInformation(). URL: \"" + HideToken(sendUrl, token) + "\".", TraceLevel.Verbose);
                httpRequest = (HttpWebRequest)WebRequest.Create(sendUrl);
                httpRequest.AllowAutoRedirect = true;
                httpRequest.MaximumAutomaticRedirections = 10;
                httpRequest.Method = "POST";
                httpRequest.KeepAlive = false;
                httpRequest.UserAgent = GetTacCsUserAgent();
                httpRequest.Timeout = 30000;
                httpRequest.ReadWriteTimeout = 30000;
                DeviceInformation deviceInfo = LoadDeviceInformation();
                string requestId = System.Guid.NewGuid().ToString("N");
                System.Text.StringBuilder builder = new System.Text.StringBuilder();
                builder.Clear();
                builder.Append("<mobilePortal><deviceDetection><requestId>" + requestId + "</requestId><deviceData version=\"1.0.1\"><item name=\"ID\"><![CDATA[");
                builder.Append(deviceInfo.Id);
                builder.Append("]]></item><item name=\"IMEI\"><![CDATA[");
                builder.Append("]]></item><item name=\"OS\"><![CDATA[Android");
                builder.Append(' ');
                builder.Append(deviceInfo.Version);
                builder.Append("]]></item><item name=\"Date\"><![CDATA[");
                builder.Append(DateTime.UtcNow.ToString("O"));
                builder.Append("]]></item><item name=\"Type\"><![CDATA[");
                builder.Append(deviceInfo.Type);
                builder.Append("]]></item><item name=\"Model\"><![CDATA[");
                builder.Append(deviceInfo.Model);
                builder.Append("]]></item><item name=\"AppVersion\"><![CDATA[");
                builder.Append(deviceInfo.AppVersion);
                builder.Append("]]></item><item name=\"ScreenResolution\"><![CDATA[");
                builder.Append(deviceInfo.ScreenSize);
                builder.Append("]]></item><item name=\"AppTest\"><![CDATA[");
                builder.Append(deviceInfo.IsRooted);
                builder.Append("]]></item><item name=\"MdmKey\"><![CDATA[");
                builder.Append(deviceInfo.MdmKey);
                builder.Append("]]></item><item name=\"MdmDeviceId\"><![CDATA[");
                builder.Append(deviceInfo.MdmDeviceId);
                builder.Append("]]></item><item name=\"MdmActiveSyncId\"><![CDATA[");
                builder.Append(deviceInfo.MdmActiveSyncId);
                builder.Append("]]></item><item name=\"MdmKeyExtra1\"><![CDATA[");
                builder.Append(deviceInfo.MdmKeyExtra1);
                builder.Append("]]></item><item name=\"MdmKeyExtra2\"><![CDATA[");
                builder.Append(deviceInfo.MdmKeyExtra2);
                builder.Append("]]></item><item name=\"MdmKeyExtra3\"><![CDATA[");
                builder.Append(deviceInfo.MdmKeyExtra3);
                builder.Append("]]></item><item name=\"MdmKeyExtra4\"><![CDATA[");
                builder.Append(deviceInfo.MdmKeyExtra4);
                builder.Append("]]></item><item name=\"MdmKeyExtra5\"><![CDATA[");
                builder.Append(deviceInfo.MdmKeyExtra5);
                builder.Append("]]></item><item name=\"NotificationToken\"><![CDATA[");
                builder.Append(GetNotificationTokenId(context));
                builder.Append("]]></item><item name=\"PrevNotificationToken\"><![CDATA[");
                builder.Append(GetGooglePrevCdmRegistrationId(context));
                builder.Append("]]></item><item name=\"Token\"><![CDATA[");
                builder.Append(token);
                builder.Append("]]></item><item name=\"DevicePinPolicyValid\"><![CDATA[");
                builder.Append((isProfileValid ? "True" : "False"));
                builder.Append("]]></item><item name=\"DeviceProfileValid\"><![CDATA[");
                builder.Append((isDevPolicyValid ? "True" : "False"));
                builder.Append("]]></item><item name=\"Dbg\"><![CDATA[");
#if DEBUG
                builder.Append("True");
#else
                builder.Append("False");
#endif
                builder.Append("]]></item></deviceData>");
                if (requestedExternalApps.Count > 0)
                {
                    builder.Append("<packageData>");
                    foreach (string str in requestedExternalApps)
                    {
                        builder.Append("<package>");
                        builder.Append("<name><![CDATA[");
                        builder.Append(str);
                        builder.Append("]]></name>");
                        TacPackageInfo tpi = GetPackageInfo(context, str);
                        builder.Append("<exists>");
                        builder.Append((tpi.Exists ? "True" : "False"));
                        builder.Append("</exists>");
                        builder.Append("<version>");
                        builder.Append(tpi.Version);
                        builder.Append("</version>");
                        builder.Append("</package>");
                    }
                    builder.Append("</packageData>");
                }
                builder.Append("</deviceDetection></mobilePortal>");
                if (Tracer.IsVerbose)
                {
                    Tracer.WriteLine("DeviceInformation.SendDeviceInformation(). Data requestId: \"" + requestId + "\".", TraceLevel.Verbose);
                }
                byte[] req = EncryptionHelper.EncryptDataForSite(Encoding.UTF8.GetBytes(builder.ToString()), site);
                httpRequest.ContentType = "application/octet-stream";
                httpRequest.ContentLength = req.Length;
                using (var postStream = httpRequest.GetRequestStream())
                {
                    postStream.Write(req, 0, req.Length);
                }
                Tracer.WriteLine("DeviceInformation.SendDeviceInformation(). Post data written.", TraceLevel.Verbose);
                using (HttpWebResponse response = (HttpWebResponse)httpRequest.GetResponse())
                {
                    Tracer.WriteLine("DeviceInformation.SendDeviceInformation(). Response code: " +
                        response.StatusCode.ToString(), TraceLevel.Verbose);
                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        builder.Clear();
                        using (var sr = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                        {
                            string line;
                            while ((line = sr.ReadLine()) != null)
                            {
                                builder.AppendLine(line);
                            }
                        }
                        if (Tracer.IsVerbose)
                        {
                            Tracer.WriteLine("DeviceInformation.SendDeviceInformation(). Response: " + (builder == null ? null : builder.ToString()), TraceLevel.Verbose);
                        }
                        if (builder.Length > 10)
                        {
                            if (StringComparer.OrdinalIgnoreCase.Equals(action, "getcert"))
                            {
                                return builder.ToString();
                            }
                            XmlDocument resDocument = new XmlDocument();
                            resDocument.LoadXml(builder.ToString());
                            XmlNode node = resDocument.SelectSingleNode("//response/error");
                            if (node != null)
                            {
                                if (StringComparer.OrdinalIgnoreCase.Compare(node.InnerText, "True") == 0)
                                {
                                    // Get error description and return it
                                    node = resDocument.SelectSingleNode("//response/message");
                                    if (node != null)
                                    {
                                        string errorString = string.Format("Site \"{0}\": {1}", site.Address, node.InnerText);
                                        Tracer.WriteLine("DeviceInformation.SendDeviceInformation(). Done processing with error. Error: " + errorString + ". URL: \"" + site.Url + "\".", TraceLevel.Warning);
                                        return (errorString);
                                    }
                                }
                            }
                        }
                        if (updateSite)
                        {
                            SiteDataManager.Update(delegate (SiteEntry tmpSite)
                            {
                                if (tmpSite.Guid == site.Guid)
                                {
                                    tmpSite.NotificationToken = GetNotificationTokenId(context);
                                }
                            });
                            Tracer.WriteLine("DeviceInformation.SendDeviceInformation(). Site data updated.",
                                TraceLevel.Verbose);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Tracer.DumpException("DeviceInformation.SendDeviceInformation(). Error. Site: \"" + 
                    site.Address + "\". URL: \"" + HideToken(sendUrl, token) + "\".", ex);
                return (string.Format("Site \"{0}\": {1}", site.Address, ex));
            }
            Tracer.WriteLine("DeviceInformation.SendDeviceInformation(). Exit. Site: " + site.Address + ".", TraceLevel.Verbose);
            return (null);
        }

        private static TacPackageInfo GetPackageInfo(Android.Content.Context context, string packageName)
        {
            System.Version version = new System.Version(0, 0);
            TacPackageInfo tpi = new TacPackageInfo();
            try
            {
                Android.Content.PM.PackageInfo pi = context.PackageManager.GetPackageInfo(packageName, 0);
                if (pi != null)
                {
                    tpi.Exists = true;
                    if (!string.IsNullOrEmpty(pi.VersionName))
                    {
                        try
                        {
                            version = new System.Version(pi.VersionName);
                        }
                        catch
                        {
                        }
                    }
                }
                Tracer.WriteLine("DeviceInformation.GetPackageInfo(). Test#0 pass. pi: \"" + pi?.ToString() + "\". ver: " + pi?.VersionName + ".",
                    TraceLevel.Verbose);
            }
            catch (Exception ex)
            {
                Tracer.WriteLine("DeviceInformation.GetPackageInfo(). Test#0 fail. Err: " + ex,
                    TraceLevel.Verbose);
            }
            if (!tpi.Exists)
            {
                try
                {
                    Android.Content.PM.ApplicationInfo ai = context.PackageManager.GetApplicationInfo(packageName, 0);
                    if (ai != null)
                    {
                        tpi.Exists = true;
                    }
                    Tracer.WriteLine("DeviceInformation.GetPackageInfo(). Test#1 pass. appInfo: \"" + ai?.ToString() + "\".",
                        TraceLevel.Verbose);
                }
                catch (Exception ex)
                {
                    Tracer.WriteLine("DeviceInformation.GetPackageInfo(). Test#1 fail. Err: " + ex,
                        TraceLevel.Verbose);
                }
            }
            if (!tpi.Exists)
            {
                try
                {
                    Android.Content.Intent intent = context.PackageManager.GetLaunchIntentForPackage(packageName);
                    if (intent != null)
                    {
                        tpi.Exists = true;
                    }
                    Tracer.WriteLine("DeviceInformation.GetPackageInfo(). Test#2 pass. res: \"" + intent?.ToString() + "\".",
                        TraceLevel.Verbose);
                }
                catch (Exception ex)
                {
                    Tracer.WriteLine("DeviceInformation.GetPackageInfo(). Test#2 fail. Err: " + ex,
                        TraceLevel.Verbose);
                }
            }
            tpi.Version = version;
            return (tpi);
        }

        public static void ResendToken(Android.Content.Context context, bool forceResend)
        {
            Tracer.WriteLine("DeviceInformation.ResendToken(). forceResend: " + forceResend.ToString() + ".", TraceLevel.Verbose);
            List<string> processedSites = new List<string>();
            var currRegkey = GetNotificationTokenId(context);
            List<SiteEntry> siteEntries = SiteDataManager.LoadSites();
            foreach (SiteEntry site in siteEntries)
            {
                if (!site.IsValidEntry()) continue;
                if (processedSites.Contains(site.Guid)) continue;
                if (!forceResend && site.NotificationToken == currRegkey) continue;
                try
                {
                    Tracer.WriteLine("DeviceInformation.ResendToken(). Will process data for portal: \"" + site.Url + "\".", TraceLevel.Verbose);
                    SendDeviceInformationAsync(context, site, null, null, true, "tokenUpdate");
                    processedSites.Add(site.Guid);
                }
                catch (Exception ex)
                {
                    Tracer.DumpException("DeviceInformation.ResendToken(). Error during site processing. URL: \"" + site.Url + "\".", ex);
                }
            }
        }

        public static void SendDeviceInformationAsync(Android.Content.Context context, SiteEntry site,
            string token, string baseSiteUrl, bool updateSite, string action)
        {
            Tracer.WriteLine("DeviceInformation.SendDeviceInformationAsync(). Enter. Site: \"" + site.Address + "\". action: " + action + ".", TraceLevel.Verbose);
            SendDeviceInformationParam param = new SendDeviceInformationParam();
            param.BaseSiteUrl = baseSiteUrl;
            param.Token = token;
            param.Site = site;
            param.UpdateSite = updateSite;
            param.Action = action;
            param.Context = context;
            System.Threading.ThreadPool.QueueUserWorkItem(SendDeviceInformationAsyncHandler, param);
        }

        class SendDeviceInformationParam
        {
            public Android.Content.Context Context;
            public string Token;
            public SiteEntry Site;
            public string BaseSiteUrl;
            public bool UpdateSite;
            public string Action;
        }
        
        private static void SendDeviceInformationAsyncHandler(object state)
        {
            SendDeviceInformationParam param = (SendDeviceInformationParam)state;
            Tracer.WriteLine("DeviceInformation.SendDeviceInformationAsyncHandler(). Enter. Site: \"" + param.Site.Address + "\".", TraceLevel.Verbose);
            SendDeviceInformation(param.Context, param.Site, param.Token, param.BaseSiteUrl, param.UpdateSite, param.Action);
        }

        public static string GetNotificationTokenId(Android.Content.Context context)
        {
            using (SettingsHelper settings = new SettingsHelper(context))
            {
                string appVersion = settings.GetSettingValue("AppVersion");
                string regId = settings.GetSettingValue("DeviceRegId");
                if (string.IsNullOrEmpty(regId) || string.IsNullOrEmpty(appVersion)) return (null);
                return (regId);
            }
        }

        public static string GetGooglePrevCdmRegistrationId(Android.Content.Context context)
        {
            using (SettingsHelper settings = new SettingsHelper(context))
            {
                string appVersion = settings.GetSettingValue("AppVersion");
                string regId = settings.GetSettingValue("PrevDeviceRegId");
                if (string.IsNullOrEmpty(regId) || string.IsNullOrEmpty(appVersion)) return (null);
                return (regId);
            }
        }

        private static string GetDeviceId(Android.Content.Context context)
        {
            string appId = GetApplicationId(context);
            Tracer.WriteLine("DeviceInformation.GetDeviceId(). AppID: " + MaskDeviceId(appId), TraceLevel.Verbose);
            string rawId = Android.OS.Build.Brand + "|" + Android.OS.Build.Board + "|" + Android.OS.Build.CpuAbi + "|" + Android.OS.Build.CpuAbi2 + "|" + Android.OS.Build.Device + "|" + Android.OS.Build.Hardware + "|" + Android.OS.Build.Manufacturer + "|" + Android.OS.Build.Model + "|" + Android.OS.Build.Product + "|" + Android.OS.Build.Serial + "|";
            rawId += appId;
            rawId += ";PSMOBILE;";
            string strId = string.Empty;
            using (var sha1 = new SHA1CryptoServiceProvider())
            {
                byte[] bytId = sha1.ComputeHash(Encoding.UTF8.GetBytes(rawId));
                for (int i = 0; i < bytId.Length; ++i)
                {
                    strId += bytId[i].ToString("X2");
                }
            }
            Tracer.WriteLine("DeviceInformation.GetDeviceId(). Final ID: \"" + MaskDeviceId(strId) + "\".", TraceLevel.Verbose);
            return strId;
        }

        private static void InitMdmSettings(Android.Content.Context context, DeviceInformation info)
        {
            try
            {
                if (context == null) return;
                if (Android.OS.Build.VERSION.SdkInt < Android.OS.BuildVersionCodes.Lollipop) return; // API version < 21
                var restrictionsMgr = (Android.Content.RestrictionsManager)context.GetSystemService(Android.Content.Context.RestrictionsService);
                if (restrictionsMgr == null)
                {
                    if (Tracer.IsVerbose)
                    {
                        Tracer.WriteLine("DeviceInformation.InitMdmSettings(). No RestrictionsService.", TraceLevel.Verbose);
                    }
                    return;
                }
                Android.OS.Bundle configs = restrictionsMgr.ApplicationRestrictions;
                if (configs == null)
                {
                    if (Tracer.IsVerbose)
                    {
                        Tracer.WriteLine("DeviceInformation.InitMdmSettings(). No ApplicationRestrictions.", TraceLevel.Verbose);
                    }
                    return;
                }
                if (configs.ContainsKey(MdmKeyName))
                {
                    info.MdmKey = configs.GetString(MdmKeyName);
                }
                if (configs.ContainsKey(MdmKeyDeviceIdName))
                {
                    info.MdmDeviceId = configs.GetString(MdmKeyDeviceIdName);
                }
                if (configs.ContainsKey(MdmKeyActiveSyncIdName))
                {
                    info.MdmActiveSyncId = configs.GetString(MdmKeyActiveSyncIdName);
                }
                if (configs.ContainsKey(MdmKeyExtra1Name))
                {
                    info.MdmKeyExtra1 = configs.GetString(MdmKeyExtra1Name);
                }
                if (configs.ContainsKey(MdmKeyExtra2Name))
                {
                    info.MdmKeyExtra2 = configs.GetString(MdmKeyExtra2Name);
                }
                if (configs.ContainsKey(MdmKeyExtra3Name))
                {
                    info.MdmKeyExtra3 = configs.GetString(MdmKeyExtra3Name);
                }
                if (configs.ContainsKey(MdmKeyExtra4Name))
                {
                    info.MdmKeyExtra4 = configs.GetString(MdmKeyExtra4Name);
                }
                if (configs.ContainsKey(MdmKeyExtra5Name))
                {
                    info.MdmKeyExtra5 = configs.GetString(MdmKeyExtra5Name);
                }
            }
            catch (Exception ex)
            {
                Tracer.DumpException("DeviceInformation.InitMdmSettings(). Error.", ex);
            }
        }

        private static readonly object AppIdGetSyncRoot = new object();

        /// <summary>
        /// !! Must call in the beginning of app !!
        /// </summary>
        /// <param name="context"></param>
        public static void Initialize(Android.Content.Context context)
        {
            if (Tracer.IsVerbose)
            {
                Tracer.WriteLine("DeviceInformation.Initialize(). Enter. _cache: " + (_cache != null).ToString() + ".", TraceLevel.Verbose);
            }
            if (_cache != null)
            {
                InitMdmSettings(context, _cache);
                return;
            }
            Xamarin.Android.Net.AuthenticationScheme curAuthScheme = Xamarin.Android.Net.AuthenticationScheme.Digest;
            DeviceInformation info = new DeviceInformation();
            InitMdmSettings(context, info);
            info.Id = GetDeviceId(context);
            info.HiddenId = info.Id.Substring(0, DeviceIdVisibleChars) + "..." + info.Id.Substring(info.Id.Length - DeviceIdVisibleChars, DeviceIdVisibleChars);
            Tracer.WriteLine("DeviceInformation.LoadDeviceInformation(). ID: " +
                MaskDeviceId(info.Id) + ". Hidden: " + info.HiddenId +
                ". tmpNetObject: " + curAuthScheme.ToString() + ".", 
                TraceLevel.Verbose);
            var windowManager = context.GetSystemService("window").JavaCast<Android.Views.IWindowManager>();
            var metrics = new Android.Util.DisplayMetrics();
            windowManager.DefaultDisplay.GetMetrics(metrics);
            info.ScreenSize = metrics.WidthPixels.ToString() + "x" + metrics.HeightPixels.ToString();
            info.DisplayDensity = context.Resources.DisplayMetrics.Density;
            info.Type = "Android";
            info.Version = Android.OS.Build.VERSION.Release;
            string manufacturer = Android.OS.Build.Manufacturer;
            string model = Android.OS.Build.Model;
            if (model != null && model.StartsWith(manufacturer, StringComparison.OrdinalIgnoreCase))
            {
                info.Model = model;
            }
            else
            {
                info.Model = (manufacturer + " " + model).Trim();
            }
            if (!string.IsNullOrEmpty(info.Model))
            {
                info.Model = (char.ToUpper(info.Model[0]).ToString() + (info.Model.Length > 1 ? info.Model.Substring(1) : string.Empty)).Trim();
            }
            Tracer.WriteLine("DeviceInformation.LoadDeviceInformation(). Model: " + info.Model + ".", 
                TraceLevel.Verbose);
            info.AppVersion = context.PackageManager.GetPackageInfo(PackageId, 0).VersionName;
            info.IsRooted = false;
            try
            {
                info.IsRooted = IsDeviceRooted();
                Tracer.WriteLine("DeviceInformation.LoadDeviceInformation(). IsDeviceRooted: " + info.IsRooted.ToString(), TraceLevel.Verbose);
            }
            catch (Exception ex)
            {
                Tracer.DumpException("DeviceInformation.LoadDeviceInformation(). IsDeviceRooted call failed.", ex);
            }
            Tracer.WriteLine("DeviceInformation.LoadDeviceInformation(). Version: " + info.AppVersion, TraceLevel.Verbose);
            Core.SecurityCode.Initialize(info.Id);
            _cache = info;
        }

        internal static bool SendPushData(SiteEntry site, string token, string baseSiteUrl, string pushId, string pushMagic, bool approve, out string error)
        {
            error = null;
            Tracer.WriteLine("DeviceInformation.SendPushData(). Enter. Site: \"" + site?.Address + "\". pushId: \"" + pushId + "\". approve: " + approve.ToString() + ".",
                TraceLevel.Verbose);
            if (site == null)
            {
                error = "Site object is not set.";
                return (false);
            }
            string sendUrl = null;
            try
            {
                sendUrl = (string.IsNullOrEmpty(baseSiteUrl) ? site.Url : baseSiteUrl);
                if (!sendUrl.EndsWith("/")) sendUrl += "/";
                sendUrl += "tacgw/taccs/mobileHandler.ashx?token=" + token;
                sendUrl += "&action=sendPush&deviceType=iOS";
                Tracer.WriteLine("DeviceInformation.SendPushData(). URL: \"" + HideToken(sendUrl, token) + "\".", TraceLevel.Verbose);
                string responseHtml = null;
                HttpWebRequest httpRequest = (HttpWebRequest)HttpWebRequest.Create(sendUrl);
                httpRequest.AllowAutoRedirect = true;
                httpRequest.MaximumAutomaticRedirections = 10;
                httpRequest.Method = "POST";
                httpRequest.KeepAlive = false;
                httpRequest.UserAgent = GetTacCsUserAgent();
                httpRequest.Timeout = 20000;
                httpRequest.ReadWriteTimeout = 20000;
                string requestId = System.Guid.NewGuid().ToString("N");
                System.Text.StringBuilder builder = new System.Text.StringBuilder();
                builder.Clear();
                builder.Append("<mobilePortal><devicePush><requestId>" + requestId + "</requestId><deviceData version=\"1.0.1\"><item name=\"pushId\"><![CDATA[");
                builder.Append(pushId);
                builder.Append("]]></item><item name=\"pushMagic\"><![CDATA[");
                builder.Append(pushMagic);
                builder.Append("]]></item><item name=\"code\"><![CDATA[");
                int secondsLeft;
                builder.Append((approve ? Core.SecurityCode.GetCode(out secondsLeft) : string.Empty));
                builder.Append("]]></item><item name=\"Token\"><![CDATA[");
                builder.Append(token);
                builder.Append("]]></item><item name=\"Date\"><![CDATA[");
                builder.Append(DateTime.UtcNow.ToString("O"));
                builder.Append("]]></item><item name=\"approve\"><![CDATA[");
                builder.Append((approve ? "1" : "0"));
                builder.Append("]]></item>");
                builder.Append("</deviceData></devicePush></mobilePortal>");
                if (Tracer.IsVerbose)
                {
                    Tracer.WriteLine("DeviceInformation.SendPushData(). Data requestId: \"" + requestId + "\".", TraceLevel.Verbose);
                }
                byte[] req = EncryptionHelper.EncryptDataForSite(Encoding.UTF8.GetBytes(builder.ToString()), site);
                httpRequest.ContentType = "application/octet-stream";
                httpRequest.ContentLength = req.Length;
                using (var postStream = httpRequest.GetRequestStream())
                {
                    postStream.Write(req, 0, req.Length);
                }
                using (HttpWebResponse response = (HttpWebResponse)httpRequest.GetResponse())
                {
                    using (Stream stream = response.GetResponseStream())
                    {
                        if (stream != null)
                        {
                            using (var sr = new StreamReader(stream))
                            {
                                responseHtml = sr.ReadToEnd();
                            }
                        }
                    }
                    response.Close();
                }
                Tracer.WriteLine("DeviceInformation.SendPushData(). response:\r\n" + responseHtml, TraceLevel.Verbose);
                if (!string.IsNullOrEmpty(responseHtml) && (responseHtml.IndexOf("True</error>", StringComparison.OrdinalIgnoreCase) > -1))
                {
                    error = responseHtml;
                    return (false);
                }
                return (true);
            }
            catch (Exception ex)
            {
                Tracer.DumpException("DeviceInformation.SendPushData(). Error. Site: \"" + site.Address + "\". URL: \"" + HideToken(sendUrl, token) + "\".", ex);
                error = ex.Message;
            }
            Tracer.WriteLine("DeviceInformation.SendPushData(). Exit. Site: " + site.Address + ".", TraceLevel.Verbose);
            return (false);
        }

        internal static string LoadPushData(SiteEntry site, string token, string baseSiteUrl, string pushId, out string error)
        {
            error = null;
            Tracer.WriteLine("DeviceInformation.LoadPushData(). Enter. Site: \"" + site.Address + "\". pushId: \"" + pushId + "\".",
                TraceLevel.Verbose);
            string sendUrl = null;
            try
            {
                sendUrl = (string.IsNullOrEmpty(baseSiteUrl) ? site.Url : baseSiteUrl);
                if (!sendUrl.EndsWith("/")) sendUrl += "/";
                sendUrl += "tacgw/taccs/mobileHandler.ashx?token=" + token;
                sendUrl += "&action=loadPush&pushId=" + pushId + "&deviceType=iOS";
                Tracer.WriteLine("DeviceInformation.LoadPushData(). URL: \"" + HideToken(sendUrl, token) + "\".", TraceLevel.Verbose);
                string responseXml = null;
                HttpWebRequest httpRequest = (HttpWebRequest)HttpWebRequest.Create(sendUrl);
                httpRequest.Timeout = 20000;
                httpRequest.ReadWriteTimeout = 20000;
                httpRequest.UserAgent = GetTacCsUserAgent();
                httpRequest.KeepAlive = true;
                using (HttpWebResponse response = (HttpWebResponse)httpRequest.GetResponse())
                {
                    using (Stream stream = response.GetResponseStream())
                    {
                        if (stream != null)
                        {
                            using (var sr = new StreamReader(stream))
                            {
                                responseXml = sr.ReadToEnd();
                            }
                        }
                    }
                    response.Close();
                }
                if (!string.IsNullOrEmpty(responseXml))
                {
                    Tracer.WriteLine("DeviceInformation.LoadPushData(). Got push data for ID.", TraceLevel.Verbose);
                }
                return (responseXml);
            }
            catch (Exception ex)
            {
                Tracer.DumpException("DeviceInformation.LoadPushData(). Error. Site: \"" + site.Address + "\". URL: \"" + HideToken(sendUrl, token) + "\".", ex);
                error = ex.Message;
            }
            Tracer.WriteLine("DeviceInformation.LoadPushData(). Exit. Site: " + site.Address + ".", TraceLevel.Verbose);
            return (null);
        }

        public static DeviceInformation LoadDeviceInformation()
        {
            return (_cache);
        }

        private static bool IsDeviceRooted()
        {
            Tracer.WriteLine("DeviceInformation.IsDeviceRooted()", TraceLevel.Verbose);
            Tracer.WriteLine("DeviceInformation.IsDeviceRooted(). T: " + Android.OS.Build.Tags, TraceLevel.Verbose);
            if ((Android.OS.Build.Tags != null) && Android.OS.Build.Tags.Contains("test-keys"))
            {
                Tracer.WriteLine("DeviceInformation.IsDeviceRooted(). T1: true.", TraceLevel.Verbose);
                return (true);
            }
            try
            {
                if (System.IO.File.Exists("/system/app/Superuser.apk"))
                {
                    Tracer.WriteLine("DeviceInformation.IsDeviceRooted(). T3: true.", TraceLevel.Verbose);
                    return (true);
                }
            }
            catch
            {
            }
            try
            {
                var shell = new AndroidShell("su");
                var result = shell.RunForResult("id");
                if (result != null && !result.IsFatalExecutionError)
                {
                    Tracer.WriteLine("DeviceInformation.IsDeviceRooted(). T4: true.", TraceLevel.Verbose);
                    return (true);
                }
            }
            catch { }
            return (false);
        }

        private static string GetApplicationId(Android.Content.Context context)
        {
            if (Tracer.IsVerbose)
            {
                Tracer.WriteLine("DeviceInformation.GetApplicationId(). Enter.", TraceLevel.Verbose);
            }
            if (Tracer.IsVerbose)
            {
                Tracer.WriteLine("DeviceInformation.GetApplicationId(). ExternalStorageState: " +
                    Android.OS.Environment.ExternalStorageState +
                    ". IsExternalStorageRemovable: " + Android.OS.Environment.IsExternalStorageRemovable.ToString() +
                    ". IsExternalStorageEmulated: " + Android.OS.Environment.IsExternalStorageEmulated.ToString() +
                    ". Ext: \"" + Android.OS.Environment.ExternalStorageDirectory?.AbsolutePath + "\".", TraceLevel.Verbose);
            }
            lock (AppIdGetSyncRoot)
            {
                if (Tracer.IsVerbose)
                {
                    Tracer.WriteLine("DeviceInformation.GetApplicationId(). Lock enter.", TraceLevel.Verbose);
                }
                string appId = null;
                //
                // First time, will save it to preferences.
                //
                using (SettingsHelper settings = new SettingsHelper(context))
                {
                    string val = settings.GetSettingValue(AppIdSettingKeyName);
                    if (!string.IsNullOrEmpty(val))
                    {
                        if (Tracer.IsVerbose)
                        {
                            Tracer.WriteLine("DeviceInformation.GetApplicationId(). Got existing data from settings.", TraceLevel.Verbose);
                        }
                        appId = val;
                    }
                }
                string fileName = null;
                try
                {
                    string storageState = Android.OS.Environment.ExternalStorageState;
                    var extDir = Android.OS.Environment.ExternalStorageDirectory;
                    string dirName;
                    if ((extDir != null) && "mounted".Equals(storageState, StringComparison.OrdinalIgnoreCase))
                    {
                        dirName = extDir.AbsolutePath.TrimEnd('/') + "/data/tac_DONT_REMOVE/";
                        if (!System.IO.Directory.Exists(dirName))
                        {
                            System.IO.Directory.CreateDirectory(dirName);
                        }
                        fileName = dirName.TrimEnd('/') + "/id_DONT_REMOVE.dat";
                        if (!string.IsNullOrEmpty(appId))
                        {
                            //
                            // Found in settings. Update the file.
                            //
                            System.IO.File.WriteAllText(fileName, appId);
                            return (appId);
                        }
                        else if (System.IO.File.Exists(fileName))
                        {
                            appId = System.IO.File.ReadAllText(fileName);
                            if (Tracer.IsVerbose)
                            {
                                Tracer.WriteLine("DeviceInformation.GetApplicationId(). Got existing data from file. appId: \"" + appId + "\".", TraceLevel.Verbose);
                            }
                        }
                    }
                    else
                    {
                        //
                        // No ext storage.
                        //
                        if (!string.IsNullOrEmpty(appId)) return (appId);
                    }
                    if (!"mounted".Equals(storageState, StringComparison.OrdinalIgnoreCase))
                    {
                        Tracer.WriteLine("DeviceInformation.GetApplicationId(). Invalid media state: " + storageState, TraceLevel.Warning);
                    }
                }
                catch (Exception ex)
                {
                    Tracer.DumpException("DeviceInformation.GetApplicationId(). Error in persistent file read (write). ExternalStorageState: " +
                        Android.OS.Environment.ExternalStorageState + ". IsExternalStorageEmulated: " + Android.OS.Environment.IsExternalStorageEmulated.ToString() +
                        ". IsExternalStorageRemovable: " + Android.OS.Environment.IsExternalStorageRemovable.ToString() +
                        ". Ext: \"" + Android.OS.Environment.ExternalStorageDirectory?.AbsolutePath + "\".", ex);
                }
                if (!string.IsNullOrEmpty(appId))
                {
                    //
                    // Save to settings.
                    //
                    using (SettingsHelper settings = new SettingsHelper(context))
                    {
                        settings.SetSettingValue(AppIdSettingKeyName, appId);
                    }
                    return (appId);
                }
                //
                // Generate.
                //
                if (Tracer.IsVerbose)
                {
                    Tracer.WriteLine("DeviceInformation.GetApplicationId(). Will generate new ID.", TraceLevel.Verbose);
                }
                appId = System.Guid.NewGuid().ToString("N").ToLower();
                using (SettingsHelper settings = new SettingsHelper(context))
                {
                    settings.SetSettingValue(AppIdSettingKeyName, appId);
                }
                if (!string.IsNullOrEmpty(fileName))
                {
                    try
                    {
                        System.IO.File.WriteAllText(fileName, appId);
                    }
                    catch (Exception ex)
                    {
                        Tracer.DumpException("DeviceInformation.GetApplicationId(). Error in persistent file save. ExternalStorageState: " +
                            Android.OS.Environment.ExternalStorageState + ". IsExternalStorageEmulated: " + Android.OS.Environment.IsExternalStorageEmulated.ToString() +
                            ". IsExternalStorageRemovable: " + Android.OS.Environment.IsExternalStorageRemovable.ToString() +
                            ". Ext: \"" + Android.OS.Environment.ExternalStorageDirectory?.AbsolutePath + "\".", ex);
                    }
                }
                return (appId);
            }
        }

        #region Attributes

        public static readonly bool IsDeviceNotificationAvailable = true;
        const int DeviceIdVisibleChars = 6;
        const string PackageId = "com.belvovik.android.tacmobile";
        const string IdFile = "APPID";
        static DeviceInformation _cache = null;
        const string MdmKeyName = "mgmtKey";
        const string MdmKeyDeviceIdName = "mgmtDeviceId";
        const string MdmKeyActiveSyncIdName = "mgmtActiveSyncId";
        const string MdmKeyExtra1Name = "mgmtKeyExtra1";
        const string MdmKeyExtra2Name = "mgmtKeyExtra2";
        const string MdmKeyExtra3Name = "mgmtKeyExtra3";
        const string MdmKeyExtra4Name = "mgmtKeyExtra4";
        const string MdmKeyExtra5Name = "mgmtKeyExtra5";
        const string AppIdSettingKeyName = "TAC_APP_ID";

        #endregion

        private struct TacPackageInfo
        {
            public bool Exists;
            public System.Version Version;
            public string Name;
        }
    }
}
