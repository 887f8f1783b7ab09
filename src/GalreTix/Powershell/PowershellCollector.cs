/*
 * Runs the PowerShell scripts named in a PSCollector XML definition and turns their output files
 * into a nested dictionary of readings. ParsePSXML walks each Group in document order. It first
 * runs the group's PSScript entries through the shared ScriptUtil, then reads the output file of
 * each Category, keeps only the listed counters under their display names, applies replace
 * patterns and id mapping, and folds the result into the group according to the Suppress, IsHidden
 * and ShowGroup flags. Script error text is added to the App passed into ParsePSXML. Any exception
 * during the group walk discards the whole result and yields null.
 */
using GalreTix.Script;
using GalreTix.Utils;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Xml;


namespace GalreTix.Powershell
{
    /// <summary>
    /// Settings of one Counter element: the field name read from each output record, the key used
    /// in the result, and whether string values go through the replace dictionary.
    /// </summary>
    internal class PowershellGroupCounter
    {
        public string name { set; get; }
        public string dispName { set; get; }
        public bool toReplace { set; get; }
        public PowershellGroupCounter(string name, string dispName, bool toReplace = false, bool unique = false)
        {
            this.name = name;
            this.dispName = dispName;
            this.toReplace = toReplace;
        }
    }

    /// <summary>
    /// One ScriptUtil instance serves every script run and every output-file lookup of this
    /// executor.
    /// </summary>
    internal class PowershellExecutor
    {
        ScriptUtil script;
        /// <summary>
        /// Copied onto the ScriptUtil before each script runs, so changing it affects later runs
        /// only.
        /// </summary>
        internal bool isPSV2;
        /// <summary>
        /// Set by ParsePSXML and used by ExecuteScript to record script errors.
        /// </summary>
        private App app;

        public PowershellExecutor()
        {
            script = new ScriptUtil();
            isPSV2 = false;
        }

