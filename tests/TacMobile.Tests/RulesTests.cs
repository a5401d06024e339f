/*
 * Checks the app's rules against the default copy of the app: Ascii85 decoding, the rotating
 * security code, reset-token checksums, approval validity per state, the shell's output reading
 * and the site store on disk. The site-store tests share one file whose path is read from
 * SiteDataManager's private static field, so the constructor and Dispose delete it around every
 * test. The security-code tests reach the private two-argument GetCode by reflection, to pin known
 * intervals and to compare with what GetCode(out) returns now. Only the shell test boots a Phone.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using BelvoVik.Tac.TacMobile.Core;
using Xunit;

namespace BelvoVik.Tac.TacMobile.Tests
{
    /// <summary>The rules the app rests on: Ascii85, the security code, reset tokens, approval states and the site store.</summary>
    public class RulesTests : IDisposable
    {
        /// <summary>
        /// The private path is read by reflection once, when the test class is first used.
        /// </summary>
        private static readonly string SitesFile = (string)typeof(SiteDataManager)
            .GetField("_dataFilePath", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);

        /// <summary>
        /// Certificate from the test data folder; sites that carry it stay in LoadSites, unlike the
        /// self-signed one further down.
        /// </summary>
        private static readonly string GoodCert = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Data", "site-cert.b64")).Trim();

        public RulesTests()
        {
            // The store's path is fixed at first use; each test starts with no sites.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(SitesFile)));
            File.Delete(SitesFile);
        }

        public void Dispose()
        {
            File.Delete(SitesFile);
        }

        [Fact]
        public void Ascii85DecodesGroupsZDelimitersAndWhitespace()
        {
            // Three inputs: plain five-character groups; the same text inside <~ ~> delimiters
            // with a newline and spaces; and 'z' for four zero bytes followed by a three-byte tail
            // group.
            Assert.Equal("Hello World!", Encoding.ASCII.GetString(Ascii85.Decode("87cURD]i,\"Ebo80")));
            Assert.Equal("Hello World!", Encoding.ASCII.GetString(Ascii85.Decode("<~87cURD]i,\n \"Ebo80~>")));
            Assert.Equal(new byte[] { 0, 0, 0, 0, (byte)'a', (byte)'b', (byte)'c' }, Ascii85.Decode("z@:E^"));
        }

        [Theory]
        [InlineData("87cUv")]
        [InlineData("87cURD")]
        [InlineData("s8W-\"")]
        public void Ascii85RefusesBadCharacterLoneFinalCharacterAndOverflow(string text)
        {
            Assert.Throws<FormatException>(() => Ascii85.Decode(text));
        }

        [Fact]
        public void SecurityCodeOfAKnownSeedAndIntervalRotates()
        {
            // Computed once with Python's hmac (HMAC-SHA256 over the 8-byte big-endian interval).
            Assert.Equal("382914", PrivateCode("device-seed-42", 56000000));
            Assert.Equal("323238", PrivateCode("device-seed-42", 56000001));
        }

        [Fact]
        public void SecurityCodeNowIsTheCurrentIntervalsCodeWithItsSecondsLeft()
        {
            SecurityCode.Initialize("device-seed-42");
            long before, after;
            string code;
            int secondsLeft;
            // The loop repeats until the Unix second did not change across the call, so before is
            // the second that GetCode used.
            do
            {
                before = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                code = SecurityCode.GetCode(out secondsLeft);
                after = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            }
            while (before != after);

            Assert.Matches(@"^\d{6}$", code);
            Assert.Equal(PrivateCode("device-seed-42", before / 30), code);
            // secondsLeft counts to the end of the interval: at second 1000, 1000 % 30 = 10, so 20
            // are left.
            Assert.Equal(30 - (int)(before % 30), secondsLeft);
        }

        [Fact]
        public void TokenValidatorAcceptsARandomPrefixWithItsChecksum()
        {
            // The token is two random bytes followed by bytes 0, 7 and 15 of their HMAC-MD5 under
            // the base key, written as 10 hex characters; lower case must pass too.
            byte[] prefix = RandomNumberGenerator.GetBytes(2);
            byte[] hash = new HMACMD5(Encoding.ASCII.GetBytes("reset-base-key")).ComputeHash(prefix);
            string token = Convert.ToHexString(prefix.Concat(new[] { hash[0], hash[7], hash[15] }).ToArray());

            Assert.True(new TokenValidator("reset-base-key").IsTokenValid(token.ToLowerInvariant()));
        }

        [Theory]
        [InlineData("1234F1D2B2")] // wrong checksum (1234F1D2B1 is valid)
        [InlineData("1234F1D2")] // too short
        [InlineData("1234F1D2B10")] // odd length
        [InlineData("1234F1D2BG")] // not hex
        [InlineData("")]
        public void TokenValidatorRefusesBadTokens(string token)
        {
            // The known valid token is checked first, so each refusal comes from that row's change
            // alone.
            Assert.True(new TokenValidator("reset-base-key").IsTokenValid("1234F1D2B1"));
            Assert.False(new TokenValidator("reset-base-key").IsTokenValid(token));
        }

        [Theory]
        [InlineData(5, 400, 0, true)] // ApprovedAlways
        [InlineData(4, 0, 0, true)] // ApprovedToday, today
        [InlineData(4, 1, 0, false)] // ApprovedToday, yesterday
        [InlineData(3, 6, 7, true)] // ApprovedPeriod, within its 7 days
        [InlineData(3, 8, 7, false)] // ApprovedPeriod, past them
        [InlineData(0, 0, 0, false)] // None
        [InlineData(1, 0, 0, false)] // Blocked
        [InlineData(2, 0, 0, false)] // BlockedPermanently
        public void ApprovalIsValidPerState(int state, int daysAgo, int period, bool valid)
        {
            // ApproveDateUtc lies daysAgo days before now, and ApprovePeriod is the number of days
            // that an ApprovedPeriod entry stays valid.
            var entry = new SiteEntry { ApproveState = (SiteApproveState)state, ApproveDateUtc = DateTime.UtcNow.AddDays(-daysAgo), ApprovePeriod = period };

            Assert.Equal(valid, entry.IsValidEntry());
        }

        [Theory]
        [InlineData(5, false, true)] // ApprovedAlways
        [InlineData(2, false, true)] // BlockedPermanently
        [InlineData(1, false, false)] // Blocked: no decision to keep
        [InlineData(5, true, false)] // an update of a site the phone doesn't know
        public void AddNewSiteStoresOnlyAUsersDecision(int state, bool isUpdate, bool stored)
        {
            SiteDataManager.AddNewSite("http://127.0.0.40/", "127.0.0.40", (SiteApproveState)state, 0, "guid-40", GoodCert, isUpdate);

            // Looking up "GUID-40" finds the site stored as "guid-40", so the lookup by guid
            // ignores case.
            SiteEntry site = SiteDataManager.LoadByGuid("GUID-40");
            Assert.Equal(stored, site != null);
            if (stored)
            {
                Assert.Equal((SiteApproveState)state, SiteDataManager.LoadSites().Single().ApproveState);
                Assert.Equal(GoodCert, site.Certificate);
                Assert.Equal("http://127.0.0.40/", site.Url);
            }
        }

        [Fact]
        public void AddNewSiteDecidesAgainForAStoredAddressAndStoresNoSiteWithoutACertificate()
        {
            SiteDataManager.AddNewSite("http://127.0.0.40/", "127.0.0.40", SiteApproveState.BlockedPermanently, 0, "guid-40", GoodCert, false);
            SiteDataManager.AddNewSite("http://127.0.0.40/", "127.0.0.40", SiteApproveState.ApprovedAlways, 0, "guid-40", GoodCert, false);
            // The second call decides again for the same address, and the site without a
            // certificate is not stored, so one approved site remains.
            SiteDataManager.AddNewSite("http://127.0.0.41/", "127.0.0.41", SiteApproveState.ApprovedAlways, 0, "guid-41", string.Empty, false);

            Assert.Equal(SiteApproveState.ApprovedAlways, SiteDataManager.LoadSites().Single().ApproveState);
        }

        [Fact]
        public async System.Threading.Tasks.Task ShellReadsAnOutputLargerThanAPipeHolds()
        {
            var phone = new Phone();
            // The link puts the host's /bin/sh under system/bin in the phone's data folder, where
            // this test expects AndroidShell to find its shell.
            string bin = Path.Combine(phone.Device.DataFolder, "system", "bin");
            Directory.CreateDirectory(bin);
            File.CreateSymbolicLink(Path.Combine(bin, "sh"), "/bin/sh");

            // seq 100000 prints 588,895 bytes, far more than a pipe holds; WaitAsync turns a hang
            // into a failure after 20 s.
            var result = await System.Threading.Tasks.Task.Run(() => new AndroidShell().RunForResult("seq 100000")).WaitAsync(TimeSpan.FromSeconds(20));

            Assert.True(result.IsSuccess, result.StdErr);
            Assert.EndsWith("\n100000" + Environment.NewLine, result.StdOut);
        }

        [Fact]
        public void DeleteSiteRemovesOnlyThatSite()
        {
            SiteDataManager.AddNewSite("http://127.0.0.41/", "127.0.0.41", SiteApproveState.ApprovedAlways, 0, "guid-41", GoodCert, false);
            SiteDataManager.AddNewSite("http://127.0.0.42/", "127.0.0.42", SiteApproveState.ApprovedAlways, 0, "guid-42", GoodCert, false);

            // The site to delete is named by both its address and its guid.
            SiteDataManager.DeleteSite("127.0.0.42", "guid-42");

            Assert.Equal("127.0.0.41", SiteDataManager.LoadSites().Single().Address);
        }

        [Fact]
        public void SortForViewPutsApprovedAlwaysFirstThenOrdersByAddress()
        {
            var sites = new List<SiteEntry>
            {
                new SiteEntry { Address = "c.example", ApproveState = SiteApproveState.ApprovedAlways },
                new SiteEntry { Address = "a.example", ApproveState = SiteApproveState.BlockedPermanently },
                new SiteEntry { Address = "b.example", ApproveState = SiteApproveState.ApprovedAlways },
            };

            // ApprovedAlways sites come first in address order (b, then c), followed by the
            // blocked one.
            Assert.Equal(new[] { "b.example", "c.example", "a.example" }, SiteDataManager.SortForView(sites).Select(s => s.Address));
        }

        [Fact]
        public void LoadSitesLeavesOutASiteWhoseCertificateDoesNotChainToTheCas()
        {
            using RSA key = RSA.Create(2048);
            var request = new CertificateRequest("CN=127.0.0.44", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            using X509Certificate2 selfSigned = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
            SiteDataManager.AddNewSite("http://127.0.0.40/", "127.0.0.40", SiteApproveState.ApprovedAlways, 0, "guid-40", GoodCert, false);
            SiteDataManager.AddNewSite("http://127.0.0.44/", "127.0.0.44", SiteApproveState.ApprovedAlways, 0, "guid-44", Convert.ToBase64String(selfSigned.RawData), false);

            // The self-signed site is written to the file, but LoadSites leaves it out.
            Assert.Contains("<address>127.0.0.44</address>", File.ReadAllText(SitesFile));
            Assert.Equal("127.0.0.40", SiteDataManager.LoadSites().Single().Address);
        }

        /// <summary>The private GetCode(seed bytes, interval), with the seed bytes Initialize makes.</summary>
        private static string PrivateCode(string seed, long interval)
        {
            // The private overload is chosen by its (byte[], long) signature.
            MethodInfo getCode = typeof(SecurityCode).GetMethod("GetCode", BindingFlags.Static | BindingFlags.NonPublic, null, new[] { typeof(byte[]), typeof(long) }, null);
            // The seed bytes are the ASCII of the seed plus "TACMOB" in upper case:
            // "device-seed-42" gives "DEVICE-SEED-42TACMOB".
            return (string)getCode.Invoke(null, new object[] { Encoding.ASCII.GetBytes((seed + "TACMOB").ToUpper()), interval });
        }
    }
}
