/*
 * Registers a phone with a local site, opens the profileInit, certInst and submit links that the
 * server hands out, and checks the confirmation, admin, password, encryption and certificate
 * screens they bring up and the device state each answer leaves. Device.Result answers the screen
 * on top, so each Result here follows an Until or a helper that waits for that screen. The
 * password policy is checked by calling Utils directly against the device policy service. The
 * reset tests type a token from server.ResetToken into PasswordResetActivity over the lock screen.
 */
using System.Collections.Generic;
using Android.App.Admin;
using Android.Content;
using StandIn;
using StandIn.TacServer;
using Xunit;

namespace BelvoVik.Tac.TacMobile.Tests
{
    /// <summary>The device policy steps of ProcessingActivity and the password reset, with the policy and token rules they rest on.</summary>
    public class PolicyResetTests
    {
        /// <summary>
        /// Name of the app's admin receiver, as it appears as a key of Device.State.Admins.
        /// </summary>
        private const string Admin = "BelvoVik.Tac.TacMobile.DeviceAdminImpl";

        /// <summary>
        /// The site sends a required PIN of at least six characters and storage encryption, so
        /// profileInit walks through the admin, password and encryption steps.
        /// </summary>
        private static readonly Dictionary<string, string> Policy = new Dictionary<string, string>
        {
            { "pinRequired", "1" }, { "pinMinLength", "6" }, { "storageEnc", "1" },
        };

        [Fact]
        public void ProfileInitMakesTheAppAdminThenSetsThePinAndEncryption()
        {
            // The using declaration disposes the server at the end of the test, which stops it.
            using var server = Phone.Site("127.0.0.40", Policy);
            var phone = Phone.Registered(server);
            phone.Open(server.Link("profileInit")[0]);
            // The first profileInit asks for confirmation; Cancel goes back to the site without
            // taking any step.
            Assert.Contains("[Cancel] [Confirm]", phone.Until("ProcessingActivity"));
            phone.Tap("Cancel");
            phone.Until("Browser opened " + server.SiteUrl);

            ConfirmAdmin(phone, server);
            phone.Device.Result(true);
            Assert.Contains(Admin, phone.Device.State.Admins.Keys);
            phone.Until("[Set new password]");
            // The lock is set before accepting, and its six digits meet the pinMinLength of 6.
            phone.Device.Lock("730415");
            phone.Device.Result(true);
            phone.Until("[Start encryption]");
            phone.Device.Result(true);
            Assert.True(phone.Device.State.EncryptionActive);
            // After encryption the app asks the user to confirm the screen lock.
            phone.Until("[Confirm screen lock]");
            phone.Device.Result(true);
            phone.Until("Browser opened " + server.SiteUrl);

            // Once every policy is met, a second profileInit goes straight back to the site.
            phone.Open(server.Link("profileInit")[0]);
            Assert.DoesNotContain("ProcessingActivity", phone.Until("Browser opened " + server.SiteUrl));
            // The token in the next submit link picks out the server's log line for that submit,
            // which reports the profile as valid.
            string submit = server.Link("submit")[0];
            phone.Open(submit);
            Assert.Contains("DeviceProfileValid=True", Phone.Printed(server, "(token " + Query(submit, "token") + ")"));
        }

        [Fact]
        public void EachPolicyStepOpensItsScreenAndItsAnswerDecidesWhatFollows()
        {
            using var server = Phone.Site("127.0.0.41", Policy);
            var phone = Phone.Registered(server);
            ConfirmAdmin(phone, server);
            // Refusing admin activation leaves no admin and returns to the site.
            phone.Device.Result(false);
            Assert.Empty(phone.Device.State.Admins);
            phone.Until("Browser opened " + server.SiteUrl);

            ConfirmAdmin(phone, server);
            phone.Device.Result(true);
            phone.Until("[Set new password]");
            // Refusing the password step ends the run before encryption.
            phone.Device.Result(false);
            Assert.DoesNotContain("Start encryption", phone.Until("Browser opened " + server.SiteUrl));

            phone.Open(server.Link("profileInit")[0]);
            phone.Until("[Start encryption]");
            phone.Device.Result(false);
            phone.Until("Browser opened " + server.SiteUrl);
            Assert.False(phone.Device.State.EncryptionActive);

            // certInst opens the system certificate installer with a PKCS12 payload; accepting it
            // returns to the site.
            phone.Open(server.Link("certInst")[0]);
            Assert.Contains("(PKCS12=", phone.Until("[Certificate installer]"));
            phone.Device.Result(true);
            phone.Until("Browser opened " + server.SiteUrl);

            // With encryption already active, a four-digit lock (under the minimum of 6) still
            // brings up the password step.
            phone.Device.State.EncryptionActive = true;
            phone.Device.Lock("1357");
            phone.Open(server.Link("profileInit")[0]);
            phone.Until("[Set new password]");
        }

