using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web;
using Android.Content;
using StandIn.TacServer;
using Xunit;

namespace BelvoVik.Tac.TacMobile.Tests
{
    /// <summary>Login approval and Firebase messages, with the notification, message id, site match and foreground rules they rest on.</summary>
    public class LoginFirebaseTests
    {
        /// <summary>Ends a view's screen line when it is enabled (a disabled one ends with " (disabled)").</summary>
        private static readonly string Enabled = Environment.NewLine;

        [Fact]
        public void PushedLoginShowsTheRequestLockedThenApproveSendsTheCode()
        {
            using var server = Phone.Site("127.0.0.30");
            var phone = Registered(server, true);
            string link = AppData(server.Push());
            phone.Device.Push(Login(link));

            string screen = phone.Until("ApproveDevicePushActivity");
            Assert.Contains("textUser: stand-in.user", screen);
            Assert.Contains("textSiteAddress: 127.0.0.30", screen);
            Assert.Contains("textBrowser: Firefox on Linux", screen);
            Assert.Contains("textLocation: 192.0.2.10 / Testville, Standland / Example Net", screen);
            // With the app in the foreground, the request opens straight on the screen and no tray
            // notification is shown.
            Assert.DoesNotContain("tray:", screen);
            // At 2.5 s both buttons must still be disabled. The enabled Approve button is then
            // awaited with a limit of 5, so buttons that are enabled at once, or never, fail the
            // test.
            phone.Device.Wait(2.5);
            screen = phone.Screen();
            Assert.Contains("approveButton: Approve (disabled)", screen);
            Assert.Contains("blockButton: Deny (disabled)", screen);
            phone.Until("approveButton: Approve" + Enabled, 5);

            phone.Tap("Approve");
            // SendPush logs "approved" only after the magic matches and the code equals the
            // security code for the current or the previous interval, so this line shows the app
            // sent a valid code.
            Phone.Printed(server, "push " + Query(link, "pushId") + " approved");
            Assert.Contains("tabs: [Portals]", phone.Until("tabs:"));
        }

        [Fact]
        public void DenyIsConfirmedFirstAndAnAnswerToTheUsedPushShowsTheRefusal()
        {
            using var server = Phone.Site("127.0.0.31");
            var phone = Registered(server, true);
            string link = AppData(server.Push());
            phone.Device.Push(Login(link));
            phone.Until("blockButton: Deny" + Enabled);

            // Deny asks for confirmation first. CANCEL leaves the request open with Deny still
            // enabled, and only OK sends the denial.
            Assert.Contains("dialog: Are you sure you want to Deny this login? [OK] [CANCEL]", phone.Tap("Deny"));
            string screen = phone.Tap("CANCEL");
            Assert.DoesNotContain("dialog", screen);
            Assert.Contains("blockButton: Deny" + Enabled, screen);
            phone.Tap("Deny");
            phone.Tap("OK");
            string pushId = Query(link, "pushId");
            Phone.Printed(server, "push " + pushId + " denied");
            phone.Until("tabs:");

            // Reopens the approval activity after the push has been answered. SendPush removed
            // that push, so the second answer is refused as "unknown push" and the app shows the
            // site's error XML as it came.
            var approval = phone.App.GetType("BelvoVik.Tac.TacMobile.ApproveDevicePushActivity", true);
            phone.Device.Run(() => Android.App.Application.Context.StartActivity(new Intent(Android.App.Application.Context, approval).SetFlags(ActivityFlags.NewTask)));
            phone.Until("approveButton: Approve" + Enabled, 10);
            phone.Tap("Approve");
            Assert.Contains("dialog \"Error\": <response><error>True</error><message>unknown push " + pushId, phone.Until("dialog \"Error\""));
            phone.Tap("OK");
            Assert.Contains("tabs: [Portals]", phone.Until("tabs:"));
        }

