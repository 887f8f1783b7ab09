/*
 * Holds one monitored application's output settings and writes its collected JSON as numbered
 * UTF-16 text files. Initialise must run first: it sets the name, the starting counter, the target
 * directory and the per-cycle error map. Each WriteFile call advances the counter through
 * GetFileName and builds the path from directoryPath, name, Global.monAgentKey and the counter. It
 * can also mirror the file into a QA tree. SplitDataBasedOnSize turns one large payload into
 * several WriteFile calls, and ClearDCErrors logs and empties the error map between collection
 * cycles.
 */
using System;
using System.IO;
using System.Collections.Generic;
using JSONAdaptor.JSONParser;
using JSONAdaptor;
using System.Text;
using PerfMonitor.Model;

namespace GalreTix
{
    class App
    {
        
        internal string instanceName;
        internal string repName;
        internal string name;
        internal string AppName;
        /// <summary>
        /// Perfmon XML name that ApplicationMonitor passes to the shared service's Start for this
        /// app; the caller sets it after Initialise.
        /// </summary>
        internal string perfmonxml;
        
        /// <summary>
        /// Last used file number; GetFileName advances it before each write, and ApplicationMonitor
        /// stores it as LastCreatedJSONNum so numbering resumes from it.
        /// </summary>
        internal int fileCount;
        internal string fileName;
        internal string directoryPath;

        internal string xmlName;


        internal string userName;
        internal string password;


        internal PerfMonServiceConfig config;
        /// <summary>
        /// Errors gathered during one collection cycle, keyed by source. They are written into the
        /// output under DCError and emptied by ClearDCErrors; keys are added with Add, so each key
        /// can appear once per cycle.
        /// </summary>
        internal Dictionary<string,object> DCErrors;

        public void Initialise(string name, string fileCount, string xmlName,Dictionary<string,string> replacePatterns, string directoryPath = null)
        {
            try
            {
                this.name = name;
                this.xmlName = xmlName;
                Global.log.PrintText("Initialise :: " + this.xmlName, Global.NORMAL_LEVEL);

                // A null string converts to 0; a non-numeric one throws, and the catch then leaves
                // directoryPath, config and DCErrors unassigned.
                this.fileCount = Convert.ToInt32(fileCount);
                Global.log.PrintText("Initialise :: " + this.name, Global.NORMAL_LEVEL);

                if (!string.IsNullOrEmpty(directoryPath))
                {
                    Global.log.PrintText("AppUtil :: folderName - " + directoryPath, Global.NORMAL_LEVEL);
                    // GetFileName joins this path to the file name by plain concatenation, so it
                    // must end with a directory separator.
                    this.directoryPath = directoryPath;
                }
                else
                {
                    Global.log.PrintText("AppUtil :: folderName is NULL... Hence assigning - " + Global.filePath, Global.DEBUG_LEVEL);
                    this.directoryPath = Global.filePath ;   
                }
              
                // A PerfMonServiceConfig is built only when there are replacement patterns;
                // otherwise config stays null.
                if (replacePatterns != null && replacePatterns.Count != 0)
                {
                    config = new PerfMonServiceConfig(xmlName, replacePatterns);
                    Global.log.PrintText("AppUtil :: Initialise :: " + this.name + " config successfully initialised", Global.NORMAL_LEVEL);
                }
                else
                {
                    config = null;
                    Global.log.PrintText("AppUtil :: Initialise :: " + this.name + " config is null", Global.NORMAL_LEVEL);
                }

                DCErrors = new Dictionary<string, object>();

                Global.log.PrintText("AppUtil :: Initialise :: " + this.name + " successfully initialised", Global.NORMAL_LEVEL);
            }
            catch (Exception e)
            {
                Global.log.PrintText("Initialise :: App -> " + this.AppName + "Exception -> " + e.Message, Global.NORMAL_LEVEL);
            }
        }

