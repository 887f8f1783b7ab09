/*
 * Runs WMI queries described by an XML config and exports the results as one JSON string. The
 * constructor reads the config text; Start resets state and walks it. The walk goes from namespace
 * elements to groups to classes, where Counter and Instances children fill shared fields, and each
 * class's query runs at the end of ParseClass. Matching rows become per-instance tables merged
 * into groupHash, each group goes into jsonHash, and CreatedOutPutJson serialises that into
 * wmiJSon, which Export returns. Nearly every step catches and logs its own exceptions, so
 * failures drop parts of the output rather than stop the walk.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Management;
using System.Text;
using System.Xml;
using GalreTix.Utils;
using System.Text.RegularExpressions;

namespace GalreTix.WMI
{
	class WMIExecution
	{

        String wminamespace;
        String classname;
        String name;
        String mapname;
        /// <summary>
        /// Counter Name mapped to DisplayName for the current class; the DisplayName becomes the
        /// key in each instance table.
        /// </summary>
        Hashtable namelist;
        String query;

        /// <summary>
        /// Property holding each row's instance name; CheckforInstances tests that name against
        /// instancePaternList.
        /// </summary>
        String instanceVarName;

        String instanceName;
        ArrayList instancePaternList;
        String pattern;

        String groupname;
        Hashtable groupHash;
        Hashtable instanceHash;
        Hashtable jsonHash;
        bool valueFlag;
        /// <summary>
        /// Set by the most recently parsed Counter, so one value applies to every replaced counter
        /// when the class's rows are processed.
        /// </summary>
        bool valueTypeChange;
        string wmiJSon;
        string infofile;
        /// <summary>
        /// Parsed info file: its "mid" entry goes into the output, and each group's sub-table
        /// supplies extra per-instance values.
        /// </summary>
        Hashtable infofileJson;
        Hashtable infofileGroup;

        TimeSpan timeout;
        /// <summary>
        /// Counter name mapped to its ActualValue-to-DesiredValue table, for counters marked
        /// ValueReplace.
        /// </summary>
        Dictionary<string, Object> valueDictionary;
        Hashtable valueCounter;
        String xmlstring;
        /// <summary>
        /// Comma-separated "query-&gt;message" entries for failed queries, cleared at each Start.
        /// </summary>
        internal StringBuilder executionErrors;

        /// <summary>
        /// Sets only the flags and leaves xmlstring empty; the timeout and value dictionary are set
        /// up only by the other constructor.
        /// </summary>
        public WMIExecution()
        {
            valueFlag = false;
            valueTypeChange = false;
            xmlstring = string.Empty;
        }
        public WMIExecution(string xmlname)
        {
            valueFlag = false;
            // The config name is appended directly to the executable directory, so the directory
            // value must already end with a separator.
            string fullpath = Global.appExecutableDirectory + xmlname;
            xmlstring = File.ReadAllText(fullpath);
            timeout = new TimeSpan(0, 0, 60);
            valueDictionary = new Dictionary<string, object>();
            valueTypeChange = false;
        }
        /// <summary>
        /// Clears all per-run collections and errors, then parses the config and runs its queries,
        /// leaving the result for Export. Calling it again repeats the collection.
        /// </summary>
        public void Start()
        {
            namelist = new Hashtable();
            instanceHash = new Hashtable();
            jsonHash = new Hashtable();
            groupHash = new Hashtable();
            instancePaternList = new ArrayList();
            wmiJSon = String.Empty;
            XmlDocument xdoc = new XmlDocument();
            xdoc.XmlResolver = null;
            xdoc.LoadXml(xmlstring);

            XmlReader readerVariable = new XmlTextReader(new StringReader(xmlstring));

            if (executionErrors == null)
            {
                executionErrors = new StringBuilder();
            }
            else
            {
                if (executionErrors.Length > 0)
                {
                    executionErrors.Length = 0;
                    executionErrors.Capacity = 0;
                }
            }
            ParseWMICollector(xdoc);
        }

        public string Export()
        {
            return wmiJSon;
        }

        void constructquery()
        {
            int i = 0;
            bool instancename = false;
            query = "SELECT ";
            foreach (string varname in namelist.Keys)
            {
                if(instancePaternList.Count>0)
                {
                    if (varname == instanceVarName)
                    {
                        instancename = true;
                    }
                }
                query += varname;
                i++;
                if (i < namelist.Count)
                {
                    query += ",";
                }
            }

            if (!instancename)
            {
                if (instancePaternList.Count > 0)
                {
                    query += ",";
                    query += instanceVarName;
                }
            }
            query += " FROM ";
            query += classname;
            instancename = false;
        }
        void executequery(string wmiNameSpace, string query)
        {

            try
            {
                // "\\.\" targets the local machine, so a Path of "root\cimv2" becomes
                // "\\.\root\cimv2".
                ManagementObjectSearcher searcher = new ManagementObjectSearcher(new ManagementScope(@"\\.\" + wmiNameSpace), new WqlObjectQuery(query));
 		        searcher.Options.Timeout = timeout;
                ManagementObjectCollection objcoll = searcher.Get();
                foreach (ManagementObject mbo in objcoll)
                {
                    instanceName = mbo[instanceVarName] as string;
                    // A row is kept only if its instance name matches a configured pattern. A
                    // class without Instance patterns therefore contributes no rows.
                    if (CheckforInstances(instanceName))
                    {
                        MakeInstanceHash(ref instanceHash, mbo);
                        try
                        {
                            // A null infofileGroup, when the group is absent from the info file,
                            // throws here. That exception is caught and logged, and the row is
                            // still added to groupHash.
                            if (infofileGroup[instanceName] != null)
                            {
                                instanceHash.Add(groupname, infofileGroup[instanceName] as string);
                            }
                        }
                        catch (Exception e)
                        {
                            Global.log.PrintText("Adding string in MergeJson ::" + e.Message, Global.NORMAL_LEVEL);
                        }
                        HashUtil.AddtoHash(ref groupHash, instanceName, instanceHash);
                    }
                    // The same instance table is reused for every row and is emptied after each
                    // one.
                    instanceHash.Clear();

                }
                valueTypeChange = false;
            }
            catch (Exception e)
            {
                Global.log.PrintText("wmi Query Execution :: " + e.ToString(), Global.NORMAL_LEVEL);
                if (executionErrors.Length > 0)
                {
                    executionErrors.Append(",");
                }
                // A failed query is logged with its text. The rows already processed stay in
                // groupHash.
                executionErrors.Append(query + "->" + e.Message);
            }
            valueDictionary.Clear();
        }

        /// <summary>
        /// Reads the info file as UTF-16 text and parses it as JSON. It returns an empty table if
        /// reading fails, and null if the JSON is not an object.
        /// </summary>
        Hashtable makeinfofileDictionary(string infoFile)
        {
            string text = String.Empty;
            string infofilePath = Global.appExecutableDirectory + infoFile;
            Hashtable infoFileJsonTable = new Hashtable();
            try
            {
                text = File.ReadAllText(infofilePath, System.Text.Encoding.Unicode);
                if (text != String.Empty && text != null)
                {
                    try
                    {
                        infoFileJsonTable = JSONAdaptor.JSONFormatter.Instance.ToObject(text) as Hashtable;
                    }
                    catch (Exception e)
                    {
                        Global.log.PrintText("Reading Json File Details..... " + e.ToString(), Global.NORMAL_LEVEL);
                    }
                }
            }
            catch (Exception e)
            {
                Global.log.PrintText("Make info file Dictionary ..... " + e.ToString(), Global.NORMAL_LEVEL);
            }
            return infoFileJsonTable;
        }

        void ParseWMICollector(XmlDocument readerVariable)
        {
            try
            {
                // The root element needs both InfoFile and Timeoutsec attributes. If either is
                // missing, the catch below skips the whole run and wmiJSon stays empty.
                infofile = readerVariable.DocumentElement.Attributes["InfoFile"].InnerText;
                infofileJson = makeinfofileDictionary(infofile);
                // Timeoutsec is in seconds, so "30" gives each query a 30-second timeout.
                timeout = new TimeSpan(0, 0, int.Parse(readerVariable.DocumentElement.Attributes["Timeoutsec"].InnerText));
                foreach (XmlNode childnode in readerVariable.DocumentElement.ChildNodes)
                {
                    if (childnode.NodeType == XmlNodeType.Element)
                    {
                        ParseNameSpace(childnode);
                    }
                }
                // Runs once, after every namespace and group has been processed.
                CreatedOutPutJson();

            }
            catch (Exception e)
            {
                Global.log.PrintText("Parse WMICollector in XML..... " + e.Message, Global.NORMAL_LEVEL);
            }
        }

        void ParseNameSpace(XmlNode xmlNodes)
        {
            try
            {
                // The namespace path is kept in a field for the queries of the classes below it.
                wminamespace = xmlNodes.Attributes["Path"].InnerText;
                foreach (XmlNode childnode in xmlNodes.ChildNodes)
                {
                    if (childnode.NodeType == XmlNodeType.Element)
                    {
                        ParseGroup(childnode);
                    }
                }
            }
            catch (Exception e)
            {
                Global.log.PrintText("Parse NameSpace in XML..... " + e.Message, Global.NORMAL_LEVEL);
            }
        }

        void ParseGroup(XmlNode xmlnodes)
        {
            try
            {
                groupname = xmlnodes.Attributes["Name"].InnerText;
                try
                {
                    // Selects this group's section of the info file, which supplies extra
                    // per-instance values during the query.
                    infofileGroup = infofileJson[groupname] as Hashtable;
                }
                catch (Exception e)
                {
                    Global.log.PrintText("getting group ids wmi ::" + e.ToString(), Global.NORMAL_LEVEL);
                }
                foreach (XmlNode childnode in xmlnodes.ChildNodes)
                {
                    if (childnode.NodeType == XmlNodeType.Element)
                    {
                        ParseClass(childnode);
                    }
                }
                // Results are flushed to the output per group, after all its classes have run.
                AddGroupHashtoOutPut();
            }
            catch (Exception e)
            {
                Global.log.PrintText("Parse Group in XML..... " + e.Message, Global.NORMAL_LEVEL);
            }
        }

        /// <summary>
        /// Collects Counter and Instances settings for one class, then runs its Query attribute.
        /// The finally block empties the per-class collections so the next class starts fresh even
        /// after a failure.
        /// </summary>
        void ParseClass(XmlNode xmlnodes)
        {
            try
            {
                classname = xmlnodes.Attributes["Name"].InnerText;
                query = xmlnodes.Attributes["Query"].InnerText;
                foreach (XmlNode childnode in xmlnodes.ChildNodes)
                {
                    if (childnode.NodeType == XmlNodeType.Element)
                    {
                        if (childnode.Name == "Counter")
                        {
                            ParseCounter(childnode);
                            // Reads name, mapname, valueFlag and valueCounter just set by
                            // ParseCounter, so this must follow that call directly.
                            if (valueFlag)
                            {
                                valueDictionary.Add(name, valueCounter);
                                valueFlag = false;
                            }
                            // A repeated counter Name throws here. The class then skips its query,
                            // because the catch below is reached before executequery.
                            namelist.Add(name, mapname);
                        }
                        else if (childnode.Name == "Instances")
                        {
                            ParseInstances(childnode);
                        }
                    }
                }
                executequery(wminamespace, query);
            }
            catch (Exception e)
            {
                Global.log.PrintText("Parse Class in XML..... " + e.Message, Global.NORMAL_LEVEL);
            }
            finally
            {
                namelist.Clear();
                instancePaternList.Clear();
                valueDictionary.Clear();
            }
        }

        void ParseCounter(XmlNode xmlnodes)
        {
            try
            {
                name = xmlnodes.Attributes["Name"].InnerText;
                mapname = xmlnodes.Attributes["DisplayName"].InnerText;
                // Only the exact value "TRUE" enables value replacement.
                if (xmlnodes.Attributes["ValueReplace"] != null && xmlnodes.Attributes["ValueReplace"].InnerText == "TRUE")
                {
                    valueFlag = true;
                }

                // DefaultType="FALSE" makes replaced values be output as mapped strings. Otherwise
                // a mapped value is converted back to the property's original type.
                if (xmlnodes.Attributes["DefaultType"] != null && xmlnodes.Attributes["DefaultType"].InnerText == "FALSE")
                {
                    valueTypeChange = true;
                }
                else
                {
                    valueTypeChange = false;
                }

                if (valueFlag)
                {
                    valueCounter = new Hashtable();
                    foreach (XmlNode childnode in xmlnodes.ChildNodes)
                    {
                        if (childnode.NodeType == XmlNodeType.Element)
                        {
                            ParseValue(childnode);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Global.log.PrintText("Parse Counter in XML..... " + e.Message, Global.NORMAL_LEVEL);
            }
        }

        void ParseValue(XmlNode xmlnodes)
        {
            try
            {
                // A duplicate ActualValue throws and only that mapping is skipped.
                valueCounter.Add(xmlnodes.Attributes["ActualValue"].InnerText, xmlnodes.Attributes["DesiredValue"].InnerText);
            }
            catch (Exception e)
            {
                Global.log.PrintText("Parse Value in XML..... " + e.Message, Global.NORMAL_LEVEL);
            }
        }

        void ParseInstances(XmlNode xmlnodes)
        {
            try
            {
                instanceVarName = xmlnodes.Attributes["InstanceColumn"].InnerText;
                foreach (XmlNode childnode in xmlnodes.ChildNodes)
                {
                    if (childnode.NodeType == XmlNodeType.Element)
                    {
                        ParseInstance(childnode);
                    }
                }
            }
            catch (Exception e)
            {
                Global.log.PrintText("Parse Instances in XML..... " + e.Message, Global.NORMAL_LEVEL);
            }
        }

        void ParseInstance(XmlNode xmlnodes)
        {
            try
            {
                pattern = xmlnodes.Attributes["Pattern"].InnerText;
                // Prefixing "." turns a leading wildcard into a valid regex, so "*Store" becomes
                // ".*Store".
                if (pattern.StartsWith("*"))
                {
                    pattern = "." + pattern;
                }
                instancePaternList.Add(pattern);
            }
            catch (Exception e)
            {
                Global.log.PrintText("Parse Instance in XML..... " + e.Message, Global.NORMAL_LEVEL);
            }
        }

        void AddGroupHashtoOutPut()
        {
            try
            {
                if (groupHash.Count > 0)
                {
                    // Empty groups add nothing to the output; groupHash is cleared either way for
                    // the next group.
                    HashUtil.AddtoHash(ref jsonHash, groupname, groupHash);
                }
                groupHash.Clear();
            }
            catch (Exception e)
            {
                Global.log.PrintText("Add Group Hash ..... " + e.Message, Global.NORMAL_LEVEL);
            }
        }

        void CreatedOutPutJson()
        {
            try
            {
                // Takes the mid from the info file; if it fails, the JSON is still produced
                // without it.
                jsonHash.Add("mid", infofileJson["mid"]);
            }
            catch (Exception e)
            {
                Global.log.PrintText("Adding mid wmi ::" + e.ToString(), Global.NORMAL_LEVEL);
            }

            wmiJSon = JSONAdaptor.JSONFormatter.Instance.ToJSON(jsonHash);
            jsonHash.Clear();
        }


        private bool CheckforInstances(string instanceName)
        {
            bool flag = false;
            foreach (string pattern in instancePaternList)
            {
                // Match is unanchored, so the pattern "DB" accepts "MailboxDB01". The first
                // matching pattern ends the search.
                Regex regex = new Regex(pattern ?? "");
                Match match = regex.Match(instanceName);

                if (match.Success)
                {
                    flag = true;
                    break;
                }
            }
            return flag;
        }

        /// <summary>
        /// Adds one entry per counter, keyed by DisplayName, after applying any value replacement.
        /// With valueTypeChange and a map {"1":"Up"}, a raw 1 is stored as "Up", and an unmapped
        /// raw value is stored unchanged. Without valueTypeChange and a map {"2":"0"} on a UInt32
        /// property, 2 is converted to UInt32 0 and written back into the row before it is added.
        /// </summary>
        private void MakeInstanceHash(ref Hashtable instanceHash, ManagementObject obj)
        {
            string flag = String.Empty;
            foreach (string varname in namelist.Keys)
            {
                foreach (string counterVariable in valueDictionary.Keys)
                {
                    if (varname == counterVariable)
                    {
                        valueCounter = valueDictionary[counterVariable] as Hashtable;
                        string actualValue = Convert.ToString(obj[varname]);
                        if (valueTypeChange)
                        {
                            flag = (string)valueCounter[actualValue] ?? String.Empty;
                        }
                        else if (valueCounter.ContainsKey(actualValue))
                        {
                            Type type = obj[varname].GetType();
                            obj[varname] = Convert.ChangeType(valueCounter[actualValue], type);
                        }

                    }
                }
                try
                {
                    // flag is reset after use so the mapped string does not carry over to the next
                    // counter.
                    if (flag != String.Empty)
                    {
                        instanceHash.Add(namelist[varname], flag);
                        flag = String.Empty;
                    }
                    else
                    {
                        // A repeated DisplayName makes Add throw. Only that counter is logged and
                        // skipped; the rest of the row is kept.
                        instanceHash.Add(namelist[varname], obj[varname]);
                    }
                }
                catch (Exception e)
                {
                    Global.log.PrintText("Adding Elements :: " + e.ToString(), Global.NORMAL_LEVEL);
                }
            }
        }

    }
}
