/*
 * Drives the app through Phone: opening site links, the approve and block screen, the Portals tab
 * and its context menu, and the policy and package data that is sent to sites. Screen tests open a
 * link, use Until to wait for a text, tap buttons, and then check what the site logged through
 * Printed or Log. The other tests call SiteRequestProcessor, DeviceInformation and Utils directly
 * after Boot, and use the link helpers imported from SiteRequestTests.
 */
using System;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Android.Content;
using Xunit;
using static BelvoVik.Tac.TacMobile.Tests.SiteRequestTests;

namespace BelvoVik.Tac.TacMobile.Tests
{
    /// <summary>New sites, their commands and the Portals tab, and the rules they rest on.</summary>
    public class SitesTests
    {
        [Fact]
        public void NewSiteIsBlockedOrApprovedOnceTheButtonsUnlock()
        {
            using var site = Phone.Site("127.0.0.14");
            using var other = Phone.Site("127.0.0.15");
            var phone = new Phone();
            phone.Start();

            // This site was never stored, so its link leads to the approval screen.
            phone.Open(other.Link("submit")[0]);
            // Both buttons start disabled; the test waits on the device before it taps one.
            string approve = phone.Until("approve: Approve (disabled)");
            Assert.Contains("site_address: 127.0.0.15", approve);
            Assert.Contains("site_owner: TAC Stand-in Site (Verified)", approve);
            // The site is served over plain HTTP, so no fingerprint is shown.
            Assert.Contains("site_fingerprint: N/A (Non Secure Connection)", approve);
            Assert.Contains("block: Block (disabled)", approve);
            phone.Device.Wait(6);
            phone.Tap("Block");
            Assert.Matches(@"UnTrusted\s+127\.0\.0\.15", phone.Until("UnTrusted"));
            // A blocked site is refused before anything is fetched, which is why its log has no
            // load line.
            phone.Open(other.Link("submit")[0]);
            phone.Until("dialog \"TAC Mobile\": Requesting site is marked as untrusted. [OK]");
            Assert.DoesNotContain(other.Log, l => l.StartsWith("load"));
            phone.Tap("OK");

            // siteUrl is rewritten to an address where no site runs, so discovery fails and the
            // request-failure dialog appears.
            phone.Open(With(site.Link("submit")[0], "siteUrl", "http://127.0.0.16/"));
            phone.Until("dialog \"TAC Mobile\": Site request failed. Error: ");
            phone.Tap("OK");

            string link = site.Link("submit")[0];
            phone.Open(link);
            phone.Until("approve: Approve (disabled)");
            phone.Device.Wait(6);
            phone.Tap("Approve");
            phone.Until("Browser opened http://127.0.0.14/");
            // Approving must send the submit with this link's own token.
            Assert.Contains("(token " + Query(link, "token") + ")", Phone.Printed(site, "submit from device"));
        }

        [Fact]
        public void KnownSitesLinksRunOnce()
        {
            using var server = Phone.Site("127.0.0.17");
            var phone = new Phone();
            // The site is stored with state 5; in the Portals test, sites with that state are
            // listed as Trusted.
            phone.Store(server, 5);
            phone.Device.Install("com.example.app", "1.0", "exampleapp");
            phone.Start();

            string link = server.Link("submit")[0];
            phone.Open(link);
            phone.Until("Browser opened http://127.0.0.17/");
            Assert.Contains("(token " + Query(link, "token") + ")", Phone.Printed(server, "submit from device"));
            phone.Device.Back();
            // Opening the same link again only shows the Portals tab, and the site still logs a
            // single submit, so each link runs once.
            phone.Open(link);
            phone.Until("tabs: [Portals]");
            Assert.Single(server.Log, l => l.StartsWith("submit from"));

            phone.Open(server.Link("certInst")[0]);
            Assert.Contains("[Certificate installer] waits for a result", phone.Until("PKCS12="));
            // The certificate installer is answered with success before the app goes on to the
            // browser.
            phone.Device.Result(true);
            phone.Until("certificate \"TAC-Mobile\" installed");
            phone.Until("Browser opened http://127.0.0.17/");
            phone.Device.Back();

            phone.Open(server.Link("profileInit")[0]);
            phone.Until("Browser opened http://127.0.0.17/");
            phone.Device.Back();

            phone.Open(server.Link("openUrl")[0]);
            phone.Until("Browser opened http://127.0.0.17/");
            phone.Device.Back();

            // The third argument names the scheme that Install registered for the example app, so
            // that app opens instead of the browser.
            phone.Open(server.Link("openUrl", false, "exampleapp")[0]);
            phone.Until("[com.example.app]");
            phone.Device.Back();

            // With the second argument set, the token is logged at the site and the phone ends on
            // the home screen.
            link = server.Link("submit", true)[0];
            phone.Open(link);
            Phone.Printed(server, "(token " + Query(link, "token") + "):");
            phone.Until("[home screen]");

            // A new server at the same address must still be accepted, although the stored entry
            // came from the old one.
            server.Dispose();
            using var renewed = Phone.Site("127.0.0.17");
            phone.Open(renewed.Link("submit")[0]);
            phone.Until("Browser opened http://127.0.0.17/");
            Phone.Printed(renewed, "submit from device");
        }

