/*
 * Helpers for a Windows agent: they check Windows service states, read and write values under
 * HKEY_LOCAL_MACHINE, load JSON and XML files, deep-merge and filter nested dictionaries, attach
 * stored ids to collected data and kill process trees through WMI. CheckAndLoadAppConfig drives
 * the app-configuration path. It first calls UpdateAppConfigFromFile, which waits in WaitForAppKey
 * until Global._secValue is set, folds per-instance credential files into the shared config file
 * and records the change in the registry. It then reads the registry value AppConfigUpdated and
 * rebuilds Global.AppConfiguration and Global.DatabaseKeys. Most methods catch their own
 * exceptions, log them through Global.log and return a default such as null, "" or -1.
 */
using System;
using System.Linq;
using System.Security.Principal;
using System.Xml;
using System.ServiceProcess;
using System.Collections;
using System.Security;
using System.Threading;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Text;
using System.Collections.Generic;
using System.Management;
using GalreTix.Utils;
using JSONAdaptor;
using Microsoft.Win32;
using System.Data.SqlClient;

namespace GalreTix
{
    /// <summary>
    /// Util declares no fields of its own. The state these helpers read and write lives in Global,
    /// in the registry under Global.monAgentKeyName, and in files under the agent directories.
    /// </summary>
    class Util
    {
        #region Global-Utils
        /// <summary>
        /// Returns 1 when the named service is in the Running state and 0 for any other state, such
        /// as stopped, paused or pending. It returns -1 when the name is null or empty, or when the
        /// lookup throws, for example because no service of that name is installed.
        /// GetServicesStatus stores this int unchanged.
        /// </summary>
        public static int IsServiceRunning(string serviceName)
        {
            int i =-1;
            try
            {
                if(string.IsNullOrEmpty(serviceName)) {
                    Global.log.PrintText("IsServiceRunning :: serviceName is null!!!", Global.NORMAL_LEVEL);
                    return i;
                }
                                    
                // When reading Status throws, control jumps to the catch below and the Close and
                // Dispose calls after the check are not reached.
                ServiceController service = new ServiceController(serviceName);
                if (service.Status.Equals(ServiceControllerStatus.Running))
                {
                    Global.log.PrintText("IsServiceRunning :: "+service.DisplayName+ " is UP", Global.NORMAL_LEVEL);
                    i= 1;
                }
                else
                {
                    Global.log.PrintText("IsServiceRunning :: " + service.DisplayName + " is DOWN", Global.NORMAL_LEVEL);
                    i=0;
                }
 
                service.Close();
                service.Dispose();
            }
            catch (Exception e)
            {
                Global.log.PrintText("IsServiceRunning :: Exception ..... " + e.Message, Global.NORMAL_LEVEL);
            }
            return i;
        }

        /// <summary>
        /// Fills serviceSt from services, whose keys are service names and whose values are the
        /// labels to report them under; each label maps to the int from IsServiceRunning. Example:
        /// {"svcA": "a"} gives serviceSt["a"] = 1 while svcA runs. Add is used, so a label already
        /// present in serviceSt throws, and the catch then ends the loop for the remaining
        /// services.
        /// </summary>
        internal static void GetServicesStatus(Dictionary<string, string> services, Dictionary<string, object> serviceSt)
        {
            try
            {
                if (services != null && serviceSt != null)
                {
                    foreach (string servKey in services.Keys)
                    {
                        // IsServiceRunning runs twice per service, once for this log line and once
                        // for the stored value, so the two can differ if the service changes state
                        // in between.
                        Global.log.PrintText("GetServicesStatus :: " + servKey + " st - " + Util.IsServiceRunning(servKey), Global.NORMAL_LEVEL);
                        serviceSt.Add(services[servKey], Util.IsServiceRunning(servKey));
                    }
                    
                }
                else
                {
                    Global.log.PrintText("GetServicesStatus :: serviceList is null!!!", Global.NORMAL_LEVEL);
                }
            }
            catch (Exception e)
            {
                Global.log.PrintText("GetServicesStatus :: Exception - " + e.Message, Global.NORMAL_LEVEL);
            }
        }

        

        /// <summary>
        /// Reads a value from HKEY_LOCAL_MACHINE\key and returns it as a string. It returns null
        /// when the subkey or value is missing or the read throws. With toReplace, only characters
        /// from U+0021 to U+007F are kept, which strips spaces, control characters and non-ASCII
        /// text: " v1.2 \r\n" becomes "v1.2".
        /// </summary>
        public static string ReadReg(string key, string valueName, bool toReplace = false)
        {
            string regValue = null;
            // Every lookup is relative to HKEY_LOCAL_MACHINE, so key is a subkey path without the
            // hive name.
            RegistryKey rKey = Registry.LocalMachine;
            try
            {
                // OpenSubKey with a single argument opens the key read-only and returns null when
                // it does not exist; the check below turns that into a null result.
                RegistryKey regSubKey = rKey.OpenSubKey(key);
                if (regSubKey != null && regSubKey.GetValue(valueName) != null)
                {
                    object regValueObj = regSubKey.GetValue(valueName);

                    if (regValueObj == null)
                    {
                        regValue = null;
                    }
                    else
                    {
                        regValue = regValueObj.ToString();
                        if (!string.IsNullOrEmpty(regValue)) {
                            if (toReplace) {
                                // The negated class matches every character outside U+0021 to
                                // U+007F, and each match is replaced with nothing.
                                regValue = Regex.Replace(regValue, @"[^\u0021-\u007F]", string.Empty);
                            }
                            Global.log.PrintText("ReadReg :: " + valueName + "-" + regValue, Global.NORMAL_LEVEL);
                        }
                    }
                    regSubKey.Close();
                    rKey.Close();
                }
                else
                {
                    Global.log.PrintText("Error ReadRegSZ :: Key not found ..... " + key + " " + valueName, Global.NORMAL_LEVEL);
                    return null;
                }
            }
            catch (Exception e)
            {
                if (Global.log != null) {
                    Global.log.PrintText("ReadReg :: " + key + "...... " + e.ToString(), Global.NORMAL_LEVEL);
                }
            }
            return regValue;
        }


        /// <summary>
        /// Writes newVal as a REG_SZ value under HKEY_LOCAL_MACHINE\key. A null or empty newVal is
        /// logged and ignored. A missing subkey is logged rather than created, so the key must
        /// already exist. Failures are caught and logged and never reach the caller.
        /// </summary>
        public static void WriteReg(string key, string valueName, string newVal)
        {
            try {
                if (!string.IsNullOrEmpty(newVal)) {
                    RegistryKey rKey = Registry.LocalMachine;
                    try {
                        // Passing true opens the subkey writable, which SetValue needs; on a
                        // read-only handle SetValue throws UnauthorizedAccessException, and the
                        // inner catch logs it.
                        RegistryKey regSubKey = rKey.OpenSubKey(key, true);
                        if (regSubKey != null) {
                            regSubKey.SetValue(valueName, newVal, RegistryValueKind.String);
                            regSubKey.Close();
                            rKey.Close();
                        }
                        else {
                            Global.log.PrintText("Error WriteRegSZ :: Key not found ..... " + key + " " + valueName, Global.NORMAL_LEVEL);
                        }
                    }
                    catch (Exception e) {
                        if (Global.log != null) {
                            Global.log.PrintText("WriteReg :: " + key + "...... " + e.ToString(), Global.NORMAL_LEVEL);
                        }
                    }
                } else {
                    Global.log.PrintText("WriteReg :: new value is null", Global.NORMAL_LEVEL);
                } 
            }
            catch(Exception e) {
                Global.log.PrintText("WriteReg :: Exception " + e.Message, Global.NORMAL_LEVEL);
            }
         }

        /// <summary>
        /// DWORD counterpart of WriteReg: it stores newVal as REG_DWORD under an existing
        /// HKEY_LOCAL_MACHINE subkey. There is no value check, so 0 is written as given;
        /// WaitForAppKey relies on this to reset LastAppDCTime.
        /// </summary>
        public static void WriteDWORDReg(string key, string valueName, int newVal)
        {
            try
            {
                RegistryKey rKey = Registry.LocalMachine;
                try
                {
                    RegistryKey regSubKey = rKey.OpenSubKey(key, true);
                    if (regSubKey != null)
                    {
                        regSubKey.SetValue(valueName, newVal, RegistryValueKind.DWord);
                        regSubKey.Close();
                        rKey.Close();
                    }
                    else
                    {
                        Global.log.PrintText("Error WriteDWORDReg :: Key not found ..... " + key + " " + valueName, Global.NORMAL_LEVEL);
                    }
                }
                catch (Exception e)
                {
                    if (Global.log != null)
                    {
                        Global.log.PrintText("WriteDWORDReg :: " + key + "...... " + e.ToString(), Global.NORMAL_LEVEL);
                    }
                }
            }
            catch (Exception e)
            {
                Global.log.PrintText("WriteDWORDReg :: Exception " + e.Message, Global.NORMAL_LEVEL);
            }
        }


