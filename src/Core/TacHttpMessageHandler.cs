/*
 * An Android HTTP handler whose certificate callback logs every server certificate check. It
 * accepts a TLS connection only when the platform reports no policy errors, so any chain, name or
 * certificate-availability error fails the request.
 */
using Java.Net;
using Xamarin.Android.Net;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;

namespace BelvoVik.Tac.TacMobile.Core
{
    public class TacHttpMessageHandler: AndroidClientHandler
    {
        public TacHttpMessageHandler()
        { 
            ServerCertificateCustomValidationCallback = TacServerCertificateCustomValidationCallback;
        }

        private bool TacServerCertificateCustomValidationCallback(HttpRequestMessage message, X509Certificate2 cert, X509Chain chain, SslPolicyErrors policyError)
        {
            Tracer.WriteLine("TacHttpMessageHandler.TacServerCertificateCustomValidationCallback(). Enter. policyError: " + policyError + ". cert: \"" + cert?.Subject + "\"", TraceLevel.Verbose);
            return policyError == SslPolicyErrors.None;
        }
    }
}