        [Fact]
        public void TrayLoginOpensTheRequestOncePerMessageIdAndAnUnknownPushShowsTheLoadError()
        {
            using var server = Phone.Site("127.0.0.32");
            var phone = Registered(server, false);
            // With the app in the background, a login push goes to the tray instead of opening the
            // request.
            phone.Device.Home();
            phone.Device.Push(Login(AppData(server.Push())));
            Assert.Contains("tray: TAC Mobile: LoginRequest", phone.Screen());
            phone.Tap("LoginRequest");
            Assert.Contains("textUser: stand-in.user", phone.Until("ApproveDevicePushActivity"));
            phone.Device.Back();

            phone.Device.Wait(2);
            // Prefixing "00" to the pushId gives an ID the site never stored. LoadPush then
            // answers with an empty body, and the app shows its load error dialog.
            string unknown = AppData(server.Push()).Replace("pushId=", "pushId=00");
            phone.Device.Push(Login(unknown));
            phone.Tap("LoginRequest");
            Assert.Contains("dialog \"TAC Mobile\": Error during site request processing", phone.Until("Unable to load data from site"));
            phone.Tap("OK");
            phone.Until("tabs:");

            phone.Device.Wait(2);
            // Two launches carry the same message id "0:1". The first opens the request, the
            // second goes straight to the tabs, and the site never gets a loadPush for the second
            // push's id.
            Notify(phone, AppData(server.Push()), "0:1");
            phone.Until("ApproveDevicePushActivity");
            phone.Device.Back();
            phone.Device.Wait(2);
            string again = AppData(server.Push());
            Notify(phone, again, "0:1");
            phone.Until("tabs:");
            Assert.DoesNotContain(server.Log, line => line.StartsWith("loadPush " + Query(again, "pushId"), StringComparison.Ordinal));
        }

        [Fact]
        public void TokenGoesToTheSiteABodyToTheTrayAndALinkRunsInTheBackground()
        {
            using var server = Phone.Site("127.0.0.33");
            var phone = Registered(server, true);
            // A new notification token reaches the site as a tokenUpdate, whose logged items
            // include NotificationToken=T1.
            phone.Device.Token("T1");
            Assert.Contains(", NotificationToken=T1,", Phone.Printed(server, "tokenUpdate from device " + server.LastDeviceId));

            // A message with only a body goes to the tray. A message with only LK runs the link
            // with nothing shown, and the site then logs a submit carrying that link's token.
            phone.Device.Push(new Dictionary<string, string> { { "body", "Hello" } });
            phone.Until("tray: TAC Mobile: Hello");
            string link = server.Link("submit")[0];
            phone.Device.Push(new Dictionary<string, string> { { "LK", link } });
            Phone.Printed(server, "submit from device " + server.LastDeviceId + " (token " + Query(link, "token") + ")");
            phone.Device.Wait(1);
            Assert.DoesNotContain("Browser", phone.Until("tabs: [Portals]"));

            // Tapping the earlier tray notification later opens the app on the tabs.
            phone.Device.Home();
            phone.Tap("Hello");
            Assert.Contains("tabs: [Portals]", phone.Until("tabs:"));
        }

        [Fact]
        public void OnlyASignedLinkOfAStoredSiteRunsAndABodyComesFirst()
        {
            using var server = Phone.Site("127.0.0.34");
            var phone = Registered(server, true);
            string withBody = server.Link("submit")[0];
            // When a message carries both a body and LK, only the body shows up, in the tray, and
            // the link's token never reaches the site.
            phone.Device.Push(new Dictionary<string, string> { { "body", "Hello" }, { "LK", withBody } });
            phone.Until("tray: TAC Mobile: Hello");

            string badSignature = server.Link("submit")[0];
            badSignature = badSignature.Replace(Query(badSignature, "sig", false), Query(server.Link("openUrl")[0], "sig", false));
            // The signature does not cover siteUrl, so this link stays validly signed but names a
            // site the phone never stored.
            string otherSite = server.Link("submit")[0].Replace(Uri.EscapeDataString(server.SiteUrl), Uri.EscapeDataString("http://127.0.0.35/"));
            phone.Device.Push(new Dictionary<string, string> { { "LK", badSignature } });
            phone.Device.Push(new Dictionary<string, string> { { "LK", otherSite } });
            phone.Device.Push(new Dictionary<string, string> { { "note", "no link" } });
            string good = server.Link("submit")[0];
            phone.Device.Push(new Dictionary<string, string> { { "LK", good } });
            // The good link's submit reaching the site shows that the phone runs valid links here.
            // The missing tokens checked below are therefore refusals, not a stalled phone.
            Phone.Printed(server, "(token " + Query(good, "token") + ")");
            phone.Device.Wait(1);

            foreach (string link in new[] { withBody, badSignature, otherSite })
            {
                string token = Query(link, "token");
                // Link writes every token once, in a line starting "link ". Any other log line
                // containing the token would mean the site received a request with it.
                Assert.DoesNotContain(server.Log, line => line.Contains(token) && !line.StartsWith("link ", StringComparison.Ordinal));
            }

            Assert.Contains("No LK data.", File.ReadAllText(phone.LogFile));
        }