        /// <summary>
        /// Deep-merges newDictionary into a copy of originalDictionary and returns the copy. For a
        /// key present in both: a null new value keeps the old one; a null old value or a differing
        /// type takes the new one; strings are replaced; nested dictionaries merge recursively;
        /// other enumerables are unioned; any other same-typed value keeps the original. Example:
        /// {"a":1,"t":["x"]} merged with {"a":2,"t":["x","y"],"b":"z"} gives
        /// {"a":1,"t":["x","y"],"b":"z"}.
        /// </summary>
        internal static Dictionary<string, object> MergeDictionaries(IDictionary<string, object> originalDictionary
            , IDictionary<string, object> newDictionary) {

            Dictionary<string, object> mergedDic = null;
            try {

                // This sets the fallback result. When both arguments are null it stays null. When
                // an exception stops the merge below, the partly merged copy assigned there is
                // returned instead.
                mergedDic = originalDictionary as Dictionary<string, object>;

                if (originalDictionary != null && newDictionary != null) {
                    // The copy is shallow. originalDictionary itself gains no entries, but values
                    // not replaced during the merge are the same objects in both dictionaries.
                    mergedDic = new Dictionary<string, object>(originalDictionary);

                    // The keys are copied into a list first, so the write-back into newDictionary
                    // below never happens while newDictionary's own key collection is being
                    // enumerated.
                    foreach (string key in new List<string>(newDictionary.Keys)) {
                        if (mergedDic.ContainsKey(key)) {

                            // Hashtable values are converted to Dictionary<string, object> on both
                            // sides, so the type comparison and the IDictionary branch below treat
                            // them alike. The new side is converted in place, so the caller's
                            // newDictionary is changed as well.
                            if (mergedDic[key] != null && mergedDic[key].GetType() == typeof(Hashtable)) {
                                mergedDic[key] = HashTableToDictionary(mergedDic[key] as Hashtable);
                            }
                            if (newDictionary[key] != null && newDictionary[key].GetType() == typeof(Hashtable)) {
                                newDictionary[key] = HashTableToDictionary(newDictionary[key] as Hashtable);
                            }

                            var newKeyValue = newDictionary[key];

                            if (newKeyValue != null) {
                                if (mergedDic[key] == null) {
                                    mergedDic[key] = newKeyValue;
                                }
                                else if (newKeyValue.GetType() != mergedDic[key].GetType()) {
                                    // Types not matching, overwriting with new key
                                    mergedDic[key] = newDictionary[key];
                                }
                                else if (newKeyValue is string) {
                                    // Overwriting with new string value
                                    mergedDic[key] = newKeyValue;
                                }
                                else if (newKeyValue is IDictionary<string, object>) {
                                    // Recursion handles nested objects at any depth. Both values
                                    // are non-null dictionaries here, because the type check above
                                    // found them to be the same type.
                                    mergedDic[key] = MergeDictionaries(
                                        mergedDic[key] as IDictionary<string, object>,
                                        newKeyValue as IDictionary<string, object>);
                                }
                                else if (newKeyValue is IEnumerable) {
                                    // The current merged value is passed as the first argument, so
                                    // the union keeps its entries in their order and then appends
                                    // new entries not already present: ["x"] with ["x","y"] gives
                                    // ["x","y"]. Strings are enumerable but never reach this
                                    // branch, because the string case is handled above.
                                    var newEnumerable = mergedDic[key] as IEnumerable;
                                    var origEnumerable = newKeyValue as IEnumerable;

                                    mergedDic[key] = MergeEnumerables(newEnumerable, origEnumerable);
                                }
                            }

                            
                        }
                        else {
                            // A key found only in newDictionary is added as it is, including a
                            // null value.
                            mergedDic[key] = newDictionary[key];
                        }
                    }
                }else if(originalDictionary != null && newDictionary == null) {
                    // When exactly one side is null, the other is returned without a copy. It is
                    // also as-cast, so the result is null unless that dictionary is a
                    // Dictionary<string, object>.
                    Global.log.PrintText("MergeDictionaries :: newDictionary is null.....", Global.NORMAL_LEVEL);
                    mergedDic = originalDictionary as Dictionary<string, object>;                   
                }else if(originalDictionary == null && newDictionary != null) {
                    Global.log.PrintText("MergeDictionaries :: original dictionary is null.....", Global.NORMAL_LEVEL);
                    mergedDic = newDictionary as Dictionary<string, object>;
                }

            }
            catch (Exception e) {
                Global.log.PrintText("MergeDictionaries :: Exception " + e.Message, Global.NORMAL_LEVEL);
            }

            return mergedDic;
        }

        /// <summary>
        /// Returns an ArrayList with every item of origKeyValue in order, then each item of
        /// newKeyValue not already in the list. Contains compares with Equals. Strings and numbers
        /// are therefore deduplicated by value, while nested lists or dictionaries are compared by
        /// reference, so a structurally equal one is appended again. Duplicates already inside
        /// origKeyValue are kept. On an exception, the items gathered so far are returned.
        /// </summary>
        private static IEnumerable MergeEnumerables(IEnumerable origKeyValue, IEnumerable newKeyValue) {

            ArrayList mergedList = new ArrayList();

            try { 
                foreach (var entry in origKeyValue) {
                    mergedList.Add(entry);
                }
                foreach (var entry in newKeyValue) {
                    if (!mergedList.Contains(entry)) {
                        mergedList.Add(entry);
                    }
                }
            }
            catch (Exception e) {
                Global.log.PrintText("MergeEnumerables :: Exception -> " + e.Message, Global.NORMAL_LEVEL);
            }
            return mergedList;
        }
        /// <summary>
        /// Recursively converts a Hashtable into Dictionary&lt;string, object&gt;, turning every
        /// directly nested Hashtable into a Dictionary too. Values inside lists, such as an
        /// ArrayList of Hashtables, are left as they are. Each key is cast to string, so a
        /// non-string key throws, and after the catch the entries converted so far are returned.
        /// Null input gives null.
        /// </summary>
        public static Dictionary<string, object> HashTableToDictionary(Hashtable hashTable) {
            if (hashTable == null) {
                return null;
            }

            var dic = new Dictionary<string, object>();

            try { 
                foreach (var key in hashTable.Keys) {
                    if(hashTable[key] is Hashtable) {
                        dic.Add((string)key, HashTableToDictionary(hashTable[key] as Hashtable));
                    } else {
                        dic.Add((string)key, hashTable[key]);
                    }                    
                }
            }
            catch (Exception e) {
                Global.log.PrintText("HashTableToDictionary :: Exception " + e.Message, Global.NORMAL_LEVEL);
            }

            return dic;
            
        }

        /// <summary>
        /// Parses JSON text with JSONFormatter and converts the result with HashTableToDictionary.
        /// Null input gives null. So does text that fails to parse, or whose root is not a
        /// Hashtable, such as a top-level array.
        /// </summary>
        public static Dictionary<string, object> JSONStringToDictionary(string jsonStr) {

            if (jsonStr == null) {
                return null;
            }

            Dictionary<string, object> dic = null;

            try {
                
                Hashtable hashTable = JSONAdaptor.JSONFormatter.Instance.ToObject(jsonStr) as Hashtable;

                if (hashTable != null) {                    
                    dic = HashTableToDictionary(hashTable);
                }
            }catch(Exception e) {
                Global.log.PrintText("JSONStringToDictionary :: Exception " + e.Message, Global.NORMAL_LEVEL);
            }

            return dic;
        }


        /// <summary>
        /// Reads the whole file and parses it with JSONStringToDictionary. It returns null when the
        /// path is empty, the file is missing or the root is not an object. File.ReadAllText
        /// without an encoding detects the encoding itself, unlike HashTableFromFile and
        /// ReadConfigFile, which force UTF-16. A read error is not caught here and reaches the
        /// caller.
        /// </summary>
        public static Dictionary<string, object> JsonFromFileToDic(String file)
        {
            Global.log.PrintText("JsonFromFileToDic :: file - " + file, Global.NORMAL_LEVEL);
            Dictionary<string, object> perfJsonDic = null;
            if (string.IsNullOrEmpty(file) || !File.Exists(file)) {
                Global.log.PrintText("ConvertPSXmlToDic :: file not found!!!", Global.NORMAL_LEVEL);
                return perfJsonDic;
            }
            string perJsonStr = File.ReadAllText(file);
            perfJsonDic = JSONStringToDictionary(perJsonStr);
            return perfJsonDic;
        }

