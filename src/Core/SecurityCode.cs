using System;
using System.Security.Cryptography;
using System.Text;

namespace BelvoVik.Tac.TacMobile.Core
{
    /// <summary>
    /// Represents a security code which a mobile device uses to validate it's owner
    /// </summary>
    public static class SecurityCode
    {
        /// <summary>
        /// Default time a code is valid, in seconds
        /// </summary>
        public const int ValidityPeriodSeconds = 30;

        /// <summary>
        /// Null until Initialize receives a non-empty seed; GetCode then throws, because HMACSHA256
        /// rejects a null key.
        /// </summary>
        private static string _baseSeed;
        private static byte[] _seedBytes;
        private static readonly DateTime UnixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Null or empty clears the seed. Otherwise a suffix is added and the result upper-cased,
        /// so seeds that differ only in case give the same codes. ASCII encoding turns non-ASCII
        /// characters into '?'.
        /// </summary>
        public static void Initialize(string seed)
        {
            if (string.IsNullOrEmpty(seed) == true)
            {
                _baseSeed = null;
                _seedBytes = null;
            }
            else
            {
                _baseSeed = (seed + "TACMOB").ToUpper();
                _seedBytes = Encoding.ASCII.GetBytes(_baseSeed.ToUpper());
            }
        }

        /// <summary>
        /// Returns the code for the current interval, and the seconds left before it rotates
        /// </summary>
        /// <param name="secondsLeft">Seconds until the next code, 1 to ValidityPeriodSeconds</param>
        public static string GetCode(out int secondsLeft)
        {
            DateTime now = DateTime.UtcNow;
            // now is read once, so secondsLeft and the interval come from the same instant. At 65
            // s past epoch: 65 % 30 = 5, so 25 s are left and the interval is 65 / 30 = 2.
            secondsLeft = ValidityPeriodSeconds - (int)((long)(now - UnixEpoch).TotalSeconds % ValidityPeriodSeconds);
            return GetCode(_seedBytes, GetInterval(now));
        }

        private static long GetInterval(DateTime dateTime)
        {
            // The seconds are truncated to long before the division, so this is integer division.
            return (long)(dateTime.ToUniversalTime() - UnixEpoch).TotalSeconds / ValidityPeriodSeconds;
        }

        /// <summary>
        /// Generates a security code based on the given seed and a UTC date/time
        /// </summary>
        /// <param name="secretKey">A client device seed</param>
        /// <param name="timeIndex">UTC date/time in seconds since epoch divided by ValidityPeriodSeconds</param>
        private static string GetCode(byte[] secretKey, long timeIndex)
        {
            using (var hmac = new HMACSHA256(secretKey))
            {
                // The interval is hashed as 8 big-endian bytes whatever the platform's byte order.
                var bigEndianTimeIndex = BitConverter.GetBytes(timeIndex);
                if (BitConverter.IsLittleEndian)
                {
                    Array.Reverse(bigEndianTimeIndex);
                }
                var hmacResult = hmac.ComputeHash(bigEndianTimeIndex);
                // The low nibble of byte 19 gives an offset of 0–15, so offset + 3 stays within
                // the 32-byte digest.
                int offset = hmacResult[19] & 0xf;
                // Masking the top byte with 0x7f keeps the 31-bit result non-negative.
                int result = hmacResult[offset] & 0x7f;
                for (int i = 1; i < 4; i++)
                {
                    result <<= 8;
                    result |= (hmacResult[offset + i] & 0xff);
                }
                // Keeps the last six decimal digits; D6 pads with zeros, so 1234 becomes "001234".
                result %= (int)1e6;
                return result.ToString("D6");
            }
        }
    }
}