        /// <summary>
        /// Returns null for an empty file name, for a missing PSCollector root, and for any
        /// exception while loading or building the result, including duplicate group, category or
        /// display names.
        /// </summary>
        internal Dictionary<string, object> ParsePSXML(string xmlFile, App app)
        {
            this.app = app;
            Global.log.PrintText("ParsePSXML :: Inside ParsePSXML......", Global.NORMAL_LEVEL);
            if (string.IsNullOrEmpty(xmlFile))
            {
                Global.log.PrintText("ParsePSXML :: Xml File Name is empty!!!!", Global.NORMAL_LEVEL);
                return null;
            }

            try
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(xmlFile);

                Global.log.PrintText("ParsePSXML :: PSCollector.....", Global.NORMAL_LEVEL);
                // Selected relative to the document, so the root element itself must be named
                // PSCollector; otherwise mainNode is null, the attribute read fails, and the
                // method returns null.
                XmlNode mainNode = doc.SelectSingleNode("PSCollector");
                string xmlName = XMLUtil.GetAttributeValue(mainNode, "Name");
                if (string.IsNullOrEmpty(xmlName))
                {
                    xmlName = "default";
                }
                string infofilePath = XMLUtil.GetAttributeValue(mainNode, "InfoFile");
                string infoGroup = XMLUtil.GetAttributeValue(mainNode, "InfoGroup");
                // Info table used later by MapCategoryIds to attach ids to each category.
                Hashtable appHash = Util.HashTableFromFile(infofilePath, Global.binAppDir);

                Global.log.PrintText("ParsePSXML :: Replace Patterns.....", Global.NORMAL_LEVEL);
                XmlNode replacePatterns = mainNode.SelectSingleNode("ReplacePatterns");
                // Null when the definition has no ReplacePatterns element.
                Dictionary<string, string> replacedValueDic = GetReplaceDic(replacePatterns);

                Dictionary<string, object> groupDic = new Dictionary<string, object>();

                Global.log.PrintText("ParsePSXML :: Group.....", Global.NORMAL_LEVEL);
                XmlNodeList groups = mainNode.SelectNodes("Group");

                foreach (XmlNode group in groups)
                {
                    Dictionary<string, object> groupInnerDic = new Dictionary<string, object>();
                    string grpName = XMLUtil.GetAttributeValue(group, "Name");
                    bool showGrp = false;
                    // A missing or unparsable ShowGroup counts as false, so the group's contents
                    // merge into the top level.
                    Boolean.TryParse(XMLUtil.GetAttributeValue(group, "ShowGroup"), out showGrp);

                    Global.log.PrintText("ParsePSXML :: PSScript.....", Global.NORMAL_LEVEL);
                    XmlNodeList scriptList = group.SelectNodes("PSScript");
                    // Scripts run before the group's categories are read, so the files they write
                    // exist when ConvertScriptOutputToDic looks for them.
                    foreach (XmlNode script in scriptList)
                    {
                        ExecuteScript(script);
                    }

                    Global.log.PrintText("ParsePSXML :: Category.....", Global.NORMAL_LEVEL);
                    XmlNodeList categoryList = group.SelectNodes("Category");
                    foreach (XmlNode category in categoryList)
                    {
                        Dictionary<string, object> categoryDic = new Dictionary<string, object>();
                        string catName = XMLUtil.GetAttributeValue(category, "Name");
                        bool isHidden = false;
                        bool suppress = false;
                        Boolean.TryParse(XMLUtil.GetAttributeValue(category, "IsHidden"), out isHidden);
                        Boolean.TryParse(XMLUtil.GetAttributeValue(category, "Suppress"), out suppress);
                        string catInfoGroup = XMLUtil.GetAttributeValue(category, "InfoGroup");
                        ArrayList uniqueKeys = this.GetUniqueKeys(category);

                        // A null result (missing file or read error) skips the category entirely.
                        // An empty result still adds the category, with only the mapped ids.
                        Dictionary<string, object> resultListDic = ConvertScriptOutputToDic(category, uniqueKeys);
                        if (resultListDic != null)
                        {
                            if (resultListDic.Count > 0)
                            {
                                List<PowershellGroupCounter> counterList = GetCounterDetails(category);
                                Dictionary<string, object> tempDic, counterDic;
                                foreach (string name in resultListDic.Keys)
                                {
                                    tempDic = new Dictionary<string, object>();
                                    // Each record must be a Dictionary<string, object>; any other
                                    // value gives null here, the ContainsKey call throws, and the
                                    // whole parse returns null.
                                    counterDic = resultListDic[name] as Dictionary<string, object>;

                                    foreach (PowershellGroupCounter counter in counterList)
                                    {
                                        // Fields not listed as counters are dropped, and listed
                                        // counters missing from a record are left out of it.
                                        if (counterDic.ContainsKey(counter.name))
                                        {
                                            object value = counterDic[counter.name];
                                            if (value is string && counter.toReplace)
                                            {
                                                // Replacement applies only to string values of
                                                // counters marked ToReplace.
                                                value = XMLUtil.GetReplacedValue((string)value, replacedValueDic);
                                            }
                                            tempDic.Add(counter.dispName, value);
                                        }
                                    }
                                    categoryDic.Add(name, tempDic);
                                }
                            }

                            Global.log.PrintText("Print :: mapping ids.....", Global.NORMAL_LEVEL);
                            Util.MapCategoryIds(appHash, categoryDic, catInfoGroup, true);
                            Global.log.PrintText("ParsePSXML :: categoryDic - " + JSONAdaptor.JSONFormatter.Instance.ToJSON(categoryDic), Global.NORMAL_LEVEL);
                            Global.log.PrintText("Print - is hidden " + isHidden, Global.NORMAL_LEVEL);
                            Global.log.PrintText("Print - suppress " + suppress, Global.NORMAL_LEVEL);

                            if (suppress)
                            {
                                // Unwraps levels keyed by the category's own name; for category
                                // "Disk", output {"Disk": {"C:": {...}}} becomes {"C:": {...}}
                                // before merging.
                                while (categoryDic.ContainsKey(catName))
                                {
                                    categoryDic = categoryDic[catName] as Dictionary<string, object>;
                                }
                                groupInnerDic = Util.MergeDictionaries(groupInnerDic, categoryDic);
                            }
                            else
                            {
                                if (isHidden)
                                {
                                    // A hidden category's records sit directly in the group, with
                                    // no level named after the category.
                                    groupInnerDic = Util.MergeDictionaries(groupInnerDic, categoryDic);
                                }
                                else
                                {
                                    // Add throws on a repeated category name in the same group,
                                    // which ends the whole parse with null.
                                    groupInnerDic.Add(catName, categoryDic);
                                }
                            }
                        }
                    }

                    if (showGrp)
                    {
                        // Add throws on a repeated group name; groups without ShowGroup are merged
                        // instead.
                        groupDic.Add(grpName, groupInnerDic);
                    }
                    else
                    {
                        groupDic = Util.MergeDictionaries(groupDic, groupInnerDic);
                    }
                }

                Global.log.PrintText("ParsePSXML :: " + JSONAdaptor.JSONFormatter.Instance.ToJSON(groupDic), Global.NORMAL_LEVEL);
                return groupDic;
            }
            catch (Exception e)
            {
                Global.log.PrintText("ParsePSXML :: Exception " + e.Message, Global.NORMAL_LEVEL);
            }
            return null;
        }