        [Fact]
        public void KnownSitesLinkThatFailsShowsWhy()
        {
            using var server = Phone.Site("127.0.0.17");
            var phone = new Phone();
            phone.Store(server, 5);
            // Grant takes the place of Start, so no permission prompt gets in the way.
            Grant(phone);

            // The openUrl link's signature on a submit link must give the wrong-signature message.
            phone.Open(With(server.Link("submit")[0], "sig", Query(server.Link("openUrl")[0], "sig")));
            phone.Until("Request is not valid. Wrong signature. Please contact site's administrator.");
            phone.Tap("OK");

            // The site rejects the made-up token, and its reason is shown inside the app's error
            // message.
            phone.Open(With(server.Link("submit")[0], "token", "0123456789abcdef"));
            phone.Until("Error during site request processing. Message: Site \"127.0.0.17\": unknown token");

            // The splash screen still shows the error when the next link comes.
            phone.Device.Home();
            phone.Open(server.Link("openUrl")[0]);
            phone.Until("Browser opened http://127.0.0.17/");
        }

        [Fact]
        public void PortalsListsTheSitesAndActsOnThem()
        {
            using var first = Phone.Site("127.0.0.18");
            using var second = Phone.Site("127.0.0.19");
            using var blocked = Phone.Site("127.0.0.20");
            var phone = new Phone();
            phone.Store(first, 5);
            phone.Store(second, 5);
            phone.Store(blocked, 2);
            phone.Start();
            phone.Open(first.Link("submit")[0]);
            // Only the first site gets a submit, and waiting for "registered" makes sure it knows
            // the device before Resend.
            Phone.Printed(first, "registered");
            phone.Device.Back();

            Assert.Matches(@"Trusted\s+127\.0\.0\.18\s+127\.0\.0\.19\s+UnTrusted\s+127\.0\.0\.20", phone.Until("UnTrusted"));
            phone.Tap("127.0.0.18");
            phone.Until("Browser opened http://127.0.0.18/");
            phone.Device.Back();

            // An untrusted site's menu has no Open or Resend data.
            phone.Device.Hold("127.0.0.20");
            Assert.Contains("context menu: Remove | Update", phone.Screen());
            phone.Device.Back();
            phone.Device.Hold("127.0.0.18");
            Assert.Contains("context menu: Open | Resend data | Remove | Update", phone.Screen());
            phone.Tap("Resend data");
            phone.Until("Data sent successfully.");
            Phone.Printed(first, "resend from device");
            phone.Tap("OK");

            phone.Device.Hold("127.0.0.19");
            phone.Tap("Resend data");
            // The second site was stored but never got a submit, so it answers that it does not
            // know the device.
            phone.Until("Site \"127.0.0.19\": unknown device");
            phone.Tap("OK");
            // Once the second site is stopped, the resend fails at the request itself.
            second.Dispose();
            phone.Device.Hold("127.0.0.19");
            phone.Tap("Resend data");
            phone.Until("Site \"127.0.0.19\": Site request failed.");
            phone.Tap("OK");

            phone.Device.Hold("127.0.0.18");
            phone.Tap("Remove");
            Assert.Contains("dialog \"TAC Mobile\": Remove selected site? [No] [Yes]", phone.Screen());
            // No keeps the site in the list, while Yes removes it.
            Assert.Contains("127.0.0.18", phone.Tap("No"));
            phone.Device.Hold("127.0.0.18");
            phone.Tap("Remove");
            Assert.DoesNotContain("127.0.0.18", phone.Tap("Yes"));

            phone.Device.Hold("127.0.0.20");
            // For an untrusted site, Update asks whether to remove it. Once it is gone no
            // untrusted site is left, and the UnTrusted heading disappears too.
            phone.Tap("Update");
            Assert.Contains("Remove selected site?", phone.Screen());
            string after = phone.Tap("Yes");
            Assert.DoesNotContain("127.0.0.20", after);
            Assert.DoesNotContain("UnTrusted", after);
        }

