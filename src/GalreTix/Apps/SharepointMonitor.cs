/*
 * Collects SharePoint monitoring data on each poll. Init reads the stored version and last-created
 * JSON number and prepares the App with a version-specific XML. CollectData then starts the
 * performance monitor service, records and exports counter data, and passes the JSON through
 * UpdateData. UpdateData merges in the PowerShell XML results, a service-status block and error
 * details before the App writes the result. Init must run first, since it creates the
 * sharepointApp that CollectData uses and sets the version that GetStatus switches on. After each
 * successful write, the service counters and the App's collection errors are reset for the next
 * cycle.
 */
namespace GalreTix.Apps
{
    using PerfMonitor.Services;
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using GalreTix.Powershell;
    using GalreTix.APPInterfaces;
    using Script;

    class SharepointMonitor : IAPPMonitor
    {
        public string monitorType { get; set; }

        App sharepointApp;

        private IPerformanceMonitorService sharepointService;

        /// <summary>
        /// Read from the stored SharePoint settings in Init; an empty value makes Init return
        /// false.
        /// </summary>
        string lastCreatedJSONNum = null;

        /// <summary>
        /// Version year string set in Init; GetStatus picks its service list from it, and any value
        /// other than 2007, 2010, 2013 or 2016 yields no service statuses.
        /// </summary>
        string version = null;

        /// <summary>
        /// PowerShell runner whose isPSV2 flag Init sets per version before UpdateData calls
        /// ParsePSXML on it.
        /// </summary>
        PowershellExecutor ps = null;

        public SharepointMonitor()
        {
            // Assign PerfMon Instance here
            sharepointService = new PerfMonitor.Services.PerformanceMonitorService();
            ps = new PowershellExecutor();
        }

        /// <summary>
        /// Refreshed from the stored settings on every CollectData call, so it reflects the
        /// settings as of the most recent poll.
        /// </summary>
        public int AppPollInterval { get; set; }

        public DateTime lastAppDCTime { get; set; }

        public bool Init()
        {
            Global.log.PrintText("Init Sharepoint....",Global.NORMAL_LEVEL);

            sharepointApp = new App();

            lastCreatedJSONNum = DataCollection.GetJSONElementKey(Constants.SHAREPOINT, Constants.SHAREPOINT, Constants.LAST_CREATED_JSON_NUM);
            version = DataCollection.GetJSONElementKey(Constants.SHAREPOINT, Constants.SHAREPOINT, Constants.VERSION);

            // With no last-created JSON number, the App is never initialised and Init returns
            // false.
            if (! String.IsNullOrEmpty(lastCreatedJSONNum))
            {
                Dictionary<String, String> dynPlaceValues = new Dictionary<string, string>();

                // Each known version sets isPSV2 and initialises the App from its own XML
                // constant. 2010 and 2007 share SHAREPOINT_10_XML and are the only cases that pass
                // the [VER] map. Any other version matches no case, leaving the App uninitialised
                // while Init still returns true.
                switch(version)
                {
                    case "2016":
                        dynPlaceValues["[VER]"] = "16";
                        ps.isPSV2 = false;
                        sharepointApp.Initialise(Constants.SHAREPOINT, lastCreatedJSONNum, Constants.SHAREPOINT_16_XML, replacePatterns: null);
                        break;

                    case "2013":
                        dynPlaceValues["[VER]"] = "15";
                        ps.isPSV2 = false;
                        sharepointApp.Initialise(Constants.SHAREPOINT, lastCreatedJSONNum, Constants.SHAREPOINT_13_XML, replacePatterns: null);
                        break;

                    case "2010":
                        dynPlaceValues["[VER]"] = "14";
                        ps.isPSV2 = true;
                        sharepointApp.Initialise(Constants.SHAREPOINT, lastCreatedJSONNum, Constants.SHAREPOINT_10_XML, dynPlaceValues, null);
                        break;

                    case "2007":
                        ps.isPSV2 = true;
                        dynPlaceValues["[VER]"] = "12";
                        sharepointApp.Initialise(Constants.SHAREPOINT, lastCreatedJSONNum, Constants.SHAREPOINT_10_XML, dynPlaceValues, null);
                        break;
                }
                
                return true;
            }
            else
            {
                Global.log.PrintText("Print - returning false", Global.NORMAL_LEVEL);
                return false;
            }
        }

