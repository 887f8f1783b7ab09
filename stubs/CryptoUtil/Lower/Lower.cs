// Stand-in for the maker's EvsavoCryptoUtilLower.dll (L1000, L1001), loaded by GalreTix.Utils.DynamicCrypto.
using System.Security.Cryptography;
using EvsavoCryptoUtil;

namespace EvsavoCryptoUtilLower
{
    public class TripleDes
    {
        public static string Encrypt(string plainText, string key)
        {
            return Cipher.Encrypt(TripleDES.Create(), plainText, key);
        }

        public static string Decrypt(string cipherText, string key)
        {
            return Cipher.Decrypt(TripleDES.Create(), cipherText, key);
        }
    }

    public class RijndaelAES
    {
        public static string Encrypt(string plainText, string key)
        {
            return Cipher.Encrypt(new RijndaelManaged(), plainText, key);
        }

        public static string Decrypt(string cipherText, string key)
        {
            return Cipher.Decrypt(new RijndaelManaged(), cipherText, key);
        }
    }
}
