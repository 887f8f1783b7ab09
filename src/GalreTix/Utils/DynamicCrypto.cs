/*
 * Wraps a choice of encryption algorithm behind Encrypt and Decrypt methods. DefaultAES goes
 * straight to the built-in AES class. The other algorithms are implemented by types in separate
 * DLLs that are loaded from Global.cryptoUtilDirPath by reflection. A loaded type and an instance
 * of it are cached per algorithm in static state shared by every DynamicCrypto. All failures are
 * logged, and Encrypt and Decrypt return null rather than throwing.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace GalreTix.Utils
{
    public class DynamicCrypto
    {
        /// <summary>
        /// Maps an algorithm value to "AssemblyBaseName.TypeName". The text before the first dot
        /// also names the DLL file. DefaultAES has no entry, so it must never reach a lookup here.
        /// </summary>
        private static readonly Dictionary<int, string> DynamicClasses = new Dictionary<int, string>()
        {
            {(int) CryptoAlgorithms.LowerTripleDES, "EvsavoCryptoUtilLower.TripleDes"},
            {(int) CryptoAlgorithms.LowerRijndaelAES, "EvsavoCryptoUtilLower.RijndaelAES"},
            {(int) CryptoAlgorithms.HigherAES, "EvsavoCryptoUtilHigher.AES"},
            {(int) CryptoAlgorithms.HigherRijndaelAES, "EvsavoCryptoUtilHigher.RijndaelAES"}
        };
        /// <summary>
        /// Static cache keyed by algorithm value, holding a boxed KeyValuePair&lt;Type, object&gt;.
        /// If LoadDynamicObject failed, it holds null, and every later construction for that
        /// algorithm reuses that null.
        /// </summary>
        private static Dictionary<int, object> CryptoObjects = new Dictionary<int, object>();
        private object LoadedCryptoUtilInstance;
        /// <summary>
        /// Only one assembly is held at a time. Loading another algorithm's DLL replaces the
        /// reference that was held before.
        /// </summary>
        private static Assembly CryptoUtilAssembly = null;
        private DynamicCrypto.CryptoAlgorithms currentCryptoAlgorithm = CryptoAlgorithms.DefaultAES;

        public enum CryptoAlgorithms
        {
            DefaultAES = 10,
            LowerTripleDES = 1000,
            LowerRijndaelAES = 1001,
            HigherAES = 2000,
            HigherRijndaelAES = 2001
        }

        public DynamicCrypto(DynamicCrypto.CryptoAlgorithms cAlgo)
        {
            try
            {
                currentCryptoAlgorithm = cAlgo;
                Global.log.PrintText("Initializing DynamicCrypto :: algorithm set - " + currentCryptoAlgorithm.ToString(), Global.NORMAL_LEVEL);
                if (CryptoAlgorithms.DefaultAES == cAlgo)
                {
                    // Default AES needs no external assembly or cached object.
                    return;
                }
                // A reload happens when no assembly is held or the held one lacks the requested
                // type. For example, while EvsavoCryptoUtilLower is held, asking for HigherAES
                // loads EvsavoCryptoUtilHigher.dll.
                if (CryptoUtilAssembly == null || CryptoUtilAssembly.GetType(DynamicClasses[(int) cAlgo]) == null)
                {
                    // For LowerRijndaelAES this gives cryptoUtilDirPath +
                    // "EvsavoCryptoUtilLower.dll".
                    string fileName = Global.cryptoUtilDirPath + DynamicClasses[(int) cAlgo].Split('.')[0] + ".dll";
                    Global.log.PrintText("DynamicCrypto :: CryptoUtil dll file path - " + fileName, Global.NORMAL_LEVEL);

                    CryptoUtilAssembly = Assembly.LoadFile(fileName);
                }

                // A cache hit is reused without consulting the assembly again, so entries stay
                // valid after CryptoUtilAssembly has been swapped.
                if (!CryptoObjects.ContainsKey((int) cAlgo))
                {
                    LoadedCryptoUtilInstance = LoadDynamicObject(cAlgo);
                    CryptoObjects.Add((int) cAlgo, LoadedCryptoUtilInstance);
                }
                else
                {
                    LoadedCryptoUtilInstance = CryptoObjects[(int)cAlgo];
                }
            }
            catch (Exception e)
            {
                Global.log.PrintText("Exception while Initializing DynamicCrypto :: Error - " + e.Message, Global.NORMAL_LEVEL);
            }
            
        }

        /// <summary>
        /// Requires CryptoUtilAssembly to already contain the type for cAlgo. It creates an
        /// instance through the type's parameterless constructor and pairs it with its Type.
        /// Returns null on any failure.
        /// </summary>
        private static object LoadDynamicObject(DynamicCrypto.CryptoAlgorithms cAlgo)
        {
            try
            {
                Type reqClass = CryptoUtilAssembly.GetType(DynamicClasses[(int)cAlgo]);
                Object reqObject = Activator.CreateInstance(reqClass);
                // Returned boxed as object. Encrypt and Decrypt unbox it with the same
                // KeyValuePair<Type, object> type.
                return new KeyValuePair<Type, Object>(reqClass, reqObject);
            }
            catch (Exception e)
            {
                Global.log.PrintText("Exception while Loading Algorithm from assembly - " + e.Message, Global.NORMAL_LEVEL);
                return null;
            }
        }

        public string Encrypt(string plainText, string key)
        {
            try
            {
                if (String.IsNullOrEmpty(key))
                {
                    // These throws are caught by this method's own catch, so an empty key or text
                    // yields null, not an exception.
                    throw new System.ArgumentNullException("No Key For Encryption");
                }
                if (String.IsNullOrEmpty(plainText))
                {
                    throw new System.ArgumentNullException("Text for encryption is null or empty");
                }
                if (currentCryptoAlgorithm == CryptoAlgorithms.DefaultAES)
                {
                    return AES.Encrypt(plainText, key);
                }
                // Null when the DLL or type could not be loaded, or when construction failed
                // before this field was set.
                if (LoadedCryptoUtilInstance == null)
                {
                    Global.log.PrintText("instance is null :: cryptoAlgorithm - " + currentCryptoAlgorithm.ToString(), Global.NORMAL_LEVEL);
                    return null;
                }
                KeyValuePair<Type, Object> typeObjectKVP = (KeyValuePair<Type, Object>)LoadedCryptoUtilInstance;
                // Calls a public static method named Encrypt on the loaded type with (plainText,
                // key). The method must return a string for the cast to succeed.
                string encryptedStr = (string) typeObjectKVP.Key.InvokeMember("Encrypt",  BindingFlags.Static | BindingFlags.Public | BindingFlags.InvokeMethod, null, typeObjectKVP.Value , new Object[] { plainText, key });
                return encryptedStr;
            }
            catch (Exception e)
            {
                Global.log.PrintText("Exception in Encrypt - " + e.Message, Global.NORMAL_LEVEL);
                return null;
            }
        }

        /// <summary>
        /// Follows the same rules as Encrypt: returns null on empty input, a missing instance or
        /// any exception, and routes DefaultAES to AES.Decrypt.
        /// </summary>
        public string Decrypt(string encryptedStr, string key)
        {
            try
            {
                if (String.IsNullOrEmpty(key))
                {
                    throw new System.ArgumentNullException("No Key For Decryption");
                }
                if (String.IsNullOrEmpty(encryptedStr))
                {
                    throw new System.ArgumentNullException("Text for decryption is null or empty");
                }
                if (currentCryptoAlgorithm == CryptoAlgorithms.DefaultAES)
                {
                    return AES.Decrypt(encryptedStr, key);
                }
                if (LoadedCryptoUtilInstance == null)
                {
                    Global.log.PrintText("instance is null :: cryptoAlgorithm - " + currentCryptoAlgorithm.ToString(), Global.NORMAL_LEVEL);
                    return null;
                }

                KeyValuePair<Type, Object> typeObjectKVP = (KeyValuePair<Type, Object>)LoadedCryptoUtilInstance;
                // Requires the loaded type to expose a public static Decrypt(string, string) that
                // returns a string.
                string decryptedStr = (string)typeObjectKVP.Key.InvokeMember("Decrypt", BindingFlags.Static | BindingFlags.Public | BindingFlags.InvokeMethod, null, typeObjectKVP.Value, new Object[] { encryptedStr, key });
                return decryptedStr;
            }
            catch (Exception e)
            {
                Global.log.PrintText("Exception in Decrypt - " + e.Message, Global.NORMAL_LEVEL);
                return null;
            }
        }
    }
}
