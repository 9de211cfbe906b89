/*
 * Encrypts and decrypts strings with AES, using the key and IV held in the class, and returns
 * Base64 text. It also tells encrypted values apart from plain ones: IsEncrypted accepts a value
 * only if it is well-formed Base64 and also decrypts without error.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace ADPhotos.Common.Security
{
    public static class SecurityUtils
    {
        private static readonly byte[] Key = Convert.FromBase64String("sYfQyMHDZG9UroVkLyLR1hYWV6C9KfvElLdwGmKVpNY=");
        private static readonly byte[] IV = Convert.FromBase64String("e2wWfA1k9rEfpiAONZI3/g==");

        /// <summary>
        /// The text is UTF-8 encoded first. Aes.Create defaults to CBC with PKCS7 padding, so the
        /// output fills whole 16-byte blocks, e.g. 5 bytes of text give 16 bytes, which is 24
        /// Base64 characters.
        /// </summary>
        public static string EncryptString(string text) => Convert.ToBase64String(Transform(Encoding.UTF8.GetBytes(text), true));

        public static string DecryptString(string text) => Encoding.UTF8.GetString(Transform(Convert.FromBase64String(text), false));

        private static byte[] Transform(byte[] bytes, bool encrypt)
        {
            using (Aes aes = Aes.Create())
            using (ICryptoTransform transform = encrypt ? aes.CreateEncryptor(Key, IV) : aes.CreateDecryptor(Key, IV))
            {
                return transform.TransformFinalBlock(bytes, 0, bytes.Length);
            }
        }

        // A plain password can be Base64 too.
        public static bool IsEncrypted(string text)
        {
            // The Base64 check runs first so ordinary text is rejected cheaply. A plain password
            // that happens to be valid Base64 is then tried as ciphertext, and a padding or length
            // failure marks it as plain.
            if (!IsBase64Encoded(text))
                return false;
            try
            {
                DecryptString(text);
                return true;
            }
            catch (Exception) // Mono throws ArgumentException for a length that is not whole blocks
            {
                return false;
            }
        }

        public static bool IsBase64Encoded(string text)
        {
            // Padded Base64 is a multiple of four characters long, so any other length fails at
            // once; null or empty counts as not encoded.
            if (string.IsNullOrEmpty(text) || text.Length % 4 != 0)
                return false;
            try
            {
                Convert.FromBase64String(text);
                return true;
            }
            catch (FormatException)
            {
                return false;
            }
        }
    }
}
