// Part of the TAC site stand-in (stubs/TacServer): the site itself, serving discovery data and
// mobileHandler.ashx over HTTP, and making links, pushes and reset tokens.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Xml;
using Org.BouncyCastle.Crypto;
using BcCertificate = Org.BouncyCastle.X509.X509Certificate;

namespace StandIn.TacServer
{
    public sealed class TacServer : IDisposable
    {
        public const string PushBody = "LoginRequest";

        private readonly object sync = new object();
        private readonly List<string> log = new List<string>();
        private readonly IDictionary<string, string> policy;
        private readonly IList<string> checks;
        private readonly BcCertificate caCert;
        private readonly AsymmetricKeyParameter caKey;
        private readonly AsymmetricCipherKeyPair siteKeys;
        private readonly BcCertificate siteCert;
        private readonly string discoveryXml;
        private readonly HashSet<string> tokens = new HashSet<string>(StringComparer.Ordinal);
        private readonly Dictionary<string, List<string>> devices = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, PendingPush> pushes = new Dictionary<string, PendingPush>(StringComparer.Ordinal);
        private string lastDeviceId;
        private HttpListener listener;

        public TacServer(string address, string owner, IDictionary<string, string> policy, IEnumerable<string> checks)
        {
            this.Address = address;
            this.Owner = owner;
            this.policy = policy ?? new Dictionary<string, string>();
            this.checks = (checks ?? new string[0]).ToList();
            this.SiteGuid = Guid.NewGuid().ToString();
            this.caCert = SiteCrypto.LoadTacCaCertificate();
            this.caKey = SiteCrypto.LoadTacCaKey();
            this.siteKeys = SiteCrypto.NewKeyPair();
            this.siteCert = SiteCrypto.IssueCertificate(address, this.siteKeys.Public, this.caCert, this.caKey);
            this.SiteCertificateBase64 = Convert.ToBase64String(this.siteCert.GetEncoded());
            this.SiteThumbprint = SiteCrypto.Thumbprint(this.siteCert);
            this.discoveryXml = this.MakeDiscoveryXml();
        }

        public string Address { get; }

        public string Owner { get; }

        public string SiteUrl => "http://" + this.Address + "/";

        public string SiteGuid { get; }

        /// <summary>Base64 DER of the site certificate, as the discovery data carries it.</summary>
        public string SiteCertificateBase64 { get; }

        /// <summary>SHA-1 thumbprint of the site certificate, upper-case hex (the links' crt).</summary>
        public string SiteThumbprint { get; }

        public string LastDeviceId
        {
            get
            {
                lock (this.sync)
                {
                    return this.lastDeviceId;
                }
            }
        }

        /// <summary>Everything the server printed, oldest first (a snapshot).</summary>
        public IReadOnlyList<string> Log
        {
            get
            {
                lock (this.sync)
                {
                    return this.log.ToArray();
                }
            }
        }

        public void Start()
        {
            this.listener = new HttpListener();
            this.listener.Prefixes.Add("http://" + this.Address + ":80/");
            this.listener.Start();
            Thread thread = new Thread(this.Serve);
            thread.IsBackground = true;
            thread.Start(this.listener);
        }

        public void Stop()
        {
            HttpListener current = this.listener;
            this.listener = null;
            if (current != null)
            {
                current.Close();
            }
        }

        public void Dispose()
        {
            this.Stop();
        }

        /// <summary>Issues a token and returns { link, wrapped link }.</summary>
        public string[] Link(string command, bool bta = false, string urlSchema = null)
        {
            string token = this.IssueToken();
            string cmdId = Guid.NewGuid().ToString("N");
            string link = this.MakeLink(command, token, cmdId, null, bta, urlSchema);
            this.Write("link " + command + ": token=" + token + ", cmdId=" + cmdId);
            return new string[] { link, "https://taclogin.belvovik.com/app/?appLnk=" + Uri.EscapeDataString(link) };
        }

