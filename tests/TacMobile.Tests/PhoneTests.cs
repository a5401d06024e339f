/*
 * Drives new Phone instances through the app's own screens and checks the screen text, device
 * state and static fields that each step leaves. Most tests boot a phone and call Start to reach
 * the Portals tab, then act through Device (lock, home, launch, menu, tap) and read the result
 * back through Screen, Until or TopScreen. The lock tests move Device.State.LastAuthentication
 * back with Lapse instead of waiting, so the order lock, home, lapse, launch matters. The Tracer
 * and PermissionHelper tests call app classes of the default load context directly, and the
 * settings theory puts Tracer's level back to Info afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Android.Content.PM;
using BelvoVik.Tac.TacMobile.Core;
using Xunit;

namespace BelvoVik.Tac.TacMobile.Tests
{
    /// <summary>The phone's own screens (app lock, Info, About, Settings) and the permission, lock, log and settings rules they rest on.</summary>
    public class PhoneTests
    {
        /// <summary>
        /// Title that Device.TopScreen shows while the system asks the user to confirm the screen
        /// lock.
        /// </summary>
        private const string Confirm = "Confirm screen lock";
        /// <summary>
        /// Alias under which the app's lock key appears in Device.State.Keys; the key-replacement
        /// test reads its LockEpoch there.
        /// </summary>
        private const string KeyName = "tacmob_lock_key";
        /// <summary>
        /// Permission names are constants so that InlineData attribute arguments can use them.
        /// </summary>
        private const string ReadStorage = "android.permission.READ_EXTERNAL_STORAGE";
        private const string WriteStorage = "android.permission.WRITE_EXTERNAL_STORAGE";

        [Fact]
        public void AppLockAsksForTheScreenLockOnceItsAuthenticationLapsed()
        {
            var phone = new Phone();
            phone.Start();
            phone.Device.Lock("1234");
            phone.Device.Home();
            // Home comes before the lapse so that the next Launch is a new start; Phone.Launch
            // also waits until 2.1 s have passed since Start.
            Lapse(phone); // wait 31

            phone.Launch();
            Assert.Equal(Confirm, phone.Device.TopScreen);

            // Cancel: the splash under it asks again instead of going on to the tabs.
            phone.Device.Result(false);
            Assert.Equal(Confirm, phone.Device.TopScreen);
            // Screen returns only what shows now, so this checks that no tabs appeared while the
            // confirmation was still on top.
            Assert.DoesNotContain("tabs:", phone.Screen());
            phone.Device.Result(true);
            // Until scans only what was shown after the previous Until, so the tabs line it finds
            // must come after the accepted confirmation.
            Assert.Contains("tabs: [Portals]", phone.Until("tabs:"));
        }

        [Fact]
        public void InfoShowsTheDeviceManagedStateAndTheCode()
        {
            var phone = new Phone();
            phone.Start();
            string info = phone.Tap("Info");
            // The id is read from the DeviceInformation cache in the phone's own copy of the app,
            // because that copy drew the Info screen.
            object device = phone.Static("DeviceInformation", "_cache");
            string id = (string)device.GetType().GetProperty("Id").GetValue(device);
            // The hidden id shows its first and last six characters around "...": for an id
            // "A1B2C3D4E5F6G7" the field reads "A1B2C3...E5F6G7".
            Assert.Contains("infoHiddenIdField: " + id.Substring(0, 6) + "..." + id.Substring(id.Length - 6), info);
            Assert.Contains("infoScreenSizeField: 1080x1920", info);
            Assert.Contains("infoOsField: 9", info);
            Assert.Contains("infoModelField: StandIn Phone 28", info);
            Assert.Contains("infoManagedField: No", info);
            Assert.Matches(@"^\d{3} \d{3} \d{2}$", phone.Device.TextOf("infoSecurityCodeField"));
            Assert.Contains("dialog: Use this 6 digit code", phone.Tap("infoSecurityCodeField"));

            // Any mgmtKey restriction is expected to turn the managed field to Yes; the test goes
            // home and relaunches before it looks at Info again.
            phone.Device.Restrict(new Dictionary<string, string> { { "mgmtKey", "K" } });
            phone.Device.Home();
            phone.Launch();
            phone.Until("tabs:");
            phone.Tap("Info");
            Assert.Equal("Yes", phone.Device.TextOf("infoManagedField"));
        }

        [Fact]
        public void AboutShowsTheVersionOpensTheBrandSharesAndClearsTheLog()
        {
            var phone = new Phone();
            phone.Start();
            phone.Tap("About");
            Assert.Equal("Version: 1.0", phone.Device.TextOf("aboutVersionTextView"));
            // Tapping the brand label opens the browser, and Back returns to About.
            Assert.Contains("Browser opened http://www.belvovik.com", phone.Tap("lblbrand"));
            phone.Device.Back();

            // A long press on the version opens the share chooser, which offers the log through
            // the file provider's content URI.
            phone.Device.Hold("aboutVersionTextView");
            Assert.Equal("Share chooser", phone.Device.TopScreen);
            Assert.Contains("share text/plain content://com.belvovik.android.tacmobile.fileProvider/log/TacMobileLog.txt", phone.Screen());
            phone.Device.Back();

            // The log must not be empty yet, so the zero length at the end shows that the clear
            // happened.
            Assert.NotEqual(0, new FileInfo(phone.LogFile).Length);
            // Device.Tap is used so that the nine screens in between are neither read nor added to
            // the transcript; only the tenth tap is expected to bring the dialog.
            for (int i = 0; i < 10; i++)
            {
                phone.Device.Tap("aboutVersionTextView");
            }

            Assert.Contains("dialog: Clear log file?", phone.Screen());
            phone.Tap("OK");
            Assert.Equal(0, new FileInfo(phone.LogFile).Length);
        }

        [Fact]
        public void SettingsDebugLogSwitchesVerboseLinesAndBatteryOpensItsSettings()
        {
            var phone = new Phone();
            phone.Start();
            // Start logs at the default level, so no Verbose lines exist before the switch.
            Assert.DoesNotContain("Verbose:", File.ReadAllText(phone.LogFile));
            phone.Device.Menu("Settings");
            Assert.Contains("Debug log: off", phone.Screen());
            phone.Tap("Debug log");
            phone.Device.Back();
            Assert.Contains("tabs: [Portals]", phone.Screen());
            // Turning Debug log on and going back to the tabs sets the verbose flag of the app
            // copy's Tracer.
            Assert.True((bool)phone.Static("Tracer", "_verboseFlag"));

            phone.Device.Menu("Battery");
            Assert.Equal("Battery optimization settings", phone.Device.TopScreen);
            phone.Device.Back();
            // Verbose lines are looked for only after the Battery step, which runs while the
            // switch is on.
            Assert.Contains("Verbose:", File.ReadAllText(phone.LogFile));
        }

        /// <summary>
        /// Each row gives the requested permissions, their results and whether the helper should
        /// report that the app can go on; the denial message is expected exactly when it cannot.
        /// </summary>
        [Theory]
        [InlineData(new[] { ReadStorage, WriteStorage }, new[] { Permission.Granted, Permission.Denied }, false)]
        [InlineData(new[] { ReadStorage, WriteStorage }, new[] { Permission.Granted, Permission.Granted }, true)]
        [InlineData(new[] { ReadStorage, WriteStorage }, new[] { Permission.Denied }, true)]
        [InlineData(new string[0], new Permission[0], true)]
        public void PermissionResultWithADenialShowsWhyAndStops(string[] permissions, Permission[] results, bool goOn)
        {
            var phone = new Phone();
            phone.Start();
            // result starts as true, so a row that expects false shows that the call ran and
            // returned false.
            bool result = true;

            // The helper gets the top activity and request code 0, as a permission-result callback
            // would pass them.
            phone.Device.Run(() => result = PermissionHelper.ProcessOnRequestPermissionsResult(Android.App.Application.Context, phone.Device.TopActivity, 0, permissions, results));

            Assert.Equal(goOn, result);
            Assert.Equal(!goOn, phone.Screen().Contains("Application can't function without required permission(s)"));
        }

        [Fact]
        public void ConfigureDevicePermissionsAsksWhileStorageIsMissing()
        {
            var phone = new Phone();
            phone.Start();
            // Clearing the granted set leaves storage access missing.
            phone.Device.State.GrantedPermissions.Clear();
            bool ready = true;

            phone.Device.Run(() => ready = PermissionHelper.ConfigureDevicePermissions(Android.App.Application.Context, phone.Device.TopActivity));
            Assert.False(ready);
            Assert.Contains("permission prompt", phone.Screen());

            // Allow grants the permissions back, so the second call returns true and shows no
            // prompt.
            phone.Device.Allow();
            phone.Device.Run(() => ready = PermissionHelper.ConfigureDevicePermissions(Android.App.Application.Context, phone.Device.TopActivity));
            Assert.True(ready);
            Assert.DoesNotContain("permission prompt", phone.Screen());
        }

        [Fact]
        public void UnlockIsNotAskedWithoutALockNorWithinFiveMinutesOfAnUnlock()
        {
            var phone = new Phone();
            phone.Start();
            // With no lock set, a relaunch goes straight to the tabs without asking.
            phone.Device.Home();
            phone.Launch();
            Assert.Contains("tabs: [Portals]", phone.Until("tabs:"));

            // With a lock set and the authentication lapsed, the launch asks, and the user
            // accepts.
            phone.Device.Lock("1234");
            phone.Device.Home();
            Lapse(phone);
            phone.Launch();
            phone.Device.Result(true);
            phone.Until("tabs:");

            // The key's authentication lapsed again, but the app unlocked less than 300 s ago.
            phone.Device.Home();
            Lapse(phone);
            phone.Launch();
            // A null TopScreen means that no confirmation screen lies over the app.
            Assert.Null(phone.Device.TopScreen);
            Assert.Contains("tabs: [Portals]", phone.Until("tabs:"));
        }

        [Fact]
        public void UnlockMakesANewKeyOnceTheLockWasReplaced()
        {
            // There is no Start here: the lock exists before the first launch, so the key is made
            // while the device's lock epoch is 0.
            var phone = new Phone();
            phone.Device.Lock("1234");
            Lapse(phone);
            phone.Launch();
            Assert.Equal(Confirm, phone.Device.TopScreen);
            Assert.Equal(0, phone.Device.State.Keys[KeyName].LockEpoch);

            // The lock is replaced while the app waits; its key was made under the old one.
            phone.Device.Lock(null);
            phone.Device.Lock("5678");
            // After the cancel the app asks again, and the key it uses now carries the device's
            // current epoch, which is 1 after the lock was removed and set again.
            phone.Device.Result(false);

            Assert.Equal(Confirm, phone.Device.TopScreen);
            Assert.Equal(phone.Device.State.LockEpoch, phone.Device.State.Keys[KeyName].LockEpoch);
            Assert.Equal(1, phone.Device.State.LockEpoch);
        }

        [Fact]
        public void TracerWritesOnlyLinesAtOrAboveItsLevel()
        {
            var phone = new Phone();
            Tracer.InitLogPath(); // the default copy's Tracer now writes this phone's log
            // With Info as the threshold, the Verbose line must be dropped and the Info line
            // written.
            Tracer.SetLogLevel(TraceLevel.Info);

            Tracer.WriteLine("not at info", TraceLevel.Verbose);
            Tracer.WriteLine("at info", TraceLevel.Info);

            string log = File.ReadAllText(phone.LogFile);
            Assert.DoesNotContain("not at info", log);
            Assert.Contains("at info", log);
        }

        [Fact]
        public void TracerCutsALogOver4MbToItsLast2Mb()
        {
            var phone = new Phone();
            Tracer.InitLogPath();
            Tracer.SetLogLevel(TraceLevel.Info);
            // The file holds 3 MiB + 1 bytes of 'h' and then 1 MiB of 't': 4 MiB + 1 byte in all,
            // one byte over 4 MiB.
            string tail = new string('t', 1024 * 1024);
            File.WriteAllText(phone.LogFile, new string('h', 3 * 1024 * 1024 + 1) + tail);

            Tracer.WriteLine("last line", TraceLevel.Info);

            string log = File.ReadAllText(phone.LogFile);
            // Exactly 2 MiB remain: the new line of L bytes, the whole 1 MiB tail before it and 1
            // MiB − L bytes of 'h' at the start, which together are the last 2 MiB of the old
            // content plus the line.
            Assert.Equal(2 * 1024 * 1024, new FileInfo(phone.LogFile).Length);
            Assert.StartsWith("h", log);
            // Each line is written as its level name, a colon and the text, right after the old
            // tail.
            Assert.Contains(tail + "Info: ", log);
            Assert.EndsWith("last line" + Environment.NewLine, log);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void HandleUserSettingsSetsVerboseFromTheDebugSwitch(bool on)
        {
            var phone = new Phone();
            phone.Start();
            phone.Device.Menu("Settings");
            // Only the on case turns Debug log on in Settings; the off case leaves the switch at
            // its default.
            if (on)
            {
                phone.Tap("Debug log");
            }

            // The finally block puts the shared Tracer of the default load context back to Info,
            // so that later tests do not inherit Verbose.
            try
            {
                // Starts from the other level, so the call must change it.
                Tracer.SetLogLevel(on ? TraceLevel.Info : TraceLevel.Verbose);
                // The default copy's MainTabWidget reads the switch from the Settings screen on
                // top and sets Tracer's level to match.
                phone.Device.Run(() => MainTabWidget.HandleUserSettings(phone.Device.TopActivity));
                Assert.Equal(on, Tracer.IsVerbose);
            }
            finally
            {
                Tracer.SetLogLevel(TraceLevel.Info);
            }
        }

        /// <summary>Lets the lock key's 30 s authentication lapse: stands for `wait 31`.</summary>
        private static void Lapse(Phone phone)
        {
            // Moving the last authentication time back makes the lapse immediate instead of
            // sleeping; each call moves it another 31 s back.
            phone.Device.State.LastAuthentication -= TimeSpan.FromSeconds(31);
        }
    }
}
