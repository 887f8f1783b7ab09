// Stand-in for the maker's EvsavoCryptoUtilHigher.dll (H2000, H2001: FIPS-validated providers), loaded by
// GalreTix.Utils.DynamicCrypto.
using System.Security.Cryptography;
using EvsavoCryptoUtil;

namespace EvsavoCryptoUtilHigher
{
    public class AES
    {
        public static string Encrypt(string plainText, string key)
        {
            return Cipher.Encrypt(new AesCryptoServiceProvider(), plainText, key);
        }

        public static string Decrypt(string cipherText, string key)
        {
            return Cipher.Decrypt(new AesCryptoServiceProvider(), cipherText, key);
        }
    }

    public class RijndaelAES
    {
        public static string Encrypt(string plainText, string key)
        {
            return Cipher.Encrypt(new RijndaelManaged { BlockSize = 128 }, plainText, key);
        }

        public static string Decrypt(string cipherText, string key)
        {
            return Cipher.Decrypt(new RijndaelManaged { BlockSize = 128 }, cipherText, key);
        }
    }
}