        /// <summary>
        /// Loads a UTF-16 JSON file at filePath + fileName into a Hashtable. The parts are joined
        /// by plain concatenation, so filePath must end with a directory separator. It returns null
        /// for empty arguments, a missing file or a root that is not an object. It returns an empty
        /// Hashtable when the read or parse throws, because that instance is created before the
        /// read.
        /// </summary>
        public static Hashtable HashTableFromFile(string fileName,string filePath)
        {
            if (string.IsNullOrEmpty(fileName) || string.IsNullOrEmpty(filePath)) {
                return null;
            }

            Hashtable fileHashTable = null;

            try
            {
                string file = filePath + fileName;
                Global.log.PrintText("HashTableFromFile :: file - " + file, Global.NORMAL_LEVEL);
                if (File.Exists(file))
                {
                    Global.log.PrintText("HashTableFromFile :: File Exists", Global.NORMAL_LEVEL);
                    string fileString = null;
                    fileHashTable = new Hashtable();
                    try
                    {
                        fileString = File.ReadAllText(file, Encoding.Unicode);
                        if (fileString != null)
                        {
                            fileHashTable = JSONAdaptor.JSONFormatter.Instance.ToObject(fileString) as Hashtable;
                        }

                    }
                    catch (Exception e)
                    {
                        Global.log.PrintText("HashTableFromFile :: Exception..... " + e.ToString(), Global.NORMAL_LEVEL);
                    }        
                }
            }
            catch (Exception e)
            {
                Global.log.PrintText("HashTableFromFile :: Exception -> " + e.Message, Global.NORMAL_LEVEL);
            }
            return fileHashTable;
        }

        /// <summary>
        /// Attaches ids from idsHash[idGroup], a table from instance key to id, to the instance
        /// dictionaries in categoryDic under the key idGroup. An empty table gives every instance
        /// an empty-string id, so every value of categoryDic must then be a Dictionary&lt;string,
        /// object&gt;. Otherwise, ids {"db1":"17","db2":"18"} applied to a categoryDic holding only
        /// db1 set db1[idGroup] = "17". With toAddDelete, they also add db2 as
        /// {idGroup:"18","deleted":"true"}. Existing ids are never overwritten.
        /// </summary>
        public static void MapCategoryIds(Hashtable idsHash, Dictionary<string, object> categoryDic, string idGroup, bool toAddDelete = true)
        {
            try {

                // The ?. operators let this debug line run before the null check below.
                Global.log.PrintText("idsHash count - "+ idsHash?.Count + " data count - "+ categoryDic?.Count +" idGroup - "+idGroup, Global.DEBUG_LEVEL);

                if (idsHash == null || categoryDic == null || string.IsNullOrEmpty(idGroup)) {
                    Global.log.PrintText("MapCategoryIds :: one of the params is null.....", Global.NORMAL_LEVEL);
                    return;
                }

                if (idsHash.Contains(idGroup) && idsHash[idGroup] != null) {
                    Hashtable categoryIdHash = idsHash[idGroup] as Hashtable;

                    if (categoryIdHash.Keys.Count == 0) {
                        Global.log.PrintText("MapCategoryIds :: going to map empty ids.....", Global.NORMAL_LEVEL);
                        // set empty id ids
                        foreach (string key in categoryDic.Keys) {
                            Global.log.PrintText("MapCategoryIds :: Mapping empty ids..... key - "+ key, Global.DEBUG_LEVEL);
                            var instanceDic = categoryDic[key] as Dictionary<string, object>;

                            // Instances that already carry the id key keep their value.
                            if (!instanceDic.ContainsKey(idGroup)) {
                                instanceDic.Add(idGroup, "");
                            }
                        }                        
                    }
                    else {
                        Global.log.PrintText("MapCategoryIds :: going to map actual ids.....", Global.NORMAL_LEVEL);
                        // The loop walks the id table rather than categoryDic. That is why the
                        // deleted entries can be added to categoryDic inside it without disturbing
                        // the enumeration.
                        foreach (string mapKey in categoryIdHash.Keys) {
                            string mapVal = categoryIdHash[mapKey] as string;
                            
                            if (!string.IsNullOrEmpty(mapVal) ) {
                                
                                if (categoryDic.ContainsKey(mapKey)) {

                                    var instanceDic = categoryDic[mapKey] as Dictionary<string, object>;
                                    if (!instanceDic.ContainsKey(idGroup)) {
                                        Global.log.PrintText("MapCategoryIds :: adding ids", Global.DEBUG_LEVEL);
                                        instanceDic.Add(idGroup, mapVal);
                                    }
                                    else {
                                        // Finding one instance that already has the id key ends
                                        // the whole loop. The mappings after it in this group are
                                        // neither applied nor added as deleted entries.
                                        Global.log.PrintText("MapCategoryIds :: Already key is mapped!!! - " + idGroup, Global.NORMAL_LEVEL);
                                        // already ids are updated
                                        break;
                                    }
                                }
                                else {
                                    // the element for which mapping from file is not present in json
                                    if (toAddDelete) {
                                        // deleted databases, so we need to delete it from database using the id mapping
                                        // Requires custom hashtable with "deleted" => "true" for deleting the instance
                                        Global.log.PrintText("MapCategoryIds :: adding deleted entry - "+ mapKey, Global.NORMAL_LEVEL);
                                        // This placeholder stands for an instance that has an id
                                        // but no collected data: it holds only the id and the
                                        // "deleted" flag. The Add cannot collide, because this
                                        // branch runs only when mapKey is absent from categoryDic.
                                        Dictionary<string, object> customEle = new Dictionary<string, object>()
                                        {
                                            { idGroup, mapVal },
                                            {"deleted","true" }
                                        };
                                        categoryDic.Add(mapKey, customEle);
                                    }
                                }
                            }
                        }
                    }
                }
            } catch (Exception e) {
                Global.log.PrintText("MapCategoryIds :: Exception - " + e.Message, Global.NORMAL_LEVEL);
            }
        }


        /// <summary>
        /// Encodes the UTF-8 bytes of the text as Base64: "hi" becomes "aGk=". There is no catch,
        /// so null input throws to the caller.
        /// </summary>
        public static string Base64Encode(string plainText)
        {
            var plainTextBytes = System.Text.Encoding.UTF8.GetBytes(plainText);
            return System.Convert.ToBase64String(plainTextBytes);
        }
        /// <summary>
        /// Inverse of Base64Encode. Input that is not valid Base64 throws FormatException to the
        /// caller.
        /// </summary>
        public static string Base64Decode(string base64EncodedData)
        {
            var base64EncodedBytes = System.Convert.FromBase64String(base64EncodedData);
            return System.Text.Encoding.UTF8.GetString(base64EncodedBytes);
        }

        #endregion

        /// <summary>
        /// Kills every descendant of pid but not pid itself. It lists the direct children through
        /// the WMI class Win32_Process, filtered by ParentProcessID, and hands each to
        /// KillProcessAndChildren, which kills the child's subtree and then the child.
        /// </summary>
        private static void KillProcessChildren(int pid) {
            try {
                // pid is an int, so the concatenated WQL filter is always a plain number, for
                // example ParentProcessID=1234.
                ManagementObjectSearcher processSearcher = new ManagementObjectSearcher("Select * From Win32_Process Where ParentProcessID=" + pid);
                ManagementObjectCollection processCollection = processSearcher.Get();

                foreach (ManagementObject mo in processCollection) {
                    KillProcessAndChildren(Convert.ToInt32(mo["ProcessID"]));
                }
            } catch (Exception ex) {
                Global.log.PrintText("Utils  KillProcessChildren .... " + ex.ToString(), Global.NORMAL_LEVEL);
            }
        }


        /// <summary>
        /// Kills a process together with its descendants, or only the descendants when
        /// killCurrentProcess is false. Nothing happens when the process has already exited.
        /// HasExited throws for a Process object that has no associated process, and the catch logs
        /// that.
        /// </summary>
        internal static void KillProcessTree(Process process, bool killCurrentProcess = true) {
            try {
                if (!process.HasExited) {
                    if (killCurrentProcess) {
                        KillProcessAndChildren(process.Id);
                    }
                    else {
                        KillProcessChildren(process.Id);
                    }
                }
            }
            catch (Exception e) {
                Global.log.PrintText("KillProcessTree :: Exception - " + e.Message, Global.NORMAL_LEVEL);
            }
        }