        /// <summary>
        /// Returns null when the element is absent. Entries missing either attribute are skipped. A
        /// repeated orgValue throws, and the pairs added before it are returned.
        /// </summary>
        internal Dictionary<string, string> GetReplaceDic(XmlNode replacePatterns)
        {
            Dictionary<string, string> dictionary = null;
            try
            {
                if (replacePatterns != null)
                {
                    dictionary = new Dictionary<string, string>();
                    XmlNodeList replacePatternsList = replacePatterns.SelectNodes("replace");
                    foreach (XmlNode replacePattern in replacePatternsList)
                    {
                        string orgValue = XMLUtil.GetAttributeValue(replacePattern, "orgValue");
                        string newValue = XMLUtil.GetAttributeValue(replacePattern, "newValue");
                        if (!string.IsNullOrEmpty(orgValue) && !string.IsNullOrEmpty(newValue))
                        {
                            dictionary.Add(orgValue, newValue);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Global.log.PrintText("GetReplaceDic :: Exception " + e.Message, Global.NORMAL_LEVEL);
            }
            return dictionary;
        }

        /// <summary>
        /// Runs one PSScript entry. Non-empty text returned by ScriptUtil is treated as an error
        /// and stored under the script's name; exceptions are only logged.
        /// </summary>
        private void ExecuteScript(XmlNode PSScript)
        {
            try
            {
                string scriptName = XMLUtil.GetAttributeValue(PSScript, "Name");
                // FilePath, CmdArgs and the output attributes go through
                // Global.queryReplacePatterns; Name and Timeout are used as written.
                string fileName = XMLUtil.GetAttributeValue(PSScript, "FilePath", Global.queryReplacePatterns);

                string cmdArgs = XMLUtil.GetAttributeValue(PSScript, "CmdArgs", Global.queryReplacePatterns);

                bool isOutputRequired = false;
                Boolean.TryParse(XMLUtil.GetAttributeValue(PSScript, "IsOutputRequired"), out isOutputRequired);

                string timeout = XMLUtil.GetAttributeValue(PSScript, "Timeout");

                Global.log.PrintText("ParsePSXML :: Going to execute - " + fileName + "-" + scriptName, Global.NORMAL_LEVEL);
                script.isPSV2 = isPSV2;

                if (!isOutputRequired)
                {
                    // The arguments are wrapped in double quotes, so an empty CmdArgs is still
                    // passed as a quoted empty string.
                    string result = script.ExecutePowershellXmlScript(fileName, scriptName, "\"" + cmdArgs + "\"", timeout, false, null, null);
                    if (!string.IsNullOrEmpty(result))
                    {
                        app.DCErrors.Add(scriptName, result);
                    }
                }
                else
                {
                    string outputName = XMLUtil.GetAttributeValue(PSScript, "OutputFile", Global.queryReplacePatterns);
                    string outputPath = XMLUtil.GetAttributeValue(PSScript, "OutputFilePath", Global.queryReplacePatterns);
                    string result = script.ExecutePowershellXmlScript(fileName, scriptName, "\"" + cmdArgs + "\"", timeout, true, outputPath, outputName);
                    if (!string.IsNullOrEmpty(result))
                    {
                        app.DCErrors.Add(scriptName, result);
                    }
                }
            }
            catch (Exception e)
            {
                Global.log.PrintText("ExecuteScript :: Exception - " + e.Message, Global.NORMAL_LEVEL);
            }
        }

        /// <summary>
        /// Locates the file a category reads and converts it according to FileType. It returns null
        /// when the file is missing or an exception occurs, and an empty dictionary for a FileType
        /// other than xml or json.
        /// </summary>
        private Dictionary<string, object> ConvertScriptOutputToDic(XmlNode category, ArrayList uniqueKeys)
        {
            Dictionary<string, object> returnDic = null;
            try
            {
                string tempName = XMLUtil.GetAttributeValue(category, "File", Global.queryReplacePatterns);
                string tempPath = XMLUtil.GetAttributeValue(category, "FilePath", Global.queryReplacePatterns);
                // ScriptUtil resolves the final path from the directory and file name attributes.
                string fileName = script.GetScriptFile(tempPath, tempName, true);

                string name = XMLUtil.GetAttributeValue(category, "Name");

                Global.log.PrintText("ParsePSXML - category File - " + fileName, Global.NORMAL_LEVEL);
                if (string.IsNullOrEmpty(fileName) || !File.Exists(fileName))
                {
                    Global.log.PrintText("ParsePSXML :: File not found for category - " + tempName, Global.NORMAL_LEVEL);
                    return null;
                }

                returnDic = new Dictionary<string, object>();

                string fileType = XMLUtil.GetAttributeValue(category, "FileType");
                if (fileType.Equals("xml", StringComparison.InvariantCultureIgnoreCase))
                {
                    Global.log.PrintText("ParsePSXML :: Converting to List of Dictionaries.....", Global.NORMAL_LEVEL);
                    // The unique keys and the category name are passed to the converter so it can
                    // key the records.
                    returnDic = XMLUtil.ConvertPSXmlToDic(fileName, uniqueKeys, name);
                }
                else if (fileType.Equals("json", StringComparison.InvariantCultureIgnoreCase))
                {
                    returnDic = Util.JsonFromFileToDic(fileName);
                }
            }
            catch (Exception e)
            {
                Global.log.PrintText("ConvertScriptOutputToList :: Exception - " + e.Message, Global.NORMAL_LEVEL);
            }
            return returnDic;
        }

        /// <summary>
        /// Builds the counter list in document order. Counters without Name are skipped,
        /// DisplayName defaults to Name, and a missing or invalid ToReplace means false. On an
        /// exception, the counters read so far are returned.
        /// </summary>
        private List<PowershellGroupCounter> GetCounterDetails(XmlNode category)
        {
            if (category == null)
            {
                return null;
            }

            List<PowershellGroupCounter> counterDetail = new List<PowershellGroupCounter>();
            try
            {
                XmlNodeList counterList = category.SelectNodes("Counter");
                PowershellGroupCounter counter;
                foreach (XmlNode counterNode in counterList)
                {
                    string name = XMLUtil.GetAttributeValue(counterNode, "Name");
                    if (string.IsNullOrEmpty(name))
                    {
                        Global.log.PrintText("ParsePSXML :: Counter name is Empty!!!", Global.NORMAL_LEVEL);
                        continue;
                    }

                    string displayName = XMLUtil.GetAttributeValue(counterNode, "DisplayName");
                    if (string.IsNullOrEmpty(displayName))
                    {
                        displayName = name;
                    }

                    bool toReplace = false;
                    Boolean.TryParse(XMLUtil.GetAttributeValue(counterNode, "ToReplace"), out toReplace);

                    counter = new PowershellGroupCounter(name, displayName, toReplace);
                    counterDetail.Add(counter);
                }
            }
            catch (Exception e)
            {
                Global.log.PrintText("GetCounterDetails :: Exception - " + e.Message, Global.NORMAL_LEVEL);
            }
            return counterDetail;
        }

        /// <summary>
        /// Returns null when UniqueKeys is missing or empty.
        /// </summary>
        private ArrayList GetUniqueKeys(XmlNode category)
        {
            ArrayList uniqueKeys = null;
            try
            {
                string uniqueKey = XMLUtil.GetAttributeValue(category, "UniqueKeys");
                if (!string.IsNullOrEmpty(uniqueKey))
                {
                    Global.log.PrintText("GetUniqueKeys :: Print - " + uniqueKey, Global.NORMAL_LEVEL);
                    // Split on commas without trimming, so "Id, Name" yields "Id" and " Name" with
                    // a leading space.
                    uniqueKeys = new ArrayList(uniqueKey.Split(','));
                }
            }
            catch (Exception e)
            {
                Global.log.PrintText("GetUniqueKeys :: Exception - " + e.Message, Global.NORMAL_LEVEL);
            }
            return uniqueKeys;
        }
    }
}
