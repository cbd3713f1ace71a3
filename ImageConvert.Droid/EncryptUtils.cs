/*
 * Encrypts and decrypts strings with DES in CBC mode with PKCS5 padding and carries the ciphertext
 * as Base64 text. The UTF-8 bytes of the key string are both the key and the IV, so the two
 * methods round-trip only with the same key.
 */
using System;
using Java.Lang;
using Android.Util;
using Javax.Crypto;
using System.Text;
using Javax.Crypto.Spec;

namespace ImageConvert.Droid
{

	public class EncryptUtils
	{
        public static string EncryptDES(string encryptString, string encryptKey)
        {
            
            Cipher cipher = Cipher.GetInstance("DES/CBC/PKCS5Padding");

            DESKeySpec desKeySpec = new DESKeySpec(Encoding.UTF8.GetBytes(encryptKey));

            SecretKeyFactory sKeyFactory = SecretKeyFactory.GetInstance("DES");

            ISecretKey secretKey = sKeyFactory.GenerateSecret(desKeySpec);

            // The IV is the key bytes too, so the key must encode to exactly 8 bytes. A 36-char
            // UUID becomes 40 padded bytes, then 56 Base64 chars.
            IvParameterSpec ips = new IvParameterSpec(Encoding.UTF8.GetBytes(encryptKey));
            cipher.Init(CipherMode.EncryptMode, secretKey, ips);

            var encryptedData = cipher.DoFinal(Encoding.UTF8.GetBytes(encryptString));

            var result = System.Convert.ToBase64String(encryptedData);

            return result;
        }

        public static string DecryptDES(string decodeString, string decodeKey)
        {
            IvParameterSpec ivParameterSpec = new IvParameterSpec(Encoding.UTF8.GetBytes(decodeKey));
            
            SecretKeySpec key = new SecretKeySpec(Encoding.UTF8.GetBytes(decodeKey), "DES");

            Cipher cipher = Cipher.GetInstance("DES/CBC/PKCS5Padding");

            cipher.Init(CipherMode.DecryptMode, key, ivParameterSpec);

            var decrypteddata = System.Convert.FromBase64String(decodeString);
            byte[] decrypted = cipher.DoFinal(decrypteddata);

            return Encoding.UTF8.GetString(decrypted);
        }
    }


}
