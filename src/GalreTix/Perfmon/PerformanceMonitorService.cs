/*
 * Reads Windows performance counters described by an XML definition and turns one collection pass
 * into a JSON string. The constructors or Start(config) load the XML text and apply string
 * replacements. Each RecordData call then re-parses that text, walking root, groups, categories
 * and their Counter and Instances elements, and reads each counter as soon as its element is
 * reached. Readings gather in the per-slot instanceHash tables; these move into groupHash at the
 * end of each category, into jsonHash at the end of each group, and finally into perfmonJson,
 * which Export returns. Because counters are read during parsing, an Instances element only
 * filters the Counter elements that follow it.
 */
using System.Collections;
using System.Collections.Generic;
using GalreTix.Utils;
using System;
using System.Diagnostics;
using System.ServiceProcess;
using System.Timers;
using System.IO;
using System.Xml;
using System.Threading;
using DotNetAgent.Util;
using System.Text.RegularExpressions;
using JSONAdaptor;
using System.Management;
using PerfMonitor.Model;

namespace GalreTix.Perfmon
{
    /// <summary>
    /// The parse methods pass most state through the fields below rather than through parameters,
    /// so a collection pass reads and overwrites the same fields from start to finish.
    /// </summary>
    class PerformanceMonitorService
    {
        /// <summary>
        /// Current category, counter and display name, set by ParseCategory and ParseCounter and
        /// read by RunCounter and the value readers; displayName becomes the key of each reading.
        /// </summary>
        private String categoryName;
        private String counterName;
        private String displayName;
        /// <summary>
        /// HasInstances of the current category; it selects between one slot per counter instance
        /// and a single slot 0 reported as "Total".
        /// </summary>
        private bool instanceEnabled;
        private bool isRaw;
        private PerformanceCounter perfmonCounter;
        /// <summary>
        /// Last Pattern value, with "*" already turned into ".*".
        /// </summary>
        private string pattern;
        /// <summary>
        /// Regex strings from Pattern attributes and exact names from Name attributes; both are
        /// cleared after each instance-enabled category, so filters apply only within the category
        /// that declares them.
        /// </summary>
        private ArrayList instancePaternList;
        private ArrayList globalNamelist;
        /// <summary>
        /// Instance names of the category most recently read by RunCounter.
        /// </summary>
        private string[] instances;
        /// <summary>
        /// Label for each slot, parallel to instanceHash: the instance name, or "Total" for a
        /// listed global instance.
        /// </summary>
        private string[] instanceName;
        /// <summary>
        /// Readings of the current group, keyed by slot label; it is emptied after being moved into
        /// jsonHash.
        /// </summary>
        private Hashtable groupHash;
        /// <summary>
        /// Whole-pass result: groups keyed by name, plus the info group entry and the ErrCode and
        /// Msg fields added by CreateJson.
        /// </summary>
        private Hashtable jsonHash;
        /// <summary>
        /// One reading table per slot, sized by the MaxInstance root attribute; slot 0 also holds
        /// the readings of categories without instances.
        /// </summary>
        private Hashtable[] instanceHash;
        private string groupName;
        /// <summary>
        /// Info-file table chosen by the current group's InfoGroup attribute; AddInstanceHash looks
        /// up per-instance ids in it.
        /// </summary>
        private Hashtable infoFileGroup;
        /// <summary>
        /// Number of slots filled by the first counter of the current instance-enabled category;
        /// AddInstanceHash moves that many slots and resets it to 0.
        /// </summary>
        private int instanceCount;
        /// <summary>
        /// Serialised result of the last pass, or an error document written by Start(config); empty
        /// means Export returns "{}".
        /// </summary>
        private string perfmonJson;
        /// <summary>
        /// Upper bound on instances read per counter and the size of instanceHash and instanceName.
        /// </summary>
        private int maxInstanceCount;
        private string infofile;
        /// <summary>
        /// Info file contents keyed by info group name, loaded from the root InfoFile attribute.
        /// </summary>
        private Hashtable infofileJson;
        /// <summary>
        /// Enabled state of the most recent Pattern and Name instance entries; Enabled false turns
        /// the filter from include into exclude.
        /// </summary>
        private Boolean isApplication;
        private Boolean isGlobal;
        /// <summary>
        /// Divisor applied to each reading; it is reset to 1 for every counter and skipped when
        /// zero.
        /// </summary>
        private float factor;
        private string xmlstring;
        /// <summary>
        /// Last raw sample per key (group, instance and counter names joined), kept across
        /// RecordData calls so raw counters can be computed over the interval between passes.
        /// </summary>
        private Dictionary<string, CounterSample> previousCounterSample;
        /// <summary>
        /// Rounding mode from the Type attribute: "float", "long", or anything else for an
        /// int-rounded value.
        /// </summary>
        private string counterDataType;
        /// <summary>
        /// Message reported in the JSON Msg field; only Start(config) resets it to null.
        /// </summary>
        private string errorMsg;

