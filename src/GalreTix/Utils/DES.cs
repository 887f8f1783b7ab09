/*
 * Encrypts and decrypts strings with DES in ECB mode and returns Base64 text. The key string's
 * ASCII bytes serve as both key and IV, and ECB ignores the IV. DES needs exactly 8 key bytes; any
 * other length makes creating the transform throw, which is caught, printed to the console and
 * returned as an empty string. Padding is the provider's default, PKCS7.
 */
using System;
using System.Security.Cryptography;
using System.IO;
using System.Text;

namespace GalreTix.Utils
{
    public static class DES
    {
        /// <summary>
        /// A null or empty key throws before the try, and every later error yields an empty string.
        /// </summary>
        public static string EncryptECB(string orginalstr, string key = "CHANGEME")
        {
            if (string.IsNullOrEmpty(key))
                throw new ArgumentNullException("  No Key For Encryption\n");

            byte[] keyArray = ASCIIEncoding.ASCII.GetBytes(key);
            string encryptStr = string.Empty;

            try
            {
                if (string.IsNullOrEmpty(orginalstr))
                    throw new ArgumentNullException("  No String For Encryption\n");
                DESCryptoServiceProvider des = new DESCryptoServiceProvider();
                des.Mode = CipherMode.ECB;

                MemoryStream ms = new MemoryStream();
                CryptoStream cs = new CryptoStream(ms, des.CreateEncryptor(keyArray, keyArray), CryptoStreamMode.Write);
                StreamWriter sw = new StreamWriter(cs);
                sw.Write(orginalstr);
                sw.Flush();
                // FlushFinalBlock writes the padded last block; without it, the final bytes would
                // be missing from the stream.
                cs.FlushFinalBlock();
                sw.Flush();
                // GetBuffer can be longer than the data, so only the first ms.Length bytes are
                // encoded.
                encryptStr = Convert.ToBase64String(ms.GetBuffer(), 0, (int)ms.Length);
            }
            catch (Exception e)
            {
                Console.WriteLine(" DES Encrypt....." + e.Message);
            }
            return encryptStr;
        }

        /// <summary>
        /// A null key throws from GetBytes before the try. An empty key gives zero bytes, and the
        /// transform then fails inside the try, which returns an empty string.
        /// </summary>
        public static string DecryptECB(string encryptStr, string key = "CHANGEME")
        {

            byte[] keyArray = ASCIIEncoding.ASCII.GetBytes(key);
            string originalstr = string.Empty;
            try
            {
                if (string.IsNullOrEmpty(encryptStr))
                    throw new ArgumentNullException("  No String For Decryption\n");
                DESCryptoServiceProvider des = new DESCryptoServiceProvider();
                des.Mode = CipherMode.ECB;

                MemoryStream ms = new MemoryStream(Convert.FromBase64String(encryptStr));
                CryptoStream cs = new CryptoStream(ms, des.CreateDecryptor(keyArray, keyArray), CryptoStreamMode.Read);
                StreamReader sr = new StreamReader(cs);
                originalstr = sr.ReadToEnd();
            }
            catch (Exception e)
            {
                Console.WriteLine(" DES Decrypt....." + e.Message);
            }
            return originalstr;
        }
    }
}
