/*
 * Produces hex digests of a string: SHA-256 over its UTF-8 bytes as uppercase hex, or MD5 over its
 * ASCII bytes as lowercase hex.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace LCLib
{
    /// <summary>
    /// Provides cryptographic methods.
    /// </summary>
    public static class Cryptography
    {
        public static string Sha256Hash(string text)
        {
            // A null or empty input returns an empty string instead of the hash of zero bytes.
            if (!String.IsNullOrEmpty(text))
            {
                using (SHA256Managed sha256 = new SHA256Managed())
                {
                    // BitConverter yields pairs such as "AB-CD-…"; stripping the dashes leaves 64
                    // uppercase hex characters.
                    return BitConverter.ToString(sha256.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", String.Empty);
                }
            }

            return String.Empty;
        }

        /// <summary>
        /// Calculates the MD5 hash.
        /// </summary>
        /// <param name="input">The input.</param>
        /// <returns>
        /// The resulting MD5 hash.
        /// </returns>
        public static string MD5Hash(string input)
        {
            using (MD5 md5 = MD5.Create())
            {
                // ASCII encoding maps every non-ASCII character to '?', so such inputs hash as if
                // they contained question marks.
                byte[] textBytes = Encoding.ASCII.GetBytes(input);
                byte[] res = md5.ComputeHash(textBytes);
                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < res.Length; i++)
                {
                    // "x2" pads each byte to two lowercase digits, e.g. 0x0A becomes "0a", giving
                    // 32 characters in all.
                    sb.Append(res[i].ToString("x2"));
                }

                return sb.ToString();
            }
        }
    }
}