        /// <summary>
        /// Kills depth-first: the children found through WMI are killed, recursively, before pid
        /// itself. For process 10 with child 11, which has child 12, the order is 12, 11, 10. The
        /// two try blocks are separate, so a failed WMI query still lets pid be killed. A pid that
        /// has already exited only logs the ArgumentException from GetProcessById.
        /// </summary>
        private static void KillProcessAndChildren(int pid)
        {
            try {
                ManagementObjectSearcher processSearcher = new ManagementObjectSearcher("Select * From Win32_Process Where ParentProcessID=" + pid);
                ManagementObjectCollection processCollection = processSearcher.Get();

                foreach (ManagementObject mo in processCollection) {
                    KillProcessAndChildren(Convert.ToInt32(mo["ProcessID"]));
                }
            }
            catch (Exception ex) {
                Global.log.PrintText("KillProcessAndChildren WMI.... " + ex.ToString(), Global.NORMAL_LEVEL);
            }
            try {

                Process proc = Process.GetProcessById(pid);
                proc.Kill();
                proc.Close();
            } catch (Exception ex) {
                Global.log.PrintText("KillProcessAndChildren.... " + ex.ToString(), Global.NORMAL_LEVEL);
            }
        }

        /// <summary>
        /// Kills only the given process, not its children, after looking it up again by Id. If it
        /// has already exited, GetProcessById throws and the error is logged.
        /// </summary>
        public static void KillProcess(Process process)
        {
            try {
                Process proc = Process.GetProcessById(process.Id);
                proc.Kill();
                proc.Close();
            } catch (Exception ex) {
                Global.log.PrintText("KillProcessAndChildren.... " + ex.ToString(), Global.NORMAL_LEVEL);
            }
        }

        /// <summary>
        /// Loads the id file Global.binAppDir + idFileName. For each top-level key of dataDic that
        /// also appears in that file, it runs MapCategoryIds with that key as both the category and
        /// the id group. Afterwards, whether or not ids were found, dataDic gets "mid" = monKey
        /// when monKey is non-empty and "mid" is missing or null.
        /// </summary>
        public static void MapIds(string idFileName, Dictionary<string, object> dataDic, string monKey, bool toAddDelete = true)
        {
            try {

                if (dataDic != null) {
                    if (!string.IsNullOrEmpty(idFileName) && System.IO.File.Exists(Global.binAppDir + idFileName)) {
                        Hashtable idsHash = HashTableFromFile(idFileName, Global.binAppDir);

                        if (idsHash != null) {
                            // iterate the qo dictionary and figure out ids and map from the idsHash
                            foreach (string queryKey in dataDic.Keys) {

                                if (idsHash.ContainsKey(queryKey)) {
                                    Global.log.PrintText("MapIds :: Going to map ids for category - " + queryKey, Global.NORMAL_LEVEL);
                                    // Non-dictionary category values are skipped for id mapping
                                    // and only logged.
                                    if(dataDic[queryKey] is IDictionary) {
                                        MapCategoryIds(idsHash, dataDic[queryKey] as Dictionary<string, object>, queryKey, toAddDelete);
                                    }else {
                                        Global.log.PrintText("MapIds :: skipping id mapping as object is not Dictionary", Global.NORMAL_LEVEL);
                                    }
                                }
                                else {
                                    Global.log.PrintText("MapIds :: ids for category " + queryKey + " not present", Global.DEBUG_LEVEL);
                                }
                            }
                        }
                        else {
                            Global.log.PrintText("MapIds :: idsHash is NULL!!!", Global.NORMAL_LEVEL);
                        }
                    }
                    else {
                        Global.log.PrintText("MapIds :: idFile doesn't exist!!!", Global.NORMAL_LEVEL);
                    }

                    if (!string.IsNullOrEmpty(monKey) && (!dataDic.ContainsKey("mid") || dataDic["mid"] == null)) {
                        dataDic.Add("mid", monKey);
                    }
                }
                else {
                    Global.log.PrintText("MapIds :: datadic is null!!!", Global.NORMAL_LEVEL);
                }
            } catch (Exception e) {
                Global.log.PrintText("MapIds :: Exception - " + e.Message, Global.NORMAL_LEVEL);
            }
        }

        /// <summary>
        /// Returns at most n entries. When dataDic has n or fewer entries it is returned itself,
        /// not a copy. Otherwise a new dictionary holds the first n entries in enumeration order:
        /// with n = 2 and entries a, b, c, the result holds a and b. If n is 0 or less, or dataDic
        /// is null, the result is null.
        /// </summary>
        public static Dictionary<string, object> GetFirstNElementsDic(Dictionary<string, object> dataDic, int n) {

            try {
                if (dataDic != null && n > 0) {
                    if (dataDic.Count <= n) {
                        return dataDic;
                    }
                    else {
                        Dictionary<string, object> elements = new Dictionary<string, object>();

                        // i counts from 1, so the check i > n ends the loop right after the n-th
                        // entry has been added.
                        int i = 1;
                        foreach (KeyValuePair<string, object> entry in dataDic) {
                            if (i > n) {
                                break;
                            }
                            elements.Add(entry.Key, entry.Value);
                            i++;
                        }

                        return elements;
                    }
                }
            } catch (Exception e) {
                Global.log.PrintText("  GetFirstNElementsDic :: Exception - " + e.Message, Global.NORMAL_LEVEL);
            }

            return null;
        }

        /// <summary>
        /// Chooses which child entries to keep. auto_discovery is on by default; when filterDic
        /// holds "auto_discovery", it is on only if that value equals the exact string "true". When
        /// it is on, the first childCount entries are kept through GetFirstNElementsDic. When it is
        /// off, only entries of dataDic whose keys appear in filterDic are kept:
        /// {"auto_discovery":"false","db1":""} keeps only db1.
        /// </summary>
        public static Dictionary<string, object> FilterChildDataDic(Dictionary<string, object> dataDic, int childCount = 100
            , Dictionary<string,object> filterDic = null) {

            Dictionary<string, object> filteredDic = null;
            try {
                bool isAutoDiscovery = true;
                // Check if autodiscovery is on or not
                if (filterDic != null) {
                    if (filterDic.ContainsKey("auto_discovery")) {
                        // Equals is called on the stored value, so "True", or a boolean true,
                        // counts as off.
                        isAutoDiscovery = filterDic["auto_discovery"].Equals("true")?true:false;
                    }
                }

                if(dataDic != null) {
                    if (isAutoDiscovery) {
                        // Limit to first n entries
                        Global.log.PrintText("FilterChildDataDic :: auto discover is on - Limiting to n - "+childCount, Global.NORMAL_LEVEL);
                        filteredDic = GetFirstNElementsDic(dataDic, childCount);
                    }
                    else {

                        Global.log.PrintText("FilterChildDataDic :: auto discover is off - filtering dic", Global.NORMAL_LEVEL);
                        if (filterDic != null) {
                            // Filter only the key specified
                            filteredDic = new Dictionary<string, object>();
                            foreach (var filterKey in filterDic) {

                                if (dataDic.ContainsKey(filterKey.Key)) {
                                    filteredDic.Add(filterKey.Key, dataDic[filterKey.Key]);
                                }else {
                                    Global.log.PrintText("FilterChildDataDic :: key - "+filterKey.Key+ " not found", Global.DEBUG_LEVEL);
                                }
                            }
                        }
                    }
                }

                // Drops an auto_discovery entry that came from dataDic, whichever branch selected
                // it. When GetFirstNElementsDic returned dataDic itself, this removal changes the
                // caller's dictionary.
                if (filteredDic.ContainsKey("auto_discovery")) {
                    filteredDic.Remove("auto_discovery");
                }
            } catch (Exception e) {
                Global.log.PrintText("  FilterChildDataDic :: Exception - " + e.Message, Global.NORMAL_LEVEL);
            }

            return filteredDic;
        }

        /// <summary>
        /// Treats a file as fresh unless it exists and was last written at least interval seconds
        /// ago. With interval 300, a file written 400 seconds ago gives false and one written 100
        /// seconds ago gives true. A missing file or any exception also gives true. Both times are
        /// local time, from File.GetLastWriteTime and DateTime.Now.
        /// </summary>
        public static bool IsFileUpdated(string file, int interval = 300) {
            try {
                if (File.Exists(file)) {
                    DateTime lastWriteTime = File.GetLastWriteTime(file);
                    if (DateTime.Now.Subtract(lastWriteTime).TotalSeconds >= interval) {
                        Global.log.PrintText("IsFileUpdated :: returning false.....", Global.DEBUG_LEVEL);
                        return false; // old file
                    }
                } else {
                    Global.log.PrintText("  IsFileUpdated :: file not present - " + file, Global.NORMAL_LEVEL);
                }
            } catch (Exception e) {
                Global.log.PrintText("  IsFileUpdated :: Exception - " + e.Message, Global.NORMAL_LEVEL);
            }

            return true; // not able to figure out so returning true
        }

