using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using System.Text;
using System.Threading;
using StandIn;
using Xunit;

namespace BelvoVik.Tac.TacMobile.Tests
{
    /// <summary>
    /// A new phone with TAC Mobile installed, booted as stubs/Device boots it. The app is loaded
    /// into a load context of its own, so its static state starts as in a new process.
    /// </summary>
    internal sealed class Phone
    {
        private static int count;
        private readonly StringBuilder transcript = new StringBuilder();
        private int checkedUpTo;
        private DateTime lastStart = DateTime.MinValue;

        public Phone()
        {
            int number = Interlocked.Increment(ref count);
            string folder = Path.Combine(Path.GetTempPath(), "tacmobile-tests", Environment.ProcessId + "-" + number);
            this.App = new AssemblyLoadContext("TacMobile" + number).LoadFromAssemblyPath(typeof(SplashActivity).Assembly.Location);
            this.Device = new Device(this.App, folder);
            this.Device.Boot();
        }

        /// <summary>This phone's copy of the app assembly.</summary>
        public Assembly App { get; }

        public Device Device { get; }

        public string LogFile => Path.Combine(this.Device.ExternalStorage, "data", "com.belvovik.tacmobile", "log", "TacMobileLog.txt");

        /// <summary>Starts a TAC site stand-in on a loopback address; dispose it to stop it.</summary>
        public static StandIn.TacServer.TacServer Site(string address, IDictionary<string, string> policy = null, params string[] checks)
        {
            var server = new StandIn.TacServer.TacServer(address, "TAC Stand-in Site", policy, checks);
            server.Start();
            return server;
        }

        /// <summary>A started phone that trusts the site and has sent it its data (a submit), as an approval leaves it, past SplashActivity's 2 s guard.</summary>
        public static Phone Registered(StandIn.TacServer.TacServer server)
        {
            var phone = new Phone();
            phone.Start();
            phone.Store(server, 5);
            phone.Open(server.Link("submit")[0]);
            Printed(server, "registered");
            phone.Until("Browser opened " + server.SiteUrl);
            phone.Device.Wait(2);
            return phone;
        }

        /// <summary>Stores the site in this phone's copy of the app, as approving (5) or blocking (2) it does.</summary>
        public void Store(StandIn.TacServer.TacServer server, int state)
        {
            Type manager = this.App.GetType("BelvoVik.Tac.TacMobile.SiteDataManager", true);
            object approveState = Enum.ToObject(this.App.GetType("BelvoVik.Tac.TacMobile.SiteApproveState", true), state);
            manager.GetMethod("AddNewSite").Invoke(null, new object[] { server.SiteUrl, server.Address, approveState, 0, server.SiteGuid, server.SiteCertificateBase64, false });
        }

        /// <summary>Taps the icon and allows the storage permissions: the tabs show.</summary>
        public string Start()
        {
            this.Launch();
            this.Allow();
            return this.Until("tabs: [Portals]");
        }

        public string Launch()
        {
            return this.Starting(this.Device.Launch);
        }

        public string Allow()
        {
            return this.Starting(this.Device.Allow);
        }

        public string Open(string url)
        {
            return this.Starting(() => this.Device.Open(url));
        }

        public string Tap(string target)
        {
            this.Device.Tap(target);
            return this.Screen();
        }

        public string Screen()
        {
            string screen = this.Device.Screen();
            this.transcript.Append(screen);
            return screen;
        }

        /// <summary>Looks at the screen until the text shows in what was shown since the last call.</summary>
        public string Until(string text, int seconds = 20)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            string screen = this.Screen();
            while (this.transcript.ToString(this.checkedUpTo, this.transcript.Length - this.checkedUpTo).IndexOf(text, StringComparison.Ordinal) < 0)
            {
                Assert.True(DateTime.UtcNow < end, "\"" + text + "\" never showed. The screens were:\n" + this.transcript.ToString(this.checkedUpTo, this.transcript.Length - this.checkedUpTo));
                Thread.Sleep(200);
                screen = this.Screen();
            }

            this.checkedUpTo = this.transcript.Length;
            return screen;
        }

        /// <summary>A static field of this phone's copy of the app.</summary>
        public object Static(string type, string field)
        {
            return this.App.GetType("BelvoVik.Tac.TacMobile." + type, true)
                .GetField(field, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).GetValue(null);
        }

        /// <summary>Waits until the server has printed a line containing the text.</summary>
        public static string Printed(StandIn.TacServer.TacServer server, string text, int seconds = 20)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            string line;
            while ((line = server.Log.FirstOrDefault(l => l.Contains(text))) == null)
            {
                Assert.True(DateTime.UtcNow < end, "The server never printed \"" + text + "\":\n" + string.Join("\n", server.Log));
                Thread.Sleep(100);
            }

            return line;
        }

        /// <summary>SplashActivity drops a start within 2 s of the one before, so the phone's user is not that quick.</summary>
        private string Starting(Action action)
        {
            TimeSpan since = DateTime.UtcNow - this.lastStart;
            if (since.TotalSeconds < 2.1)
            {
                Thread.Sleep(TimeSpan.FromSeconds(2.1) - since);
            }

            action();
            this.lastStart = DateTime.UtcNow;
            return this.Screen();
        }
    }
}