        public void CollectData()
        {
            try
            {
                Global.log.PrintText("Print - inside Collect data", Global.NORMAL_LEVEL);
                // The activation flag and poll interval are re-read on each call, so a change to
                // either is seen at the next poll.
                String enableMonitor = DataCollection.GetJSONElementKey(Constants.SHAREPOINT, Constants.SHAREPOINT, Constants.MONITOR_ACTIVATED);
                AppPollInterval = Util.GetPollInterval(Constants.SHAREPOINT, Constants.SHAREPOINT);

                if (enableMonitor.Equals(Constants.STR_TRUE))
                {
                    // A config object on the App takes precedence; otherwise the service is
                    // started from the App's XML name.
                    if (sharepointApp.config != null)
                    {
                        sharepointService.Start(sharepointApp.config);
                    }
                    else
                    {
                        sharepointService.Start(sharepointApp.xmlName);
                    }

                    sharepointService.RecordData();

                    // Export yields the recorded counters as a JSON string. UpdateData parses it,
                    // and if UpdateData fails it hands this string back unchanged, so the raw
                    // export is still written.
                    string data = sharepointService.Export();
                    Global.log.PrintText(data,Global.DEBUG_LEVEL);

                    Global.log.PrintText("CollectData :: Record data over", Global.NORMAL_LEVEL);

                    string modData = UpdateData(data);

                    Global.log.PrintText("json data updated .....", Global.NORMAL_LEVEL);

                    sharepointApp.WriteFile(modData, false);

                    Global.log.PrintText("CollectData :: write data over", Global.NORMAL_LEVEL);

                    // Reset all the counters!!!
                    sharepointService.ResetData();
                    // UpdateData adds a Perfmon entry to DCErrors each cycle and serialises the
                    // whole collection. Clearing it after the write keeps one cycle's errors out
                    // of the next.
                    sharepointApp.ClearDCErrors();
                }
                else
                {
                    Global.log.PrintText("CollectData :: Monitor Activated is " + enableMonitor, Global.NORMAL_LEVEL);
                }
            }
            catch (Exception ex)
            {
                // Any failure in the cycle, including in Start or WriteFile, is only logged, so
                // the caller never sees an exception from a poll.
                Global.log.PrintText("CollectData :: Exception - " + ex.Message, Global.NORMAL_LEVEL);
            }
        }

        public void UpdateAppConfig()
        {
            // Only stops the service; the next CollectData call starts it again with whatever
            // config or XML name the App then holds.
            sharepointService.Stop();
            Global.log.PrintText("Updated conf file for ...... SHAREPOINT", Global.NORMAL_LEVEL);
        }

        private string UpdateData(string json)
        {
            Global.log.PrintText("Updating json data .....", Global.NORMAL_LEVEL);

            try
            {
                // The exported JSON is parsed into a Hashtable and converted to a Dictionary so
                // the PowerShell results and status block can be merged in.
                Hashtable ojson = JSONAdaptor.JSONFormatter.Instance.ToObject(json) as Hashtable;
                Dictionary<String, Object> dataDic = Util.HashTableToDictionary(ojson);
                // Perfmon errors extracted from the parsed data are stored on the App, and the
                // whole DCErrors collection is attached to the output at the end.
                sharepointApp.DCErrors.Add("Perfmon", Util.GetPerfmonErrorFromPerfDic(dataDic));

                // Plain concatenation, so Global.binAppDir must end with a path separator.
                String psFile = Global.binAppDir + "SharePointPS.xml";
                Global.log.PrintText("UpdateData :: PSFile - " + psFile, Global.NORMAL_LEVEL);

                // ParsePSXML is given the App, and its result dictionary is merged with the
                // perfmon data. A null merge result is replaced by an empty dictionary so the
                // later steps still run.
                Dictionary<String, Object> psOutputDic = ps.ParsePSXML(psFile, sharepointApp);

                Global.log.PrintText("MergeDictionaries :: " + JSONAdaptor.JSONFormatter.Instance.ToJSON(dataDic), Global.DEBUG_LEVEL);
                dataDic = Util.MergeDictionaries(dataDic, psOutputDic);
                if (dataDic == null)
                {
                    dataDic = new Dictionary<string, object>();
                }
                AddServicesData(ref dataDic);
                // Only a missing or null mid is filled from the stored MONKEY setting; a value
                // already present in the merged data is kept.
                if (!dataDic.ContainsKey("mid") || dataDic["mid"] == null)
                {
                    dataDic["mid"] = DataCollection.GetJSONElementKey(Constants.SHAREPOINT, Constants.SHAREPOINT, Constants.MONKEY);
                }
                // Dictionary.Add throws if the merged data already holds this key; the catch then
                // returns the original export instead of the enriched JSON.
                dataDic.Add(Constants.DCERROR, sharepointApp.DCErrors);

                string modifiedJson = JSONAdaptor.JSONFormatter.Instance.ToJSON(dataDic);

                return modifiedJson;
            }
            catch (Exception e)
            {
                Global.log.PrintText("UpdateData :: " + e.Message, Global.NORMAL_LEVEL);
            }

            // Reached only after an exception, so callers always get either the enriched JSON or
            // the unmodified input.
            return json;
        }