        /// <summary>
        /// Reads Global.binAppDir + fileName as UTF-16 JSON and returns the root object as a
        /// Hashtable. A missing or empty file, a root that is not an object, or a parse error gives
        /// null.
        /// </summary>
        public static Hashtable ReadConfigFile(string fileName)
        {
            try
            {
                String file = Global.binAppDir + fileName;
                if (File.Exists(file))
                {
                    string fileString = File.ReadAllText(file, Encoding.Unicode);
                    if (!string.IsNullOrEmpty(fileString))
                    {
                        return JSONAdaptor.JSONFormatter.Instance.ToObject(fileString) as Hashtable;
                    }
                    else {
                        Global.log.PrintText("ReadConfigFile :: File - " + file + " is empty", Global.NORMAL_LEVEL);
                    }
                }
            }
            catch (Exception e)
            {
                Global.log.PrintText("  ReadConfigFile :: Exception - " + e.Message, Global.NORMAL_LEVEL);
            }
            return null;
        }

        /// <summary>
        /// Returns the text after the last occurrence of a in value: "x/y/z" with a = "/" gives
        /// "z". If a does not occur, or occurs only at the very end, the result is "". A null
        /// argument throws into the catch, and null is returned.
        /// </summary>
        public static String GetStringAfterFromLast(String value, String a)
        {
            string result = null;
            try {
                // Finds the last occurance and returns the string starting after it
                int posA = value.LastIndexOf(a);
                if (posA == -1) {
                    return "";
                }
                // adjustedPosA is the first index after the match. If it equals value.Length, the
                // match ended the string and nothing follows it.
                int adjustedPosA = posA + a.Length;
                if (adjustedPosA >= value.Length) {
                    return "";
                }
                result = value.Substring(adjustedPosA);
            }catch(Exception e) {
                Global.log.PrintText("GetStringAfterFromLast :: Exception -> " + e.Message, Global.NORMAL_LEVEL);
            }
            return result;
        }

        /// <summary>
        /// Returns the text stored under "Msg" in a parsed result dictionary. It returns "" when
        /// the dictionary is null or has no such key.
        /// </summary>
        internal static string GetPerfmonErrorFromPerfDic(Dictionary<string, object> perfJsonDic) {

            string error = "";
            try {
                if (perfJsonDic != null && perfJsonDic.ContainsKey("Msg")) {
                    error = perfJsonDic["Msg"].ToString();
                }
            } catch (Exception e) {
                Global.log.PrintText("GetPerfmonErrorFromPerfDic :: Exception -> " + e.Message, Global.NORMAL_LEVEL);
            }

            return error;
        }

        /// <summary>
        /// Turns one stored element record into the runtime form kept in Global.AppConfiguration.
        /// Values are taken from plain, "encoded." (Base64) or "encrypted." keys, the encrypted
        /// ones being decrypted with Global._secValue, and an ElementName is derived. Without any
        /// form of host the result is null. Fields missing from the record become "" through
        /// GetDecryptedValueFromDataHash, while a missing InstanceName stays null.
        /// </summary>
        private static Hashtable CreateAppElementHash(Hashtable dataHash) {

            Hashtable newEleHash = null;
            try {
                string host = null;
                string port = null;
                string UserName = null;
                string password = null;
                string ConnectionString = null;
                string authType = null;
                string isDiscovered = null;
                string isRemote = null;                
                string version = null;
                string InstName = null;
                if (dataHash != null) {

                    // Host precedence is encrypted, then Base64-encoded, then plain; only the
                    // first key found is read.
                    if (dataHash.ContainsKey("encrypted.host")) {
                        host = CryptoUtil.dynamicCryptoInstance.Decrypt(dataHash["encrypted.host"].ToString(), Global._secValue);
                    }
                    else if (dataHash.ContainsKey("encoded.host")) {
                        host = Base64.Base64Decode(dataHash["encoded.host"].ToString());
                    }
                    else if (dataHash.ContainsKey("host")) {
                        host = dataHash["host"].ToString();
                    }

                    if (host != null) {

                        newEleHash = new Hashtable();

                        // InstanceName has no encrypted form here; only the Base64 and plain keys
                        // are checked.
                        if (dataHash.ContainsKey("encoded.InstanceName")) {
                            InstName = Base64.Base64Decode(dataHash["encoded.InstanceName"].ToString());
                        }
                        else if (dataHash.ContainsKey("InstanceName")) {
                            InstName = dataHash["InstanceName"].ToString();
                        }
                        newEleHash.Add("InstanceName", InstName);

                        port = GetDecryptedValueFromDataHash(dataHash, "port");
                        UserName = GetDecryptedValueFromDataHash(dataHash, "username");
                        password = GetDecryptedValueFromDataHash(dataHash, "password");
                        ConnectionString = GetDecryptedValueFromDataHash(dataHash, "ConnectionString");
                        authType = GetDecryptedValueFromDataHash(dataHash, "authtype");
                        if (dataHash.ContainsKey("version")) {
                            version = dataHash["version"].ToString();
                        }
                        else {
                            version = string.Empty;
                        }
                        newEleHash.Add("host", host);
                        newEleHash.Add("port", port);
                        newEleHash.Add("UserName", UserName);
                        newEleHash.Add("password", password);
                        newEleHash.Add("ConnectionString", ConnectionString);
                        newEleHash.Add("authtype", authType);
                        newEleHash.Add("version", version);

                        if (dataHash.ContainsKey("isDiscovered")) {
                            isDiscovered = dataHash["isDiscovered"].ToString();
                            newEleHash.Add("isDiscovered", isDiscovered);
                        }
                        if (dataHash.ContainsKey("isRemote")) {
                            isRemote = dataHash["isRemote"].ToString();
                            Global.log.PrintText("CreateAppElementHash :: isRemote - " + isRemote, Global.NORMAL_LEVEL);
                            newEleHash.Add("isRemote", isRemote);
                        }

                        // ElementName becomes this element's key in Global.AppConfiguration. When
                        // isRemote is "true" in any case, it is InstanceName alone if that equals
                        // the host, otherwise InstanceName@host: "SQL01" on host "dbhost" gives
                        // "SQL01@dbhost". For a local element it is just InstanceName.
                        if (isRemote != null && string.Equals(isRemote, "true", StringComparison.OrdinalIgnoreCase)) {
                            if (string.Equals(InstName, host)) {
                                Global.log.PrintText("CreateAppElementHash :: cloudSQL ElementName - " + InstName, Global.NORMAL_LEVEL);
                                newEleHash.Add("ElementName", InstName);
                            }
                            else {
                                newEleHash.Add("ElementName", InstName + "@" + host);
                                Global.log.PrintText("CreateAppElementHash :: RemoteSQL ElementName - " + InstName + "@" + host, Global.NORMAL_LEVEL);
                            }
                        }
                        else {
                            newEleHash.Add("ElementName", InstName);
                        }
                    } 
                }
            } catch (Exception e) {
                Global.log.PrintText("CreateAppElementHash :: Exception - " + e.Message, Global.NORMAL_LEVEL);
            }

            return newEleHash;
        }

        /// <summary>
        /// Returns the value for key, preferring the "encrypted." + key entry, decrypted with
        /// Global._secValue, over the plain key; for "port" it looks at "encrypted.port" first. An
        /// encrypted entry that is present but empty, or not a string, yields "" without falling
        /// back to the plain key. A key missing in both forms also yields "".
        /// </summary>
        private static string GetDecryptedValueFromDataHash(Hashtable dataHash, string key) {
            string value = "";
            try {
                if (dataHash != null && !string.IsNullOrEmpty(key)) {
                    string encryptedkey = "encrypted." + key;
                    if (dataHash.ContainsKey(encryptedkey)) {
                        string encryptedVal = dataHash[encryptedkey] as string;
                        if (!string.IsNullOrEmpty(encryptedVal)) {
                            value = CryptoUtil.dynamicCryptoInstance.Decrypt(encryptedVal, Global._secValue);
                        }
                    } else if (dataHash.ContainsKey(key)) {
                        value = dataHash[key].ToString();
                    }
                }
            } catch (Exception e) {
                Global.log.PrintText("GetDecryptedValueFromDataHash :: Exception - " + e.Message, Global.NORMAL_LEVEL);
            }

            return value;
        }

