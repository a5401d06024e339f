// Part of the Android stand-in: what the phone keeps between starts (screen lock, key store,
// permissions, device admins, encryption, FCM token, MDM restrictions, installed apps), saved
// as device.json in the data folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace StandIn
{
    public sealed class DeviceState
    {
        private static readonly JsonSerializerOptions Options = new JsonSerializerOptions { IncludeFields = true, WriteIndented = true };

        /// <summary>The screen lock's password; null when the phone has no lock.</summary>
        public string LockPassword;

        /// <summary>Counts removals of the screen lock; keys made under an older lock are invalid.</summary>
        public int LockEpoch;

        /// <summary>When the user last proved the screen lock (setting it or confirming it).</summary>
        public DateTime LastAuthentication;

        public Dictionary<string, StoredKey> Keys = new Dictionary<string, StoredKey>();

        public List<string> GrantedPermissions = new List<string>();

        /// <summary>Active device admins by receiver class name, with what each requires.</summary>
        public Dictionary<string, AdminPolicy> Admins = new Dictionary<string, AdminPolicy>();

        public bool EncryptionActive;

        public string FcmToken;

        public Dictionary<string, string> Restrictions = new Dictionary<string, string>();

        /// <summary>Other apps by package: version and the URL scheme each opens.</summary>
        public Dictionary<string, InstalledApp> Apps = new Dictionary<string, InstalledApp>();

        public List<string> NotificationChannels = new List<string>();

        internal static DeviceState Load(string path)
        {
            return File.Exists(path) ? JsonSerializer.Deserialize<DeviceState>(File.ReadAllText(path), Options) : new DeviceState();
        }

        internal void Save(string path)
        {
            File.WriteAllText(path, JsonSerializer.Serialize(this, Options));
        }
    }

    /// <summary>A key of the Android key store.</summary>
    public sealed class StoredKey : Java.Security.IKey
    {
        public byte[] Bytes;
        public bool AuthenticationRequired;
        public int ValiditySeconds;
        public int LockEpoch;
    }

    public sealed class AdminPolicy
    {
        public int PasswordQuality;
        public int PasswordMinimumLength;
        public bool StorageEncryption;
        public long MaximumTimeToLock;
    }

    public sealed class InstalledApp
    {
        public string Version;
        public string Scheme;
    }
}
