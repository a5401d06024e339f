namespace BelvoVik.Tac.TacMobile
{
    using Core;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Security.Cryptography.X509Certificates;
    using System.Text;
    using System.Xml;

    /// <summary>
    /// Portal database entry management.
    /// </summary>
    static class SiteDataManager
    {
        /// <summary>
        /// Global locking mechanism.
        /// </summary>
        private static readonly object SyncRoot = new object();

        /// <summary>
        /// Path to database.
        /// </summary>
        private static readonly string _dataFilePath = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal), @"sites.xml");

        /// <summary>
        /// Comparator for managing database sites.
        /// </summary>
        private static PortalEntryComparer _comparer = new PortalEntryComparer();

        /// <summary>
        /// Sort list of sites (mutable) for view. 
        /// </summary>
        public static List<SiteEntry> SortForView(List<SiteEntry> data)
        {
            // The list is sorted in place, and the same instance is returned.
            data.Sort(_comparer);
            return data;
        }

        /// <summary>
        /// Load site by GUID.
        /// </summary>
        public static SiteEntry LoadByGuid(string guid)
        {
            // A null or empty GUID returns null without reading the file.
            if (string.IsNullOrEmpty(guid))
            {
                return null;
            }

            foreach (SiteEntry portal in LoadSites())
            {
                // Matching ignores case, unlike the exact matches in PortalsFragment.
                if (System.StringComparer.OrdinalIgnoreCase.Equals(portal.Guid, guid))
                {
                    return portal;
                }
            }

            return null;
        }

        /// <summary>
        /// Load list of sites from file system.
        /// </summary>
        public static List<SiteEntry> LoadSites()
        {
            // Nothing is being rendered unless we have a username selected.
            string selectedUserAccount = "0";

            // Ensure user selected.
            if (string.IsNullOrEmpty(selectedUserAccount))
            {
                // The account ID is fixed at "0", so this throw is never reached as written.
                throw new InvalidOperationException("Unable to retrieve current user unique ID.");
            }

            lock (SyncRoot)
            {
                var results = new List<SiteEntry>();

                // Ensure database file exists.
                if (!File.Exists(_dataFilePath))
                {
                    // A missing file is created as an empty root and treated as no sites.
                    CreateDefaultDataFile();
                    return results;
                }

                // Load database file.
                var file = new XmlDocument();
                // With no resolver, external entities and DTDs are not fetched while loading.
                file.XmlResolver = null;
                file.Load(_dataFilePath);

                // Loop user's accounts from DB.
                var certs = new List<X509Certificate2>();
                foreach (XmlNode accountNode in file.SelectNodes("//root/users/user"))
                {
                    if (System.StringComparer.OrdinalIgnoreCase.Equals(accountNode.SelectSingleNode("id").InnerText, selectedUserAccount))
                    {
                        // Loop site from database.
                        foreach (XmlNode siteNode in accountNode.SelectNodes("sites/site"))
                        {
                            var portalEntry = new SiteEntry();
                            portalEntry.Address = siteNode.SelectSingleNode("address").InnerText;
                            portalEntry.Guid = siteNode.SelectSingleNode("guid").InnerText;
                            portalEntry.Url = siteNode.SelectSingleNode("url").InnerText;
                            // Parse followed by ToUniversalTime converts a stored local or offset
                            // time to UTC. A missing element or bad text throws out of LoadSites.
                            portalEntry.ApproveDateUtc = DateTime.Parse(siteNode.SelectSingleNode("approveDate").InnerText).ToUniversalTime();
                            portalEntry.ApproveState = (SiteApproveState)int.Parse(siteNode.SelectSingleNode("approveState").InnerText);
                            portalEntry.ApprovePeriod = int.Parse(siteNode.SelectSingleNode("approvePeriod").InnerText);
                            portalEntry.Certificate = siteNode.SelectSingleNode("cert").InnerText;
                            portalEntry.CertificateRecheck = DateTime.Parse(siteNode.SelectSingleNode("certRecheck").InnerText);

                            var notificationTokenNode = siteNode.SelectSingleNode("notificationToken");
                            // notificationToken is the only optional element. Every other missing
                            // element throws a NullReferenceException.
                            portalEntry.NotificationToken = notificationTokenNode == null ? null : notificationTokenNode.InnerText;

                            // Verify certificate chain: site -> TAC CA -> Root CA.
                            bool chainIsVerified = true;
                            certs.Clear();
                            certs.Add(new X509Certificate2(portalEntry.CertificateBytes));
                            certs.Add(SiteRequestProcessor.TacCaCert);
                            certs.Add(SiteRequestProcessor.RootCaCert);
                            // The chain is site → TAC CA → root CA. The last certificate is
                            // checked against its own key, which proves the root is self-signed.
                            // Any failed signature skips the site without saving that change.
                            for (int x = 0; x < certs.Count; x++)
                            {
                                var cert = Org.BouncyCastle.Security.DotNetUtilities.FromX509Certificate(certs[x]);
                                var parentCert = Org.BouncyCastle.Security.DotNetUtilities.FromX509Certificate(x + 1 < certs.Count ? certs[x + 1] : certs[x]);
                                try
                                {
                                    cert.Verify(parentCert.GetPublicKey());
                                }
                                catch
                                {
                                    chainIsVerified = false;
                                    break;
                                }
                            }

                            if (!chainIsVerified)
                            {
                                // The unverified site is left out of the results. Because each
                                // save writes the loaded list, it is also dropped from the file on
                                // the next save.
                                continue;
                            }

                            results.Add(portalEntry);
                        }
                    }
                }

                return results;
            }
        }

        /// <summary>
        /// Delete portal by address and GUID.
        /// </summary>
        /// <param name="siteAddress">Site address.</param>
        /// <param name="siteGuid">Site GUID.</param>
        public static void DeleteSite(string siteAddress, string siteGuid)
        {
            // SyncRoot is reentrant for the same thread, so the nested LoadSites and SaveSites
            // calls do not deadlock.
            lock (SyncRoot)
            {
                List<SiteEntry> sites = LoadSites();
                for (int x = 0; x < sites.Count; x++)
                {
                    if (System.StringComparer.OrdinalIgnoreCase.Equals(sites[x].Address, siteAddress) && System.StringComparer.OrdinalIgnoreCase.Equals(sites[x].Guid, siteGuid))
                    {
                        sites.RemoveAt(x);
                        // The index steps back after removal so the next element isn't skipped.
                        // This removes every duplicate match.
                        x--;
                    }
                }

                SaveSites(sites);
            }
        }

        /// <summary>
        /// Update data file with update action.
        /// </summary>
        /// <param name="updateAction">Update logic.</param>
        public static void Update(Action<SiteEntry> updateAction)
        {
            lock (SyncRoot)
            {
                List<SiteEntry> sites = LoadSites();
                foreach (SiteEntry portalEntry in sites)
                {
                    // The action mutates entries in place, and the whole list is saved afterwards.
                    updateAction.Invoke(portalEntry);
                }

                SaveSites(sites);
            }
        }

        /// <summary>
        /// Add new site to context.
        /// </summary>
        /// <param name="siteUrl">Site URL.</param>
        /// <param name="siteAddress">Site address.</param>
        /// <param name="state">Site approve state.</param>
        /// <param name="allowPeriod">Site approve state period.</param>
        /// <param name="siteGuid">Site GUID.</param>
        /// <param name="siteCert">Site certificate.</param>
        /// <param name="isUpdate">Is update.</param>
        public static void AddNewSite(string siteUrl, string siteAddress, SiteApproveState state, int allowPeriod, string siteGuid, string siteCert, bool isUpdate)
        {
            if (string.IsNullOrEmpty(siteGuid) || string.IsNullOrEmpty(siteCert))
            {
                // Invalid data is logged and not stored: a site without a certificate would make
                // every later load fail.
                Tracer.WriteLine("SiteDataManager.AddNewSite(). Invalid data. siteGuid: \"" + siteGuid + "\". siteCert: \"" + siteCert + "\". isUpdate: " + isUpdate + ".", TraceLevel.Warning);

                return;
            }

            lock (SyncRoot)
            {
                string sourceUrl = siteAddress;
                // A trailing slash is added only for the lookup, to the stored address as well.
                // New entries store the address exactly as given.
                if (!sourceUrl.EndsWith("/"))
                {
                    sourceUrl += "/";
                }

                List<SiteEntry> sites = LoadSites();

                // Check to see if we have an existing call to update, or if this is initial site add.
                SiteEntry sourceEntry = null;
                bool foundSite = false;
                foreach (SiteEntry portalEntry in sites)
                {
                    if (System.StringComparer.OrdinalIgnoreCase.Equals(portalEntry.Address.TrimEnd('/') + "/", sourceUrl))
                    {
                        sourceEntry = portalEntry;
                        foundSite = true;
                        break;
                    }
                }

                // New entries must be actionable by user, call from portal page or similar action. Otherwise this is a passive show/hide of app on
                // page refresh. User must interact for registration.
                if (!foundSite && !isUpdate)
                {
                    // A new site is only recorded for an explicit user decision. Calls with other
                    // states and no existing entry leave the list unchanged, apart from the
                    // rewrite.
                    if (state == SiteApproveState.ApprovedAlways || state == SiteApproveState.ApprovedPeriod || state == SiteApproveState.ApprovedToday || state == SiteApproveState.BlockedPermanently)
                    {
                        sourceEntry = new SiteEntry();
                        sourceEntry.Address = siteAddress;
                        sites.Add(sourceEntry);
                    }
                }

                // Update existing entry data.
                if (sourceEntry != null)
                {
                    if (!isUpdate)
                    {
                        // Updates keep the user's original approval. Only a non-update call resets
                        // the state, period and approval time.
                        sourceEntry.ApproveState = state;
                        sourceEntry.ApprovePeriod = allowPeriod;
                        sourceEntry.ApproveDateUtc = DateTime.UtcNow;
                    }

                    sourceEntry.Url = siteUrl;
                    sourceEntry.Certificate = siteCert;
                    sourceEntry.Guid = siteGuid;
                }

                SaveSites(sites);
            }
        }

        /// <summary>
        /// Save sites to database.
        /// </summary>
        private static void SaveSites(List<SiteEntry> sites)
        {
            // Nothing is being rendered unless we have a username selected.
            string selectedUserAccount = "0";

            // Ensure user selected.
            if (string.IsNullOrEmpty(selectedUserAccount))
            {
                throw new InvalidOperationException("Unable to retrieve current user unique ID.");
            }

            lock (SyncRoot)
            {
                // Create database if required.
                if (!File.Exists(_dataFilePath))
                {
                    CreateDefaultDataFile();
                }

                // Load database file.
                var file = new XmlDocument();
                file.XmlResolver = null;
                file.Load(_dataFilePath);
                var usersNode = file.SelectSingleNode("//root/users");

                // Create document root if not present.
                if (usersNode == null)
                {
                    // A file without root/users (such as the default "<root />") is replaced in
                    // memory with a fresh skeleton.
                    file.LoadXml("<root><users /></root>");
                    usersNode = file.SelectSingleNode("//root/users");
                }

                // Grab existing user's node, or create new one.
                XmlNode userNode = null;
                foreach (XmlNode check in usersNode.SelectNodes("user"))
                {
                    if (System.StringComparer.OrdinalIgnoreCase.Equals(check.SelectSingleNode("id").InnerText, selectedUserAccount))
                    {
                        userNode = check;
                        break;
                    }
                }

                if (userNode == null)
                {
                    // The new user element gets its id child from the XML fragment written below.
                    userNode = file.CreateElement("user");
                    usersNode.AppendChild(userNode);
                }

                var recordedAddresses = new List<string>();

                // Render this XML fragment encoded in UTF-8 by hand. For whatever reason when saving this document using File.WriteAllText() if the user has a certificate
                // from a non-English test site (例えば: 日本語), then the user won't be able to open or load the file. The encoding gets corrupted somewhere, and I don't know
                // why. By doing this by hand we will ensure the encoding is UTF-8 no-bom and that we can handle all languages.
                using (var ms = new MemoryStream())
                {
                    // UTF-8 without a BOM. The bytes are decoded back into a string for InnerXml,
                    // so no BOM may end up in the markup.
                    using (var writer = new XmlTextWriter(ms, new UTF8Encoding(false)))
                    {
                        // Add user and start sites
                        writer.WriteElementString("id", string.Empty, selectedUserAccount);
                        writer.WriteStartElement("sites");

                        foreach (SiteEntry portalEntry in sites)
                        {
                            // Do not record duplicate addresses.
                            if (!string.IsNullOrEmpty(portalEntry.Address))
                            {
                                // The list is kept sorted so BinarySearch works. A hit means the
                                // address is already written, so the later entry is dropped and
                                // the first one wins. A miss returns the complement of the insert
                                // position.
                                int index = recordedAddresses.BinarySearch(portalEntry.Address, StringComparer.OrdinalIgnoreCase);
                                if (index > -1)
                                {
                                    continue;
                                }

                                recordedAddresses.Insert(~index, portalEntry.Address);
                            }

                            // Create sites data.
                            writer.WriteStartElement("site");
                            writer.WriteElementString("guid", string.Empty, portalEntry.Guid);
                            writer.WriteElementString("address", string.Empty, portalEntry.Address);
                            writer.WriteElementString("url", string.Empty, portalEntry.Url);
                            writer.WriteElementString("notificationToken", string.Empty, portalEntry.NotificationToken);
                            // Written from ApproveDate in round-trip "O" format. LoadSites reads
                            // it back with DateTime.Parse.
                            writer.WriteElementString("approveDate", string.Empty, portalEntry.ApproveDate.ToString("O"));
                            writer.WriteElementString("approveState", string.Empty, ((int)portalEntry.ApproveState).ToString());
                            writer.WriteElementString("approvePeriod", string.Empty, portalEntry.ApprovePeriod.ToString());
                            writer.WriteStartElement("cert");
                            // The certificate is written as CDATA so its text is stored unescaped.
                            writer.WriteCData(portalEntry.Certificate);
                            writer.WriteEndElement();
                            writer.WriteElementString("certRecheck", string.Empty, portalEntry.CertificateRecheck.ToString("O"));
                            writer.WriteEndElement();
                        }

                        // Close sites node.
                        writer.WriteEndElement();
                        writer.Flush();
                    }

                    // This replaces all of the user element's children, so sites left out of the
                    // list are deleted.
                    userNode.InnerXml = Encoding.UTF8.GetString(ms.ToArray());
                }

                // Write file.
                file.Save(_dataFilePath);
            }
        }

        /// <summary>
        /// Create initial data file.
        /// </summary>
        private static void CreateDefaultDataFile()
        {
            // Overwrites unconditionally. Callers only call it when the file is missing.
            File.WriteAllText(_dataFilePath, "<root />");
        }

        /// <summary>
        /// Sort entries based on their configured state and their coded name.
        /// </summary>
        private class PortalEntryComparer : IComparer<SiteEntry>
        {
            /// <summary>
            /// Compare site based on their state and coded place.
            /// </summary>
            public int Compare(SiteEntry x, SiteEntry y)
            {
                if (x.ApproveState == y.ApproveState)
                {
                    // Within the same state, sites sort by culture-sensitive address comparison. A
                    // null Address throws.
                    return x.Address.CompareTo(y.Address);
                }

                if (x.ApproveState == SiteApproveState.ApprovedAlways)
                {
                    // Whichever site is ApprovedAlways sorts first. Other differing states sort by
                    // their value.
                    return -1;
                }

                return y.ApproveState == SiteApproveState.ApprovedAlways ? 1 : x.ApproveState.CompareTo(y.ApproveState);
            }
        }
    }
}