        /// <summary>
        /// Leaves xmlstring empty and previousCounterSample null, so Start() does nothing until
        /// Start(config) loads a definition.
        /// </summary>
        public PerformanceMonitorService()
        {
            xmlstring = String.Empty;
        }

        /// <summary>
        /// The path is used as given; read failures propagate to the caller because nothing here
        /// catches them.
        /// </summary>
        public PerformanceMonitorService(string xmlname)
        {
            instanceCount = 0;
            String fileName = xmlname;
            xmlstring = System.IO.File.ReadAllText(fileName);
            factor = 1;
            previousCounterSample = new Dictionary<string, CounterSample>();
        }

        /// <summary>
        /// Each key is replaced everywhere in the raw XML text, in dictionary enumeration order; a
        /// value containing a later key is therefore replaced again. For example, "{site}" mapped
        /// to "Default" turns Pattern="{site}*" into Pattern="Default*".
        /// </summary>
        public PerformanceMonitorService(string xmlname, IDictionary<string, string> replacepatterns)
        {
            instanceCount = 0;
            String fileName = xmlname;
            xmlstring = System.IO.File.ReadAllText(fileName);
            previousCounterSample = new Dictionary<string, CounterSample>();
            foreach (String key in replacepatterns.Keys)
            {
                xmlstring = xmlstring.Replace(key, replacepatterns[key]);
            }
            factor = 1;
        }

        /// <summary>
        /// Recreates the result collections on every call so each pass starts empty, and clears
        /// perfmonJson so a parse that fails before CreateJson leaves Export returning "{}".
        /// </summary>
        public void Start()
        {
            if (xmlstring != String.Empty)
            {
                jsonHash = new Hashtable();
                groupHash = new Hashtable();
                instancePaternList = new ArrayList();
                globalNamelist = new ArrayList();
                perfmonJson = String.Empty;
                XmlDocument pmrDoc = new XmlDocument();
                // Malformed XML throws here, outside any try block, so the exception reaches the
                // caller of Start or RecordData.
                pmrDoc.LoadXml(xmlstring);
                ParsePerfmonCollector(pmrDoc);
            }
        }

        public void Start(string xmlName)
        {
            // Loads the named definition with no replacements.
            Start(new PerfMonServiceConfig(xmlName, null));
        }

        /// <summary>
        /// Only loads and prepares the XML text; counters are read later by RecordData. The path is
        /// a plain concatenation of the executable directory and xmlName, so any separator must
        /// come from one of those two strings.
        /// </summary>
        public void Start(PerfMonServiceConfig config)
        {
            try
            {
                xmlstring = File.ReadAllText(Global.appExecutableDirectory + config.xmlName);
                if (config.replacePatterns != null)
                {
                    foreach (String key in config.replacePatterns.Keys)
                    {
                        xmlstring = xmlstring.Replace(key, config.replacePatterns[key]);
                    }
                }
                // Clearing the message here means the next pass reports ErrCode "-" unless parsing
                // fails again.
                errorMsg = null;
            }
            catch (Exception e)
            {
                xmlstring = String.Empty;
                errorMsg = e.Message;
                // After a load failure xmlstring is empty, so RecordData skips parsing and Export
                // keeps returning this error document with ErrCode 1.
                perfmonJson = JSONFormatter.Instance.ToJSON(new Hashtable { { "ErrCode", 1 }, { "Msg", errorMsg } });
                Global.log.PrintText("Start :: " + config.xmlName + " :: " + e.Message, Global.NORMAL_LEVEL);
            }
            // Existing baselines are kept when a definition is reloaded, so raw counters continue
            // from their earlier samples.
            if (previousCounterSample == null)
            {
                previousCounterSample = new Dictionary<string, CounterSample>();
            }
        }

        /// <summary>
        /// Each call re-parses the stored XML text and reads every counter again, replacing
        /// perfmonJson.
        /// </summary>
        public void RecordData()
        {
            Start();
        }

        public void ResetData()
        {
            // Export returns "{}" until the next RecordData.
            perfmonJson = String.Empty;
        }

        public void Stop()
        {
            // With no baselines, the next raw read of each counter falls back to NextValue instead
            // of a two-sample calculation.
            previousCounterSample?.Clear();
        }