        /// <summary>
        /// Makes a pending push for the last registered device and returns its FCM data as the
        /// phone's push command takes it: "body=LoginRequest appData=&lt;sitePush link&gt;".
        /// </summary>
        public string Push()
        {
            string deviceId = this.RequireDevice();
            PendingPush push = new PendingPush();
            push.Id = SiteCrypto.RandomHex(8);
            push.Token = this.IssueToken();
            push.DeviceId = deviceId;
            push.Message = new PushMessage
            {
                Mgc = SiteCrypto.RandomHex(16),
                Ip = "192.0.2.10",
                IpLocation = "Testville, Standland",
                IpIsp = "Example Net",
                User = "stand-in.user",
                Browser = "Firefox on Linux",
                Site = this.Address,
                Unlock = 0,
            };
            lock (this.sync)
            {
                this.pushes[push.Id] = push;
            }
            string link = this.MakeLink("sitePush", push.Token, Guid.NewGuid().ToString("N"), push.Id, false, null);
            this.Write("push " + push.Id + " for device " + deviceId + ": token=" + push.Token + ", magic=" + push.Message.Mgc);
            return "body=" + PushBody + " appData=" + link;
        }

        /// <summary>A password reset token for the last registered device.</summary>
        public string ResetToken()
        {
            string deviceId = this.RequireDevice();
            string token = SiteCrypto.ResetToken(deviceId);
            this.Write("reset token for device " + deviceId + ": " + token);
            return token;
        }

        /// <summary>One line per registered device: its ID and the items it last sent.</summary>
        public string[] Devices()
        {
            lock (this.sync)
            {
                return this.devices.Select(d => d.Key + ": " + string.Join(", ", d.Value)).ToArray();
            }
        }

        private void Write(string line)
        {
            lock (this.sync)
            {
                this.log.Add(line);
            }
            Console.WriteLine(line);
        }

        private string IssueToken()
        {
            string token = SiteCrypto.RandomHex(16);
            lock (this.sync)
            {
                this.tokens.Add(token);
            }
            return token;
        }

        private bool IsIssued(string token)
        {
            lock (this.sync)
            {
                return token != null && this.tokens.Contains(token);
            }
        }

        private string RequireDevice()
        {
            string deviceId = this.LastDeviceId;
            if (deviceId == null)
            {
                throw new InvalidOperationException("no device has registered yet (a submit comes first)");
            }
            return deviceId;
        }

        private string MakeLink(string command, string token, string cmdId, string pushId, bool bta, string urlSchema)
        {
            byte[] signed = Encoding.UTF8.GetBytes(("pstacmobile://" + command).ToLowerInvariant());
            string sig = SiteCrypto.Ascii85Encode(SiteCrypto.Sign(this.siteKeys.Private, signed));
            StringBuilder link = new StringBuilder("pstacmobile://" + command);
            link.Append("?siteUrl=").Append(Uri.EscapeDataString(this.SiteUrl));
            link.Append("&token=").Append(Uri.EscapeDataString(token));
            link.Append("&cmdId=").Append(Uri.EscapeDataString(cmdId));
            link.Append("&sig=").Append(Uri.EscapeDataString(sig));
            link.Append("&crt=").Append(Uri.EscapeDataString(this.SiteThumbprint));
            if (pushId != null)
            {
                link.Append("&pushId=").Append(Uri.EscapeDataString(pushId));
            }
            if (bta)
            {
                link.Append("&bta=1");
            }
            if (!string.IsNullOrEmpty(urlSchema))
            {
                link.Append("&urlSchema=").Append(Uri.EscapeDataString(urlSchema));
            }
            return link.ToString();
        }

        private string MakeDiscoveryXml()
        {
            XmlDocument doc = new XmlDocument();
            XmlElement discovery = doc.CreateElement("discovery");
            doc.AppendChild(discovery);
            XmlElement site = AddElement(discovery, "site", null);
            AddElement(site, "guid", this.SiteGuid);
            AddElement(site, "owner", this.Owner);
            AddElement(site, "certificate", this.SiteCertificateBase64);
            byte[] signature = SiteCrypto.Sign(this.siteKeys.Private, Encoding.UTF8.GetBytes(site.InnerXml));
            XmlElement signatureElement = AddElement(discovery, "signature", null);
            AddElement(signatureElement, "algo", SiteCrypto.SignatureAlgorithm);
            AddElement(signatureElement, "hash", Convert.ToBase64String(signature));
            return doc.OuterXml;
        }

        private static XmlElement AddElement(XmlElement parent, string name, string text)
        {
            XmlElement element = parent.OwnerDocument.CreateElement(name);
            if (text != null)
            {
                element.InnerText = text;
            }
            parent.AppendChild(element);
            return element;
        }

        private void Serve(object state)
        {
            HttpListener current = (HttpListener)state;
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = current.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                ThreadPool.QueueUserWorkItem(_ => this.Handle(context));
            }
        }

