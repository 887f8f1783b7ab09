/*
 * Collects performance counters from a remote SQL Server instance through SQLUtil and reshapes
 * them, following an XML metrics config, into group → instance → display name → value maps.
 * CollectData drives the flow: it fetches server data and hands the "Perf" part to
 * ProcessPerfData. That loads the config tree once, then has ProcessAndGetData turn each counter
 * row into a value through GetCounterValue and FactorizeValue. Delta counters need a previous
 * sample, which rawDataMap keeps between calls on the same object, so they read 0 on the first
 * collection. When child discovery is flagged, DiscoverSQLRemoteDatabases writes the DATABASES
 * group to a JSON file.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using System.Security.Principal;
using System.Security.Cryptography;
using System.IO;
using System.Net.Sockets;
using System.Management;
using DotNetAgent.Util;
using JSONFormatter = JSONAdaptor.JSONFormatter;
using System.Net.NetworkInformation;

namespace GalreTix.Apps
{
    /// <summary>
    /// Holds one instance's parsed config tree, the last collection's rows and results, and the
    /// sample history used by delta counters. The history only carries over when the same object is
    /// used for successive collections.
    /// </summary>
    class SQLRemote
    {
        /// <summary>
        /// Config file name handed to SQLUtil for the remote collection itself; the layout used to
        /// reshape the results is read from SQLMETRICSCONFIGXML instead.
        /// </summary>
        const string SQLREMOTEMETRICSCONFIGXML = "SQLRemoteMetricsConfig.xml";
        const string SQLMETRICSCONFIGXML = "SQLMetricsConfig.xml";
        string instanceName;
        XmlDocument xdoc;
        /// <summary>
        /// Parsed config: Metrics name → group name → category name → a map with displayName,
        /// allInstances, hasInstances, instancesList and counters. counters maps a counter name to
        /// its DisplayName and Type, plus the optional Factor, IsRawData and IsVolatile strings.
        /// </summary>
        Dictionary<string, object> sqlMetricsConfig;
        /// <summary>
        /// Passed to XMLUtil.GetAttributeValue only when reading a category's Name attribute; each
        /// of its three keys maps to an empty string.
        /// </summary>
        Dictionary<string, string> replacePatterns;
        /// <summary>
        /// The "Perf" part of the server data: category name → list of row maps, each read for its
        /// Counter, Instance, Value and Type entries.
        /// </summary>
        Dictionary<string, object> perfData;
        /// <summary>
        /// Result of the last ProcessAndGetData pass: group name → instance name → counter display
        /// name → value string. CollectData hands this same object to the caller, so a later
        /// collection clears and refills what the caller holds.
        /// </summary>
        Dictionary<string, object> finalPerfData;
        /// <summary>
        /// Previous samples for delta counters: category → instance → counter → {Time, Value}, or
        /// category → counter → {Time, Value} when the instance is empty. Time is seconds since
        /// DateTime.MinValue.
        /// </summary>
        Dictionary<string, object> rawDataMap = null;
        /// <summary>
        /// Only a non-empty instance name sets up the dictionaries and the instance name; otherwise
        /// every one of them stays null.
        /// </summary>
        public SQLRemote(string instanceName)
        {
            try
            {
                if (!string.IsNullOrEmpty(instanceName))
                {
                    Global.log.PrintText("SQLRemote :: instanceName - " + instanceName, Global.NORMAL_LEVEL);
                    this.instanceName = instanceName;
                    sqlMetricsConfig = new Dictionary<string, object>();
                    finalPerfData = new Dictionary<string, object>();
                    // A new object starts with rawDataMap null, so this branch runs on every
                    // construction; the map then lives as long as the object.
                    if (rawDataMap == null)
                    {
                        Global.log.PrintText("SQLRemote :: Initialising rawDataMap", Global.NORMAL_LEVEL);
                        rawDataMap = new Dictionary<string, object>();
                    }
                    replacePatterns = new Dictionary<string, string>
                    {
                        {"[0]","" },
                        {"[1]","" },
                        {"[2]","" }
                    };

                }
                else
                {
                    Global.log.PrintText("SQLRemote :: Init :: instanceName is null", Global.NORMAL_LEVEL);
                }

            }
            catch (Exception e)
            {
                Global.log.PrintText("SQLRemote :: Init :: Exception - " + e.Message, Global.NORMAL_LEVEL);

            }
        }

        /// <summary>
        /// Returns -1 when SQLUtil leaves serverData null or an exception is thrown before the
        /// status is set. It returns 0 when the server data is empty and 1 when it has any entry,
        /// whether or not that includes "Perf". Both ref arguments are replaced with new objects,
        /// and overallData is swapped for finalPerfData only when "Perf" is present.
        /// </summary>
        public int CollectData(ref Dictionary<string, object> overallData, ref List<string> overallExceptions)
        {
            int status = -1;
            try
            {
                Global.log.PrintText("SQLRemote :: inside CollectData ", Global.NORMAL_LEVEL);
                // Read as text holding "TRUE" and an '@' followed by the child type, e.g.
                // "TRUE@MSSQL_DATABASE" gives childType "MSSQL_DATABASE". A value without '@'
                // makes the Split index throw, and the catch then skips the assignment to
                // overallData.
                string ischildDiscover = DataCollection.GetJSONElementKey("SQLSERVER", instanceName, "IsChildDiscover");
                Global.log.PrintText("SQLRemote :: CollectData :: ischildDiscover - " + ischildDiscover, Global.NORMAL_LEVEL);

                // Replaced before collecting, so a collection that yields no "Perf" data returns
                // an empty map rather than the caller's previous one.
                overallData = new Dictionary<string, object>();
                overallExceptions = new List<string>();

                Dictionary<string, object> serverData = new Dictionary<string, object>();
                SQLUtil sqlUtil = new SQLUtil(instanceName, SQLREMOTEMETRICSCONFIGXML, null);
                sqlUtil.ConnectAndCollectData(ref serverData, ref overallExceptions, false, null, null);
                Global.log.PrintText("SQLRemote :: CollectData :: overallExceptions json - " + JSONAdaptor.JSONFormatter.Instance.ToJSON(overallExceptions), Global.NORMAL_LEVEL);
                if (serverData != null)
                {
                    Global.log.PrintText("SQLRemote :: CollectData :: status success", Global.NORMAL_LEVEL);
                    status = serverData.Count > 0 ? 1 : 0;

                }
                if (serverData != null && serverData.ContainsKey("Perf"))
                {
                    Global.log.PrintText("SQLRemote :: CollectData :: going to process perf data", Global.NORMAL_LEVEL);
                    // The as-cast yields null for any other type. ProcessPerfData then skips its
                    // Clear, so finalPerfData, and with it overallData, still holds the previous
                    // collection's groups.
                    perfData = serverData["Perf"] as Dictionary<string, object>;
                    ProcessPerfData();
                    Global.log.PrintText("SQLRemote :: CollectData :: finalPerfData json - " + JSONAdaptor.JSONFormatter.Instance.ToJSON(finalPerfData), Global.DEBUG_LEVEL);

                    // Contains is case-sensitive, so only an upper-case "TRUE" triggers discovery,
                    // and Global.skipDC must be false. Discovery comes after ProcessPerfData
                    // because it reads the DATABASES group from finalPerfData.
                    if (!string.IsNullOrEmpty(ischildDiscover) && ischildDiscover.Contains("TRUE") && Global.skipDC == false)
                    {
                        Global.log.PrintText("SQLRemote :: CollectData :: going to discover SQL RemoteDatabases", Global.NORMAL_LEVEL);
                        string childType = ischildDiscover.Split('@')[1];
                        DiscoverSQLRemoteDatabases(childType);
                    }
                    else
                    {
                        Global.log.PrintText("SQLRemote :: CollectData :: skiping DatabasesDiscovery", Global.NORMAL_LEVEL);
                    }

                    overallData = finalPerfData;
                }

                else
                {
                    Global.log.PrintText("SQLRemote :: CollectData :: PerfData is not present", Global.NORMAL_LEVEL);
                }


            }
            catch (Exception e)
            {
                // Exceptions here are only logged, not appended to overallExceptions, and the
                // status reached so far is returned.
                Global.log.PrintText("SQLRemote :: CollectData :: Exception - " + e.ToString(), Global.NORMAL_LEVEL);
            }
            return status;
        }

        /// <summary>
        /// finalPerfData is cleared before the config is loaded and ProcessAndGetData refills it,
        /// so the result holds only this call's output. When perfData is null or empty, nothing is
        /// cleared.
        /// </summary>
        private void ProcessPerfData()
        {
            try
            {
                if (perfData != null && perfData.Count > 0)
                {
                    finalPerfData.Clear();
                    Global.log.PrintText("ProcessPerfData :: perf data - " + JSONFormatter.Instance.ToJSON(perfData), Global.DEBUG_LEVEL);
                    Global.log.PrintText("ProcessPerfData :: calling LoadSQLMetricsConfig", Global.NORMAL_LEVEL);
                    LoadSQLMetricsConfig();
                    ProcessAndGetData();
                }
                else
                {
                    Global.log.PrintText("ProcessPerfData :: perfData is null or empty", Global.NORMAL_LEVEL);
                }
            }
            catch (Exception ex)
            {
                Global.log.PrintText("ProcessPerfData :: Exception - " + ex.Message, Global.NORMAL_LEVEL);
            }
        }

        /// <summary>
        /// Parses the XML only while sqlMetricsConfig is empty, so the tree is built once per
        /// object and reused. If xdoc stays null or has no top-level Metrics element, the map stays
        /// empty, ProcessAndGetData returns early, and the next collection tries again.
        /// </summary>
        private void LoadSQLMetricsConfig()
        {
            try
            {
                if (sqlMetricsConfig == null || sqlMetricsConfig.Count <= 0)
                {
                    Global.log.PrintText("LoadSQLMetricsConfig :: loading sqlMetricsConfig....", Global.NORMAL_LEVEL);
                    Util.LoadXmlFile(ref xdoc, SQLMETRICSCONFIGXML);
                    if (xdoc != null)
                    {
                        Global.log.PrintText("LoadSQLMetricsConfig :: perf xml file loaded .....", Global.NORMAL_LEVEL);
                        XmlNode metricsNode = xdoc.SelectSingleNode("Metrics");
                        ProcessMetrics(metricsNode);

                    }

                    else
                    {
                        Global.log.PrintText("LoadSQLMetricsConfig :: xdoc is null", Global.NORMAL_LEVEL);
                    }
                }


            }
            catch (Exception e)
            {
                Global.log.PrintText("LoadSQLMetricsConfig :: Exception - " + e.Message, Global.NORMAL_LEVEL);
            }
        }

        /// <summary>
        /// Adds a single entry keyed by the Metrics element's Name, whose value maps each Group to
        /// its categories. sqlMetricsConfig is empty whenever this runs, so this Add cannot
        /// collide.
        /// </summary>
        private void ProcessMetrics(XmlNode metricsNode)
        {
            try
            {
                if (metricsNode != null)
                {
                    Dictionary<string, object> groupsDic = new Dictionary<string, object>();
                    string metricsName = XMLUtil.GetAttributeValue(metricsNode, "Name", null);
                    Global.log.PrintText("ProcessMetrics :: Processing Metrics Node...." + metricsName, Global.DEBUG_LEVEL);
                    XmlNodeList groupsList = metricsNode.SelectNodes("Group");
                    ProcessGroups(groupsList, ref groupsDic);
                    sqlMetricsConfig.Add(metricsName, groupsDic);
                }
            }
            catch (Exception e)
            {
                Global.log.PrintText("ProcessMetrics :: Exception - " + e.Message, Global.NORMAL_LEVEL);
            }
        }

        /// <summary>
        /// Each Group element's Name becomes a key holding its category map. The try wraps the
        /// whole loop, so a repeated group name makes Add throw and drops that group and every
        /// group after it.
        /// </summary>
        private void ProcessGroups(XmlNodeList groupsNodes, ref Dictionary<string, object> metricsDic)
        {
            try
            {
                if (groupsNodes != null)
                {
                    foreach (XmlNode node in groupsNodes)
                    {
                        Dictionary<string, object> groupDic = new Dictionary<string, object>();
                        groupDic = new Dictionary<string, object>();
                        string groupName = XMLUtil.GetAttributeValue(node, "Name", null);
                        Global.log.PrintText("ProcessGroup :: Group - " + groupName, Global.DEBUG_LEVEL);
                        XmlNodeList categoriesList = node.SelectNodes("Category");
                        ProcessCategories(categoriesList, ref groupDic);
                        metricsDic.Add(groupName, groupDic);

                    }
                }
            }
            catch (Exception e)
            {
                Global.log.PrintText("ProcessGroup :: Exception " + e.Message, Global.NORMAL_LEVEL);
            }
        }


        /// <summary>
        /// Builds, for each Category element, the map that ProcessAndGetData reads by fixed keys:
        /// displayName, allInstances, hasInstances, instancesList and counters. The category key
        /// must equal a perfData key exactly, since ProcessAndGetData skips a configured category
        /// that perfData lacks under the same name.
        /// </summary>
        private void ProcessCategories(XmlNodeList categoryNodes, ref Dictionary<string, object> groupDic)
        {
            try
            {
                if (categoryNodes != null)
                {
                    foreach (XmlNode catNode in categoryNodes)
                    {
                        Dictionary<string, object> catDic = new Dictionary<string, object>();
                        bool hasInstances = false;
                        bool allInstances = false;
                        List<string> instancesList = new List<string>();

                        Dictionary<string, object> counterDic = new Dictionary<string, object>();
                        string catName = XMLUtil.GetAttributeValue(catNode, "Name", replacePatterns);
                        string disName = XMLUtil.GetAttributeValue(catNode, "DisplayName", null);
                        Global.log.PrintText("ProcessCategory :: category name - " + catName, Global.DEBUG_LEVEL);
                        string hasInsAvailable = XMLUtil.GetAttributeValue(catNode, "HasInstances", null);
                        // Instances are read only when HasInstances is "true" in any letter case.
                        // Otherwise both flags stay false, instancesList stays empty, and
                        // ProcessAndGetData reports every row of the category as "Total".
                        if (!string.IsNullOrEmpty(hasInsAvailable) && hasInsAvailable.Equals("true", StringComparison.OrdinalIgnoreCase))
                        {
                            Global.log.PrintText("ProcessCategory :: hasInstances - true", Global.DEBUG_LEVEL);
                            hasInstances = true;
                            XmlNode instancesNode = catNode.SelectSingleNode("Instances");
                            if (instancesNode != null)
                            {
                                XmlNodeList instanceNodes = instancesNode.SelectNodes("Instance");

                                ProcessInstance(instanceNodes, hasInstances, ref allInstances, ref instancesList);


                            }
                        }

                        Global.log.PrintText("ProcessCategory :: processing counters ...", Global.DEBUG_LEVEL);
                        XmlNodeList counterNodes = catNode.SelectNodes("Counter");
                        // Counters are read whether or not the category has instances. A repeated
                        // counter name throws inside ProcessCounters and is caught there, keeping
                        // the counters read before it.
                        ProcessCounters(counterNodes, ref counterDic);

                        catDic.Add("displayName", disName);
                        catDic.Add("allInstances", allInstances);
                        catDic.Add("hasInstances", hasInstances);
                        catDic.Add("instancesList", instancesList);
                        catDic.Add("counters", counterDic);
                        // A repeated category name makes this Add throw, which ends the loop and
                        // drops the remaining categories of the group.
                        groupDic.Add(catName, catDic);

                    }
                }
            }
            catch (Exception e)
            {
                Global.log.PrintText("ProcessCategory :: Exception " + e.Message, Global.NORMAL_LEVEL);
            }
        }

        /// <summary>
        /// Fills instancesList with the listed instance names, skipping repeats by List.Contains,
        /// which is case-sensitive. A Pattern of "*" sets allInstances and clears what was listed
        /// before it. Names listed after it are still added, but ProcessAndGetData ignores the list
        /// once allInstances is set.
        /// </summary>
        private void ProcessInstance(XmlNodeList instanceNodes, bool hasInstances, ref bool allInstances, ref List<string> instancesList)
        {
            try
            {
                if (instanceNodes != null)
                {
                    foreach (XmlNode node in instanceNodes)
                    {
                        string insName = XMLUtil.GetAttributeValue(node, "Name", null);
                        Global.log.PrintText("ProcessInstance:: instanceName - " + insName, Global.DEBUG_LEVEL);
                        string pattern = XMLUtil.GetAttributeValue(node, "Pattern", null);

                        // Renamed to match ProcessAndGetData, which reports both "_Total" and
                        // "Total" rows under "Total"; e.g. a listed "_total" becomes "Total".
                        if (insName.Equals("_Total", StringComparison.OrdinalIgnoreCase))
                        {
                            insName = "Total";
                        }

                        if (!string.IsNullOrEmpty(pattern) && pattern.Equals("*"))
                        {
                            Global.log.PrintText("ProcessInstance :: instanceName is *. Setting all Instances to true", Global.DEBUG_LEVEL);
                            allInstances = true;
                            instancesList.Clear();

                        }
                        else if (!string.IsNullOrEmpty(insName))
                        {
                            Global.log.PrintText("ProcessInstance :: adding instance - " + insName, Global.DEBUG_LEVEL);
                            if (!instancesList.Contains(insName))
                            {

                                instancesList.Add(insName);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Global.log.PrintText("ProcessInstance :: Exception " + e.Message, Global.NORMAL_LEVEL);
            }
        }

        /// <summary>
        /// Each Counter element becomes an entry keyed by its Name. Factor, IsRawData and
        /// IsVolatile are stored only when non-empty, so readers must test ContainsKey, as
        /// ProcessAndGetData does for Factor. DisplayName and Type are always stored.
        /// </summary>
        private void ProcessCounters(XmlNodeList counterNodes, ref Dictionary<string, object> countersDic)
        {
            try
            {
                if (counterNodes != null)
                {
                    foreach (XmlNode cNode in counterNodes)
                    {
                        string counterName = XMLUtil.GetAttributeValue(cNode, "Name", null);
                        string disName = XMLUtil.GetAttributeValue(cNode, "DisplayName", null);
                        string isRaw = XMLUtil.GetAttributeValue(cNode, "IsRawData", null);
                        string isVolatile = XMLUtil.GetAttributeValue(cNode, "IsVolatile", null);
                        string type = XMLUtil.GetAttributeValue(cNode, "Type", null);
                        string factor = XMLUtil.GetAttributeValue(cNode, "Factor", null);
                        Dictionary<string, object> cDic = new Dictionary<string, object>();
                        cDic.Add("DisplayName", disName);
                        cDic.Add("Type", type);
                        if(!string.IsNullOrEmpty(factor))
                        {
                            cDic.Add("Factor", factor);
                        }
                        if (!string.IsNullOrEmpty(isRaw))
                        {
                            cDic.Add("IsRawData", isRaw);
                        }
                        if (!string.IsNullOrEmpty(isVolatile))
                        {
                            cDic.Add("IsVolatile", isVolatile);
                        }
                        countersDic.Add(counterName, cDic);


                    }
                }
            }
            catch (Exception e)
            {
                Global.log.PrintText("ProcessCounter :: Exception " + e.Message, Global.NORMAL_LEVEL);
            }
        }

        /// <summary>
        /// Walks the config rather than the data. For every configured group it builds outputDic
        /// from the rows of each configured category present in perfData, then stores it in
        /// finalPerfData under the group name, even when empty. Rows whose counter is not
        /// configured are passed over, and categories present in perfData but not in the config are
        /// never visited.
        /// </summary>
        private void ProcessAndGetData()
        {
            try
            {
                if (sqlMetricsConfig == null || sqlMetricsConfig.Count <= 0)
                {
                    Global.log.PrintText("ProcessAndGetData :: sqlMetricsConfig is null or empty. Hence returning.....", Global.NORMAL_LEVEL);
                    return;
                }

                if (perfData == null || perfData.Count <= 0)
                {
                    Global.log.PrintText("ProcessAndGetData :: perfData is null or empty. Hence returning.....", Global.NORMAL_LEVEL);
                    return;
                }
                Global.log.PrintText("inside ProcessAndGetData", Global.NORMAL_LEVEL);

                foreach (string metricsName in sqlMetricsConfig.Keys)
                {
                    Dictionary<string, object> groupsDic = sqlMetricsConfig[metricsName] as Dictionary<string, object>;
                    foreach (string group in groupsDic.Keys)
                    {
                        Global.log.PrintText("ProcessAndGetData :: group - " + group, Global.NORMAL_LEVEL);
                        Dictionary<string, object> categoryDic = groupsDic[group] as Dictionary<string, object>;
                        Dictionary<string, object> outputDic = new Dictionary<string, object>();
                        foreach (string category in categoryDic.Keys)
                        {
                            Global.log.PrintText("ProcessAndGetData :: category - " + category, Global.NORMAL_LEVEL);
                            if (!perfData.ContainsKey(category))
                            {
                                Global.log.PrintText("ProcessAndGetData :: No data for " + category + "skipping processing", Global.NORMAL_LEVEL);
                                continue;
                            }
                            Dictionary<string, object> catMetricsDic = categoryDic[category] as Dictionary<string, object>;
                            List<string> instancesList = catMetricsDic["instancesList"] as List<string>;
                            bool allInstances = (bool)catMetricsDic["allInstances"];
                            bool hasInstances = (bool)catMetricsDic["hasInstances"];
                            Dictionary<string, object> countersDic = catMetricsDic["counters"] as Dictionary<string, object>;
                            List<object> categoryDataList = perfData[category] as List<object>;
                            foreach (object catData in categoryDataList)
                            {
                                Dictionary<string, object> categoryData = catData as Dictionary<string, object>;
                                if (categoryData != null)
                                {
                                    Dictionary<string, object> catInsDic = null;
                                    // Each row must carry Counter and Instance entries. A missing
                                    // key throws KeyNotFoundException, and the catch below ends
                                    // the pass, leaving the current and remaining groups out of
                                    // finalPerfData.
                                    string counterName = categoryData["Counter"].ToString();
                                    string instance = categoryData["Instance"].ToString();

                                    // Without instances, every row collapses to "Total"; with
                                    // instances, "_Total" and "Total" are unified. E.g. a
                                    // non-instanced category with rows for instances "a" and "b"
                                    // reports both as "Total".
                                    if (!hasInstances || instance.Equals("_Total", StringComparison.OrdinalIgnoreCase) || instance.Equals("Total", StringComparison.OrdinalIgnoreCase))
                                    {
                                        instance = "Total";
                                    }
                                    Global.log.PrintText("ProcessAndGetData :: counter - " + counterName + " instance - " + instance, Global.DEBUG_LEVEL);

                                    if (countersDic.ContainsKey(counterName))
                                    {
                                        bool addInstance = false;
                                        catInsDic = countersDic[counterName] as Dictionary<string, object>;
                                        // Computed before the instance filter, so delta counters
                                        // update rawDataMap for every configured counter row, kept
                                        // or not. This keeps each instance's history current for
                                        // later calls.
                                        string val = GetCounterValue(categoryDataList, category, catInsDic, categoryData, instance);
                                        // A listed instance counts only when allInstances is
                                        // false; when allInstances is true, the branch below keeps
                                        // every instance anyway.
                                        if (!allInstances && instancesList.Count > 0 && instancesList.Contains(instance))
                                        {
                                            Global.log.PrintText("ProcessAndGetData :: updating values - addInstance true", Global.DEBUG_LEVEL);
                                            addInstance = true;
                                        }

                                        string valStr = "";
                                        // With Factor "1024", a value "1536" becomes "1.5" when
                                        // the configured Type is float and "1" otherwise, through
                                        // FactorizeValue.
                                        if (catInsDic.ContainsKey("Factor"))
                                        {
                                            string factorStr = catInsDic["Factor"].ToString();
                                            Global.log.PrintText("print - factor - " + factorStr, Global.DEBUG_LEVEL);
                                            string type = catInsDic["Type"].ToString();
                                            valStr = FactorizeValue(factorStr, type, val);
                                        }
                                        else
                                        {
                                            valStr = val;
                                        }

                                        // Once an instance has an entry, every later configured
                                        // counter for it is added. That includes rows from other
                                        // categories of the same group that their own filter would
                                        // drop. Two rows mapping to the same instance and display
                                        // name make Add throw, and the catch ends the pass,
                                        // leaving the current and later groups out of
                                        // finalPerfData.
                                        if (outputDic.ContainsKey(instance))
                                        {
                                            Dictionary<string, object> insDic = outputDic[instance] as Dictionary<string, object>;
                                            insDic.Add(catInsDic["DisplayName"].ToString(), valStr);
                                        }
                                        else if (instance.Equals("Total") || allInstances || addInstance)
                                        {
                                            Dictionary<string, object> insDic = new Dictionary<string, object>();
                                            insDic.Add(catInsDic["DisplayName"].ToString(), valStr);
                                            outputDic.Add(instance, insDic);

                                        }

                                    }
                                }
                            }

                        }
                        if (finalPerfData.ContainsKey(group))
                        {
                            finalPerfData.Remove(group);
                        }
                        finalPerfData.Add(group, outputDic);
                    }
                }

            }
            catch (Exception e)
            {
                Global.log.PrintText("ProcessAndGetData :: Exception - " + e.Message, Global.NORMAL_LEVEL);
            }
        }


        /// <summary>
        /// Divides a counter value by an integer Factor. A float Type rounds the quotient to two
        /// decimals; any other type uses long integer division, which truncates. E.g. "2500" with
        /// Factor "1000" gives "2.5" as float and "2" otherwise. An empty factor or value, a
        /// non-integer factor, or on the long path a zero factor or a decimal value, yields the
        /// empty string.
        /// </summary>
        private string FactorizeValue(string factorStr, string type, string curValStr)
        {
            string val = "";
            try
            {
                if (string.IsNullOrEmpty(factorStr) || string.IsNullOrEmpty(curValStr))
                {
                    Global.log.PrintText("FactorizeValue :: input params null. Hence returning", Global.NORMAL_LEVEL);
                    return "";
                }
                double floatVal = 0;
                long longVal = 0;
                if (!string.IsNullOrEmpty(factorStr))
                {

                    int factor = int.Parse(factorStr);
                    if (type.Equals("float", StringComparison.OrdinalIgnoreCase))
                    {
                        double dVal = double.Parse(curValStr);
                        floatVal = Math.Round((dVal / factor), 2);
                        val = floatVal.ToString();
                    }
                    else
                    {
                        long lVal = long.Parse(curValStr);
                        longVal = lVal / factor;
                        val = longVal.ToString();
                    }


                }
                else
                {
                    val = curValStr;
                }
            }
            catch (Exception e)
            {
                Global.log.PrintText("FactorizeValue :: Exception - " + e.Message, Global.NORMAL_LEVEL);
            }
            return val;
        }

        /// <summary>
        /// Turns one counter row into a display value. The row's own Type entry, matched against
        /// the labelled cases, selects the formula; the configured Type in counterDic only chooses
        /// the output format. categoryDataList is searched for base counters, while category and
        /// instance key the sample history. A parse failure or missing key returns the empty
        /// string.
        /// </summary>
        private string GetCounterValue(List<object> categoryDataList, string category, Dictionary<string, object> counterDic, Dictionary<string, object> counterDataDic, string instance)
        {
            string val = "";
            try
            {
                if (string.IsNullOrEmpty(category) || counterDic == null || counterDataDic == null)
                {
                    Global.log.PrintText("GetCounterValue :: input params are null. Hence returning", Global.NORMAL_LEVEL);
                    return val;
                }
                string counter = counterDataDic["Counter"].ToString();
                string type = counterDic["Type"].ToString();
                string curVal = counterDataDic["Value"].ToString();
                string rawData = counterDataDic["Type"].ToString();
                double curDoubleVal = double.Parse(curVal);
                double resVal = 0;


                // A row whose Type is empty, or whose Type matches none of the cases below, is
                // reported as its Value unchanged.
                if (!string.IsNullOrEmpty(rawData))
                {
                    Dictionary<string, object> rawMap = null;
                    Dictionary<string, object> baseRawMap = null;

                    switch (rawData)
                    {
                        //PERF_LARGE_RAW_FRACTION
                        case "537003264":
                            Global.log.PrintText("GetCounterValue :: PERF_LARGE_RAW_FRACTION", Global.DEBUG_LEVEL);
                            // Percentage of the matching base counter: e.g. Value 30 with base 120
                            // gives 100 * 30 / 120 = 25. A zero base leaves 0. No base row at all
                            // makes double.Parse(null) throw, so the empty string is returned.
                            string aVal = GetBaseCounterValue(categoryDataList, counter, instance);
                            double dVal2 = double.Parse(aVal);

                            if (dVal2 != 0)
                            {
                                resVal = (100 * curDoubleVal) / dVal2;
                            }
                            break;

                        //PERF_AVERAGE_BULK
                        case "1073874176":
                            Global.log.PrintText("GetCounterValue :: PERF_AVERAGE_BULK", Global.DEBUG_LEVEL);
                            // Key under which the base sample is stored and looked up in
                            // rawDataMap.
                            string baseCounter = counter + " Base";
                            string aVal2 = GetBaseCounterValue(categoryDataList, counter, instance);
                            double dVal3 = double.Parse(aVal2);
                            // Average over the interval since the previous sample: (Value −
                            // previous Value) / (base − previous base). E.g. previous 1000 and 50,
                            // now 1300 and 60, gives 300 / 10 = 30. With no stored pair, as on the
                            // first collection, the result is 0; both new samples are stored
                            // afterwards for the next call.
                            rawMap = GetFromRawDataMap(counter, category, instance);
                            baseRawMap = GetFromRawDataMap(baseCounter, category, instance);
                            if (rawMap != null && baseRawMap != null)
                            {
                                string rawVal = rawMap["Value"].ToString();
                                double dRawVal = double.Parse(rawVal);
                                string rawVal2 = baseRawMap["Value"].ToString();
                                double dRawVal2 = double.Parse(rawVal2);
                                resVal = (curDoubleVal - dRawVal) / (dVal3 - dRawVal2);
                            }
                            UpdateRawDataMap(counter, curVal, category, instance);
                            UpdateRawDataMap(baseCounter, aVal2, category, instance);
                            break;

                        //PERF_COUNTER_BULK_COUNT
                        case "272696576":
                            Global.log.PrintText("GetCounterValue :: PERF_COUNTER_BULK_COUNT", Global.DEBUG_LEVEL);
                            // Rate per second since the previous sample, timed by the local clock
                            // when each sample is stored. E.g. Value 6200 now against 5000 stored
                            // 60 seconds earlier gives 1200 / 60 = 20. A counter's first sample
                            // yields 0, and the current value is stored every time.
                            rawMap = GetFromRawDataMap(counter, category, instance);
                            if (rawMap != null)
                            {
                                string rawVal = rawMap["Value"].ToString();
                                double dRawVal = double.Parse(rawVal);
                                // Unboxing as double works because UpdateRawDataMap stores Time as
                                // the double TotalSeconds.
                                double prevTimeStamp = (double)rawMap["Time"];
                                double curTimeStamp = (DateTime.Now - DateTime.MinValue).TotalSeconds;
                                Global.log.PrintText("GetCounterValue :: prevtimeStamp - " + prevTimeStamp, Global.DEBUG_LEVEL);
                                Global.log.PrintText("GetCounterValue :: curTimeStamp - " + curTimeStamp, Global.DEBUG_LEVEL);

                                double timeDif = curTimeStamp - prevTimeStamp;
                                resVal = (curDoubleVal - dRawVal) / timeDif;
                            }
                            UpdateRawDataMap(counter, curVal, category, instance);
                            break;

                        default:
                            resVal = curDoubleVal;
                            break;

                    }
                }
                else
                {
                    resVal = curDoubleVal;
                }

                // E.g. resVal 12.876 becomes "12.88" for a float counter and "12" otherwise, since
                // the long cast truncates toward zero.
                if (type.Equals("float", StringComparison.OrdinalIgnoreCase))
                {
                    val = Math.Round(resVal, 2).ToString();
                }
                else
                {
                    val = ((long)resVal).ToString();
                }
            }
            catch (Exception e)
            {
                Global.log.PrintText("GetCounterValue :: Exception - " + e.Message, Global.NORMAL_LEVEL);
            }
            return val;
        }

        /// <summary>
        /// Looks up the stored {Time, Value} map for a counter. An empty instance reads the counter
        /// directly under the category, matching how UpdateRawDataMap stores instance-less samples;
        /// otherwise the path is category → instance → counter. A missing level returns null, which
        /// callers treat as no previous sample.
        /// </summary>
        private Dictionary<string, object> GetFromRawDataMap(string counter, string category, string instance)
        {
            try
            {
                if (rawDataMap == null || string.IsNullOrEmpty(counter) || string.IsNullOrEmpty(category))
                {
                    Global.log.PrintText("GetFromRawDataMap :: input params are null. Hence returning", Global.NORMAL_LEVEL);
                    return null;
                }

                if (rawDataMap.ContainsKey(category))
                {
                    Dictionary<string, object> categoryMap = rawDataMap[category] as Dictionary<string, object>;
                    if (categoryMap != null)
                    {
                        if (string.IsNullOrEmpty(instance) && categoryMap.ContainsKey(counter))
                        {
                            Dictionary<string, object> counterMap = categoryMap[counter] as Dictionary<string, object>;
                            return counterMap;

                        }
                        else if (categoryMap.ContainsKey(instance))
                        {
                            Dictionary<string, object> instanceMap = categoryMap[instance] as Dictionary<string, object>;
                            if (instanceMap.ContainsKey(counter))
                            {
                                Dictionary<string, object> counterMap = instanceMap[counter] as Dictionary<string, object>;
                                return counterMap;

                            }

                        }
                    }
                }
                else
                {
                    Global.log.PrintText("GetFromRawDataMap :: category -" + category + " not present in rawDataMap", Global.NORMAL_LEVEL);
                }
            }
            catch (Exception e)
            {
                Global.log.PrintText("GetFromRawDataMap :: Exception - " + e.Message, Global.NORMAL_LEVEL);
            }
            return null;
        }

        /// <summary>
        /// Overwrites the stored sample for a counter with the given value and the current local
        /// time, creating the category and instance levels on first use. Nothing is stored when the
        /// counter name, value or category is empty. As in GetFromRawDataMap, an empty instance
        /// means no instance level.
        /// </summary>
        private void UpdateRawDataMap(string counterName, string val, string category, string instance)
        {
            try
            {
                if (string.IsNullOrEmpty(counterName) || string.IsNullOrEmpty(val) || string.IsNullOrEmpty(category))
                {
                    Global.log.PrintText("UpdateRawDataMap :: input params are null.Hence returning", Global.NORMAL_LEVEL);
                    return;
                }

                Dictionary<string, object> counterMap = new Dictionary<string, object>();
                // Seconds since DateTime.MinValue by the local clock. The rate formula subtracts a
                // later reading of the same measure to get the interval in seconds.
                counterMap.Add("Time", (DateTime.Now - DateTime.MinValue).TotalSeconds);
                counterMap.Add("Value", val);

                if (string.IsNullOrEmpty(instance))
                {
                    if (!rawDataMap.ContainsKey(category))
                    {
                        Dictionary<string, object> counterInnerMap = new Dictionary<string, object>();
                        counterInnerMap.Add(counterName, counterMap);
                        rawDataMap.Add(category, counterInnerMap);
                    }
                    else
                    {
                        Dictionary<string, object> categoryMap = rawDataMap[category] as Dictionary<string, object>;
                        // The indexer set replaces any earlier sample of this counter instead of
                        // throwing as Add would.
                        categoryMap[counterName] = counterMap;
                    }
                }
                else
                {
                    if (!rawDataMap.ContainsKey(category))
                    {
                        Dictionary<string, object> counterInnerMap = new Dictionary<string, object>();
                        counterInnerMap.Add(counterName, counterMap);
                        Dictionary<string, object> instanceInnerMap = new Dictionary<string, object>();
                        instanceInnerMap.Add(instance, counterInnerMap);
                        rawDataMap.Add(category, instanceInnerMap);
                    }
                    else
                    {
                        Dictionary<string, object> categoryMap = rawDataMap[category] as Dictionary<string, object>;
                        if (categoryMap.ContainsKey(instance))
                        {
                            Dictionary<string, object> counterMap2 = categoryMap[instance] as Dictionary<string, object>;
                            // The indexer set replaces any earlier sample of this counter for this
                            // instance.
                            counterMap2[counterName] = counterMap;
                        }
                        else
                        {
                            Dictionary<string, object> counterMap1 = new Dictionary<string, object>();
                            counterMap1.Add(counterName, counterMap);
                            categoryMap.Add(instance, counterMap1);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Global.log.PrintText("UpdateRawDataMap :: Exception - " + e.Message, Global.NORMAL_LEVEL);
            }
        }

        /// <summary>
        /// Finds the value of the base counter paired with counter: a trailing " (ms)" is replaced
        /// by " Base", and any other name gets " Base" appended, e.g. "X (ms)" → "X Base" and "Y" →
        /// "Y Base". The first row with that name, compared case-insensitively, whose instance
        /// matches wins. Null is returned when none does or the inputs are empty.
        /// </summary>
        private string GetBaseCounterValue(List<object> categoryDataList, string counter, string instance)
        {
            try
            {
                if (categoryDataList == null || string.IsNullOrEmpty(counter))
                {
                    Global.log.PrintText("GetBaseCounter :: input params are null. Hence returning....", Global.NORMAL_LEVEL);
                    return null;
                }
                string baseCounter = "";
                if (counter.EndsWith(" (ms)"))
                {
                    baseCounter = counter.Replace(" (ms)", " Base");
                }
                else
                {
                    baseCounter = counter + " Base";
                }

                Global.log.PrintText("GetBaseCounterValue :: base counter name - " + baseCounter, Global.DEBUG_LEVEL);
                Global.log.PrintText("GetBaseCounterValue :: instance name - " + instance, Global.DEBUG_LEVEL);

                foreach (object counterObj in categoryDataList)
                {
                    Dictionary<string, object> counterObjs = counterObj as Dictionary<string, object>;
                    if (counterObjs != null)
                    {
                        string counterName = counterObjs["Counter"].ToString();
                        if (counterName.Equals(baseCounter, StringComparison.OrdinalIgnoreCase))
                        {
                            // An empty requested instance takes the first base row of that name,
                            // whatever its instance.
                            if (string.IsNullOrEmpty(instance))
                            {
                                return counterObjs["Value"].ToString();
                            }

                            string ins = counterObjs["Instance"].ToString();
                            // A base row without an instance only answers a request for "Total".
                            // "_Total" rows are renamed so they match "Total" the same way
                            // ProcessAndGetData does.
                            if (string.IsNullOrEmpty(ins))
                            {
                                if (instance.Equals("Total", StringComparison.OrdinalIgnoreCase))
                                {
                                    return counterObjs["Value"].ToString();
                                }
                            }
                            else
                            {
                                if (ins.Equals("_Total", StringComparison.OrdinalIgnoreCase))
                                {
                                    ins = "Total";
                                }
                                if (ins.Equals(instance, StringComparison.OrdinalIgnoreCase))
                                {
                                    return counterObjs["Value"].ToString();
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Global.log.PrintText("GetBaseCounter :: Exception - " + e.Message, Global.NORMAL_LEVEL);
            }
            return null;
        }

        /// <summary>
        /// Writes one JSON array for the DATABASES group of finalPerfData. Every instance key
        /// there, including "Total" if present, becomes an entry with DBName and "Data File Size".
        /// That size is the DFS value divided by 1024 and rounded to two decimals, e.g. "3072" →
        /// "3", or "0" when DFS is absent.
        /// </summary>
        private void DiscoverSQLRemoteDatabases(string childType)
        {
            try
            {
                Global.log.PrintText("inside DiscoverSQLRemoteDatabases", Global.NORMAL_LEVEL);

                Global.log.PrintText("DiscoverSQLRemoteDatabases :: childType - " + childType, Global.NORMAL_LEVEL);
                if (string.IsNullOrEmpty(childType))
                {
                    Global.log.PrintText("DiscoverSQLRemoteDatabases :: empty Childtype - assigning default value to childtype - MSSQL_DATABASE", Global.NORMAL_LEVEL);
                    childType = "MSSQL_DATABASE";
                }
                if (finalPerfData != null && finalPerfData.ContainsKey("DATABASES"))
                {
                    // E.g. child type MSSQL_DATABASE and instance X give
                    // "ChildDiscovery@SQLSERVER@MSSQL_DATABASE@X@.txt" in the script output
                    // directory.
                    string file = Global.scriptOutputDir + "ChildDiscovery@SQLSERVER@" + childType + "@" + instanceName + "@" + ".txt";
                    ArrayList arrayList = new ArrayList();
                    Dictionary<string, object> dbInfo = finalPerfData["DATABASES"] as Dictionary<string, object>;
                    foreach (string dbName in dbInfo.Keys)
                    {
                        Dictionary<string, object> childDic = new Dictionary<string, object>();
                        childDic.Add("DBName", dbName);
                        Dictionary<string, object> dbdataMap = dbInfo[dbName] as Dictionary<string, object>;
                        if (dbdataMap.ContainsKey("DFS"))
                        {
                            string valStr = dbdataMap["DFS"].ToString();
                            // A non-numeric DFS makes double.Parse throw, which ends the whole
                            // discovery, so no file is written and the flag stays set for the next
                            // call.
                            double valD = double.Parse(valStr);
                            childDic.Add("Data File Size", Math.Round((valD / 1024), 2).ToString());
                        }
                        else
                        {
                            childDic.Add("Data File Size", "0");
                        }
                        arrayList.Add(childDic);
                    }

                    if (arrayList.Count > 0)
                    {
                        Global.log.PrintText("DiscoverSQLRemoteDatabases :: Writing File - " + file, Global.NORMAL_LEVEL);
                        // UnicodeEncoding(false, false) writes little-endian UTF-16 without a byte
                        // order mark.
                        File.WriteAllText(file, JSONFormatter.Instance.ToJSON(arrayList), new UnicodeEncoding(false, false));
                        // Cleared only after a file is written, so an empty DATABASES group or a
                        // failed write leaves discovery pending for the next collection.
                        DataCollection.SetJSONElementKey("SQLSERVER", instanceName, "IsChildDiscover", "FALSE");
                    }

                }
                else
                {
                    Global.log.PrintText("DiscoverSQLRemoteDatabases :: Databases not present in finalPerfData", Global.NORMAL_LEVEL);
                }
            }
            catch (Exception e)
            {
                Global.log.PrintText("DiscoverSQLRemoteDatabases :: Exception - " + e.Message, Global.NORMAL_LEVEL);
            }
        }
    }
}
