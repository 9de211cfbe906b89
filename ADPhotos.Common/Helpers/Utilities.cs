/*
 * Licence check and schedule-file streams. ValidateLicenseOffline loads License.xml from the
 * configuration folder and checks its signature against the embedded RSA public key. The two
 * stream properties open Schedules.xml for reading or for writing, with sharing modes that let one
 * reader and one writer have the file open at the same time.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;

namespace ADPhotos.Common.Helpers
{
    public static class Utilities
    {
        // The product's public key; licences are signed elsewhere and no private key is kept here.
        private const string PublicKey = "<RSAKeyValue><Modulus>43oitU/DogaoKKnWeg9CbYBGS3vjnRbhEPknTIAz5j5h/gcsVVKQUlQ1bKgQP+34zZPPNVxRgs8n2kYBtr/HFqtTsWT/H7EMTtWb+GINN16dqFcpZ986Ej07BgLyFjrXsEW1wTacaRgHaj6+SY5fACzeohEn/yZRpWZjp4U7rzRAt4JXvUKvNhBffuX7/Q1Lw3H1OM1g6z3Ycq92mAo0orQOezLrAd0j0udzRVhpDByluJf8Ng4cxdLnnW+zIp07etjIjLwxWDgyYlgpm968aR3TSdyRCVn35jBd5S/gxhGnPQ9LDmKT0LQsVOiJunnXfSBmhHly1DiO3LKnnJK2Fw==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        public static bool IsFullVersion { get; set; }

        /// <summary>
        /// True only for a License.xml whose Signature is the RSA SHA-256 signature of its Name.
        /// </summary>
        public static bool ValidateLicenseOffline()
        {
            try
            {
                XElement license = XElement.Load(Path.Combine(CommonLib.ConfigurationFolderPath, "License.xml"));
                using (var rsa = new RSACryptoServiceProvider())
                {
                    rsa.FromXmlString(PublicKey);
                    // Any failure, such as a missing file, a missing Name or Signature element or
                    // bad Base64, lands in the catch and gives false instead of an exception.
                    return rsa.VerifyData(Encoding.UTF8.GetBytes((string)license.Element("Name")), "SHA256",
                        Convert.FromBase64String((string)license.Element("Signature")));
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Each get opens a new stream that the caller must dispose; FileMode.Open throws if
        /// Schedules.xml does not exist.
        /// </summary>
        public static FileStream ScheduleReadFileStream =>
            new FileStream(CommonLib.ScheduleXmlFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);

        public static FileStream ScheduleWriteFileStream
        {
            get
            {
                // The folder is created first because FileMode.Create makes the file but not its
                // directory. Create also truncates an existing file.
                Directory.CreateDirectory(CommonLib.ConfigurationFolderPath);
                return new FileStream(CommonLib.ScheduleXmlFilePath, FileMode.Create, FileAccess.Write, FileShare.Read);
            }
        }
    }
}
