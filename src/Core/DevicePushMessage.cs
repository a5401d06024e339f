/*
 * Plain settable data holder for a device push message: seven string properties and an integer
 * Unlock, with no logic or validation.
 */
namespace BelvoVik.Tac.TacMobile.Core
{
    public class DevicePushMessage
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