        public String Export()
        {
            if (String.IsNullOrEmpty(perfmonJson))
            {
                return "{}";

            }
            return perfmonJson;
        }

        /// <summary>
        /// Root attributes are read before the groups because ParseGroup needs infofileJson and
        /// RunCounter needs the instanceHash arrays. If MaxInstance is absent, the arrays keep
        /// whatever an earlier pass created.
        /// </summary>
        private void ParsePerfmonCollector(XmlDocument readerVariable)
        {
            try
            {
                String groupDes;
                XmlAttribute infofileAttribute = readerVariable.DocumentElement.Attributes["InfoFile"];

                if (infofileAttribute != null)
                {
                    infofile = infofileAttribute.InnerText;
                    infofileJson = JSonUtil.InfofileJsontoHash(infofile);
                }
                XmlAttribute instanceAttribute = readerVariable.DocumentElement.Attributes["MaxInstance"];
                if (instanceAttribute != null)
                {
                    // A non-numeric MaxInstance throws here; the catch below records the message,
                    // and no JSON is produced for this pass.
                    maxInstanceCount = int.Parse(instanceAttribute.InnerText);
                    instanceHash = new Hashtable[maxInstanceCount];
                    instanceName = new string[maxInstanceCount];
                }
              
                // Only element children become groups; comments and whitespace nodes are skipped.
                foreach (XmlNode xmlNode in readerVariable.DocumentElement.ChildNodes)
                {
                    if (xmlNode.NodeType == XmlNodeType.Element)
                    {
                        ParseGroup(xmlNode);
                    }
                }
                XmlAttribute dcDetailsAttribute = readerVariable.DocumentElement.Attributes["InfoGroup"];

                if (dcDetailsAttribute != null)
                {
                    groupDes = dcDetailsAttribute.InnerText;
                }
                else
                {
                    // Without InfoGroup on the root, the "mid" entry of the info file is added to
                    // the output.
                    groupDes = "mid";
                }
                perfmonJson = CreateJson(jsonHash, groupDes);
                // Cleared after serialisation so the next pass does not carry over this pass's
                // groups.
                jsonHash.Clear();
            }

            catch (Exception e)
            {
                // perfmonJson is still the empty string set by Start, so Export gives "{}" for
                // this pass.
                errorMsg = e.Message;
                Global.log.PrintText("  ParsePerfmonCollector.... :: " + e.ToString(), Global.NORMAL_LEVEL);

            }

        }

        /// <summary>
        /// A group without Name keeps the previous group's name. A group without InfoGroup keeps
        /// the previous group's infoFileGroup table.
        /// </summary>
        private void ParseGroup(XmlNode xmlNode)
        {
            try
            {
                XmlAttribute groupNameAttribute = xmlNode.Attributes["Name"];
                if (groupNameAttribute != null)
                {
                    groupName = groupNameAttribute.InnerText;
                }
                XmlAttribute dcDetailsAttribute = xmlNode.Attributes["InfoGroup"];

                if (dcDetailsAttribute != null)
                {
                    string dcDetails = dcDetailsAttribute.InnerText;
                    // When the root had no InfoFile, infofileJson is null and this line throws;
                    // the whole group, including its counters, is skipped and logged.
                    infoFileGroup = infofileJson[dcDetails] as Hashtable;
                }
                foreach (XmlNode innerXmlNode in xmlNode.ChildNodes)
                {
                    if (innerXmlNode.NodeType == XmlNodeType.Element)
                    {
                        ParseCategory(innerXmlNode);
                    }
                }
                // Runs after all categories so that the group's collected readings are stored
                // under groupName in one step.
                CreateJsonHash(ref jsonHash, groupName, groupHash);
            }
            catch (Exception e)
            {
                Global.log.PrintText("  ParseGroup.... :: " + e.ToString(), Global.NORMAL_LEVEL);
            }
        }

