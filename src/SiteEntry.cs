using System;
using Android.OS;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.Security;
using System.Security.Cryptography;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Linq;
using Newtonsoft.Json;


namespace BelvoVik.Tac.TacMobile
{
    /// <summary>
    /// Contains data from TAC site currently being viewed in TAC Mobile.
    /// </summary>
    internal class SiteEntry : IEquatable<SiteEntry>
    {
        private bool _isNew;
        private string _address;
        private DateTime _approveDateUtc;
        private int _approvePeriod;
        private SiteApproveState _approveState;
        private string _certificate;
        private DateTime _certificateRecheck;
        private string _guid;
        private byte[] _certificateBytes;
        private string _notificationToken;
        private string _certificateHash;

        /// <summary>
        /// Define methods for IEquatable.
        /// </summary>
        /// <param name="other"></param>
        /// <returns></returns>
        public bool Equals(SiteEntry other)
        {
            // An entry never equals null.
            if (other == null)
            {
                return false;
            }

            // Same GUID and address (case-insensitive)
            return (StringComparer.OrdinalIgnoreCase.Equals(Guid, other.Guid) &&
                    StringComparer.OrdinalIgnoreCase.Equals(Address, other.Address));
        }

        /// <summary>
        /// Each entry owns its own policy instance. The reference can't be replaced, but its
        /// contents can still change.
        /// </summary>
        public readonly DevicePolicy CurrentDevicePolicy = new DevicePolicy();

        /// <summary>
        /// Constructor used to instantiate a brand new entry.
        /// </summary>
        public SiteEntry()
        {
            // The parameterless constructor always marks the entry as new.
            _isNew = true;
        }

        /// <summary>
        /// Constructor used to new or old entry.
        /// </summary>
        /// <param name="isNew">True if this is a new entry.</param>
        public SiteEntry(bool isNew)
        {
            _isNew = isNew;
        }

        /// <summary>
        /// Returns true if this is a new entry.
        /// </summary>
        public bool IsNew { get { return _isNew; } }

        /// <summary>
        /// User's device push notification token.
        /// </summary>
        public string NotificationToken
        {
            get { return _notificationToken; }
            set { _notificationToken = value; }
        }

        /// <summary>
        /// Unique TAC site GUID.
        /// </summary>
        public string Guid
        {
            get { return _guid; }
            set { _guid = value; }
        }

        /// <summary>
        /// The last date/time the cert was revalidated.
        /// </summary>
        public DateTime CertificateRecheck
        {
            get { return _certificateRecheck; }
            set { _certificateRecheck = value; }
        }

        /// <summary>
        /// TAC site certificate string.
        /// </summary>
        public string Certificate
        {
            get { return _certificate; }
            set
            {
                _certificate = value;
                // A null or non-Base64 value throws here, outside the try, after _certificate has
                // already been assigned.
                _certificateBytes = Convert.FromBase64String(_certificate);

                // Only a parse failure of the decoded bytes is swallowed. In that case
                // _certificateHash is not updated by this call.
                try
                {
                    var x509cert = new X509Certificate2(_certificateBytes);
                    var bouncyCert = DotNetUtilities.FromX509Certificate(x509cert);

                    // The thumbprint is the hex SHA-1 of the raw certificate bytes. Dashes and
                    // spaces are stripped so hashes compare as plain hex.
                    _certificateHash = x509cert.Thumbprint.Replace("-", "").Replace(" ", "").Trim();
                }
                catch { }
            }
        }

        public string CertificateHash { get { return _certificateHash; } }

        /// <summary>
        /// TAC site certificate in bytes.
        /// </summary>
        public byte[] CertificateBytes { get { return _certificateBytes; } }

        /// <summary>
        /// How this TAC site is approved/allowed.
        /// </summary>
        public SiteApproveState ApproveState
        {
            get { return _approveState; }
            set { _approveState = value; }
        }

        /// <summary>
        /// The last date/time the user approved this site in UTC.
        /// </summary>
        public DateTime ApproveDateUtc
        {
            get { return _approveDateUtc; }
            set { _approveDateUtc = value; }
        }

        /// <summary>
        /// The last date/time the user approved this site.
        /// </summary>
        public DateTime ApproveDate { get { return ApproveDateUtc.ToLocalTime(); } }

        /// <summary>
        /// The number of days this site has been approved for.
        /// </summary>
        public int ApprovePeriod
        {
            get { return _approvePeriod; }
            set { _approvePeriod = value; }
        }

        /// <summary>
        /// IP address or DNS for TAC site; if given it must be without the
        /// protocol or port (i.e. 'https' or ':37020').
        /// </summary>
        public string Address
        {
            get { return _address; }
            set { _address = value; }
        }

        /// <summary>
        /// The full URL representing this site.
        /// </summary>
        public string Url { get; set; }

        /// <summary>
        /// Returns true if approve state is currently still valid.
        /// </summary>
        /// <returns></returns>
        public bool IsValidEntry()
        {
            // Each approval rule is checked against local time. ApprovedToday expires at local
            // midnight after approval. ApprovedPeriod stays valid up to the exact approval moment
            // plus the given days. For example, approved at 10:00 on the 1st with ApprovePeriod 7,
            // it is valid through 10:00 on the 8th. ApprovedPeriod with 0 days lapses right after
            // the approval moment. Any other state is never valid.
            if ((_approveState == SiteApproveState.ApprovedAlways) ||
                (_approveState == SiteApproveState.ApprovedToday && DateTime.Now.Date == ApproveDate.Date) ||
                (_approveState == SiteApproveState.ApprovedPeriod && DateTime.Now <= ApproveDate.AddDays(ApprovePeriod)))
            {
                return true;
            }
            return false;
        }
    }
}
