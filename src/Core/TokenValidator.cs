using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace BelvoVik.Tac.TacMobile.Core
{
    /// <summary>
    /// An HMAC_MD5-based one-time token validator
    /// </summary>
    public class TokenValidator
    {
        /// <summary>
        /// Its ASCII bytes are the HMAC-MD5 key.
        /// </summary>
        private readonly string _baseKey;

        /// <summary>
        /// A null or empty key throws.
        /// </summary>
        public TokenValidator(string baseKey)
        {
            if (string.IsNullOrEmpty(baseKey))
            {
                throw new ArgumentOutOfRangeException(nameof(baseKey));
                
            }
            else
            {
                _baseKey = baseKey;
            }
        }

        /// <summary>
        /// Validates a token
        /// </summary>
        /// <param name="token">Base-16 encoded string-digest + checksum</param>
        /// <returns>True for a valid token, false otherwise</returns>
        public bool IsTokenValid(string token)
        {
            if (string.IsNullOrEmpty(token))
            {
                return false;
            }

            // Surrounding whitespace and letter case do not affect validation.
            string tokenToUpper = token.Trim().ToUpper();

            if (string.IsNullOrEmpty(tokenToUpper))
            {
                return false;
            }

            // The token should be equal to hexlified string-digest + checksum, so length must be divisible by 2
            if (tokenToUpper.Length == 0 || (tokenToUpper.Length % 2 != 0))
            {
                return false;
            }

            byte[] tokenAsBytes = new byte[tokenToUpper.Length / 2];

            for (int n = 0; n != tokenAsBytes.Length; n++)
            {
                string twoChars = tokenToUpper.Substring(n * 2, 2);
                try
                {
                    // Each pair is parsed as hex; any non-hex pair rejects the token. A pair may
                    // contain a space, as in " A".
                    tokenAsBytes[n] = Byte.Parse(twoChars, NumberStyles.AllowHexSpecifier | NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite, CultureInfo.InvariantCulture);
                }
                catch
                { 
                    return false;
                }
            }

            // Should have a prefix of 2 random chars and chk_token bytes (chk_token = [ dbHASH[0], dbHASH[7], dbHASH[15] ])
            if (tokenAsBytes.Length < 5)
            {
                return false;
            }
        
            using (var hash = new HMACMD5(Encoding.ASCII.GetBytes(_baseKey)))
            {
                // Only the two prefix bytes are hashed. Bytes 2–4 must equal digest bytes 0, 7 and
                // 15, and bytes after index 4 are not checked.
                byte[] dbHash = hash.ComputeHash(tokenAsBytes, 0, 2);

                // The MD5 digest is 16 bytes, so only tokens of 5 to 15 bytes (10 to 30 hex
                // characters) can pass.
                if(dbHash is null || dbHash.Length <= tokenAsBytes.Length)
                {
                    return false;
                }

                if(tokenAsBytes[2] == dbHash[0] && tokenAsBytes[3] == dbHash[7] && tokenAsBytes[4] == dbHash[15])
                {
                    return true;
                }
            }

            return false;
        }
    }
}