        /// <summary>
        /// Name is required: a missing Name throws before any counter is read, and the category is
        /// skipped entirely, including CreateGroupHash.
        /// </summary>
        private void ParseCategory(XmlNode xmlNode)
        {
            try
            {
                categoryName = xmlNode.Attributes["Name"].InnerText;

                XmlAttribute instanceAttribute = xmlNode.Attributes["HasInstances"];
                if (instanceAttribute != null)
                {
                    // Case-insensitive; any value other than "true" disables instances.
                    if (instanceAttribute.InnerText.ToLower() == "true")
                    {
                        instanceEnabled = true;
                    }
                    else
                    {
                        instanceEnabled = false;
                    }
                }
                else
                {
                    instanceEnabled = false;
                }

                // Children are handled in document order, and counters are read immediately, so an
                // Instances element placed after a Counter has no effect on that counter.
                foreach (XmlNode innerXmlNode in xmlNode.ChildNodes)
                {
                    if (innerXmlNode.NodeType == XmlNodeType.Element)
                    {
                        if (innerXmlNode.Name == "Counter")
                        {
                            ParseCounter(innerXmlNode);
                        }

                        else
                            if (innerXmlNode.Name == "Instances")
                            {
                                ParseInstances(innerXmlNode);
                            }

                    }
                }
                // Moves this category's slot readings into groupHash and clears the instance
                // filters.
                CreateGroupHash(ref groupHash, instanceEnabled, groupName);
            }
            catch (Exception e)
            {
                Global.log.PrintText("  ParseCategory.... :: " + e.ToString(), Global.NORMAL_LEVEL);
            }
        }

        /// <summary>
        /// isRaw, factor and counterDataType are reset at the top so settings from the previous
        /// counter do not carry over.
        /// </summary>
        private void ParseCounter(XmlNode xmlNode)
        {
            try
            {
                isRaw = false;
                factor = 1;
                counterDataType = "int";
                // Name and DisplayName are both required; a missing one throws, and the counter is
                // skipped with a log entry.
                counterName = xmlNode.Attributes["Name"].InnerText;
                displayName = xmlNode.Attributes["DisplayName"].InnerText;
                XmlAttribute israwAttribute = xmlNode.Attributes["IsRawData"];

                if (israwAttribute != null)
                {
                    if (israwAttribute.InnerText.ToLower() == "true")
                    {
                        isRaw = true;
                    }
                    else
                    {
                        isRaw = false;
                    }
                }

                XmlAttribute isvolatileAttribute = xmlNode.Attributes["IsVolatile"];

                // IsVolatile overrides IsRawData. IsRawData="true" with IsVolatile="true" gives a
                // volatile read, and any IsVolatile value other than "true" forces a raw read.
                if (isvolatileAttribute != null)
                {
                    if (isvolatileAttribute.InnerText.ToLower() == "true")
                    {
                        isRaw = false;
                    }
                    else
                    {
                        isRaw = true;
                    }
                }

                XmlAttribute factorAttribute = xmlNode.Attributes["Factor"];

                if (factorAttribute != null)
                {
                    // Parsed with the current culture's number format. With Factor="1024", a
                    // reading of 2048 is reported as 2.
                    factor = float.Parse(factorAttribute.InnerText);
                }


                XmlAttribute dataType = xmlNode.Attributes["Type"];

                if (dataType != null)
                {
                    counterDataType = dataType.InnerText;
                }
                // isGlobal and isApplication come from the most recently parsed Instance entries,
                // not from arguments of this element.
                RunCounter(categoryName, counterName, isRaw, isGlobal, isApplication);
            }
            catch (Exception e)
            {
                Global.log.PrintText("  ParseCounter.... :: " + e.Message, Global.NORMAL_LEVEL);
            }
        }

        /// <summary>
        /// Every child node is passed on, including comments; those have no attributes, so
        /// ParseInstance throws and logs for them.
        /// </summary>
        private void ParseInstances(XmlNode xmlNode)
        {
            try
            {

                foreach (XmlNode innerXmlNode in xmlNode.ChildNodes)
                {
                    ParseInstance(innerXmlNode);
                }
            }
            catch (Exception e)
            {
                Global.log.PrintText("  ParseInstances.... :: " + e.ToString(), Global.NORMAL_LEVEL);
            }
        }

        /// <summary>
        /// An entry may carry Pattern, Name or both; its Enabled attribute then sets both
        /// isApplication and isGlobal.
        /// </summary>
        private void ParseInstance(XmlNode xmlNode)
        {
            try
            {

                XmlAttribute instancePatternAttribute = xmlNode.Attributes["Pattern"];
                if (instancePatternAttribute != null)
                {
                    pattern = instancePatternAttribute.InnerText;
                    // Converts the wildcard to regex syntax, for example "w3wp*" to "w3wp.*".
                    // Other regex characters such as "." are kept as regex syntax.
                    pattern = pattern.Replace("*", ".*");
                    instancePaternList.Add(pattern);
                    // Enabled defaults to true; only an explicit value other than "true" turns the
                    // entry into an exclusion.
                    isApplication = true;
                    XmlAttribute isApplicationAttribute = xmlNode.Attributes["Enabled"];
                    if (isApplicationAttribute != null)
                    {
                        if (isApplicationAttribute.InnerText.ToLower() == "true")
                        {
                            isApplication = true;
                        }
                        else
                        {
                            isApplication = false;
                        }
                    }

                }

                // Names are matched exactly later. A listed name is relabelled "Total" in the
                // output when isGlobal is true.
                XmlAttribute instanceNameAttribute = xmlNode.Attributes["Name"];
                if (instanceNameAttribute != null)
                {
                    globalNamelist.Add(instanceNameAttribute.InnerText);
                    isGlobal = true;
                    XmlAttribute isGlobalAttribute = xmlNode.Attributes["Enabled"];
                    if (isGlobalAttribute != null)
                    {
                        if (isGlobalAttribute.InnerText.ToLower() == "true")
                        {
                            isGlobal = true;
                        }
                        else
                        {
                            isGlobal = false;
                        }
                    }

                }
            }
            catch (Exception e)
            {
                Global.log.PrintText("  ParseInstance.... :: " + e.ToString() + "\n", Global.NORMAL_LEVEL);
            }
        }