        public void WriteFile(string jsonData,bool isoffice365 =false)
        {
            try
            {
                // The counter advances before the skip and empty-data checks, so a skipped or
                // empty write still uses up a file number.
                GetFileName(isoffice365);

                if (!Directory.Exists(directoryPath))
                {
                    Global.log.PrintText(directoryPath + " Directory created.....", Global.NORMAL_LEVEL);
                    Directory.CreateDirectory(directoryPath);
                }
                if(Global.skipDC)
                {
                    Global.log.PrintText("AppUtil :: WriteFile :: skipDC - true", Global.NORMAL_LEVEL);
                    Global.log.PrintText("AppUtil :: WriteFile :: skipping file - " + fileName, Global.NORMAL_LEVEL);
                    return;
                }
              
                if (!string.IsNullOrEmpty(jsonData))
                {
                    // UnicodeEncoding(false, false) writes little-endian UTF-16 without a byte
                    // order mark, which matches the 2-bytes-per-character estimate in
                    // SplitDataBasedOnSize.
                    File.WriteAllText(fileName, jsonData, new UnicodeEncoding(false,false));
                    Global.log.PrintText("AppUtil :: WriteFile :: Successfully File written" + fileName,Global.NORMAL_LEVEL);
                    Global.log.PrintText("AppUtil :: WriteFile :: " + jsonData, Global.DEBUG_LEVEL);
                }
                else
                {
                    Global.log.PrintText("Error  AppUtil :: WriteFile :: Json data is null", Global.NORMAL_LEVEL);
                }

                //For Handling QA Automation
                if (Global.qaAutomationEnabled)
                {
                    // Reached only when skipDC is off. It also runs after an empty payload, in
                    // which case WriteFileToQA only logs.
                    WriteFileToQA(jsonData);
                }
            }
            catch (Exception e)
            {
                Global.log.PrintText("WriteFile :: Exception -> " + e.Message,Global.NORMAL_LEVEL);
            }
            
        }

        private void WriteFileToQA(string jsonData)
        {

            try
            {
                // The QA path swaps the \AppData\ segment for \QA_Automation\AppData\; if fileName
                // has no such segment the string is unchanged. The directory ensured below is
                // Global.qaDir, not the directory of this derived path.
                string filePath = fileName.Replace("\\AppData\\","\\QA_Automation\\AppData\\");
                if (!Directory.Exists(Global.qaDir))
                {
                    Global.log.PrintText(Global.qaDir + " Directory created.....", Global.NORMAL_LEVEL);
                    Directory.CreateDirectory(Global.qaDir);
                }
                if (!string.IsNullOrEmpty(jsonData))
                {
                    File.WriteAllText(filePath, jsonData, new UnicodeEncoding(false, false));
                    Global.log.PrintText("WriteFileToQA :: WriteFile :: Successfully File written" + filePath, Global.NORMAL_LEVEL);
                }
                else
                {
                    Global.log.PrintText("Error  AppUtil :: WriteFile :: Json data is null", Global.NORMAL_LEVEL);
                }

            }
            catch(Exception e)
            {
                Global.log.PrintText("WriteFileToQA :: Exception -> " + e.Message, Global.NORMAL_LEVEL);
            }
            
        }

        private void GetFileName(bool isoffice365)
        {
             // Numbers cycle through 1..3000: 2999 becomes 3000, and 3000 or anything above
             // becomes 1.
             if (fileCount >= 3000)
                fileCount = 1;
            else
                fileCount++;

            fileName = directoryPath + name + "_" + Global.monAgentKey + "_" + fileCount + ".txt";

            // On a name clash the number jumps by 100, or to 100 from 3000. The new name is not
            // checked again, so a file already there is overwritten. A jump can pass 3000: a
            // stored 2950 becomes 2951, clashes and becomes 3051, and the next call wraps to 1.
            if (File.Exists(fileName))
            {
                if (fileCount == 3000)
                    fileCount = 100;
                else
                    fileCount = fileCount + 100; 
                fileName = directoryPath + name + "_" + Global.monAgentKey + "_" + fileCount + ".txt";
            }

            Global.log.PrintText("AppUtil :: GetFileName :: FileName...... " + fileName, Global.NORMAL_LEVEL);
        }