        #region AppLoad
        /// <summary>
        /// Reloads Global.AppConfiguration from the app-config file when the registry value
        /// AppConfigUpdated is "true+" (any case) or isStart is set. A reload sets Global.onStart,
        /// resets SQL connections, reloads Global.DatabaseKeys, refreshes the query-masking flag
        /// and rebuilds the table as app NAME to (ElementName to element hash). The value
        /// "dbkeystrue" reloads only the database keys. Both paths write "false" back, so later
        /// calls skip the reload until the value is set again or isStart is passed.
        /// </summary>
        internal static void CheckAndLoadAppConfig(bool isStart = false)
        {
            try {
                UpdateAppConfigFromFile();
                string appConfigJsonStr = null;
                Global.log.PrintText("CheckAndLoadAppConfig :: isappConfigUpdated - " + Global.appConfigFilePath, Global.NORMAL_LEVEL);
                if (File.Exists(Global.appConfigFilePath))
                {
                    Global.log.PrintText("CheckAndLoadAppConfig :: isappConfigUpdated - 1", Global.NORMAL_LEVEL);
                    Global.log.PrintText("CheckAndLoadAppConfig :: isappConfigUpdated - 2", Global.NORMAL_LEVEL);
                    // The flag is read after UpdateAppConfigFromFile has run, so a value that call
                    // has just written is already visible here.
                    string isappConfigUpdated = Util.ReadReg(Global.monAgentKeyName, "AppConfigUpdated");
                    Global.log.PrintText("CheckAndLoadAppConfig :: isappConfigUpdated - " + isappConfigUpdated + "  -- isStart --  " +isStart, Global.NORMAL_LEVEL);
                    if ((!string.IsNullOrEmpty(isappConfigUpdated) && isappConfigUpdated.Equals("true+", StringComparison.OrdinalIgnoreCase)) || isStart)
                    {
                        //reset ongoing/pending queries for SQL create new connections.
                        Global.onStart = true;
                        SQLUtil.ResetAllConnections();
                        UpdateDatabaseKeysFromFile();
                        // Global.disableSQLQueryMasking becomes false only when
                        // DisableSQLQueryMasking reads "FALSE" in any case. A missing or different
                        // value leaves it true.
                        string disableSQLQueryMaskingStatus = Util.ReadReg(Global.monAgentKeyName, "DisableSQLQueryMasking");
                        if (!string.IsNullOrEmpty(disableSQLQueryMaskingStatus) && disableSQLQueryMaskingStatus.Equals("FALSE", StringComparison.OrdinalIgnoreCase)) {
                            Global.disableSQLQueryMasking = false;
                        }
                        else {
                            Global.disableSQLQueryMasking = true;
                        }
                        // The existing table is cleared in place rather than replaced, so code
                        // holding the same reference sees it emptied and then refilled.
                        if (Global.AppConfiguration == null) 
                        {
                            Global.AppConfiguration = new Hashtable();
                        }
                        else 
                        {
                            Global.AppConfiguration.Clear();
                        }
                        Global.log.PrintText("CheckAndLoadAppConfig :: App config File updated...... Getting new json collected - " + Global.appConfigFilePath, Global.NORMAL_LEVEL);
                        appConfigJsonStr = File.ReadAllText(Global.appConfigFilePath, Encoding.Unicode);
                        // The flag is reset before the JSON is parsed, so a parse failure below
                        // does not cause a retry on the next call unless the flag is set again or
                        // isStart is passed.
                        if (!string.IsNullOrEmpty(isappConfigUpdated) && isappConfigUpdated.Equals("true+", StringComparison.OrdinalIgnoreCase))
                        {
                            Util.WriteReg(Global.monAgentKeyName, "AppConfigUpdated", "false");
                        }
                        Global.log.PrintText("CheckAndLoadAppConfig :: New json data - " + appConfigJsonStr, Global.NORMAL_LEVEL);
                        ArrayList appConfigArrayList = JSONAdaptor.JSONFormatter.Instance.ToObject(appConfigJsonStr) as ArrayList;
                        Global.log.PrintText("CheckAndLoadAppConfig :: New json data - " + appConfigArrayList.Count, Global.NORMAL_LEVEL);
                        // The file's root is a list of apps, each with a NAME and an Elements list
                        // of element records. Hashtable.Add throws on a repeated app NAME or
                        // ElementName, and the catch then leaves the table partly filled.
                        foreach (Hashtable appConfigHash in appConfigArrayList)
                        {
                            string app = appConfigHash["NAME"].ToString();
                            ArrayList elements = appConfigHash["Elements"] as ArrayList;
                            Hashtable eleHash = new Hashtable();
                            foreach (Hashtable dataHash in elements)
                            {
                                Hashtable newEleHash = CreateAppElementHash(dataHash);
                                eleHash.Add(newEleHash["ElementName"], newEleHash);
                            }
                            Global.log.PrintText("CheckAndLoadAppConfig :: New json data - " + app, Global.NORMAL_LEVEL);
                            Global.AppConfiguration.Add(app, eleHash);
                        }
                        Global.log.PrintText("CheckAndLoadAppConfig :: New json data - " + Global.AppConfiguration.Count, Global.DEBUG_LEVEL);
                    }
                    else if (!string.IsNullOrEmpty(isappConfigUpdated) && isappConfigUpdated.Equals("dbkeystrue", StringComparison.OrdinalIgnoreCase))
                    {
                        UpdateDatabaseKeysFromFile();
                        Util.WriteReg(Global.monAgentKeyName, "AppConfigUpdated", "false");
                    }
                }
                else
                {
                    Global.log.PrintText("CheckAndLoadAppConfig :: appConfigFile not available!!!", Global.NORMAL_LEVEL);
                }
            }
            catch (Exception e)
            {
                Global.log.PrintText("CheckAndLoadAppConfig :: Exception - " + e.Message, Global.NORMAL_LEVEL);
            }
        }

        /// <summary>
        /// Blocks the calling thread until Global._secValue is set. It first writes 0 to the DWORD
        /// LastAppDCTime. It then checks every 30 seconds for Appconf.txt under the agent's
        /// monitoring\conf\script-output folder, writing AppMonitorStatus = TRUE to the registry on
        /// each miss. When the file appears, its whole text becomes Global._secValue and the loop
        /// ends, even if that text is empty. If the value is already set, only the LastAppDCTime
        /// write happens.
        /// </summary>
        public static void WaitForAppKey()
        {
            try
            {
                WriteDWORDReg(Global.monAgentKeyName, "LastAppDCTime", 0);
                while (string.IsNullOrEmpty(Global._secValue))
                {
                    Global.log.PrintText("Waiting for App status Init", Global.NORMAL_LEVEL);
                    string appconfFile = Global.agentInstallDir + "monitoring\\conf\\script-output\\Appconf.txt";
                    if (File.Exists(appconfFile))
                    {
                        Global.log.PrintText("GetPluginKey1::" + appconfFile, Global.NORMAL_LEVEL);
                        Global._secValue = File.ReadAllText(appconfFile);
                        // The file is deleted right after it is read, so it is used once; later
                        // calls depend on the value held in Global._secValue.
                        File.Delete(appconfFile);
                        break;
                    }
                    else
                    {
                        Global.log.PrintText("GetPluginKey2::" + appconfFile, Global.NORMAL_LEVEL);
                        WriteReg(Global.monAgentKeyName, "AppMonitorStatus", "TRUE");
                        Thread.Sleep(30000);
                    }
                }
            }
            catch (Exception e)
            {
                Global.log.PrintText("WaitForAppKey :: Exception - " + e.Message, Global.NORMAL_LEVEL);
            }
        }

        /// <summary>
        /// Returns milliseconds since the base time below, offset by Global.timeDiff. With timeDiff
        /// = 0, one second past the base time gives 1000; with timeDiff = -500 it gives 500.
        /// </summary>
        public static long GetCurrentMillis()
        {
            // Get the current times
            System.DateTime inputUTC = DateTime.UtcNow;
            // Get 1/1/1970
            System.DateTime UTCBaseTime = new System.DateTime(1970, 1, 1);

            // The cast to long truncates the fractional part of TotalMilliseconds.
            return (long)(inputUTC.Subtract(UTCBaseTime).TotalMilliseconds) + Global.timeDiff;
        }