        /// <summary>
        /// Reads MaxInstance and InfoFile from the attributes of an XmlTextReader's current
        /// element, with the same effect as the attribute handling in ParsePerfmonCollector.
        /// </summary>
        private void ParseMetrics(XmlTextReader reader)
        {
            while (reader.MoveToNextAttribute())
            {
                if (reader.Name == "MaxInstance")
                {
                    maxInstanceCount = int.Parse(reader.Value);
                    instanceHash = new Hashtable[maxInstanceCount];
                    instanceName = new string[maxInstanceCount];
                }


                else
                    if (reader.Name == "InfoFile")
                    {
                        infofile = reader.Value;

                        infofileJson = JSonUtil.InfofileJsontoHash(infofile);
                    }
            }
        }

        /// <summary>
        /// For instance-enabled categories, clears the filters so the next category starts without
        /// any and moves each filled slot into groupHash. Otherwise it stores slot 0 under "Total"
        /// and nulls the slot, so the next category without instances allocates a fresh table.
        /// </summary>
        private void CreateGroupHash(ref Hashtable groupHash, Boolean instanceEnabled, string groupName)
        {
            if (instanceEnabled)
            {
                instancePaternList.Clear();
                globalNamelist.Clear();

                AddInstanceHash(ref groupHash, groupName);
            }

            else
            {
                try
                {
                    HashUtil.AddtoHash(ref groupHash, "Total", instanceHash[0]);
                    instanceHash[0] = null;
                }
                catch (Exception e)
                {
                    Global.log.PrintText("InstanceHashAdd(Total).... :: " + e.ToString(), Global.NORMAL_LEVEL);
                }
            }
        }