        /// <summary>
        /// With required set, alpha and simple map to Alphanumeric, simple alone to Numeric,
        /// neither to NumericComplex and alpha alone to Complex; when not required, quality becomes
        /// Unspecified and the length 0.
        /// </summary>
        [Theory]
        [InlineData(true, true, true, PasswordQuality.Alphanumeric, 6)]
        [InlineData(false, true, true, PasswordQuality.Numeric, 6)]
        [InlineData(false, false, true, PasswordQuality.NumericComplex, 6)]
        [InlineData(true, false, true, PasswordQuality.Complex, 6)]
        [InlineData(true, true, false, PasswordQuality.Unspecified, 0)]
        public void PasswordPolicyMapsAlphaAndSimpleToAQuality(bool alpha, bool simple, bool required, PasswordQuality quality, int minimumLength)
        {
            var phone = new Phone();
            // The admin starts at Something with length 6, so each row shows what the call writes
            // over an existing policy.
            phone.Device.State.Admins[Admin] = new AdminPolicy { PasswordQuality = (int)PasswordQuality.Something, PasswordMinimumLength = 6 };
            var context = Android.App.Application.Context;
            var manager = (DevicePolicyManager)context.GetSystemService(Context.DevicePolicyService);

            // GetAdminReceiverName gives the component whose policy the call writes, the same
            // entry that Admin names.
            Utils.ConfigurePasswordPolicy(manager, Utils.GetAdminReceiverName(context), alpha, simple, required);

            Assert.Equal((int)quality, phone.Device.State.Admins[Admin].PasswordQuality);
            Assert.Equal(minimumLength, phone.Device.State.Admins[Admin].PasswordMinimumLength);
        }

        [Fact]
        public void WrongPinOpensTheResetWhereASitesTokenClearsTheLockOnceWhileAdmin()
        {
            using var server = Phone.Site("127.0.0.42");
            var phone = Phone.Registered(server);
            // The app becomes admin by writing the state directly, with no activation screen.
            phone.Device.State.Admins[Admin] = new AdminPolicy();
            phone.Device.Lock("730415");

            phone.Device.WrongPin();
            Assert.Contains("PasswordResetActivity (over the lock screen)", phone.Screen());
            Assert.Contains("ptr_okbtn: OK (disabled)", phone.Screen());
            // OK stays disabled for blank input such as a single space.
            phone.Device.Type("ptr_tokentext", " ");
            Assert.Contains("ptr_okbtn: OK (disabled)", phone.Screen());
            // A well-formed but wrong token gets the invalid-token dialog.
            phone.Device.Type("ptr_tokentext", "0000000000");
            Assert.Contains("dialog: Token is invalid. [OK]", phone.Tap("ptr_okbtn"));
            phone.Tap("OK");
            string token = server.ResetToken();
            phone.Device.Type("ptr_tokentext", token);
            string screen = phone.Tap("ptr_okbtn");
            // A good token clears the lock: no password remains, the device shows locked, and the
            // reset screen is gone.
            Assert.Null(phone.Device.State.LockPassword);
            Assert.Contains("* device locked", screen);
            Assert.DoesNotContain("PasswordResetActivity", screen);

            // The same token is refused the second time, so a token clears the lock only once.
            phone.Device.Lock("730415");
            phone.Device.WrongPin();
            phone.Device.Type("ptr_tokentext", token);
            Assert.Contains("dialog: Token is invalid. [OK]", phone.Tap("ptr_okbtn"));
            phone.Tap("OK");
            Assert.DoesNotContain("PasswordResetActivity", phone.Tap("Cancel"));

            phone.Device.WrongPin();
            phone.Device.Type("ptr_tokentext", server.ResetToken());
            // Removing admin after the token is typed makes the reset refuse with the not-admin
            // dialog and keep the old lock.
            phone.Device.State.Admins.Remove(Admin);
            Assert.Contains("dialog: Tac Mobile application is not device administrator. [OK]", phone.Tap("ptr_okbtn"));
            Assert.Equal("730415", phone.Device.State.LockPassword);
            phone.Tap("OK");
            phone.Tap("Cancel");
            // Without admin, a wrong PIN no longer opens the reset screen.
            phone.Device.WrongPin();
            Assert.DoesNotContain("PasswordResetActivity", phone.Screen());
        }

        [Fact]
        public void ResetThatAnotherAdminsPolicyRefusesTakesANewPasswordWithTheSameToken()
        {
            using var server = Phone.Site("127.0.0.43");
            var phone = Phone.Registered(server);
            phone.Device.State.Admins[Admin] = new AdminPolicy();
            // A second admin asks for a numeric password of at least six, so clearing the lock to
            // empty is refused.
            phone.Device.State.Admins["com.example.Mdm"] = new AdminPolicy { PasswordQuality = (int)PasswordQuality.Numeric, PasswordMinimumLength = 6 };
            phone.Device.Lock("730415");

            phone.Device.WrongPin();
            phone.Device.Type("ptr_tokentext", server.ResetToken());
            Assert.Contains("Password could not be reset to an empty value.", phone.Tap("ptr_okbtn"));
            phone.Tap("OK");
            // After that refusal the same token still works when it comes with a new password that
            // meets the other admin's policy.
            phone.Device.Type("ptr_pwdtext", "246810");
            phone.Device.Type("ptr_confirmpwdtext", "246810");
            Assert.Contains("* device locked", phone.Tap("ptr_okbtn"));
            Assert.Equal("246810", phone.Device.State.LockPassword);
        }

        /// <summary>Opens a profileInit link and confirms the admin dialog: the system's activation screen waits for its answer.</summary>
        private static void ConfirmAdmin(Phone phone, StandIn.TacServer.TacServer server)
        {
            // Each step waits with Until before it taps or returns, because Tap reads the screen
            // without waiting.
            phone.Open(server.Link("profileInit")[0]);
            phone.Until("[Cancel] [Confirm]");
            phone.Tap("Confirm");
            phone.Until("[Device admin activation]");
        }

        /// <summary>
        /// Parses the query from the '?' on: for "…?token=abc&amp;x=1", name "token" gives "abc"; a
        /// link without '?' makes Substring throw.
        /// </summary>
        private static string Query(string link, string name)
        {
            return System.Web.HttpUtility.ParseQueryString(link.Substring(link.IndexOf('?')))[name];
        }
    }
}