        /// <summary>
        /// Converts one credential file into an element record in stored form. host and
        /// InstanceName are Base64-encoded under "encoded." keys, and authtype, username and
        /// password are encrypted with Global._secValue under "encrypted." keys. port, version,
        /// CAN, isDiscovered (default "true"), isRemote (default "false") and isClustered are
        /// copied. The result is null unless the JSON is an object, Global._secValue is set, and
        /// both host and InstanceName are found in plain or encoded form.
        /// </summary>
        private static Hashtable GetHashFromCredFile(FileInfo fileInfo)
        {
            Hashtable resultHash = null;

            try
            {
                string fileString = File.ReadAllText(fileInfo.FullName);
                Hashtable fileHash = JSONAdaptor.JSONFormatter.Instance.ToObject(fileString) as Hashtable;
                if (fileHash != null && !string.IsNullOrEmpty(Global._secValue))
                {
                    string host = null;
                    string InstanceName = null;
                    string username = null;
                    string password = null;
                    string authType = null;
                    string port = "";
                    string isDiscovered = "true";
                    string isRemote = "false";
                    string CAN = "";
                    string version = "";
                    string isClustered = string.Empty;

                    if (fileHash.Contains("encoded.host") || fileHash.Contains("host"))
                    {
                        // An already encoded host is kept as it is, and a plain host is
                        // Base64-encoded, so the record always holds the encoded form.
                        // InstanceName below is handled the same way.
                        if (fileHash != null && fileHash.Contains("encoded.host"))
                        {
                            host = fileHash["encoded.host"].ToString();
                        }
                        else if (fileHash.ContainsKey("host"))
                        {
                            host = Base64.Base64Encode(fileHash["host"].ToString());
                        }

                        if (fileHash != null && fileHash.Contains("encoded.InstanceName"))
                        {
                            InstanceName = fileHash["encoded.InstanceName"].ToString();
                        }
                        else if (fileHash.ContainsKey("InstanceName"))
                        {
                            InstanceName = Base64.Base64Encode(fileHash["InstanceName"].ToString());
                        }

                        if (!string.IsNullOrEmpty(host) && !string.IsNullOrEmpty(InstanceName))
                        {
                            Global.log.PrintText("print - inside if", Global.NORMAL_LEVEL);
                            resultHash = new Hashtable();
                            if (fileHash.Contains("CAN"))
                            {
                                CAN = fileHash["CAN"].ToString();
                            }
                            if (fileHash.ContainsKey("port"))
                            {
                                port = fileHash["port"].ToString();
                            }
                            
                            // isClustered is normalized: "true" in any case becomes "true" and any
                            // other value becomes "". It stays "" when the key is absent.
                            if (fileHash.ContainsKey("isClustered"))
                            {
                                isClustered = fileHash["isClustered"] as string;
                                if (!string.IsNullOrEmpty(isClustered) && string.Equals(isClustered, "true", StringComparison.OrdinalIgnoreCase)) {
                                    isClustered = "true";
                                }else {
                                    isClustered = "";
                                }                               
                            }

                            if (fileHash.ContainsKey("isDiscovered"))
                            {
                                isDiscovered = fileHash["isDiscovered"].ToString();
                                Global.log.PrintText("print - isDiscovered - " + isDiscovered, Global.NORMAL_LEVEL);
                            }
                            if (fileHash.ContainsKey("isRemote"))
                            {
                                isRemote = fileHash["isRemote"].ToString();
                                Global.log.PrintText("print - isRemote - " + isRemote, Global.NORMAL_LEVEL);
                            }

                            // The authentication type comes from encoded.authtype, decoded with
                            // Base64DecodeUnicode. A plain authtype of "1" below overrides it with
                            // "Windows Authentication".
                            if (fileHash.Contains("encoded.authtype"))
                            {
                                authType = Base64.Base64DecodeUnicode(fileHash["encoded.authtype"].ToString());
                            }
                            if (fileHash.ContainsKey("version"))
                            {
                                version = fileHash["version"].ToString();
                            }

                            if (fileHash.Contains("authtype"))
                            {
                                string windowsAuth = fileHash["authtype"].ToString();
                                // Only the exact string "1" selects Windows Authentication; other
                                // plain authtype values are ignored.
                                if (windowsAuth.Equals("1"))
                                {
                                    username = "";
                                    password = "";
                                    authType = "Windows Authentication";
                                }
                            }
                            // Only "SQL Server Authentication" carries credentials: the Base64
                            // username and password are decoded and re-encrypted with
                            // Global._secValue. Windows Authentication stores empty strings, and
                            // any other type leaves username and password null.
                            if (authType.Equals("SQL Server Authentication"))
                            {
                                if (fileHash.Contains("encoded.username"))
                                {
                                    string data = Base64.Base64DecodeUnicode(fileHash["encoded.username"].ToString());
                                    username = CryptoUtil.dynamicCryptoInstance.Encrypt(data, Global._secValue);
                                }
                                if (fileHash.Contains("encoded.password"))
                                {
                                    string data = Base64.Base64DecodeUnicode(fileHash["encoded.password"].ToString());
                                    password = CryptoUtil.dynamicCryptoInstance.Encrypt(data, Global._secValue);
                                }
                            }
                            else if (authType.Equals("Windows Authentication"))
                            {
                                username = "";
                                password = "";
                            }
                            // authType itself is stored encrypted. If encryption gives an empty
                            // result, the type and both credentials are all blanked together.
                            authType = CryptoUtil.dynamicCryptoInstance.Encrypt(authType, Global._secValue);

                            if (string.IsNullOrEmpty(authType))
                            {
                                authType = "";
                                username = "";
                                password = "";
                            }

                            // All eleven fields are added together, so CreateAppElementHash later
                            // finds each value under the key form it checks.
                            resultHash.Add("encoded.InstanceName", InstanceName);
                            resultHash.Add("encoded.host", host);
                            resultHash.Add("CAN", CAN);
                            resultHash.Add("port", port);
                            resultHash.Add("version", version);
                            resultHash.Add("isDiscovered", isDiscovered);
                            resultHash.Add("isRemote", isRemote);
                            resultHash.Add("encrypted.authtype", authType);
                            resultHash.Add("encrypted.username", username);
                            resultHash.Add("encrypted.password", password);
                            resultHash.Add("isClustered", isClustered);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Global.log.PrintText("ReturnHashFromFile :: Exception - " + e.Message, Global.NORMAL_LEVEL);
            }

            return resultHash;
        }

        /// <summary>
        /// Merges per-instance credential files into the app-config file. For each app, it looks in
        /// the Monitoring\Apps folder under Global.agentInstallDir for files named NAME_@*.txt and
        /// converts each with GetHashFromCredFile. The record then replaces the element with the
        /// same decoded InstanceName or is appended, and the file is deleted once used. If anything
        /// changed, the whole list is written back as UTF-16 JSON and AppConfigUpdated is set to
        /// "true". WaitForAppKey runs first, so this blocks until the key is available.
        /// </summary>
        public static void UpdateAppConfigFromFile()
        {
            try
            {
                String appConfigJsonStr = null;
                bool isDataUpdated = false;
                if (System.IO.File.Exists(Global.appConfigFilePath))
                {
                    WaitForAppKey();
                    String appDataPath = Global.agentInstallDir + "\\Monitoring\\Apps\\";
                    appConfigJsonStr = System.IO.File.ReadAllText(Global.appConfigFilePath, System.Text.Encoding.Unicode);

                    if (!string.IsNullOrEmpty(appConfigJsonStr)) {
                        ArrayList appConfigList = JSONAdaptor.JSONFormatter.Instance.ToObject(appConfigJsonStr) as ArrayList;

                        ArrayList finalAppConfigList = new ArrayList();

                        foreach (Hashtable eachAppHash in appConfigList) {
                            string appName = eachAppHash["NAME"].ToString();
                            string filter = appName + "_@*.txt";
                            ArrayList eachAppEleList = eachAppHash["Elements"] as ArrayList;
                            DirectoryInfo di = new DirectoryInfo(appDataPath);
                            Global.log.PrintText("UpdateAppConfigFromFile :: going to check for files - " + filter, Global.NORMAL_LEVEL);
                            // GetFiles throws DirectoryNotFoundException when the Apps folder is
                            // missing; the outer catch logs it, and the merge stops without
                            // writing.
                            FileInfo[] files = di.GetFiles(filter);
                            if (files != null && files.Length > 0) {
                                foreach (FileInfo f in files) {
                                    Hashtable newEleHash = null;

                                    string file = f.Name.ToString();
                                    Global.log.PrintText("UpdateAppConfigFromFile :: fileName - " + file, Global.NORMAL_LEVEL);
                                    newEleHash = GetHashFromCredFile(f);
                                    if (newEleHash != null) {
                                        bool newHashMatched = false;
                                        string newInstName = null;
                                        // Instance names are compared after decoding, so a Base64
                                        // name matches the same plain name. The comparison is
                                        // exact and case-sensitive.
                                        if (newEleHash.ContainsKey("encoded.InstanceName")) {
                                            newInstName = Base64.Base64Decode(newEleHash["encoded.InstanceName"] as string);
                                        }
                                        else if (newEleHash.Contains("InstanceName")) {
                                            newInstName = newEleHash["InstanceName"] as string;
                                        }
                                        Global.log.PrintText("UpdateAppConfigFromFile :: adding newEleHash for " + newInstName, Global.NORMAL_LEVEL);
                                        foreach (Hashtable eachEle in eachAppEleList) {
                                            if (eachEle != null) {
                                                string existingInstName = null;

                                                if (eachEle.ContainsKey("encoded.InstanceName")) {
                                                    existingInstName = Base64.Base64Decode(eachEle["encoded.InstanceName"] as string);
                                                } else if (eachEle.Contains("InstanceName")) {
                                                    existingInstName = eachEle["InstanceName"] as string;
                                                }
                                                if (string.Equals(newInstName, existingInstName)) {
                                                    // EleMatched Found so removing the existing and adding the new one
                                                    newHashMatched = true;
                                                    Global.log.PrintText("UpdateAppConfigFromFile :: Replacing new Hash", Global.NORMAL_LEVEL);
                                                    // The list is changed while it is being enumerated,
                                                    // which is why the loop breaks immediately
                                                    // afterwards; another MoveNext on the modified
                                                    // ArrayList would throw InvalidOperationException.
                                                    eachAppEleList.Remove(eachEle);
                                                    eachAppEleList.Add(newEleHash);
                                                    isDataUpdated = true;
                                                    // A credential file is deleted only after its record
                                                    // is in the list. A file whose conversion returned
                                                    // null stays on disk and is tried again on the next
                                                    // call.
                                                    File.Delete(f.FullName);
                                                    break;
                                                }
                                            }
                                        }

                                        if (!newHashMatched) {
                                            // No existing Hash matched so adding it to the list
                                            Global.log.PrintText("UpdateAppConfigFromFile :: adding new Hash", Global.NORMAL_LEVEL);
                                            eachAppEleList.Add(newEleHash);
                                            isDataUpdated = true;
                                            File.Delete(f.FullName);
                                        }
                                    }
                                    else {
                                        Global.log.PrintText("UpdateAppConfigFromFile :: newEleHash is null", Global.NORMAL_LEVEL);
                                    }
                                }
                            }
                            else {
                                Global.log.PrintText("UpdateAppConfigFromFile :: No files found for - " + appName, Global.NORMAL_LEVEL);
                            }
                            // Each app is rebuilt with only NAME and Elements, so any other keys
                            // on an app entry are dropped when the file is rewritten.
                            Hashtable custAppHash = new Hashtable();
                            custAppHash.Add("NAME", appName);
                            custAppHash.Add("Elements", eachAppEleList);
                            finalAppConfigList.Add(custAppHash);
                        }

                        // The file and the registry flag are written only when at least one
                        // credential file was merged; on calls with nothing new both stay
                        // untouched.
                        if (isDataUpdated) {
                            string appConfigJsonStrNew = JSONAdaptor.JSONFormatter.Instance.ToJSON(finalAppConfigList);
                            //  writing the merged json data                            
                            System.IO.File.WriteAllText(Global.appConfigFilePath, appConfigJsonStrNew, System.Text.Encoding.Unicode);
                            //  indicating the file update
                            Util.WriteReg(Global.monAgentKeyName, "AppConfigUpdated", "true");
                        }
                    }
                }
                else
                {
                    Global.log.PrintText("UpdateAppConfigFromFile :: AppConfDetails file doesn't exit !!! ", Global.NORMAL_LEVEL);
                }
            }
            catch (Exception e)
            {
                Global.log.PrintText("UpdateAppConfigFromFile :: Exception - " + e.Message, Global.NORMAL_LEVEL);
            }
        }

        /// <summary>
        /// Returns the element's poll interval in milliseconds from its POLLINTERVAL setting in
        /// seconds: "60" gives 60000. Zero or a negative value falls back to 300 seconds, giving
        /// 300000; a null setting converts to 0 and so gives 300000 as well. If the setting cannot
        /// be converted, the exception leaves the result at 0.
        /// </summary>
        public static int GetPollInterval(string app, string instanceName)
        {
            int retVal = 0;

            try {
                retVal = Convert.ToInt32(DataCollection.GetJSONElementKey(app, instanceName, "POLLINTERVAL"));
                if (retVal <= 0) {
                    retVal = 300;
                }
                retVal = retVal * 1000;
            }catch(Exception e) {
                Global.log.PrintText("GetPollInterval :: Exception - " + e.Message, Global.NORMAL_LEVEL);
            }

            return retVal;
        }

        /// <summary>
        /// Replaces Global.DatabaseKeys with the UTF-16 JSON object read from
        /// Global.databasesFilePath. The old table is kept when the file is missing, the root is
        /// not an object, or parsing throws. The assignment swaps the reference rather than
        /// changing the old table.
        /// </summary>
        public static void UpdateDatabaseKeysFromFile()
        {
           
                try
                {
                    if (!File.Exists(Global.databasesFilePath))
                    {
                        Global.log.PrintText("UpdateDatabaseKeysFromFile :: Databases.txt file not found", Global.NORMAL_LEVEL);
                        return;
                    }

                    Global.log.PrintText("Reading Json File for Databases ..... ", Global.NORMAL_LEVEL);
                    String databasesJsonStr = File.ReadAllText(Global.databasesFilePath, Encoding.Unicode);
                    if (databasesJsonStr != null)
                    {
                        Hashtable individualDatabaseMapping =JSONAdaptor.JSONFormatter.Instance.ToObject(databasesJsonStr) as Hashtable;
                        if (individualDatabaseMapping != null)
                        {
                            Global.DatabaseKeys = individualDatabaseMapping;
                        Global.log.PrintText("UpdateDatabaseKeysFromFile :: updated IndividualDatabaseMapping", Global.NORMAL_LEVEL);
                        }
                        else
                        {
                        Global.log.PrintText("UpdateDatabaseKeysFromFile :: instance keys is obtained as null", Global.NORMAL_LEVEL);
                        }
                    }
                    else
                    {
                        Global.log.PrintText("UpdateDatabaseKeysFromFile :: databasesJsonStr is null", Global.NORMAL_LEVEL);
                    }

                } catch (Exception e) {
                Global.log.PrintText("UpdateDatabaseKeysFromFile :: Exception - " + e.Message, Global.NORMAL_LEVEL);
                }
           
        }

        #endregion 

        /// <summary>
        /// Loads xmlFile into xdoc only when xdoc is null, so a document that is already loaded is
        /// reused across calls. A bare file name is resolved against the application's base
        /// directory. If the file is missing, xdoc is left as a new empty XmlDocument, and since it
        /// is no longer null, later calls skip loading as well.
        /// </summary>
        public static void LoadXmlFile(ref XmlDocument xdoc, String xmlFile)
        {
            try {

                if (string.IsNullOrEmpty(xmlFile)) {
                    Global.log.PrintText("LoadXmlFile :: xmlFile is null.. hence returning", Global.NORMAL_LEVEL);
                    return;
                }
                Global.log.PrintText("LoadXmlFile :: xml file - " + xmlFile, Global.NORMAL_LEVEL);
                if (xdoc == null) {
                    Global.log.PrintText("LoadXmlFile :: xdoc is null.Loading xml....", Global.NORMAL_LEVEL);
                    xdoc = new XmlDocument();
                    // With XmlResolver set to null, Load does not fetch external DTDs or entities
                    // referenced by the file.
                    xdoc.XmlResolver = null;
                    string xmlDir = Path.GetDirectoryName(xmlFile);

                    if (string.IsNullOrEmpty(xmlDir)) {
                        xmlDir = System.AppDomain.CurrentDomain.BaseDirectory;
                        xmlFile = Path.Combine(xmlDir, Path.GetFileName(xmlFile));
                    }

                    if(Directory.Exists(xmlDir) && File.Exists(xmlFile)) {
                        xdoc.Load(xmlFile);
                    }else {
                        Global.log.PrintText("LoadXmlFile :: " + xmlFile + " not found in " + xmlDir, Global.NORMAL_LEVEL);
                    }
                }
                else {
                    Global.log.PrintText("LoadXmlFile :: Skipping as xdoc is already loaded ", Global.NORMAL_LEVEL);
                }
            }catch(Exception e) {
                Global.log.PrintText("LoadXmlFile :: Exception - " + e.Message, Global.NORMAL_LEVEL);
            }
        }
    }
}
