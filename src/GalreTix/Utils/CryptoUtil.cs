/*
 * Picks which encryption algorithm the agent uses and builds the shared DynamicCrypto instance for
 * it. A short code stored under the agent's registry key wins when present. Otherwise the choice
 * is worked out from the Windows FIPS policy and the installed .NET Framework versions, and the
 * resulting code is written back. Later calls therefore take the registry branch and get the same
 * algorithm each time.
 */
using System;
using Microsoft.Win32;

namespace GalreTix.Utils
{
    public static class CryptoUtil
    {
        /// <summary>
        /// Shared by callers after CheckAndLoadCryptoAlgorithm runs. It keeps its previous value,
        /// which is null if it was never set, when the registry code is unrecognized or an
        /// exception is caught.
        /// </summary>
        public static DynamicCrypto dynamicCryptoInstance;

        public static void CheckAndLoadCryptoAlgorithm()
        {
            try
            {
                string cAlgoReg = Util.ReadReg(Global.monAgentKeyName , "CAlgo", false);
                if (cAlgoReg != null)
                {
                    Global.log.PrintText("crypto algorithm entry present in registry - " + cAlgoReg, Global.NORMAL_LEVEL);
                    // Each code's digits match the numeric value of the enum member it selects.
                    // For example, "H2000" maps to HigherAES = 2000 and "D10" maps to DefaultAES =
                    // 10.
                    switch (cAlgoReg)
                    {
                        case "L1000":
                            dynamicCryptoInstance = new DynamicCrypto(DynamicCrypto.CryptoAlgorithms.LowerTripleDES);
                            break;
                        case "L1001":
                            dynamicCryptoInstance = new DynamicCrypto(DynamicCrypto.CryptoAlgorithms.LowerRijndaelAES);
                            break;
                        case "H2000":
                            dynamicCryptoInstance = new DynamicCrypto(DynamicCrypto.CryptoAlgorithms.HigherAES);
                            break;
                        case "H2001":
                            dynamicCryptoInstance = new DynamicCrypto(DynamicCrypto.CryptoAlgorithms.HigherRijndaelAES);
                            break;
                        case "D10":
                            dynamicCryptoInstance = new DynamicCrypto(DynamicCrypto.CryptoAlgorithms.DefaultAES);
                            break;
                        default:
                            // An unrecognized code is only logged. The registry entry is not
                            // overwritten, so the same invalid value is read again on every call.
                            Global.log.PrintText("invalid algorithm entry in registry - " + cAlgoReg, Global.NORMAL_LEVEL);
                            break;
                    }
                }
                else
                {
                    // Reached only when CAlgo is absent. Whatever is chosen here is persisted, so
                    // this detection runs once per machine unless the entry is deleted.
                    string fips = Util.ReadReg(@"SYSTEM\\CurrentControlSet\\Control\\Lsa\\FipsAlgorithmPolicy", "Enabled", false);
                    // Convert.ToInt64 throws on non-numeric registry text. The catch below then
                    // logs it and no instance is created.
                    if (fips != null && Convert.ToInt64(fips) != 0)
                    {
                        string netFx35 = Util.ReadReg(@"Software\\Microsoft\\NET Framework Setup\\NDP\\v3.5", "Install", false);
                        string netFx40Client = Util.ReadReg(@"Software\\Microsoft\\NET Framework Setup\\NDP\\v4\\Client", "Install", false);
                        string netFx40Full = Util.ReadReg(@"Software\\Microsoft\\NET Framework Setup\\NDP\\v4\\Full", "Install", false);
                        // Any one of the three Install values equal to 1 is enough to select
                        // HigherAES. Missing keys count as not installed.
                        if ((netFx35 != null && Convert.ToInt64(netFx35) == 1) || (netFx40Client != null && Convert.ToInt64(netFx40Client) == 1) || (netFx40Full != null && Convert.ToInt64(netFx40Full) == 1))
                        {
                            dynamicCryptoInstance = new DynamicCrypto(DynamicCrypto.CryptoAlgorithms.HigherAES);
                            Util.WriteReg(Global.monAgentKeyName, "CAlgo", "H2000");
                        }
                        else
                        {
                            dynamicCryptoInstance = new DynamicCrypto(DynamicCrypto.CryptoAlgorithms.LowerTripleDES);
                            Util.WriteReg(Global.monAgentKeyName, "CAlgo", "L1000");
                        }
                    }
                    else
                    {
                        // Used when the FIPS policy value is missing or 0.
                        dynamicCryptoInstance = new DynamicCrypto(DynamicCrypto.CryptoAlgorithms.DefaultAES);
                        Util.WriteReg(Global.monAgentKeyName, "CAlgo", "D10");
                    }
                }
            }
            catch (Exception e)
            {
                // Errors are logged and swallowed, so callers must be prepared for
                // dynamicCryptoInstance being null.
                Global.log.PrintText("Exception while Loading Crypto Algorithm :: Error Message - " + e.Message, Global.NORMAL_LEVEL);
            }
        }
    }
}