        /// <summary>
        /// Expected actions are the first words of the site's log lines for this token: submit
        /// loads and then submits, certInst loads and then gets the certificate, profileInit only
        /// loads, and openUrl contacts the site not at all.
        /// </summary>
        [Theory]
        [InlineData("submit", "load submit")]
        [InlineData("certInst", "load getcert")]
        [InlineData("profileInit", "load")]
        [InlineData("openUrl", "")]
        public void EachCommandSendsWhatItNeeds(string command, string actions)
        {
            // This class has no constructor, so each direct-call test boots the phone itself.
            Boot();
            using var server = Phone.Site("127.0.0.21");
            string link = server.Link(command)[0];

            // Without a screen, certInst throws the certificate it got; only what reached the site counts here.
            Record.Exception(() => SiteRequestProcessor.ProcessUrl(false, null, Entry(server), link, null));

            string token = "(token " + Query(link, "token");
            // With no matching lines, Join gives an empty string, which matches the openUrl row.
            Assert.Equal(actions, string.Join(" ", server.Log.Where(l => l.Contains(token)).Select(l => l.Split(' ')[0])));
        }

        [Fact]
        public void CommandIdRunsAgainOnlyAfterHundredNewerOnes()
        {
            Boot();
            using var server = Phone.Site("127.0.0.21");
            string submit = server.Link("submit")[0];
            string openUrl = server.Link("openUrl")[0];
            // Run calls ProcessUrl with the same arguments as EachCommandSendsWhatItNeeds, with no
            // screen.
            void Run(string link) => SiteRequestProcessor.ProcessUrl(false, null, Entry(server), link, null);

            // Trace: the submit id followed by 99 newer ids makes 100 remembered ids. The repeated
            // submit is refused, one more openUrl makes it 100 newer ids, and after that the
            // submit runs again.
            Run(submit);
            for (int i = 0; i < 99; i++)
            {
                Run(With(openUrl, "cmdId", Guid.NewGuid().ToString("N")));
            }

            // The repeated id has a leading space and is upper-cased, yet it is still refused.
            Run(With(submit, "cmdId", " " + Query(submit, "cmdId").ToUpperInvariant()));
            Assert.Single(server.Log, l => l.StartsWith("submit from"));
            Run(With(openUrl, "cmdId", Guid.NewGuid().ToString("N")));
            Run(submit);
            Assert.Equal(2, server.Log.Count(l => l.StartsWith("submit from")));
        }

        [Theory]
        [InlineData(true, 0, "approve: Approve (disabled)")]
        [InlineData(true, 2, "Requesting site is marked as untrusted.")]
        [InlineData(false, 5, "tabs: [Portals]")]
        public void AppLinkIsUnwrappedBeforeItIsChecked(bool appLnk, int stored, string shown)
        {
            using var server = Phone.Site("127.0.0.22");
            var phone = new Phone();
            if (stored != 0)
            {
                phone.Store(server, stored);
            }

            Grant(phone);
            string[] links = server.Link("submit");
            // The false case builds the wrapped form from the first link's query; the true case
            // uses the second link Link gives.
            phone.Open(appLnk ? links[1] : "https://taclogin.belvovik.com/app/" + new Uri(links[0]).Query);
            // The screen that appears depends on the stored state (none, 2 or 5), which shows the
            // unwrapped link was matched to its site.
            phone.Until(shown, 5);
        }

