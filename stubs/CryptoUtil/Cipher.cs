// Shared by the stand-ins of the maker's crypto DLLs (EvsavoCryptoUtilLower.dll, EvsavoCryptoUtilHigher.dll),
// which can't be had: a symmetric cipher in CBC mode, its key the SHA-256 of the agent's key (cut to the
// algorithm's key size), a random IV before the cipher text, Base64 out.
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace EvsavoCryptoUtil
{
    internal static class Cipher
    {
        internal static string Encrypt(SymmetricAlgorithm algorithm, string plainText, string key)
        {
            using (algorithm)
            {
                algorithm.Key = DeriveKey(algorithm, key);
                algorithm.GenerateIV();
                byte[] plain = Encoding.UTF8.GetBytes(plainText);
                byte[] cipher = algorithm.CreateEncryptor().TransformFinalBlock(plain, 0, plain.Length);
                return Convert.ToBase64String(algorithm.IV.Concat(cipher).ToArray());
            }
        }

        internal static string Decrypt(SymmetricAlgorithm algorithm, string cipherText, string key)
        {
            using (algorithm)
            {
                byte[] data = Convert.FromBase64String(cipherText);
                int ivLength = algorithm.BlockSize / 8;
                algorithm.Key = DeriveKey(algorithm, key);
                algorithm.IV = data.Take(ivLength).ToArray();
                byte[] plain = algorithm.CreateDecryptor().TransformFinalBlock(data, ivLength, data.Length - ivLength);
                return Encoding.UTF8.GetString(plain);
            }
        }

        private static byte[] DeriveKey(SymmetricAlgorithm algorithm, string key)
        {
            using (SHA256 sha = SHA256.Create())
            {
                return sha.ComputeHash(Encoding.UTF8.GetBytes(key)).Take(algorithm.LegalKeySizes.Max(s => s.MaxSize) / 8).ToArray();
            }
        }
    }
}