        [Fact]
        public void ForegroundFollowsTheActivitiesAndOnlyAnUnlockClearsStopped()
        {
            // Runs without a site and checks only the app's static foreground and stopped flags,
            // read through phone.Static.
            var phone = new Phone();
            phone.Start();
            Assert.True((bool)phone.Static("Core.TacApp", "_isForeground"));
            phone.Device.Home();
            Assert.False((bool)phone.Static("Core.TacApp", "_isForeground"));
            phone.Launch();
            phone.Until("tabs:");
            Assert.True((bool)phone.Static("Core.TacApp", "_isForeground"));
            // Coming back from Home sets foreground again but leaves _wasStopped true.
            Assert.True((bool)phone.Static("Core.TacApp", "_wasStopped"));

            phone.Device.Lock("1357");
            // With the last authentication pushed back to DateTime.MinValue, the return from Home
            // is expected to show the screen-lock confirmation.
            phone.Device.State.LastAuthentication = DateTime.MinValue;
            phone.Device.Home();
            phone.Launch();
            phone.Until("[Confirm screen lock]");
            Assert.True((bool)phone.Static("Core.TacApp", "_wasStopped"));
            // Only a successful unlock result clears _wasStopped, and going Home sets it again.
            phone.Device.Result(true);
            phone.Until("tabs:");
            Assert.False((bool)phone.Static("Core.TacApp", "_wasStopped"));
            phone.Device.Home();
            Assert.True((bool)phone.Static("Core.TacApp", "_wasStopped"));
        }

        /// <summary>A registered phone, on the tabs when in the foreground, past SplashActivity's 2 s guard.</summary>
        private static Phone Registered(TacServer server, bool foreground)
        {
            var phone = Phone.Registered(server);
            if (foreground)
            {
                phone.Launch();
                phone.Until("tabs:");
                phone.Device.Wait(2);
            }

            return phone;
        }

        /// <summary>The appData link of what the server's push prints ("body=LoginRequest appData=...").</summary>
        private static string AppData(string push)
        {
            return push.Substring(push.IndexOf("appData=", StringComparison.Ordinal) + "appData=".Length);
        }

        private static Dictionary<string, string> Login(string link)
        {
            // The same two keys the server's push string names: body holds the PushBody constant
            // and appData holds the link.
            return new Dictionary<string, string> { { "body", TacServer.PushBody }, { "appData", link } };
        }

        private static string Query(string link, string name, bool decoded = true)
        {
            // Looks after the first "?" for the first parameter whose name matches exactly, and
            // First throws if there is none. With decoded false the escaped form is kept, which
            // callers need in order to Replace text inside an escaped link.
            string query = link.Substring(link.IndexOf('?') + 1);
            string raw = query.Split('&').First(p => p.StartsWith(name + "=", StringComparison.Ordinal)).Substring(name.Length + 1);
            return decoded ? HttpUtility.UrlDecode(raw) : raw;
        }

        /// <summary>Starts the launcher activity as a tapped notification does, with the link and a message id as extras.</summary>
        private static void Notify(Phone phone, string link, string messageId)
        {
            var splash = phone.App.GetType("BelvoVik.Tac.TacMobile.SplashActivity", true);
            var intent = new Intent(Android.App.Application.Context, splash).SetFlags(ActivityFlags.NewTask);
            intent.PutExtra("appData", link);
            // The message id is what the tray test repeats ("0:1") to check that a second launch
            // with the same id does not open the request again.
            intent.PutExtra("google.message_id", messageId);
            phone.Device.Run(() => Android.App.Application.Context.StartActivity(intent));
        }
    }
}
