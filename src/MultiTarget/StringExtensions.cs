using System.Security;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using System.Text;

namespace Sage.CloudID.OAuthClient
{
    /// <summary>
    /// Convenient string extensions for various types of string and data manipulation
    /// </summary>
    public static class StringExtensions
    {
        /// <summary>
        /// Base32 alphabet used for encoding base32 strings
        /// </summary>
        private static readonly char[] Base32Alphabet = "abcdefghijklmnopqrstuvwxyz234567".ToCharArray();

        /// <summary>
        /// The default maximum number of hash characters to be returned from
        /// <see cref="GetSHA1(string, bool, int)"/>.
        /// </summary>
        /// <value>The default maximum hash characters.</value>
        private const int DefaultMaximumHashCharacters = 12;

        /// <summary>
        /// Size of the byte inputs processed per base 32 iteration.
        /// </summary>
        /// <value>The base32 input byte size.</value>
        private const int Base32InputByteSize = 8;

        /// <summary>
        /// Size of the byte outputs emitted per base32 iteration.
        /// </summary>
        /// <value>The base32 output byte size.</value>
        private const int Base32OutputByteSize = 5;

        /// <summary>
        /// Returns the input string with all whitespace removed.
        /// </summary>
        /// <param name="value">A string.</param>
        /// <returns>The input string with all whitespace removed</returns>
        public static string StripWhitespace(this string value) {
            // A null value throws ArgumentNullException from Regex.Replace; it is not treated as
            // empty.
            return Regex.Replace(value, @"\s+", "");
        }

        /// <summary>
        /// Returns the MD5 hash for the string.
        /// </summary>
        /// <param name="value">A string.</param>
        /// <returns>The MD5 hash for the string.</returns>
        public static string GetMD5(this string value) {
            // Null hashes the same as "", so both give the same result.
            if (value == null)
                value = string.Empty;

            byte[] hash;
            using (MD5 md5Hash = new MD5CryptoServiceProvider())
                hash = md5Hash.ComputeHash(new UTF8Encoding().GetBytes(value));

            StringBuilder s = new StringBuilder();
            foreach (byte b in hash)
                s.Append(b.ToString("X2"));

            // MD5 gives 16 bytes, which become 32 lowercase hex characters.
            return s.ToString().ToLower();
        }

        /// <summary>
        /// Returns the SHA1 hash for the string. Output is Base32 encoded by default.
        /// </summary>
        /// <param name="value">A string.</param>
        /// <param name="base32Encode"><c>true</c> if output should be Base32 encoded</param>
        /// <param name="maximumHashCharacters">Maximum number of hash characters to be returned.</param>
        /// <returns>The SHA1 hash for the string.</returns>
        public static string GetSHA1(this string value, bool base32Encode = true, int maximumHashCharacters = DefaultMaximumHashCharacters) {
            if (value == null)
                value = string.Empty;

            // Compute SHA-1 hash
            byte[] hash;
            // SHA-1 gives 20 bytes: 160 bits become 32 Base32 characters or 40 hex characters. A
            // maximumHashCharacters value above that length, or below zero, makes Substring throw.
            using (var sha = new SHA1Managed())
                hash = sha.ComputeHash(Encoding.UTF8.GetBytes(value));

            // If base32 encoding is required...
            if (base32Encode)
                return Base32Encode(hash).Substring(0, maximumHashCharacters);

            // Otherwise un-encoded output required...
            var s = new StringBuilder();
            foreach (var b in hash)
                s.Append(b.ToString("X2"));
            // The default 12 keeps the first 12 of the 40 hex characters.
            return s.ToString().ToLower().Substring(0, maximumHashCharacters);
        }

        /// <summary>
        /// Encode a string as Base32
        /// </summary>
        /// <param name="data">Data to encode</param>
        /// <returns>Data as base 32</returns>
        private static string Base32Encode(byte[] data) {
            // i is the current byte and index is the bit offset (0 to 7) where the next 5-bit
            // group starts.
            int i = 0, index = 0;
            var result = new StringBuilder();

            while (i < data.Length) {
                int digit = data[i];

                int next;
                // A group starting past bit 3 runs into the next byte. Example with index 6: keep
                // the low 2 bits (0xFF >> 6 = 0x03), index becomes (6+5)%8 = 3, shift left 3, then
                // OR in the top 3 bits of the next byte (nextDigit >> 5).
                if (index > (Base32InputByteSize - Base32OutputByteSize)) {
                    // Past the last byte the missing bits are zero, and no '=' padding is added.
                    int nextDigit = (i + 1) < data.Length ? data[i + 1] : 0;
                    next = digit & (0xFF >> index);
                    index = (index + Base32OutputByteSize) % Base32InputByteSize;
                    next <<= index;
                    next |= nextDigit >> Base32InputByteSize - index;
                    i++;
                }
                else {
                    // The group fits in this byte. Example with index 0: shift right 3 and mask
                    // 0x1F to keep the top 5 bits.
                    next = (digit >> (Base32InputByteSize - (index + Base32OutputByteSize))) & 0x1F;
                    index = (index + Base32OutputByteSize) % Base32InputByteSize;
                    // Move to the next byte only when the group ends exactly on a byte boundary,
                    // e.g. index 3 gives (3+5)%8 = 0.
                    if (index == 0)
                        i++;
                }

                // next is always 0 to 31, so it stays inside the 32-character lowercase alphabet.
                result.Append(Base32Alphabet[next]);
            }

            return result.ToString();
        }
    }
}
