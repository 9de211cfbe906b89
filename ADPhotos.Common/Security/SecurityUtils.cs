using System;
using System.Security.Cryptography;
using System.Text;

namespace ADPhotos.Common.Security
{
    public static class SecurityUtils
    {
        private static readonly byte[] Key = Convert.FromBase64String("sYfQyMHDZG9UroVkLyLR1hYWV6C9KfvElLdwGmKVpNY=");
        private static readonly byte[] IV = Convert.FromBase64String("e2wWfA1k9rEfpiAONZI3/g==");

        public static string EncryptString(string text)
        {
            using (Aes aes = Aes.Create())
            using (ICryptoTransform encryptor = aes.CreateEncryptor(Key, IV))
            {
                byte[] bytes = Encoding.UTF8.GetBytes(text);
                return Convert.ToBase64String(encryptor.TransformFinalBlock(bytes, 0, bytes.Length));
            }
        }

        public static string DecryptString(string text)
        {
            using (Aes aes = Aes.Create())
            using (ICryptoTransform decryptor = aes.CreateDecryptor(Key, IV))
            {
                byte[] bytes = Convert.FromBase64String(text);
                return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(bytes, 0, bytes.Length));
            }
        }

        public static bool IsBase64Encoded(string text)
        {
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