        private void Handle(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            string path = request.Url.AbsolutePath;
            string contentType = "text/xml; charset=utf-8";
            string answer;
            try
            {
                if (StringComparer.OrdinalIgnoreCase.Equals(path, "/tacgw/cs-discovery.xml"))
                {
                    this.Write("discovery requested by " + request.RemoteEndPoint.Address);
                    answer = this.discoveryXml;
                }
                else if (StringComparer.OrdinalIgnoreCase.Equals(path, "/tacgw/taccs/mobileHandler.ashx"))
                {
                    string action = request.QueryString["action"];
                    string token = request.QueryString["token"];
                    if (action == "loadPush")
                    {
                        contentType = "application/json; charset=utf-8";
                    }
                    answer = this.HandleAction(action, token, request);
                }
                else
                {
                    this.Write("not found: " + request.HttpMethod + " " + path);
                    context.Response.StatusCode = 404;
                    answer = string.Empty;
                }
            }
            catch (Exception exc)
            {
                this.Write("error on " + request.HttpMethod + " " + path + ": " + exc.Message);
                context.Response.StatusCode = 500;
                answer = string.Empty;
            }
            try
            {
                byte[] bytes = Encoding.UTF8.GetBytes(answer);
                context.Response.ContentType = contentType;
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
            catch (Exception exc)
            {
                this.Write("could not answer " + request.HttpMethod + " " + path + ": " + exc.Message);
            }
        }

        private string HandleAction(string action, string token, HttpListenerRequest request)
        {
            switch (action)
            {
                case "load":
                    return this.Load(token, request.QueryString["deviceType"]);
                case "loadPush":
                    return this.LoadPush(token, request.QueryString["pushId"]);
                case "submit":
                case "resend":
                case "tokenUpdate":
                case "getcert":
                case "sendPush":
                    break;
                default:
                    return this.Refuse(action, "unknown action");
            }

            byte[] body;
            using (MemoryStream copy = new MemoryStream())
            {
                request.InputStream.CopyTo(copy);
                body = copy.ToArray();
            }
            List<KeyValuePair<string, string>> items;
            List<string> packages;
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.LoadXml(Encoding.UTF8.GetString(SiteCrypto.Decrypt(body, this.siteCert, this.siteKeys.Private)));
                items = doc.SelectNodes("//deviceData/item[@name]").Cast<XmlNode>()
                    .Select(n => new KeyValuePair<string, string>(n.Attributes["name"].Value, n.InnerText)).ToList();
                packages = doc.SelectNodes("//packageData/package").Cast<XmlNode>()
                    .Select(n => "package " + n.SelectSingleNode("name")?.InnerText + " exists=" + n.SelectSingleNode("exists")?.InnerText
                        + " version=" + n.SelectSingleNode("version")?.InnerText).ToList();
            }
            catch (Exception exc)
            {
                return this.Refuse(action, "cannot read the encrypted data (" + exc.Message + ")");
            }
            List<string> sent = items.Select(i => i.Key + "=" + i.Value).Concat(packages).ToList();

            if (action == "sendPush")
            {
                this.Write("sendPush (token " + token + "): " + string.Join(", ", sent));
                return this.SendPush(items);
            }

            string deviceId = items.Where(i => i.Key == "ID").Select(i => i.Value).FirstOrDefault();
            this.Write(action + " from device " + deviceId + " (token " + token + "): " + string.Join(", ", sent));
            if (string.IsNullOrEmpty(deviceId))
            {
                return this.Refuse(action, "no device ID");
            }
            if (action == "submit" || action == "getcert")
            {
                if (!this.IsIssued(token))
                {
                    return this.Refuse(action, "unknown token");
                }
            }
            else
            {
                lock (this.sync)
                {
                    if (!this.devices.ContainsKey(deviceId))
                    {
                        return this.Refuse(action, "unknown device");
                    }
                }
            }

            if (action == "getcert")
            {
                return this.GetCert(deviceId);
            }
            lock (this.sync)
            {
                this.devices[deviceId] = sent;
                if (action == "submit")
                {
                    this.lastDeviceId = deviceId;
                }
            }
            this.Write(action == "submit" ? "device " + deviceId + " registered" : "device " + deviceId + " updated");
            return string.Empty;
        }

