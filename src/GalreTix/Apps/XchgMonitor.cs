/*
 * Collects Exchange metrics through the performance monitor service and writes them as JSON for
 * the MSEXCHANGE app. Init must run first: it creates the App, reads the stored last-created JSON
 * number and version, and picks a metrics XML by version. Each CollectData cycle starts the
 * service with that XML, records data and exports JSON. It then passes the JSON through
 * UpdateData, which adds summed queue metrics, asset properties from temporary XML files, a mid
 * and the collected errors, before writing it out and resetting service and error state.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.ServiceProcess;
using System.Xml;

using PerfMonitor.Services;
using GalreTix.APPInterfaces;

namespace GalreTix.Apps
{
    class XchgMonitor : IAPPMonitor
    {
        /// <summary>
        /// Created in Init; CollectData, UpdateData and AddAssetDetails all use it, so Init has to
        /// run before them.
        /// </summary>
        App xchgApp;
        IPerformanceMonitorService xchgService;

        /// <summary>
        /// Read from stored configuration in Init; an empty value means the app is not set up and
        /// Init returns false.
        /// </summary>
        string lastCreatedJSONNum;

        public string monitorType
        {
            get;
            set;
        }

        public XchgMonitor()
        {
            xchgService = new PerformanceMonitorService();
        }

        public int AppPollInterval
        {
            get; set;
        }

        public DateTime lastAppDCTime
        {
            get; set;
        }

        /// <summary>
        /// Returns false only when no last-created JSON number is stored.
        /// </summary>
        public bool Init()
        {
            Global.log.PrintText("Init Xchg....", Global.NORMAL_LEVEL);
            xchgApp = new App();
            lastCreatedJSONNum = DataCollection.GetJSONElementKey("MSEXCHANGE", "MSEXCHANGE", "LastCreatedJSONNum");
            if (!string.IsNullOrEmpty(lastCreatedJSONNum))
            {
                string version = DataCollection.GetJSONElementKey("MSEXCHANGE", "MSEXCHANGE", "VERSION");
                // Contains is used rather than a prefix match, so "15.1.2507" selects the 2016
                // config. If none of the three strings match, Initialise is not called but Init
                // still returns true.
                if (version.Contains("15.0."))
                {
                    xchgApp.Initialise("MSEXCHANGE", lastCreatedJSONNum, "Xchg13MetricsConfig.xml", null, null);
                }
                else if (version.Contains("15.1."))
                {
                    xchgApp.Initialise("MSEXCHANGE", lastCreatedJSONNum, "Xchg16MetricsConfig.xml", null, null);
                }
                else if (version.Contains("15.2."))
                {
                    xchgApp.Initialise("MSEXCHANGE", lastCreatedJSONNum, "Xchg19MetricsConfig.xml", null, null);
                }
                return true;
            }
            return false;
        }

        public void CollectData()
        {
            string activated = DataCollection.GetJSONElementKey("MSEXCHANGE", "MSEXCHANGE", "MONITORACTIVATED");
            // The poll interval is refreshed on every call, even when the monitor is deactivated.
            AppPollInterval = Util.GetPollInterval("MSEXCHANGE", "MSEXCHANGE");
            // Only the exact, case-sensitive value "TRUE" runs a collection.
            if (activated.Equals("TRUE"))
            {
                Global.log.PrintText("MSEXCHANGE DC started ", Global.DEBUG_LEVEL);
                // Each cycle runs the sequence Start, RecordData, Export and ResetData on the same
                // service.
                xchgService.Start(xchgApp.xmlName);
                xchgService.RecordData();
                string json = xchgService.Export();
                Global.log.PrintText("MSEXCHANGE DC Ends", Global.DEBUG_LEVEL);
                Global.log.PrintText(json, Global.DEBUG_LEVEL);
                Global.log.PrintText("CollectData :: Record data over", Global.NORMAL_LEVEL);
                if (!string.IsNullOrEmpty(json))
                {
                    string DCData = UpdateData(json);
                    Global.log.PrintText("json data updated .....", Global.NORMAL_LEVEL);
                    xchgApp.WriteFile(DCData, false);
                    Global.log.PrintText("CollectData :: write data over", Global.NORMAL_LEVEL);
                }
                else
                {
                    GalreTix.Global.log.PrintText("CollectData :: UpdateJson -> json is NULL", Global.NORMAL_LEVEL);
                }
                // These resets run even when the export was empty, so the next cycle does not
                // carry over recorded data or errors.
                xchgService.ResetData();
                xchgApp.ClearDCErrors();

            }
            else
            {
                Global.log.PrintText("CollectData :: Monitor Activated is " + activated, Global.NORMAL_LEVEL);
            }
        }

        public void UpdateAppConfig()
        {
            xchgService.Stop();
            
            Global.log.PrintText("Updated conf file for ...... XCHG", Global.NORMAL_LEVEL);
        }

        /// <summary>
        /// Parses the exported JSON into a Hashtable, enriches it and serialises it back. A failure
        /// in enrichment is logged, and the data is still returned with whatever was added before
        /// the failure.
        /// </summary>
        private string UpdateData(string json)
        {
            Global.log.PrintText("Updating json data .....", Global.NORMAL_LEVEL);
            Hashtable root = JSONAdaptor.JSONFormatter.Instance.ToObject(json) as Hashtable;
            // Perfmon errors go into DCErrors before enrichment; the whole DCErrors table is
            // attached to the output under "DCError" further down.
            xchgApp.DCErrors.Add("Perfmon", Util.GetPerfmonErrorFromPerfDic(Util.HashTableToDictionary(root)));
            try
            {
                AddSumMetrics(root);
                // When Global.skipDC is set, asset details from the temporary files are not
                // merged.
                if (!Global.skipDC)
                    AddAssetDetails(root);
            }
            catch (Exception e)
            {
                Global.log.PrintText("UpdateData :: " + e.Message, Global.NORMAL_LEVEL);
            }
            // If neither the export nor AddAssetDetails supplied a mid, the stored MONKEY value is
            // used.
            if (!root.Contains("mid") || root["mid"] == null)
                root["mid"] = DataCollection.GetJSONElementKey("MSEXCHANGE", "MSEXCHANGE", "MONKEY");
            root.Add("DCError", xchgApp.DCErrors);
           
            string data = JSONAdaptor.JSONFormatter.Instance.ToJSON(root);
            return data;
        }
        /// <summary>
        /// Adds combined queue-length values to the XCHG table, each built from an E- and an
        /// I-prefixed counter.
        /// </summary>
        private void AddSumMetrics(Hashtable root)
        {
            try
            {
                if (root.Contains("XCHG"))
                {
                    Global.log.PrintText("insisde AddSumMetrics ......", Global.NORMAL_LEVEL);
                    Hashtable xchg = root["XCHG"] as Hashtable;
                    // Counters are read from a "Total" sub-table when one exists, otherwise from
                    // the XCHG table itself. The results are always written to the XCHG table.
                    Hashtable total = xchg["Total"] as Hashtable ?? xchg;
                    //Ex	RdQL	Add
                    String ARDQL = Math.Add(Convert.ToString(total["EARDQL"]), Convert.ToString(total["IARDQL"]));
                    // An empty result adds no key. Hashtable.Add throws if the key already exists,
                    // and the catch below then skips the remaining sums.
                    if (!string.IsNullOrEmpty(ARDQL))
                    {
                        xchg.Add("ARDQL", ARDQL);
                    }
                    //Ex	LQL	Add
                    String LDQL = Math.Add(Convert.ToString(total["ELDQL"]), Convert.ToString(total["ILDQL"]));
                    if (!string.IsNullOrEmpty(LDQL))
                    {
                        xchg.Add("LDQL", LDQL);
                    }
                    //Ex	ADQL	Add
                    String ADQL = Math.Add(Convert.ToString(total["EADQL"]), Convert.ToString(total["IADQL"]));
                    if (!string.IsNullOrEmpty(ADQL))
                    {
                        xchg.Add("ADQL", ADQL);
                    }
                    // Removes and re-adds the same table reference under "XCHG".
                    root.Remove("XCHG");
                    root.Add("XCHG", xchg);
                }
            }
            catch (Exception e)
            {
                Global.log.PrintText("AddSumMetrics :: " + e.Message, Global.NORMAL_LEVEL);
            }
        }

        /// <summary>
        /// Merges property values from XML files named "XCHG*" in the PowerShell temp directory
        /// into the XCHG table. It then deletes the files and the directory.
        /// </summary>
        private void AddAssetDetails(Hashtable root)
        {
            try
            {
                if (Directory.Exists(Global.powershellTempDir))
                {
                    String[] exdscFiles = Directory.GetFiles(Global.powershellTempDir, "XCHG*");
                    if (exdscFiles.Length > 0)
                    {
                        Global.log.PrintText("AddAssetDetails :: Asset files found!!!", Global.NORMAL_LEVEL);
                        if (root == null)
                            root = new Hashtable();
                        Hashtable xchg = null;
                        if (root.Contains("XCHG"))
                        {
                            xchg = root["XCHG"] as Hashtable;
                        }
                        else
                        {
                            // Without an existing XCHG table, a mid is added here and the
                            // properties go into a new table.
                            root.Add("mid", DataCollection.GetJSONElementKey("MSEXCHANGE", "MSEXCHANGE", "MONKEY"));
                            xchg = new Hashtable();
                        }
                        for (int i = 0; i < exdscFiles.Length; i++)
                        {
                            Global.log.PrintText("AddAssetDetails :: xchg file - " + exdscFiles[i], Global.NORMAL_LEVEL);
                            XmlDocument exdoc = new XmlDocument();
                            // A null resolver stops the loader from fetching any external
                            // resources that the file refers to.
                            exdoc.XmlResolver = null;
                            try
                            {
                                exdoc.Load(exdscFiles[i]);
                                XmlNode objectsRoot = exdoc.SelectSingleNode("Objects");
                                // Expects a root "Objects" element; ParseObjects returns without
                                // changes when it is missing.
                                ParseObjects(objectsRoot, xchg);
                            }
                            catch (Exception e)
                            {
                                Global.log.PrintText("AddAssetDetails :: " + e.Message, Global.NORMAL_LEVEL);
                            }
                            // Each file is deleted whether or not it parsed, so it is not read
                            // again in a later cycle.
                            File.Delete(exdscFiles[i]);
                        }
                        if (root.Contains("XCHG"))
                        {
                            root.Remove("XCHG");
                        }
                        root.Add("XCHG", xchg);
                        // Directory.Delete without recursion throws if anything is left in the
                        // directory. The outer catch logs it after XCHG has already been stored in
                        // root.
                        Directory.Delete(Global.powershellTempDir);
                    }
                    else
                    {
                        Global.log.PrintText("AddAssetDetails :: No asset files found!!!", Global.NORMAL_LEVEL);
                    }
                }
            }
            catch (Exception e)
            {
                Global.log.PrintText("AddAssetDetails :: " + e.Message, Global.NORMAL_LEVEL);
            }
        }

        /// <summary>
        /// Copies every Object/Property element with a non-empty Name attribute and non-empty text
        /// into xchg, keyed by the name.
        /// </summary>
        private void ParseObjects(XmlNode objectsNode, Hashtable xchg)
        {
            try
            {
                if (objectsNode == null)
                {
                    return;
                }
                XmlNodeList objectNodes = objectsNode.SelectNodes("Object");
                foreach(XmlNode objectNode in objectNodes)
                {
                    XmlNodeList propertyNodes = objectNode.SelectNodes("Property");
                    foreach(XmlNode node in propertyNodes)
                    {
                        string prop = XMLUtil.GetAttributeValue(node, "Name", null);
                        if (!string.IsNullOrEmpty(prop))
                        {
                            string val = node.InnerText;
                            if (!string.IsNullOrEmpty(val))
                            {
                                // The indexer overwrites existing keys, so a property from a later
                                // file or object replaces an earlier value, including a perf
                                // counter with the same name.
                                xchg[prop] = val;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Global.log.PrintText("ParseObjects :: " + e.Message, Global.NORMAL_LEVEL);
            }
        }

    }
}
