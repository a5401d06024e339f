/*
 * Groups standalone helpers for activities: checking and opening URLs, converting dip to pixels,
 * flattening an X.500 name, reading embedded resources, and the device-admin pieces
 * ProcessingActivity uses. ConfigurePasswordPolicy maps PIN flags to a password quality.
 * GetAdminReceiverName supplies the admin component that DevicePolicyManager calls and the
 * activation intent must share. The helpers keep no state between calls.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

using Android.Content;
using Android.Net;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Android.OS;
using Android.App;
using Android.App.Admin;
using Android.Content.PM;
using Android.Support.V4.Widget;
using Android.Support.V7.App;
using Android.Support.V7.Widget;
using Android.Support.V4.App;
using Android.Graphics;
using Android.Provider;
using Android.Security;

using Org.BouncyCastle.X509;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Security;


namespace BelvoVik.Tac.TacMobile
{
    /// <summary>Miscelaneous utility methods.</summary>
    static class Utils
    {
        #region Public Methods
        /// <summary>Check whether given URI scheme can be opened.</summary>
        /// <param name="urlScheme">URI scheme or url name.</param>
        /// <returns>True - scheme exists and can be opened; false if doesn't exists.</returns>
        public static bool CanOpenUrlScheme(string urlScheme)
        {
            string url = urlScheme;
            if (string.IsNullOrEmpty(url))
            {
                return false;
            }

            int index = urlScheme.IndexOf(":/", StringComparison.Ordinal);
            if (index > 0)
            {
                // strip the rest of the URIs
                urlScheme = urlScheme.Substring(0, index);
                url = urlScheme;
            }

            if (!url.EndsWith("://"))
            {
                // form full URL
                url += "://";
            }

            Intent intent = new Intent(Intent.ActionView, Android.Net.Uri.Parse(url));
            // Uses the application context. MatchDefaultOnly counts only activities that accept
            // the default category, which is what a plain view intent reaches.
            ResolveInfo ri = Android.App.Application.Context.PackageManager.ResolveActivity(intent, PackageInfoFlags.MatchDefaultOnly);
            return ri != null;
        }

        /// <summary>Navigate to given URL.</summary>
        /// <param name="context">App context.</param>
        /// <param name="newTask">True - if URL must be opened in a new task; false otherwise.</param>
        /// <param name="useNewTab">True - load URL and address bar in new browser tab (app); false if use already open tab.</param>
        /// <param name="url">URL to go to.</param>
        /// <param name="fallbackUrl">URL to go to if URL scheme doesn't exists.</param>
        public static void StartUrl(Context context, bool newTask, bool useNewTab, string url, string fallbackUrl)
        {
            Android.Net.Uri uri = Android.Net.Uri.Parse(url);
            Intent intent = new Intent(Intent.ActionView, uri);

            Android.Net.Uri fallbackUri = null;
            if (!string.IsNullOrEmpty(fallbackUrl))
            {
                fallbackUri = Android.Net.Uri.Parse(fallbackUrl);
            }

            // The browser application id extra is built from the fallback URL's scheme, host and
            // port, lowercased, so a browser can reuse the tab opened for that id. Scheme https,
            // host h and no port give "httpsh:-1", since Uri reports a missing port as -1.
            if (!useNewTab && fallbackUri != null)
            {
                // try to send NOT new tab
                intent.PutExtra(
                        "com.android.browser.application_id",
                        (fallbackUri.Scheme + fallbackUri.Host + ":" + fallbackUri.Port.ToString()).ToLower());
            }

            if (!newTask)
            {
                try
                {
                    context.StartActivity(intent);
                }
                catch (ActivityNotFoundException)
                {
                    // The fallback URL is tried in a fresh intent without the application id
                    // extra. A failure to start it is not caught, and with no fallback the
                    // original exception is rethrown to the caller.
                    Tracer.WriteLine("Utils.StartUrl(). Intent not found. url: \"" + url + "\". fallbackUrl: \"" + fallbackUrl + "\".", TraceLevel.Warning);

                    if (fallbackUri != null)
                    {
                        intent = new Intent(Intent.ActionView, fallbackUri);
                        context.StartActivity(intent);
                    }
                    else
                    {
                        // re-throw exception
                        throw;
                    }
                }
            }
            else
            {
                // NewTask is needed when the context is not an activity. The fallback intent below
                // sets it again because it is a new Intent.
                intent.SetFlags(ActivityFlags.NewTask);
                try
                {
                    context.StartActivity(intent);
                }
                catch (ActivityNotFoundException)
                {
                    Tracer.WriteLine("Utils.StartUrl(). Intent not found (new task). url: \"" + url + "\". fallbackUrl: \"" + fallbackUrl + "\".", TraceLevel.Warning);
                    if (fallbackUri != null)
                    {
                        intent = new Intent(Intent.ActionView, fallbackUri);
                        intent.SetFlags(ActivityFlags.NewTask);
                        context.StartActivity(intent);
                    }
                    else
                    {
                        // re-throw exception
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Rounds half up for positive values by adding 0.5 before truncating: 3 dip at density 1.5
        /// gives 4.5 + 0.5 = 5 px. Device information is loaded on every call.
        /// </summary>
        public static int ConvertDipToPx(int dip)
        {
            DeviceInformation di = DeviceInformation.LoadDeviceInformation();
            float scale = di.DisplayDensity;

            return (int)(dip * scale + 0.5f);
        }

        /// <summary>
        /// Returns the component values joined by ", " with the attribute names dropped; a null or
        /// empty name gives an empty string.
        /// </summary>
        internal static string GetStringFromDistinguishedName(X500DistinguishedName distinguishedName)
        {
            string info = distinguishedName?.Decode(X500DistinguishedNameFlags.UseNewLines);
            if (string.IsNullOrEmpty(info))
            {
                return string.Empty;
            }

            string result = string.Empty;
            // UseNewLines puts each component on its own line, so splitting on CR and LF with
            // empties removed yields one entry per component.
            string[] values = info.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);

            // we expect values as 
            // O = TAC-DEV
            // OU = Maintenance
            // OU = ACC
            // CN = ACC QA Cert
            foreach (string value in values)
            {
                string valueToUse = value;
                // Only text after the first '=' is kept; a line with no '=', or one that starts
                // with it, is kept whole.
                int index = valueToUse.IndexOf("=", StringComparison.Ordinal);

                // skip the "xx = " parts
                if (index > 0)
                {
                    valueToUse = valueToUse.Substring(index + 1);
                }

                // tirm
                valueToUse = valueToUse.Trim('\n');
                result += valueToUse;
                result += ", ";
            }

            // Every value is followed by ", ", so the final Trim removes the trailing separator:
            // lines "O=A" and "CN=B" give "A, B, " and then "A, B".
            return result.Replace("\n", ", ").Trim(' ', ',', '\r', '\n');
        }

        /// <summary>
        /// Reads a named embedded resource fully into a byte array. An empty resource yields an
        /// empty array, and a missing one throws InvalidOperationException naming the resource and
        /// the assembly.
        /// </summary>
        public static byte[] GetResourceData(
            Assembly asm,
            string resourceName
            )
        {
            using (Stream stm = asm.GetManifestResourceStream(resourceName))
            {
                if (stm != null)
                {
                    byte[] buffer = new byte[16384];

                    using (MemoryStream ms = new MemoryStream())
                    {
                        int read;
                        // Copies in 16 KB chunks until Read returns 0, since one Read may return
                        // fewer bytes than the stream holds.
                        while ((read = stm.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            ms.Write(buffer, 0, read);
                        }

                        return ms.ToArray();
                    }
                }
                else
                {
                    throw new InvalidOperationException("Unable to locate resource with name: " + resourceName + ". Using assembly: " + asm.FullName + ".");
                }
            }
        }

        public static void ConfigurePasswordPolicy(
            DevicePolicyManager dpm,
            ComponentName adminName,
            bool pinAlpha,
            bool pinSimple,
            bool pinRequired
            )
        {
            // When no PIN is required, both length and quality are cleared. Otherwise only quality
            // is set, and the caller must set the minimum length.
            if (!pinRequired)
            {
                dpm.SetPasswordMinimumLength(adminName, 0);
                dpm.SetPasswordQuality(adminName, PasswordQuality.Unspecified);
            }
            else
            {
                // Alpha chooses letters over digits and simple chooses the plain variant over the
                // complex one. Alpha and simple give Alphanumeric, simple alone gives Numeric,
                // neither gives NumericComplex, and alpha alone gives Complex. The four branches
                // cover every combination, so exactly one quality is set.
                if(pinAlpha && pinSimple)
                {
                    dpm.SetPasswordQuality(adminName, PasswordQuality.Alphanumeric);
                }
                else if (!pinAlpha && pinSimple)
                {
                    dpm.SetPasswordQuality(adminName, PasswordQuality.Numeric);
                }
                else if (!pinAlpha && !pinSimple)
                {
                    dpm.SetPasswordQuality(adminName, PasswordQuality.NumericComplex);
                }
                else if (pinAlpha && !pinSimple)
                {
                    dpm.SetPasswordQuality(adminName, PasswordQuality.Complex);
                }
            }
        }

        /// <summary>
        /// The same component must be used for IsAdminActive, the policy calls and the activation
        /// intent, so it is built in one place from DeviceAdminImpl.
        /// </summary>
        public static ComponentName GetAdminReceiverName(Context context)
        {
            return new ComponentName(context, Java.Lang.Class.FromType(typeof(DeviceAdminImpl)));
        }
        #endregion
    }
}