        private string Load(string token, string deviceType)
        {
            XmlDocument doc = new XmlDocument();
            XmlElement root = doc.CreateElement("mobilePortal");
            doc.AppendChild(root);
            XmlElement packageCheck = AddElement(AddElement(root, "android", null), "packageCheck", null);
            foreach (string name in this.checks)
            {
                AddElement(packageCheck, "name", name);
            }
            XmlElement devicePolicy = AddElement(root, "devicePolicy", null);
            AddElement(devicePolicy, "enabled", this.policy.Count > 0 ? "1" : "0");
            XmlElement settings = AddElement(devicePolicy, "settings", null);
            foreach (KeyValuePair<string, string> setting in this.policy)
            {
                XmlElement add = AddElement(settings, "add", null);
                add.SetAttribute("key", setting.Key);
                add.SetAttribute("value", setting.Value);
            }
            this.Write("load (token " + token + ", " + deviceType + "): packages [" + string.Join(", ", this.checks)
                + "], policy [" + string.Join(", ", this.policy.Select(p => p.Key + "=" + p.Value)) + "]");
            return doc.OuterXml;
        }

        private string LoadPush(string token, string pushId)
        {
            PendingPush push;
            lock (this.sync)
            {
                this.pushes.TryGetValue(pushId ?? string.Empty, out push);
            }
            if (push == null || push.Token != token)
            {
                this.Write("loadPush " + pushId + " (token " + token + "): no such pending push");
                return string.Empty;
            }
            this.Write("loadPush " + pushId + ": sent its data");
            return JsonSerializer.Serialize(push.Message);
        }

        private string SendPush(List<KeyValuePair<string, string>> items)
        {
            Dictionary<string, string> values = new Dictionary<string, string>();
            foreach (KeyValuePair<string, string> item in items)
            {
                values[item.Key] = item.Value;
            }
            string pushId;
            string magic;
            string code;
            string approve;
            values.TryGetValue("pushId", out pushId);
            values.TryGetValue("pushMagic", out magic);
            values.TryGetValue("code", out code);
            values.TryGetValue("approve", out approve);
            lock (this.sync)
            {
                PendingPush push;
                if (!this.pushes.TryGetValue(pushId ?? string.Empty, out push))
                {
                    return this.Refuse("sendPush", "unknown push " + pushId);
                }
                if (magic != push.Message.Mgc)
                {
                    return this.Refuse("sendPush", "wrong magic for push " + pushId);
                }
                if (approve == "1")
                {
                    long interval = SiteCrypto.CodeInterval(DateTime.UtcNow);
                    if (code != SiteCrypto.SecurityCode(push.DeviceId, interval)
                        && code != SiteCrypto.SecurityCode(push.DeviceId, interval - 1))
                    {
                        return this.Refuse("sendPush", "wrong code for push " + pushId);
                    }
                }
                this.pushes.Remove(pushId);
            }
            this.Write("push " + pushId + (approve == "1" ? " approved" : " denied"));
            return string.Empty;
        }

        private string GetCert(string deviceId)
        {
            AsymmetricCipherKeyPair clientKeys = SiteCrypto.NewKeyPair();
            BcCertificate clientCert = SiteCrypto.IssueCertificate(deviceId, clientKeys.Public, this.caCert, this.caKey);
            byte[] pkcs12 = SiteCrypto.MakePkcs12(deviceId, clientKeys.Private, clientCert, this.caCert);
            this.Write("getcert: client certificate " + SiteCrypto.Thumbprint(clientCert) + " for device " + deviceId);
            XmlDocument doc = new XmlDocument();
            XmlElement response = doc.CreateElement("response");
            doc.AppendChild(response);
            AddElement(response, "cert", Convert.ToBase64String(pkcs12));
            return doc.OuterXml;
        }

        private string Refuse(string action, string why)
        {
            this.Write("refused " + action + ": " + why);
            XmlDocument doc = new XmlDocument();
            XmlElement response = doc.CreateElement("response");
            doc.AppendChild(response);
            AddElement(response, "error", "True");
            AddElement(response, "message", why);
            return doc.OuterXml;
        }

        private sealed class PendingPush
        {
            public string Id;
            public string Token;
            public string DeviceId;
            public PushMessage Message;
        }

        /// <summary>The app's DevicePushMessage, as loadPush sends it.</summary>
        private sealed class PushMessage
        {
            public string Mgc { get; set; }

            public string Ip { get; set; }

            public string IpLocation { get; set; }

            public string IpIsp { get; set; }

            public string User { get; set; }

            public string Browser { get; set; }

            public string Site { get; set; }

            public int Unlock { get; set; }
        }
    }
}