        /// <summary>
        /// Walks slots 0 to instanceCount - 1, adds the info-file id for each slot's label when one
        /// exists, and moves the slot into groupHash under its label.
        /// </summary>
        private void AddInstanceHash(ref Hashtable groupHash, string groupName)
        {
            try
            {
                for (int i = 0; i < instanceCount; i++)
                {

                    if (instanceHash[i].Count > 0)
                    {

                        try
                        {
                            // The lookup uses the slot label, so a global instance is looked up as
                            // "Total" rather than by its real name.
                            if (infoFileGroup != null && infoFileGroup.ContainsKey(instanceName[i]))
                            {
                                // Stored under the group name as the key; if a counter's display
                                // name equals the group name, Add throws, the error is logged, and
                                // the slot is still moved below.
                                instanceHash[i].Add(groupName, infoFileGroup[instanceName[i]] as string);

                            }
                        }
                        catch (Exception e)
                        {
                            Global.log.PrintText("Adding Child ids ::" + e.Message + "   " + groupName, Global.NORMAL_LEVEL);
                        }
                        try
                        {
                            HashUtil.AddtoHash(ref groupHash, instanceName[i], instanceHash[i]);
                            // Nulling the slot makes RunCounterWithInstance create and relabel a
                            // new table in the next category.
                            instanceHash[i] = null;
                        }
                        catch (Exception e)
                        {
                            Global.log.PrintText("InstanceHashAdd.... :: " + e.ToString(), Global.NORMAL_LEVEL);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Global.log.PrintText("AddInstanceHash.... :: " + e.ToString(), Global.NORMAL_LEVEL);
            }
            // Reset even after a failure, so the next category's first counter sets the slot count
            // again.
            instanceCount = 0;
        }

        private void CreateJsonHash(ref Hashtable JSonHash, string groupName, Hashtable groupHash)
        {
            try
            {
                // Groups that produced no readings are left out of the output.
                if (groupHash.Count > 0)
                {
                    HashUtil.AddtoHash(ref JSonHash, groupName, groupHash);
                    // Emptied because the same groupHash instance is reused for every group.
                    groupHash.Clear();
                }
            }
            catch (Exception e)
            {
                Global.log.PrintText("GroupHashAdd.... :: " + e.ToString(), Global.NORMAL_LEVEL);
            }
        }

        private string CreateJson(Hashtable jsonHash, string infoGroup)
        {

            try
            {
                // Throws if infofileJson is null or jsonHash already has this key; the error is
                // logged, and ErrCode and Msg are still added.
                jsonHash.Add(infoGroup, infofileJson[infoGroup]);
            }
            catch (Exception e)
            {

                Global.log.PrintText("Adding mid perfmon ::" + e.ToString(), Global.NORMAL_LEVEL);
            }
            // ErrCode is the string "-" when no error was recorded and the integer 1 otherwise, so
            // consumers see two JSON types for this field.
            jsonHash["ErrCode"] = errorMsg == null ? (object)"-" : 1;
            jsonHash["Msg"] = errorMsg ?? "";
            return JSONFormatter.Instance.ToJSON(jsonHash);
        }

        /// <summary>
        /// hashCount is the slot index and restarts at 0 for every counter, so the n-th accepted
        /// instance of each counter lands in slot n. Readings of the same instance therefore share
        /// a slot as long as the instance list and filters give the same order.
        /// </summary>
        private void RunCounter(string category, string counter, bool raw, bool isGlobal, bool isApplication)
        {


            int hashCount = 0;


            if (instanceEnabled)
            {

                try
                {

                    PerformanceCounterCategory perfmonCategory = new PerformanceCounterCategory(category);

                    // Instance names are taken fresh for every counter; a failure skips only this
                    // counter.
                    instances = perfmonCategory.GetInstanceNames();
                }
                catch (Exception e)
                {
                    Global.log.PrintText("GetInstanceNames.... :: " + e.Message+"   "+category, Global.NORMAL_LEVEL);
                    return;
                }

                foreach (String instance in instances)
                {
                    // Stops once MaxInstance slots are filled; with MaxInstance 5, a category with
                    // 8 matching instances reports the first 5.
                    if (maxInstanceCount <= hashCount)
                    {
                        break;
                    }
                    // Chooses the filter by which lists are non-empty; when neither list has
                    // entries, no instance of the category is read.
                    if (instancePaternList.Count > 0 && globalNamelist.Count > 0)
                    {
                        hashCount = BothApplicationGlobal(category, counter, raw, hashCount, instance, isGlobal, isApplication);

                    }
                    else
                        if (instancePaternList.Count > 0 && globalNamelist.Count <= 0)
                        {

                            hashCount = OnlyApplication(category, counter, raw, hashCount, instance, isApplication);
                        }
                        else
                            if (instancePaternList.Count <= 0 && globalNamelist.Count > 0)
                            {
                                hashCount = OnlyGlobal(category, counter, raw, hashCount, instance, isGlobal);

                            }

                }
                // Only the first counter of a category sets instanceCount. If it accepts 3
                // instances and a later counter accepts 4, AddInstanceHash moves only slots 0 to
                // 2.
                if (instanceCount == 0)
                {
                    instanceCount = hashCount;
                }

            }
            else
            {
                try
                {
                    // Every counter of a category without instances shares slot 0, one key per
                    // display name; a repeated display name makes Add throw, and that reading is
                    // logged and dropped.
                    if (instanceHash[0] == null)
                    {
                        instanceHash[0] = new Hashtable();
                    }
                    perfmonCounter = new PerformanceCounter(category, counter);

                    if (raw)
                    {
                        // The baseline key joins the group name with the counter name, not the
                        // display name.
                        string counterString = groupName + counter;
                        instanceHash[0].Add(displayName, GetRawCounterValue(perfmonCounter, counterString));
                    }
                    else
                    {
                        instanceHash[0].Add(displayName, GetVolatileCounterValue(perfmonCounter, factor));
                    }

                }
                catch (Exception e)
                {
                    Global.log.PrintText("CounterReadingWithoutInstances.... :: " + e.Message + " " + category, Global.NORMAL_LEVEL);
                }
            }

        }

        /// <summary>
        /// Reads one counter for one instance into slot count; the slot's label is fixed when the
        /// first counter creates it.
        /// </summary>
        private void RunCounterWithInstance(string instance, string category, string counter, bool raw, int count)
        {


            if (instanceHash[count] == null)
            {
                instanceHash[count] = new Hashtable();
                // A listed global instance is reported as "Total" only while the global entry is
                // enabled.
                if ((isGlobal && globalNamelist.Count > 0) && globalNamelist.Contains(instance))
                {
                    instanceName[count] = "Total";
                }
                else
                {
                    instanceName[count] = instance;
                }

            }
            try
            {
                perfmonCounter = new PerformanceCounter(category, counter, instance);
                // Takes a sample before the value readers sample again.
                perfmonCounter.NextSample();

                if (raw)
                {
                    // The baseline key is group, instance and display name joined; for example
                    // "IIS", "_Total" and "Requests" give "IIS_TotalRequests".
                    string counterString = groupName + instance + displayName;
                    instanceHash[count].Add(displayName, GetRawCounterValue(perfmonCounter, counterString));
                }

                else
                {
                    instanceHash[count].Add(displayName, GetVolatileCounterValue(perfmonCounter, factor));
                }

            }

            catch (Exception e)
            {
                Global.log.PrintText("CounterReadingWithInstances.... :: " + e.ToString(), Global.NORMAL_LEVEL);
            }
            finally
            {
                // Disposed whether or not the read succeeded; a new PerformanceCounter is built
                // for each instance and counter.
                perfmonCounter?.Dispose();
            }

        }

        /// <summary>
        /// Calculated counters return 0 on their first NextValue, so the first call primes the
        /// counter and the second call gives the value. The result is divided by factor and rounded
        /// according to counterDataType.
        /// </summary>
        private Double GetVolatileCounterValue(PerformanceCounter counter, float factor)
        {
            counter.NextValue();
            Double value;
            Double result;
            try
            {
                if (counter.CounterType == PerformanceCounterType.Timer100Ns)
                {
                    // Timer100Ns counters need a measurable gap between their two samples, so this
                    // waits 50 ms before the real read.
                    Thread.Sleep(50);
                    value = counter.NextValue();
                }
                else
                {
                    value = counter.NextValue();
                }
                if (factor != 0)
                {
                    value = value / factor;
                }
                // Math.Round uses banker's rounding by default: 2560 with Factor 1024 gives 2.5,
                // which is reported as 2.5 for "float" and as 2 for "long" or "int". The result is
                // always returned as a Double.
                if (counterDataType == "float")
                {
                    result = Math.Round(value, 2);
                }
                else if (counterDataType == "long")
                {
                    result = (long)Math.Round(value);
                }
                else
                {
                    result = (int)Math.Round(value);
                }
            }
            catch (Exception e)
            {
                // Any read or conversion failure reports 0 rather than omitting the key.
                result = 0;
                Global.log.PrintText("GetVolatileCounterValue.... :: " + e.Message, Global.NORMAL_LEVEL);
            }
            return result;
        }


        /// <summary>
        /// Returns the stored sample for the key, or a default CounterSample when there is none,
        /// and stores currentSample as the new baseline, so every call moves the baseline forward.
        /// </summary>
        private CounterSample GetPreviousCounter(string counterString, CounterSample currentSample)
        {
            CounterSample result;
            result = new CounterSample();

            if (previousCounterSample.ContainsKey(counterString))
            {
                result = previousCounterSample[counterString];
            }
            SetPreviousCounter(counterString, currentSample);
            return result;
        }

        private void SetPreviousCounter(string counterString, CounterSample previousSample)
        {
            if (previousCounterSample.ContainsKey(counterString))
            {
                previousCounterSample[counterString] = previousSample;
            }
            else
            {
                previousCounterSample.Add(counterString, previousSample);
            }

        }

        /// <summary>
        /// Computes a raw counter over the interval since the previous pass by pairing this pass's
        /// sample with the stored one. When no baseline exists yet, it falls back to NextValue.
        /// </summary>
        private Double GetRawCounterValue(PerformanceCounter counter, string counterString)
        {
            counter.NextValue();
            Double value;
            Double result;
            CounterSample previousRawCounterSample;
            CounterSample currentRawCounterSample;



            try
            {
                currentRawCounterSample = counter.NextSample();
                previousRawCounterSample = GetPreviousCounter(counterString, currentRawCounterSample);
                // A default CounterSample means the key was not seen before, which is the first
                // pass or the first pass after Stop.
                if (previousRawCounterSample == new CounterSample())
                {
                    value = counter.NextValue();
                }
                else
                {
                    // For a rate counter with RecordData called every 60 seconds, this is the
                    // average over those 60 seconds.
                    value = CounterSample.Calculate(previousRawCounterSample, currentRawCounterSample);
                }
                if (factor != 0)
                {
                    value = value / factor;
                }
                if (counterDataType == "float")
                {
                    result = Math.Round(value, 2);
                }
                else if (counterDataType == "long")
                {
                    result = (long)Math.Round(value);
                }
                else
                {
                    result = (int)Math.Round(value);
                }
            }
            catch (Exception e)
            {
                result = 0;
                Global.log.PrintText("GetRawCounterValue.... :: " + e.ToString(), Global.NORMAL_LEVEL);
            }
            return result;
        }

        /// <summary>
        /// Applies both filters to one instance, with patterns anchored at both ends. With both
        /// entries enabled, an instance is kept if it matches a pattern or is listed. With only
        /// patterns enabled, it must match and not be listed. With only names enabled, it is kept
        /// if listed or if it misses a pattern. With neither enabled, it must miss a pattern and
        /// not be listed. Each condition is tested pattern by pattern, and the loop stops after the
        /// first read, so each instance fills at most one slot.
        /// </summary>
        private int BothApplicationGlobal(string category, string counter, bool raw, int count, string instance, Boolean isGlobal, Boolean isApplication)
        {

            foreach (string pattern in instancePaternList)
            {
                Regex instanceRegex = new Regex("^" + pattern + "$");
                Match matchInstance = instanceRegex.Match(instance);
                if (isApplication == true)
                {
                    if (isGlobal)
                    {
                        // Skips to the next pattern; an instance that matches no pattern and is
                        // not listed is not read at all.
                        if (matchInstance.Success == false && globalNamelist.Contains(instance) == false)
                        {
                            continue;
                        }
                        RunCounterWithInstance(instance, category, counter, raw, count);
                        count++;
                        break;
                    }
                }

                if ((isApplication == true) && isGlobal == false)
                {
                    // A listed name is excluded here even when it matches the pattern.
                    if (matchInstance.Success == false || globalNamelist.Contains(instance) == true)
                    {
                        continue;
                    }
                    if ((isApplication == true) && matchInstance.Success == true)
                    {
                        RunCounterWithInstance(instance, category, counter, raw, count);
                        count++;
                        break;
                    }
                }
                if (isApplication == false)
                {
                    if (isGlobal)
                    {
                        // Runs only when Enabled is false on patterns and true on names, so a
                        // pattern match acts as an exclusion unless the instance is listed.
                        if (matchInstance.Success == true && globalNamelist.Contains(instance) == false)
                        {
                            continue;
                        }
                        else
                        {
                            RunCounterWithInstance(instance, category, counter, raw, count);
                            count++;
                            break;
                        }
                    }
                }
                // Both entries disabled: the instance is read at the first pattern it does not
                // match, provided it is not listed.
                if (isApplication == false && isGlobal == false && matchInstance.Success == false && globalNamelist.Contains(instance) == false)
                {
                    RunCounterWithInstance(instance, category, counter, raw, count);
                    count++;
                    break;
                }

            }
            return count;
        }

        /// <summary>
        /// The regex is not anchored here, unlike in BothApplicationGlobal, so "sql.*" also matches
        /// inside "mysql". When enabled, the first matching pattern reads the instance; when
        /// disabled, the first pattern it does not match reads it.
        /// </summary>
        private int OnlyApplication(string category, string counter, bool raw, int count, string instance, Boolean isApplication)
        {
            {
                foreach (string pattern in instancePaternList)
                {

                    Regex instanceRegex = new Regex(pattern);
                    Match matchInstance = instanceRegex.Match(instance);
                    if (isApplication)
                    {
                        if (matchInstance.Success)
                        {
                            RunCounterWithInstance(instance, category, counter, raw, count);
                            count++;
                            break;
                        }
                        else
                        {
                            continue;
                        }
                    }
                    else
                    {
                        if (matchInstance.Success == false)
                        {
                            RunCounterWithInstance(instance, category, counter, raw, count);
                            count++;
                            break;
                        }
                    }
                }
            }
            return count;
        }

        /// <summary>
        /// Uses exact, case-sensitive name equality: when enabled, only listed instances are read;
        /// when disabled, all other instances are read, each up to the MaxInstance cap applied by
        /// the caller.
        /// </summary>
        private int OnlyGlobal(string category, string counter, bool raw, int count, string instance, Boolean isglobal)
        {
            if (isglobal)
            {
                if (globalNamelist.Contains(instance))
                {
                    RunCounterWithInstance(instance, category, counter, raw, count);
                    count++;
                }
            }
            else
            {
                if (!globalNamelist.Contains(instance))
                {
                    RunCounterWithInstance(instance, category, counter, raw, count);
                    count++;
                }
            }

            return count;
        }
    }
}
