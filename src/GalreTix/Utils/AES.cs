/*
 * String helpers for Base64 text through UTF-8 or UTF-16, plus two Rijndael schemes that share one
 * SHA-256 key derivation. EncryptECB and DecryptECB use ECB mode with PKCS7 padding and let
 * exceptions reach the caller. Encrypt and Decrypt use the default CBC mode with a 16-byte
 * all-zero IV and zero padding; they log failures and return an empty string. Text encrypted by
 * one pair cannot be decrypted by the other.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.IO;
using System.Text;

namespace GalreTix.Utils
{
    internal static class Base64
    {
        internal static string Base64Encode(string plainText)
        {
            var plainTextBytes = Encoding.UTF8.GetBytes(plainText);
            return Convert.ToBase64String(plainTextBytes);
        }

        internal static string Base64Decode(string base64EncodedData)
        {
            var base64EncodedBytes = Convert.FromBase64String(base64EncodedData);
            return Encoding.UTF8.GetString(base64EncodedBytes);
        }

        internal static string Base64EncodeUnicode(string plainText)
        {
            // Encoding.Unicode is UTF-16 little-endian, so each character takes at least two bytes
            // before encoding.
            var plainTextBytesUnicode = Encoding.Unicode.GetBytes(plainText);
            return Convert.ToBase64String(plainTextBytesUnicode);
        }

        internal static string Base64DecodeUnicode(string base64EncodedDataUnicode)
        {
            var base64EncodedBytesUnicode = Convert.FromBase64String(base64EncodedDataUnicode);
            return Encoding.Unicode.GetString(base64EncodedBytesUnicode);
        }
    }

    public static class AES
    {
        /// <summary>
        /// Hashes the ASCII bytes of the key into 32 bytes, which gives a 256-bit key. ASCII turns
        /// every non-ASCII character into '?', so keys that differ only in such characters produce
        /// the same hash.
        /// </summary>
        public static byte[] CreateHashKey(string key)
        {
            SHA256 sha = SHA256.Create();
            byte[] orgnlBytes = Encoding.ASCII.GetBytes(key);
            byte[] hash = sha.ComputeHash(orgnlBytes);
            return hash;
        }

        /// <summary>
        /// Rejects a null or empty text or key by throwing. Cipher errors are not caught and reach
        /// the caller.
        /// </summary>
        public static string EncryptECB(string plainText, string key)
        {
            #region Check Arguments.
            if (plainText == null || plainText.Length <= Global.ZERO)
                throw new ArgumentNullException("plainText");
            if (key == null || key.Length <= Global.ZERO)
                throw new ArgumentNullException("Key");
            #endregion

            string encrypted = null;
            // Create an Rijndael object with the specified key 

            using (Rijndael rijAlg = Rijndael.Create())
            {
                rijAlg.Key = CreateHashKey(key);
                // Concatenating the byte array prints its type name, not its contents; KeySize
                // reads 256 after the 32-byte key is set. The null-conditional call skips logging
                // before Global.log exists.
                Global.log?.PrintText("key - " + rijAlg.Key + "size - " + rijAlg.KeySize, Global.NORMAL_LEVEL);
                rijAlg.Mode = CipherMode.ECB;
                rijAlg.Padding = PaddingMode.PKCS7;
                ICryptoTransform encryptor = rijAlg.CreateEncryptor();
                byte[] bytes = Encoding.UTF8.GetBytes(plainText);

                // One call encrypts the whole input and adds PKCS7 padding, so the output is the
                // next multiple of 16 bytes. For example, 5 bytes give 16 and 16 bytes give 32.
                byte[] encryptedBytes = encryptor.TransformFinalBlock(bytes, 0, bytes.Length);
                encrypted = Convert.ToBase64String(encryptedBytes);
            }

            return encrypted;
        }

        /// <summary>
        /// Invalid Base64 throws FormatException. A wrong key usually fails the PKCS7 padding check
        /// and throws CryptographicException. Neither is caught.
        /// </summary>
        public static string DecryptECB(string cipherText, string key)
        {
            #region Check Arguments.
            if (cipherText == null || cipherText.Length <= Global.ZERO)
                throw new ArgumentNullException("cipherText");
            if (key == null || key.Length <= Global.ZERO)
                throw new ArgumentNullException("Key");
            #endregion
            string decrypted = null;

            // Create an Rijndael object with the specified key. 
            using (Rijndael rijAlg = Rijndael.Create())
            {
                rijAlg.Key = CreateHashKey(key);
                rijAlg.Mode = CipherMode.ECB;
                rijAlg.Padding = PaddingMode.PKCS7;

                ICryptoTransform decryptor = rijAlg.CreateDecryptor();

                byte[] b = Convert.FromBase64String(cipherText);
                byte[] decryptedBytes = decryptor.TransformFinalBlock(b, Global.ZERO, b.Length);
                decrypted = Encoding.UTF8.GetString(decryptedBytes);
            }

            return decrypted;
        }


        /// <summary>
        /// A missing key throws before the try, but missing text is thrown inside it, caught,
        /// logged and returned as an empty string.
        /// </summary>
        public static string Encrypt(string orginalstr, string key)
        {
            string encryptStr = string.Empty;
            #region Check Argurments
            if (string.IsNullOrEmpty(key))
                throw new ArgumentNullException("  No Key For Encryption\n");
            #endregion

            try
            {
                if (string.IsNullOrEmpty(orginalstr))
                    throw new ArgumentNullException("  No String For Encryption\n");
                #region "Rijn"
                using (Rijndael rijAlg = Rijndael.Create())
                {
                    rijAlg.Key = CreateHashKey(key);
                    rijAlg.IV = new byte[16];
                    // Zero padding fills the last block with zero bytes and adds nothing when the
                    // length is already a multiple of 16. For example, "abc" gives 16 bytes, which
                    // is 24 Base64 characters.
                    rijAlg.Padding = PaddingMode.Zeros;

                    ICryptoTransform encryptor = rijAlg.CreateEncryptor();

                    using (MemoryStream msEncrypt = new MemoryStream())
                    {
                        using (CryptoStream csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
                        {
                            // Disposing the writer flushes it and closes the CryptoStream, which
                            // writes the final block, so ToArray must come after this block.
                            // ToArray still works on the closed MemoryStream.
                            using (StreamWriter swEncrypt = new StreamWriter(csEncrypt))
                            {
                                swEncrypt.Write(orginalstr);
                            }
                            encryptStr = Convert.ToBase64String(msEncrypt.ToArray());
                        }
                    }
                }
                #endregion
            }
            catch (Exception e)
            {
                Global.log.PrintText("Encrypt - AES Encrypt....." + e.Message, Global.NORMAL_LEVEL);
            }
            return encryptStr;
        }

        /// <summary>
        /// Failures are logged and return an empty string. Zero padding cannot be removed by the
        /// decryptor, so the trailing NULs are trimmed at the end.
        /// </summary>
        public static string Decrypt(string encryptStr, string key)
        {
            string plaintext = string.Empty;
            #region Check Argurments
            if (string.IsNullOrEmpty(key))
                throw new ArgumentNullException("  No Key For Encryption\n");
            #endregion

            try
            {
                if (string.IsNullOrEmpty(encryptStr))
                    throw new ArgumentNullException("  No String For Decryption\n");
                #region "Rijndael"
                using (Rijndael rijAlg = Rijndael.Create())
                {
                    rijAlg.Key = CreateHashKey(key);
                    rijAlg.IV = new byte[16];
                    rijAlg.Padding = PaddingMode.Zeros;

                    ICryptoTransform decryptor = rijAlg.CreateDecryptor();
                    using (MemoryStream msDecrypt = new MemoryStream(Convert.FromBase64String(encryptStr.ToString())))
                    {
                        using (CryptoStream csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read))
                        {
                            using (StreamReader srDecrypt = new StreamReader(csDecrypt))
                            {
                                plaintext = srDecrypt.ReadToEnd();
                            }
                        }
                    }
                }
                #endregion
            }
            catch (Exception e)
            {
                Global.log.PrintText("Decrypt - AES Decrypt....." + e.Message, Global.NORMAL_LEVEL);
            }
            // Trimming also removes any NUL characters that really ended the original text.
            return plaintext.TrimEnd('\0');
        }

    }



}
