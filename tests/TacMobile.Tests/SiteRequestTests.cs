/*
 * Tests the app's site discovery, link checks, certificate refresh and device-data sending against
 * sites started for each test. Most tests get a running site from Phone.Site and its signed links
 * from Link. The helpers Entry, Query and With turn that site into a stored entry, read a link's
 * query values and change one value, so each failing case differs from a valid link by a single
 * change. Failing discovery cases skip the test site and use a private HttpListener that serves
 * one discovery document, built and signed by Discovery with a key the test chooses.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using System.Xml;
using Xunit;

namespace BelvoVik.Tac.TacMobile.Tests
{
    /// <summary>Issue "The TAC site stand-in": the app's discovery check, link check and encryption against a running site.</summary>
    public class SiteRequestTests
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so every test in this class starts with a
        /// booted phone and initialized device information.
        /// </summary>
        public SiteRequestTests()
        {
            Boot();
        }

        /// <summary>A new phone whose context the default copy of the app uses, with its device information loaded.</summary>
        internal static Phone Boot()
        {
            var phone = new Phone();
            // The initialization runs through the phone's device, so it uses the application
            // context that this new phone provides.
            phone.Device.Run(() => DeviceInformation.Initialize(Android.App.Application.Context));
            return phone;
        }

        /// <summary>The site as the phone stores it once approved.</summary>
        internal static SiteEntry Entry(StandIn.TacServer.TacServer server)
        {
            // Every field comes from the running server, so the entry holds the certificate that
            // server currently signs with.
            return new SiteEntry { Address = server.Address, Url = server.SiteUrl, Guid = server.SiteGuid, Certificate = server.SiteCertificateBase64 };
        }

        /// <summary>A query value of the link, unescaped.</summary>
        internal static string Query(string link, string key)
        {
            // ParseQueryString unescapes the value and gives null when the key is absent.
            return HttpUtility.ParseQueryString(new Uri(link).Query)[key];
        }

        /// <summary>The link with one query value replaced.</summary>
        internal static string With(string link, string key, string value)
        {
            // Group 1 keeps the "?key=" or "&key=" prefix, and everything up to the next ampersand
            // is replaced by the escaped value. For example, "&sig=abc&x=1" with value "a b"
            // becomes "&sig=a%20b&x=1". The key goes into the pattern unescaped, and a key that is
            // not in the link leaves it unchanged.
            return Regex.Replace(link, "([?&]" + key + "=)[^&]*", m => m.Groups[1].Value + Uri.EscapeDataString(value));
        }

        [Fact]
        public void SignedDiscoveryDataGivesTheSite()
        {
            using var server = Phone.Site("127.0.0.10");

            var result = new SiteRequestProcessor().GetSiteData(server.SiteUrl);

            // Passing the message makes a failure show the processor's own reason.
            Assert.False(result.IsError, result.Message);
            Assert.Equal(server.SiteGuid, result.SiteId);
            Assert.Equal("TAC Stand-in Site", result.SiteOwner);
            Assert.Equal(server.SiteCertificateBase64, result.SiteCert);
            Assert.Equal("http://127.0.0.10/", result.BaseUrl);
        }

        /// <summary>
        /// Rows: no certificate element; the certificate file from the test data with a signature
        /// made by a fresh key; a self-signed certificate for that fresh key; and no listener at
        /// all, so the request itself fails.
        /// </summary>
        [Theory]
        [InlineData("no certificate", "Unable to parse site data. Certificate data is missing.")]
        [InlineData("TAC certificate, other key", "Unable to verify site data signature.")]
        [InlineData("self-signed certificate", "Public key presented not for certificate signature")]
        [InlineData(null, "Site request failed. Error: ")]
        public void DiscoveryDataThatFailsItsChecksIsAnError(string served, string message)
        {
            // In each served case this key signs the discovery data; only the self-signed row also
            // puts it in the certificate.
            using var key = RSA.Create(2048);
            string certificate = served == "self-signed certificate"
                ? Convert.ToBase64String(new CertificateRequest("CN=127.0.0.11", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
                    .CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1)).RawData)
                : served == "TAC certificate, other key" ? File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Data", "site-cert.b64")).Trim() : null;
            using HttpListener listener = served == null ? null : Serve("127.0.0.11", Discovery(certificate, key));

            var result = new SiteRequestProcessor().GetSiteData("http://127.0.0.11/");

            Assert.True(result.IsError);
            // StartsWith is used because the request-failure message ends with an error text that
            // varies.
            Assert.StartsWith(message, result.Message);
        }

        /// <summary>
        /// The last row gives an openUrl link the submit link's signature, and it must be rejected.
        /// </summary>
        [Theory]
        [InlineData("submit", "submit", null, true)]
        [InlineData("submit", "submit", "sig", false)]
        [InlineData("submit", "submit", "crt", false)]
        [InlineData("openUrl", "submit", null, false)]
        public void LinkNeedsItsOwnCommandsSignatureAndTheSiteCertificate(string command, string signedCommand, string missing, bool valid)
        {
            using var server = Phone.Site("127.0.0.10");
            // Link is called twice, so the first row passes only if a signature taken from a
            // separate link for the same command is accepted.
            string link = With(server.Link(command)[0], "sig", Query(server.Link(signedCommand)[0], "sig"));
            if (missing != null)
            {
                // The key stays in the link with an empty value.
                link = With(link, missing, string.Empty);
            }

            Assert.Equal(valid, SiteRequestProcessor.IsValidAppUrl(new Uri(link), Entry(server)));
        }

        [Fact]
        public void NewSiteCertificateIsFetchedAgainAndStored()
        {
            // The private static _dataFilePath is read by reflection, and the file is deleted so
            // that LoadSites returns only the site added here; Single would throw on any other
            // count.
            File.Delete((string)typeof(SiteDataManager).GetField("_dataFilePath", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null));
            // The first server is disposed once its certificate is stored, and a second server
            // then starts at the same address, so the stored certificate belongs to the old
            // server.
            using (var old = Phone.Site("127.0.0.13"))
            {
                SiteDataManager.AddNewSite(old.SiteUrl, old.Address, SiteApproveState.ApprovedAlways, 0, old.SiteGuid, old.SiteCertificateBase64, false);
            }

            using var server = Phone.Site("127.0.0.13");
            var site = SiteDataManager.LoadSites().Single();

            Assert.True(SiteRequestProcessor.IsValidAppUrl(new Uri(server.Link("submit")[0]), site));
            // Sites are loaded again from storage, so this checks the certificate that was written
            // after the link check, not the entry held in memory.
            Assert.Equal(server.SiteCertificateBase64, SiteDataManager.LoadSites().Single().Certificate);
        }

        [Fact]
        public void SiteReadsTheDeviceDataEncryptedForIt()
        {
            using var server = Phone.Site("127.0.0.10");
            string token = Query(server.Link("submit")[0], "token");

            // The profile tests get requirement codes in this return value, and here a null answer
            // is expected.
            string answer = DeviceInformation.SendDeviceInformation(Android.App.Application.Context, Entry(server), token, null, false, "submit");

            Assert.Null(answer);
            // Printed gives what the site logged for this token, so the device data has to arrive
            // readable at the site.
            Assert.Contains("OS=Android", Phone.Printed(server, "Token=" + token));
        }

        /// <summary>Discovery data whose site element is signed with the key.</summary>
        private static string Discovery(string certificate, RSA key)
        {
            // A fresh guid is used for each call, and a null certificate leaves out the
            // certificate element entirely.
            var doc = new XmlDocument();
            doc.LoadXml("<discovery><site><guid>" + Guid.NewGuid() + "</guid><owner>Test Owner</owner>"
                + (certificate == null ? string.Empty : "<certificate>" + certificate + "</certificate>")
                + "</site><signature><algo>SHA256WithRSA</algo><hash /></signature></discovery>");
            // The signed bytes are the UTF-8 InnerXml of the site element, meaning its children
            // without the site tags. The hash is filled in afterwards and lies outside site, so it
            // never changes the bytes that were signed.
            byte[] signed = Encoding.UTF8.GetBytes(doc.SelectSingleNode("//site").InnerXml);
            doc.SelectSingleNode("//hash").InnerText = Convert.ToBase64String(key.SignData(signed, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
            return doc.OuterXml;
        }

        /// <summary>A site that serves only the given discovery data.</summary>
        private static HttpListener Serve(string address, string discovery)
        {
            // The listener answers on a background thread until the test disposes it. That makes
            // GetContext throw, and the empty catch ends the loop.
            var listener = new HttpListener();
            // Port 80 is given explicitly because the processor gets a site URL with no port.
            listener.Prefixes.Add("http://" + address + ":80/");
            listener.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        HttpListenerContext context = listener.GetContext();
                        // Only the discovery path gets a 200 with the document; every other path
                        // gets a 404 with an empty body.
                        context.Response.StatusCode = context.Request.Url.AbsolutePath == "/tacgw/cs-discovery.xml" ? 200 : 404;
                        byte[] bytes = Encoding.UTF8.GetBytes(context.Response.StatusCode == 200 ? discovery : string.Empty);
                        context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                        context.Response.Close();
                    }
                }
                catch (Exception)
                {
                    // The test closed the listener.
                }
            })
            { IsBackground = true }.Start();
            return listener;
        }
    }
}
