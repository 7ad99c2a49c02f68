using System;
using System.Security.Cryptography;
using System.Text;

namespace Cryptographys
{
    /// <summary>
    /// Encrypts the values that the installer writes into Web.config.
    /// </summary>
    public static class Cryptography
    {
        /// <summary>
        /// TripleDES in ECB mode with PKCS7 padding, keyed with the MD5 hash of key; UTF-8 text in,
        /// Base64 out, so the same text and key always give the same result.
        /// </summary>
        public static string Encrypt(string toEncrypt, string key)
        {
            byte[] toEncryptArray = Encoding.UTF8.GetBytes(toEncrypt);
            byte[] keyArray;
            using (MD5CryptoServiceProvider hashmd5 = new MD5CryptoServiceProvider())
            {
                keyArray = hashmd5.ComputeHash(Encoding.UTF8.GetBytes(key));
            }
            using (TripleDESCryptoServiceProvider tdes = new TripleDESCryptoServiceProvider())
            {
                tdes.Key = keyArray;
                tdes.Mode = CipherMode.ECB;
                tdes.Padding = PaddingMode.PKCS7;
                using (ICryptoTransform cTransform = tdes.CreateEncryptor())
                {
                    byte[] resultArray = cTransform.TransformFinalBlock(toEncryptArray, 0, toEncryptArray.Length);
                    return Convert.ToBase64String(resultArray, 0, resultArray.Length);
                }
            }
        }
    }
}