         public void ClearDCErrors()
         {
             try
             {
                 if (DCErrors != null)
                 {
                     // Errors are logged before clearing because the map is reused in the next
                     // cycle, and the Add calls that fill it reject repeated keys.
                     Global.log.PrintText("DCErrors :: " + JSONFormatter.Instance.ToJSON(DCErrors),Global.NORMAL_LEVEL);
                     DCErrors.Clear();
                 }
             }
             catch (Exception e)
             {
                 Global.log.PrintText("ClearDCErrors :: App -> " + AppName + "Exception -> " + e.Message, Global.NORMAL_LEVEL);
             }
         }

         /// <summary>
         /// Writes data as one file when its estimated size is under Global.maxDBDCFileSize.
         /// Otherwise it spreads the entries of the nested dictionary under key over several files,
         /// each carrying the other top-level fields unchanged. Entries are packed greedily in
         /// enumeration order.
         /// </summary>
         public void SplitDataBasedOnSize(Dictionary<string,object> data, string key) 
        {
            try
            {
                if (data == null || string.IsNullOrEmpty(key) || !data.ContainsKey(key))
                {
                    Global.log.PrintText("SplitDataBasedOnSize :: key not found in the dictionary", Global.NORMAL_LEVEL);
                    return;
                }

                string jsonData = JSONFormatter.Instance.ToJSON(data);
                // Size is estimated as 2 bytes per character, the UTF-16 width that WriteFile
                // uses.
                long dataLength = 2 * jsonData.Length;

                if (dataLength < Global.maxDBDCFileSize)
                {
                    WriteFile(jsonData);
                }
                else
                {
                    // If the value under key is not a Dictionary<string, object>, the cast gives
                    // null and the loop below throws into the catch after key has already been
                    // removed from data.
                    Dictionary<string, object> tableData = data[key] as Dictionary<string, object>;

                    Dictionary<string, object> appendData = new Dictionary<string, object>();

                    data.Remove(key);

                    long incrementalData = 0;

                    foreach (string instance in tableData.Keys)
                    {

                        string value = JSONFormatter.Instance.ToJSON(tableData[instance]);

                        // Only the entry's key and value characters are counted, not JSON
                        // punctuation or the other top-level fields, so a written file can be
                        // somewhat larger than the estimate.
                        long instanceDataLength = 2 * instance.Length + 2 * value.Length;

                        // Example with a limit of 100 and entry sizes 40, 50 and 30: 40 and 50 fit
                        // (90), but 30 would make 120. So the first two are written and a new
                        // chunk starts with the third at 30, which is written after the loop. An
                        // entry larger than the limit by itself still gets a file of its own.
                        if (incrementalData + instanceDataLength < Global.maxDBDCFileSize)
                        {
                            appendData.Add(instance, tableData[instance]);
                            incrementalData += instanceDataLength;
                        }
                        else
                        {
                            if (appendData.Count > 0)
                            {
                                data[key] = appendData;
                                string appendDataJson = JSONFormatter.Instance.ToJSON(data);
                                WriteFile(appendDataJson);
                            }
                            appendData = new Dictionary<string, object>();
                            appendData.Add(instance, tableData[instance]);

                            incrementalData = instanceDataLength;
                        }

                    }
                    if (appendData.Count > 0)
                    {
                        data[key] = appendData;
                        string appendDataJson = JSONFormatter.Instance.ToJSON(data);
                        WriteFile(appendDataJson);
                    }
                    // Restores the full table so the caller's dictionary holds all entries again
                    // after the split.
                    data[key] = tableData;
                }
            }
            catch(Exception e)
            {
                Global.log.PrintText("SplitDataBasedOnSize :: Exception - " + e.ToString(), Global.NORMAL_LEVEL);
            }
        }

    }
}
