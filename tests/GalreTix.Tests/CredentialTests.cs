using System;
using System.Collections;
using System.IO;
using System.Text;
using GalreTix.Utils;
using Xunit;

namespace GalreTix.Tests
{
    public class CredentialTests
    {
        /// <summary>
        /// Written as the key file's text, and also passed straight to Encrypt and Decrypt in the
        /// round-trip test.
        /// </summary>
        const string Key = "example-app-key";

        // An agent with an empty credential list, the key file and the crypto DLLs, as the other part of the agent leaves them.
        static string CreateAgent(string cAlgo = "D10", string credentials = "[{\"NAME\":\"SQLINSIGHT\",\"Elements\":[]}]")
        {
            // CAlgo is the only Monitoring value added to the defaults; the app list is only there
            // so that Create has one.
            string dir = Agent.Create(ServiceTests.WinBackupApp, new System.Collections.Generic.Dictionary<string, string> { { "CAlgo", cAlgo } });
            // Written in UTF-16, the encoding the first test reads the stored file back with.
            File.WriteAllText(Global.appConfigFilePath, credentials, Encoding.Unicode);
            File.WriteAllText(dir + "monitoring/conf/script-output/Appconf.txt", Key);
            Directory.CreateDirectory(dir + "Monitoring/bin/Site24x7CryptoUtil");
            foreach (string dll in new[] { "EvsavoCryptoUtilLower.dll", "EvsavoCryptoUtilHigher.dll" })
            {
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, dll), dir + "Monitoring/bin/Site24x7CryptoUtil/" + dll);
            }
            // _secValue is a static shared by every test in the process, so it is cleared before
            // the algorithm for this CAlgo is loaded.
            Global._secValue = null;
            CryptoUtil.CheckAndLoadCryptoAlgorithm();
            return dir;
        }

        /// <summary>
        /// Base64 of the UTF-16 bytes, the form of the encoded.* fields; for example, "sa" is the
        /// bytes 73 00 61 00, which gives "cwBhAA==".
        /// </summary>
        static string Unicode64(string text)
        {
            return Convert.ToBase64String(Encoding.Unicode.GetBytes(text));
        }

        /// <summary>
        /// Builds one credential body with user sa. extra is pasted just before the closing brace,
        /// so it must start with a comma, as in ,"isRemote":"true".
        /// </summary>
        static string SqlCredentialFile(string instance, string password, string extra = "")
        {
            return "{\"host\":\"db1\",\"InstanceName\":\"" + instance + "\",\"encoded.authtype\":\"" + Unicode64("SQL Server Authentication") +
                "\",\"encoded.username\":\"" + Unicode64("sa") + "\",\"encoded.password\":\"" + Unicode64(password) + "\"" + extra + "}";
        }

        static Hashtable Instance(string name)
        {
            // An instance name that is absent gives null from the Hashtable indexer rather than an
            // exception.
            return (Hashtable)((Hashtable)Global.AppConfiguration["SQLINSIGHT"])[name];
        }

        [Fact]
        public void CredentialFileIsMergedEncryptedDeletedAndLoadedOnTruePlus()
        {
            string dir = CreateAgent();
            File.WriteAllText(dir + "Monitoring/Apps/SQLINSIGHT_@1.txt", SqlCredentialFile("INST1", "s3cret"));

            // With false, the credential file is merged with its password encrypted, the input and
            // key files are deleted, and AppConfigUpdated becomes true.
            Util.CheckAndLoadAppConfig(false);

            Assert.False(File.Exists(dir + "Monitoring/Apps/SQLINSIGHT_@1.txt"));
            Assert.False(File.Exists(dir + "monitoring/conf/script-output/Appconf.txt"));
            string stored = File.ReadAllText(Global.appConfigFilePath, Encoding.Unicode);
            Assert.Contains("encrypted.password", stored);
            Assert.DoesNotContain("s3cret", stored);
            Assert.Equal("true", Agent.ReadValue(Global.monAgentKeyName, "AppConfigUpdated"));

            // Setting true+ makes the next call load the stored file, so passwords come back
            // decrypted and the flag returns to false.
            Agent.SetValues(Global.monAgentKeyName, new System.Collections.Generic.Dictionary<string, string> { { "AppConfigUpdated", "true+" } });
            Util.CheckAndLoadAppConfig(false);

            Assert.Equal("s3cret", Instance("INST1")["password"]);
            Assert.Equal("sa", Instance("INST1")["UserName"]);
            Assert.Equal("false", Agent.ReadValue(Global.monAgentKeyName, "AppConfigUpdated"));
        }

        [Theory]
        [InlineData("D10")]
        [InlineData("L1000")]
        [InlineData("L1001")]
        [InlineData("H2000")]
        [InlineData("H2001")]
        public void EachAlgorithmEncryptsAndDecrypts(string cAlgo)
        {
            CreateAgent(cAlgo);

            // Encrypt and Decrypt are called with the same key, so the test proves only that
            // Decrypt undoes Encrypt for each CAlgo, not any fixed cipher text.
            string cipher = CryptoUtil.dynamicCryptoInstance.Encrypt("p@ss word", Key);

            Assert.False(string.IsNullOrEmpty(cipher));
            Assert.NotEqual("p@ss word", cipher);
            Assert.Equal("p@ss word", CryptoUtil.dynamicCryptoInstance.Decrypt(cipher, Key));
        }

        [Fact]
        public void CredentialFileReplacesTheInstanceAlreadyPresent()
        {
            string dir = CreateAgent();
            File.WriteAllText(dir + "Monitoring/Apps/SQLINSIGHT_@1.txt", SqlCredentialFile("INST1", "old"));
            Util.CheckAndLoadAppConfig(false);
            File.WriteAllText(dir + "Monitoring/Apps/SQLINSIGHT_@2.txt", SqlCredentialFile("INST1", "new"));

            // Both files carry the instance name INST1, so the second one replaces the entry
            // rather than adding one: a single instance remains, holding password "new".
            Util.CheckAndLoadAppConfig(true);

            Assert.Single((Hashtable)Global.AppConfiguration["SQLINSIGHT"]);
            Assert.Equal("new", Instance("INST1")["password"]);
        }

        [Fact]
        public void WindowsAuthenticationDropsUserAndRemoteInstancesAreNamedWithTheirHost()
        {
            string dir = CreateAgent();
            // authtype 1 with a username is expected back as "Windows Authentication" with an
            // empty UserName.
            File.WriteAllText(dir + "Monitoring/Apps/SQLINSIGHT_@1.txt", "{\"host\":\"db1\",\"InstanceName\":\"LOCALINST\",\"authtype\":\"1\",\"encoded.username\":\"" + Unicode64("sa") + "\"}");
            // A remote instance is keyed InstanceName@host, so REMOTEINST on host db1 becomes
            // REMOTEINST@db1.
            File.WriteAllText(dir + "Monitoring/Apps/SQLINSIGHT_@2.txt", SqlCredentialFile("REMOTEINST", "pw", ",\"isRemote\":\"true\""));
            // A remote instance whose name equals its host, db1 on db1, keeps the plain key db1,
            // as the last assertion checks.
            File.WriteAllText(dir + "Monitoring/Apps/SQLINSIGHT_@3.txt", SqlCredentialFile("db1", "pw", ",\"isRemote\":\"true\""));

            Util.CheckAndLoadAppConfig(true);

            Assert.Equal("Windows Authentication", Instance("LOCALINST")["authtype"]);
            Assert.Equal("", Instance("LOCALINST")["UserName"]);
            Assert.Equal("SQL Server Authentication", Instance("REMOTEINST@db1")["authtype"]);
            Assert.Equal("pw", Instance("REMOTEINST@db1")["password"]);
            Assert.NotNull(Instance("db1"));
        }
    }
}
