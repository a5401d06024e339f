/*
 * Checks the first launch: storage permission is asked for once before the tabs show, and denying
 * it shows an explanation whose OK closes the app.
 */
using Xunit;

namespace BelvoVik.Tac.TacMobile.Tests
{
    /// <summary>The start, and the permission rules it rests on.</summary>
    public class StartTests
    {
        [Fact]
        public void LaunchAsksForStorageOnceThenShowsTheTabs()
        {
            var phone = new Phone();
            Assert.Contains("permission prompt", phone.Launch());
            phone.Allow();
            Assert.Contains("tabs: [Portals] | Info | About", phone.Until("tabs:"));
            phone.Device.Back();

            // The second launch finds the permission already granted and goes straight to the
            // tabs.
            string again = phone.Launch();
            Assert.DoesNotContain("permission prompt", again);
            Assert.Contains("tabs: [Portals]", again);
        }

        [Fact]
        public void DenyShowsWhyAndOkClosesTheApp()
        {
            var phone = new Phone();
            phone.Launch();
            phone.Device.Deny();
            Assert.Contains("Application can't function without required permission(s)", phone.Screen());
            Assert.Contains("[home screen]", phone.Tap("OK"));
        }
    }
}