        /// <summary>
        /// ref lets the dictionary returned by Util.MergeDictionaries replace the caller's
        /// variable. On an exception here, the caller's dictionary is left as it was and no SP
        /// block is added.
        /// </summary>
        private void AddServicesData(ref Dictionary<String, Object> dataDic)
        {
            try
            {
                Dictionary<String, Object> serviceStDic = new Dictionary<string, object>();
                // GetStatus fills serviceStDic in place, keyed by the output names from its
                // version table.
                GetStatus(serviceStDic);
                Global.log.PrintText("UpdateData :: serviceStDic - " + serviceStDic.Count, Global.NORMAL_LEVEL);

                // Setting Error code
                if (serviceStDic.ContainsKey("ST") && Convert.ToInt32(serviceStDic["ST"]) == 0)
                {
                    // EC is 10004 only when the ST entry, which holds the W3SVC status, converts
                    // to 0; for example ST "0" gives 10004 while ST "1" or a missing ST gives "-".
                    // A non-numeric ST makes Convert.ToInt32 throw, which skips the SP block
                    // entirely.
                    serviceStDic.Add("EC", "10004");
                }
                else
                {
                    serviceStDic.Add("EC", "-");
                }


                // Wrapping the statuses under the single key SP nests them as one object in the
                // output JSON.
                Dictionary<String, Object> tempDic = new Dictionary<string, object>
                {
                    {"SP", serviceStDic}
                };

                dataDic = Util.MergeDictionaries(dataDic, tempDic);
            }
            catch(Exception e)
            {
                Global.log.PrintText("AddServicesData ::  Exception - " + e.Message, Global.NORMAL_LEVEL);
            }
        }

        /// <summary>
        /// Maps Windows service names to the output keys of the SP block, choosing the list by the
        /// version set in Init. The 2007 list has no SPUserCode entry, and only 2016 includes
        /// SPInsights.
        /// </summary>
        private int GetStatus(Dictionary<String, Object> servicesStatus)
        {
            int st = -1;

            try
            {
                Dictionary<String, String> stValues = null;

                switch (version)
                {
                    case "2016":
                        Global.log.PrintText("GetStatus :: Version - 2016", Global.NORMAL_LEVEL);
                        stValues = new Dictionary<string, string>
                        {
                            {"W3SVC", "ST"},
                            {"SPAdminV4", "adminSt"},
                            {"SPTimerV4", "TimerSt"},
                            {"SPTraceV4", "TraceSt"},
                            {"SPUserCodeV4", "USSt"},
                            {"SPWriterV4", "WriterSt"},
                            {"SPInsights", "InsightSt"},
                            {"SPSearchHostController", "SearchSt"},
                            {"OSearch16", "OSearchSt"}
                        };
                        break;
                    case "2013":
                        Global.log.PrintText("GetStatus :: Version - 2013", Global.NORMAL_LEVEL);
                        stValues = new Dictionary<string, string>
                        {
                            {"W3SVC", "ST"},
                            {"SPAdminV4", "adminSt"},
                            {"SPTimerV4", "TimerSt"},
                            {"SPTraceV4", "TraceSt"},
                            {"SPUserCodeV4", "USSt"},
                            {"SPWriterV4", "WriterSt"},
                            {"SPSearchHostController", "SearchSt"},
                            {"OSearch15", "OSearchSt"}
                        };
                        break;
                    case "2010":
                        Global.log.PrintText("GetStatus :: Version - 2010", Global.NORMAL_LEVEL);
                        stValues = new Dictionary<string, string>
                        {
                            {"W3SVC", "ST"},
                            {"SPAdminV4", "adminSt"},
                            {"SPTimerV4", "TimerSt"},
                            {"SPTraceV4", "TraceSt"},
                            {"SPUserCodeV4", "USSt"},
                            {"SPWriterV4", "WriterSt"},
                            {"SPSearchV4", "SearchSt"},
                            {"OSearch14", "OSearchSt"}
                        };
                        break;

                    case "2007":
                        Global.log.PrintText("GetStatus :: Version - 2007", Global.NORMAL_LEVEL);
                        stValues = new Dictionary<string, string>
                        {
                            {"W3SVC", "ST"},
                            {"SPAdmin", "adminSt"},
                            {"SPTimerV3", "TimerSt"},
                            {"SPTrace", "TraceSt"},
                            {"SPWriter", "WriterSt"},
                            {"SPSearch", "SearchSt"},
                            {"OSearch12", "OSearchSt"}
                        };
                        break;
                    // An unrecognised version leaves stValues null, so nothing is queried and
                    // AddServicesData records EC as "-".
                    default:
                        Global.log.PrintText("GetStatus :: Invalid Vesrion!!!", Global.NORMAL_LEVEL);
                    break;
                }

                if (stValues != null)
                {
                    // Util.GetServicesStatus receives the name-to-key map together with the
                    // caller's dictionary to fill.
                    Util.GetServicesStatus(stValues, servicesStatus);
                }
            }
            catch (Exception e)
            {
                Global.log.PrintText("GetStatus :: Exception - " + e.Message, Global.NORMAL_LEVEL);
            }

            return st;
        }
    }
}