        /// <summary>
        /// Rows: with no admin, the result is REQUIRE_ADMIN. With an admin but no encryption, it is
        /// REQUIRE_STORENC. An admin minimum of 0, or a 4-digit lock against a minimum of 6, gives
        /// REQUIRE_PIN. Only an admin minimum of 6 with a 6-digit lock gives an empty answer.
        /// </summary>
        [Theory]
        [InlineData("pinRequired=1", -1, false, null, "REQUIRE_ADMIN")]
        [InlineData("storageEnc=1", 0, false, null, "REQUIRE_STORENC")]
        [InlineData("pinRequired=1,pinSimple=1,pinMinLength=6,storageEnc=1", 0, true, "135790", "REQUIRE_PIN")]
        [InlineData("pinRequired=1,pinSimple=1,pinMinLength=6,storageEnc=1", 6, true, "1357", "REQUIRE_PIN")]
        [InlineData("pinRequired=1,pinSimple=1,pinMinLength=6,storageEnc=1", 6, true, "135790", "")]
        public void ProfileIsCheckedAgainstTheSitesPolicy(string policy, int adminMinLength, bool encrypted, string screenLock, string expected)
        {
            var phone = Boot();
            // -1 leaves the device admin unregistered.
            if (adminMinLength >= 0)
            {
                phone.Device.State.Admins["BelvoVik.Tac.TacMobile.DeviceAdminImpl"] = new StandIn.AdminPolicy { PasswordMinimumLength = adminMinLength };
            }

            phone.Device.State.EncryptionActive = encrypted;
            phone.Device.Lock(screenLock);
            // "pinRequired=1,storageEnc=1" becomes the dictionary {pinRequired: 1, storageEnc: 1}
            // for the site's policy.
            using var server = Phone.Site("127.0.0.23", policy.Split(',').Select(p => p.Split('=')).ToDictionary(p => p[0], p => p[1]));

            string token = Query(server.Link("profileInit")[0], "token");
            Assert.Equal(expected, DeviceInformation.SendDeviceInformation(Android.App.Application.Context, Entry(server), token, null, true, "profileInit"));
        }

        [Fact]
        public void SubmitTellsWhetherTheCheckedPackagesExist()
        {
            var phone = Boot();
            phone.Device.Install("com.example.app", "2.5", "exampleapp");
            // The site checks one installed package and one that does not exist.
            using var server = Phone.Site("127.0.0.23", null, "com.example.app", "com.example.none");

            string token = Query(server.Link("submit")[0], "token");
            DeviceInformation.SendDeviceInformation(Android.App.Application.Context, Entry(server), token, null, false, "submit");

            string sent = Phone.Printed(server, "submit from device");
            Assert.Contains("package com.example.app exists=True version=2.5", sent);
            Assert.Contains("package com.example.none exists=False", sent);
        }

        [Theory]
        [InlineData("CN=ACC QA Cert, OU=ACC, OU=Maintenance, O=TAC-DEV", "TAC-DEV, Maintenance, ACC, ACC QA Cert")]
        [InlineData(null, "")]
        public void DistinguishedNameReadsMostGeneralFirst(string name, string shown)
        {
            // The name's parts are expected from the most general one down, comma-joined, and a
            // null name gives an empty string.
            Assert.Equal(shown, Utils.GetStringFromDistinguishedName(name == null ? null : new X500DistinguishedName(name)));
        }

        [Theory]
        [InlineData("http://127.0.0.24/")]
        [InlineData(null)]
        public void UrlNoAppTakesOpensTheFallback(string fallback)
        {
            var phone = new Phone();
            Exception error = null;

            // No app handles this scheme, so the fallback is opened in the browser; with no
            // fallback, ActivityNotFoundException reaches the caller.
            phone.Device.Run(() => error = Record.Exception(() => Utils.StartUrl(Android.App.Application.Context, true, false, "nosuchapp://page", fallback)));

            if (fallback == null)
            {
                Assert.IsType<ActivityNotFoundException>(error);
            }
            else
            {
                Assert.Null(error);
                Assert.Contains("Browser opened " + fallback, phone.Screen());
            }
        }

        /// <summary>The storage permissions, as an earlier start asked for them.</summary>
        private static void Grant(Phone phone)
        {
            // Both storage permissions are granted ahead of time, so the app does not prompt on
            // start.
            phone.Device.State.GrantedPermissions.AddRange(new[] { "android.permission.READ_EXTERNAL_STORAGE", "android.permission.WRITE_EXTERNAL_STORAGE" });
        }
    }
}
