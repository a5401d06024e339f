/*
 * Handles a raw notification payload that is expected to be an absolute URL, and lets no exception
 * escape. Process drops null or empty input. ProcessInternal parses the URL, reads its siteUrl
 * query parameter, and looks up a stored site whose Address matches that parameter's host,
 * ignoring case. The URL is handed to SiteRequestProcessor.ProcessUrl only when a valid, unblocked
 * entry is found and IsValidAppUrl accepts it. Every other case is logged and ignored.
 */
using Java.Lang;
using BelvoVik.Tac.TacMobile.Core;
using System;
using System.Web;

namespace BelvoVik.Tac.TacMobile.Core
{
    internal class NotificationData
    {
        private static void ProcessInternal(string notificationRawData)
        {
            try
            {
                Tracer.WriteLine("NotificationData.ProcessInternal(). data: \"" + notificationRawData + "\".", TraceLevel.Verbose);
                // Relative or malformed input stops here, for example a bare query string with no
                // scheme.
                if (Uri.TryCreate(notificationRawData, UriKind.Absolute, out var theUri) == false)
                {
                    Tracer.WriteLine("NotificationData.ProcessInternal(). Unable to create URL.", TraceLevel.Verbose);
                    return;
                }

                var hostName = theUri.Host; // the issue is that host is often not present in the message.
                var nameValues = HttpUtility.ParseQueryString(theUri.Query);
                // ParseQueryString URL-decodes the value; a missing parameter yields null and ends
                // processing.
                var origSite = nameValues["siteUrl"];
                if (string.IsNullOrEmpty(origSite))
                {
                    Tracer.WriteLine("NotificationData.ProcessInternal(). No siteUrl.", TraceLevel.Verbose);
                    return;
                }

                var theCleanSite = new Uri(origSite);
                var siteList = SiteDataManager.LoadSites();
                SiteEntry localSite = null;
                // In phone app only one site can be saved per account (which is automaticly approved... so always work around the best matching site)
                foreach (var it in siteList) // Then do no need to care about multiple entries with same host name as today
                {
                    // The first blocked match ends processing even if a later entry for the same
                    // host is valid, while an invalid, unblocked match is skipped.
                    if (StringComparer.OrdinalIgnoreCase.Equals(it.Address, theCleanSite.Host))
                    {
                        if (it.ApproveState == SiteApproveState.BlockedPermanently)
                        {
                            Tracer.WriteLine("NotificationData.ProcessInternal(). Site is blocked.", TraceLevel.Verbose);
                            return;
                        }

                        if (it.IsValidEntry())
                        {
                            localSite = it;
                            break;
                        }
                    }
                }
                if (localSite != null)
                {
                    // An entry that fails this check only produces a warning; nothing is
                    // processed.
                    if (SiteRequestProcessor.IsValidAppUrl(theUri, localSite))
                    {
                        // Errors from ProcessUrl are caught here so they are logged with the URL
                        // and this step's own message, not the generic outer one.
                        try
                        {
                            // Do not send confirmation to the phone. There is basically no missing confirmation mechanism so only wear could retry, if message is lost.
                            SiteRequestProcessor.ProcessUrl(false, null, localSite, notificationRawData, null);
                            Tracer.WriteLine("NotificationData.ProcessInternal(). After process. data: \"" + notificationRawData + "\".", TraceLevel.Verbose);
                        }
                        catch (System.Exception exc)
                        {
                            Tracer.DumpException("NotificationData.ProcessInternal(). Error in ProcessUrl() call. URL: \"" + notificationRawData + "\".", exc);
                        }

                        return;
                    }
                    else
                    {
                        Tracer.WriteLine("NotificationData.ProcessInternal(). Signature is not valid. URL: \"" + notificationRawData + "\". localSite.CertificateHash: " + localSite?.CertificateHash + ". localSite.CertificateRecheck: \"" + localSite?.CertificateRecheck + "\".", TraceLevel.Warning);
                    }
                }
            }
            catch (System.Exception exc)
            {
                Tracer.DumpException("NotificationData.ProcessInternal(). notificationRawData: \"" + notificationRawData + "\".", exc);
            }
        }


        public static void Process(string notificationRawData)
        {
            Tracer.WriteLine("NotificationData.Process(). data: \"" + notificationRawData + "\". FG: " + Globals.IsForeground + ".", TraceLevel.Verbose);
            if (string.IsNullOrEmpty(notificationRawData))
            {
                return;
            }
            ProcessInternal(notificationRawData);
        }
    }
}
