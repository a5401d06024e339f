/*
 * Holds a target URL and a fallback URL, both fixed at construction, and formats them briefly for
 * logging.
 */
namespace BelvoVik.Tac.TacMobile
{
    public class AppUrl
    {
        public AppUrl(string targetUrl, string fallbackUrl)
        {
            _targetUrl = targetUrl;
            _fallbackUrl = fallbackUrl;
        }

        public string TargetUrl => _targetUrl;

        public string FallbackUrl => _fallbackUrl;

        public override string ToString()
        {
            return "AppUrl {TU: \"" + TargetUrl + "\", FU: \"" + FallbackUrl + "\"}";
        }

        private string _targetUrl;

        private string _fallbackUrl;
    }
}
