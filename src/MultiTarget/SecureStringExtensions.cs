using System;
using System.Runtime.InteropServices;
using System.Security;

namespace Sage.CloudID.OAuthClient
{
    /// <summary>
    /// Secure string extension methods to enable storage of sensitive data (e.g. authorisation
    /// tokens) withing an encrypted string format
    /// </summary>
    public static class SecureStringExtensions
    {
        /// <summary>
        /// Convert a String containing sensitive data (e.g. authorisation tokens)
        /// to a SecureString containing encrypted data.
        /// </summary>
        /// <param name="source">Source string data</param>
        /// <returns>
        /// Null if source string is empty or whitespace only, SecureString
        /// containg sensitive data otherwise
        /// </returns>
        public static SecureString ToSecureString(this string source) {
            // Whitespace-only input returns null rather than an empty SecureString, so " " does
            // not round-trip.
            if (string.IsNullOrWhiteSpace(source))
                return null;

            var secureString = new SecureString();
            foreach (var c in source)
                secureString.AppendChar(c);

            // Once read-only, any later AppendChar throws.
            secureString.MakeReadOnly();
            return secureString;
        }

        /// <summary>
        /// Convert a SecureString containing sensitive data to a String.
        /// </summary>
        /// <param name="source">Source secure string</param>
        /// <returns>The supplied SecureString in decrypted form</returns>
        public static string FromSecureString(this SecureString source) {
            if (source == null)
                return null;

            // The pointer starts at Zero so the finally block has a defined value if marshalling
            // throws.
            IntPtr ptr = IntPtr.Zero;
            try {
                ptr = Marshal.SecureStringToGlobalAllocUnicode(source);
                return Marshal.PtrToStringUni(ptr);
            }
            finally {
                // Zeroes the unmanaged plaintext copy before freeing it. The returned managed
                // string is still plaintext.
                Marshal.ZeroFreeGlobalAllocUnicode(ptr);
            }
        }
    }
}
