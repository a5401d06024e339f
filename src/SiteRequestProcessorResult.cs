/*
 * Carries the outcome of processing a site request: a message and an error flag fixed at
 * construction, plus site and certificate details.
 */
using System.Security.Policy;
using System.Security.Cryptography.X509Certificates;

namespace BelvoVik.Tac.TacMobile
{
    internal class SiteRequestProcessorResult
    {
        private readonly bool _isError;
        private readonly string _message;

        public SiteRequestProcessorResult(
                string message,
                bool isError)
        {
            this._isError = isError;
            this._message = message;
        }

        public string Message
        {
            get
            {
                return this._message;
            }
        }

        public bool IsError
        {
            get
            {
                return this._isError;
            }
        }

        /// <summary>
        /// Unlike Message and IsError, these are public writable fields filled in after
        /// construction and null until set.
        /// </summary>
        public string SiteId;
        public string SiteOwner;
        public string SiteCert;
        public string BaseUrl;
        public string SiteHostName;

        public X500DistinguishedName RemoteCertIssuer;
        public X500DistinguishedName RemoteCertSubject;
    }
}
