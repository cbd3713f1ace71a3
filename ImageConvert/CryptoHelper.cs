/*
 * Encrypts and decrypts strings with DES, using one fixed key and IV held in static fields, and
 * carries the ciphertext as Base64 text. The public one-argument methods pass those fields to
 * private overloads that take the key and IV explicitly. Encrypt turns UTF-8 bytes into ciphertext
 * through a CryptoStream over memory and Base64-encodes the result. Decrypt undoes each of those
 * steps in reverse order.
 */
using System.Security.Cryptography;
using System.IO;
using System.Text;

namespace ImageConvert
{
    /// <summary>
    /// DESCryptoHelper DES加密解密
    /// </summary>
    public class CryptoHelper
    {
        /// <summary>
        /// DES needs an 8-byte key and an 8-byte IV; each literal here is 8 ASCII characters, so
        /// UTF-8 yields exactly 8 bytes.
        /// </summary>
        private static byte[] deIV = Encoding.UTF8.GetBytes("IV_PLHDR");
        private static byte[] deKey = Encoding.UTF8.GetBytes("KEYPLHDR");

        /// <summary>
        /// 加密
        /// </summary>
        public static string Encrypt(string encryptString)
        {
            return Encrypt(encryptString, deKey, deIV);
        }

        private static string Encrypt(string encryptString, byte[] deKey, byte[] deIV)
        {
            MemoryStream mStream = new MemoryStream();
            DESCryptoServiceProvider dCSP = new DESCryptoServiceProvider();

            CryptoStream cStream = new CryptoStream(mStream, dCSP.CreateEncryptor(deKey, deIV), CryptoStreamMode.Write);
            byte[] toEncryptArray = Encoding.UTF8.GetBytes(encryptString);
            cStream.Write(toEncryptArray, 0, toEncryptArray.Length);
            // FlushFinalBlock pads and writes the last block; without it the final bytes would be
            // missing from mStream and the Base64 text would not decrypt.
            cStream.FlushFinalBlock();
            return System.Convert.ToBase64String(mStream.ToArray());
        }

        /// <summary>
        /// 解密
        /// </summary>
        public static string Decrypt(string decryptString)
        {
            return Decrypt(decryptString, deKey, deIV);
        }


        private static string Decrypt(string decryptString, byte[] deKey, byte[] deIV)
        {
            MemoryStream mStream = new MemoryStream();
            // Non-Base64 input throws FormatException here; a wrong key or altered data typically
            // makes FlushFinalBlock throw CryptographicException on bad padding.
            byte[] toEncryptArray = System.Convert.FromBase64String(decryptString);
            using (DESCryptoServiceProvider dCSP = new DESCryptoServiceProvider())
            using (ICryptoTransform transform = dCSP.CreateDecryptor(deKey, deIV))
            using (CryptoStream cStream = new CryptoStream(mStream, transform, CryptoStreamMode.Write))
            {
                cStream.Write(toEncryptArray, 0, toEncryptArray.Length);
                cStream.FlushFinalBlock();
                // The plaintext is read from mStream before the using blocks dispose the streams.
                return Encoding.UTF8.GetString(mStream.ToArray());
            }
        }
    }
}
