using System;
using System.IO;

namespace BelvoVik.Tac.TacMobile.Core
{
    /// <summary>
    /// Ascii85 decoding of link signatures: '!'..'u' digits in groups of five, 'z' for four zero
    /// bytes, optional "&lt;~" "~&gt;" delimiters; whitespace is ignored.
    /// </summary>
    public static class Ascii85
    {
        private static readonly uint[] Powers = { 85 * 85 * 85 * 85, 85 * 85 * 85, 85 * 85, 85, 1 };

        /// <summary>
        /// Decodes the text; throws FormatException for a character outside the alphabet, a 'z'
        /// inside a group, a group over 2^32 - 1 or a final group of one character.
        /// </summary>
        public static byte[] Decode(string text)
        {
            if (text == null)
            {
                throw new ArgumentNullException(nameof(text));
            }

            string data = text.Trim();
            if (data.StartsWith("<~", StringComparison.Ordinal))
            {
                data = data.Substring(2);
            }

            if (data.EndsWith("~>", StringComparison.Ordinal))
            {
                data = data.Substring(0, data.Length - 2);
            }

            using (MemoryStream result = new MemoryStream())
            {
                char[] group = new char[5];
                int count = 0;
                foreach (char c in data)
                {
                    if (char.IsWhiteSpace(c))
                    {
                        continue;
                    }

                    if (c == 'z' && count == 0)
                    {
                        result.Write(new byte[4], 0, 4);
                        continue;
                    }

                    if (c < '!' || c > 'u')
                    {
                        throw new FormatException("Invalid Ascii85 character: '" + c + "'.");
                    }

                    group[count++] = c;
                    if (count == 5)
                    {
                        WriteGroup(result, group, 4);
                        count = 0;
                    }
                }

                if (count == 1)
                {
                    throw new FormatException("Ascii85 data ends with a single character.");
                }

                if (count > 1)
                {
                    // A partial group is padded with 'u' and gives one byte less than its length.
                    for (int i = count; i < 5; i++)
                    {
                        group[i] = 'u';
                    }

                    WriteGroup(result, group, count - 1);
                }

                return result.ToArray();
            }
        }

        private static void WriteGroup(Stream output, char[] group, int byteCount)
        {
            ulong value = 0;
            for (int i = 0; i < 5; i++)
            {
                value += (ulong)(group[i] - '!') * Powers[i];
            }

            if (value > uint.MaxValue)
            {
                throw new FormatException("Ascii85 group is out of range.");
            }

            for (int i = 0; i < byteCount; i++)
            {
                output.WriteByte((byte)(value >> (24 - 8 * i)));
            }
        }
    }
}
