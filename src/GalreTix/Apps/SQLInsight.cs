/*
 * Monitors the SQL instances listed under the SQLINSIGHT entry of the app details JSON file. Init
 * reads that file and fills the static instances list, then builds one App and one SQLUtil per
 * instance in parallel static arrays, so it must run before CollectData. CollectData walks those
 * arrays by index. For each activated instance it builds a dictionary of status, query results,
 * regrouped jobs, monitor key and DCErrors, serialises it to JSON and passes it to that instance's
 * App to write. The arrays and instance list are static, so every SQLInsight object shares them.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.IO;
using System.Text;

namespace GalreTix.Apps
{
    class SQLInsight:APPInterfaces.IAPPMonitor
    {
        private static App[] sqlInsightApp = null;    //wrote static to avoid DCErrors to be created again and again.
        /// <summary>
        /// Indexed in step with instances and sqlInsightApp, so slot i of each array refers to the
        /// same element name.
        /// </summary>
        private static SQLUtil[] sqlUtil = null;
        /// <summary>
        /// Reused for every instance and cleared at the start of each loop pass in CollectData.
        /// </summary>
        Dictionary<string, object> finalData;
        List<string> exceptions;
        public static Hashtable rawDataMemMap = new Hashtable();
        /// <summary>
        /// Serves as the loop counter in both Init and CollectData, so it is still 0 when the
        /// constructor logs it.
        /// </summary>
        int instanceNumber;
        internal static ArrayList instances;
        public string monitorType { get; set; }
        public int AppPollInterval { get; set; }
        public DateTime lastAppDCTime { get; set; }
        private List<string> lastCreatedJSONNumList = new List<string>();

        public SQLInsight()
        {
            instanceNumber = 0;
            finalData = new Dictionary<string, object>();
            exceptions = new List<string>();
            Global.log.PrintHeader("Init :: SQLINSIGHT :: " + instanceNumber, Global.NORMAL_LEVEL);
        }

        public bool Init()
        {
            Global.log.PrintText("Init SQLInsight....", Global.NORMAL_LEVEL);

            ArrayList appsArray = null;
            ArrayList appNameArray = null;

            // Decoded as UTF-16 (Encoding.Unicode).
            string jsonFileContent = System.IO.File.ReadAllText(Global.appDetailsFilePath, Encoding.Unicode);

            string lastCreatedJSONNumber;

            if (jsonFileContent != null)
            {

                // Recreated on each call, so a repeated Init replaces the earlier list.
                instances = new ArrayList();

                appsArray = JSONAdaptor.JSONFormatter.Instance.ToObject(jsonFileContent) as ArrayList;

                // A malformed entry is logged and skipped. Only the first entry named SQLINSIGHT
                // is used because of the break.
                foreach (Hashtable appsList in appsArray)
                {
                    try
                    {
                        string sqlInsightName = appsList["NAME"] as string;

                        if (sqlInsightName == "SQLINSIGHT")
                        {
                            appNameArray = appsList["Elements"] as ArrayList;
                            foreach (Hashtable appName in appNameArray)
                            {
                                instances.Add(appName["ELEMENTNAME"]);

                            }
                            break;
                        }

                    }
                    catch (Exception ex)
                    {
                        Global.log.PrintText("CheckForJSONApp   " + ex.ToString(), Global.NORMAL_LEVEL);
                    }
                }

            }

            // Sized from the collected element names so each index has an App and a SQLUtil.
            sqlInsightApp = new App[instances.Count];
            sqlUtil = new SQLUtil[instances.Count];

            for (instanceNumber = 0; instanceNumber < instances.Count; instanceNumber++)
            {
                sqlInsightApp[instanceNumber] = new App();
                sqlUtil[instanceNumber] = new SQLUtil(instances[instanceNumber].ToString(), "SQLQueries.xml", null);

                // An instance without LastCreatedJSONNum stops Init at that point. Later array
                // slots stay unfilled and AppPollInterval is not set.
                lastCreatedJSONNumber = DataCollection.GetJSONElementKey("SQLINSIGHT", instances[instanceNumber].ToString(), "LastCreatedJSONNum");
                if (!string.IsNullOrEmpty(lastCreatedJSONNumber))
                {
                    lastCreatedJSONNumList.Add(lastCreatedJSONNumber);
                    // The value just added is read back by index, which lines up while every
                    // earlier instance has also added one.
                    sqlInsightApp[instanceNumber].Initialise("SQLINSIGHT_@" + instances[instanceNumber].ToString() + "@", lastCreatedJSONNumList[instanceNumber], null, null, null);
                }
                else
                {
                    Global.log.PrintText("SQLInsight :: Init :: ERROR in " + instances[instanceNumber].ToString(), Global.NORMAL_LEVEL);
                    return false;
                }
            }
            // Converts seconds to milliseconds, e.g. a poll interval of 60 gives 60000.
            AppPollInterval = Global.pollInterval * 1000;
            return true;
        }

        public void CollectData()
        {
            for (instanceNumber = 0; instanceNumber < instances.Count; instanceNumber++)
            {
                // Each instance has its own try, so a failure in one is logged and the loop moves
                // on to the next.
                try
                {
                    // Without these clears, keys from the previous instance would remain and the
                    // Add calls below would throw on duplicate keys.
                    finalData.Clear();
                    exceptions.Clear();

                    Global.log.PrintHeader("SQLInsight :: Current instance: " + instances[instanceNumber], Global.NORMAL_LEVEL);

                    string monitorActivated = DataCollection.GetJSONElementKey("SQLINSIGHT", instances[instanceNumber].ToString(), "MONITORACTIVATED");

                    // The comparison is exact and case-sensitive, so any other value skips
                    // collection and only logs.
                    if (monitorActivated.Equals("TRUE"))
                    {
                        Global.log.PrintText("CollectData :: 1", Global.NORMAL_LEVEL);
                        int isRunning = SQLMonitor.GetOverallStatus(instances[instanceNumber].ToString());

                        // Any nonzero status counts as running and gives St 1 with EC "-". Zero
                        // gives St 0 with error code 1003.
                        if (isRunning != 0)
                        {
                            finalData.Add("St", 1);
                            finalData.Add("EC", "-");
                        }
                        else
                        {
                            Global.log.PrintText("SQLInsightCollectData :: status down :: instance - " + instances[instanceNumber], Global.NORMAL_LEVEL);
                            finalData.Add("St", 0);
                            finalData.Add("EC", "1003");
                        }

                        Global.log.PrintText("CollectData :: 2", Global.NORMAL_LEVEL);
                        // Both collections are passed by ref for SQLUtil to fill with query
                        // results and error messages.
                        sqlUtil[instanceNumber].ConnectAndCollectData(ref finalData, ref exceptions, false, null, null);
                        Global.log.PrintText("CollectData :: 3", Global.NORMAL_LEVEL);

                        // Stores the exceptions list object itself, not a copy of its items.
                        sqlInsightApp[instanceNumber].DCErrors["Exceptions"] = exceptions;

                        // Must run before serialisation so the JSON carries the regrouped job
                        // lists.
                        UpdateJobs(ref finalData);
                        Global.log.PrintText("CollectData :: 4", Global.NORMAL_LEVEL);

                        finalData.Add("mid", DataCollection.GetJSONElementKey("SQLINSIGHT", instances[instanceNumber].ToString(), "MONKEY"));
                        finalData.Add("DCError", sqlInsightApp[instanceNumber].DCErrors);
                        string strjson = JSONAdaptor.JSONFormatter.Instance.ToJSON(finalData);
                        Global.log.PrintText("CollectData :: strjson - " + strjson, Global.DEBUG_LEVEL);
                        Global.log.PrintText("CollectData :: Record data over", Global.NORMAL_LEVEL);

                        sqlInsightApp[instanceNumber].WriteFile(strjson, false);
                        Global.log.PrintText("CollectData :: write data over", Global.NORMAL_LEVEL);
                        // Estimates bytes at two per UTF-16 character, e.g. a 500-character string
                        // is logged as 1000.
                        Global.log.PrintText("SQLInsight :: DC File size - " + strjson.Length * 2 + " :: instance - " + instances[instanceNumber], Global.NORMAL_LEVEL);

                        sqlInsightApp[instanceNumber].ClearDCErrors();
                    }
                    else
                    {
                        Global.log.PrintText("SQLInsight :: CollectData :: " + instances[instanceNumber] + " Monitor Activated is " + monitorActivated, Global.NORMAL_LEVEL);
                    }
                }
                catch (Exception ex)
                {
                    Global.log.PrintText("SQLInsightCollectData :: Exception - " + ex.Message, Global.NORMAL_LEVEL);
                }
            }
        }

        /// <summary>
        /// Splits the JOBS list by each job's ST value. "Failed" goes to FAILEDJOBS, "Succeeded" or
        /// "Canceled" stays in JOBS, and any other status goes to ACTIVEJOBS. For example, jobs
        /// with Failed, Running and Succeeded give one entry in each list. Any error is caught and
        /// logged rather than passed to CollectData.
        /// </summary>
        private void UpdateJobs(ref Dictionary<string, object> data)
        {
            try
            {
                if (data.ContainsKey("JOBS"))
                {
                    List<object> failedJobs = new List<object>();
                    List<object> activeJobs = new List<object>();
                    List<object> jobs = new List<object>();

                    // Copies the list and casts each element to a dictionary. A non-dictionary
                    // element throws InvalidCastException. If JOBS is not a List<object>, the "as"
                    // gives null and the List constructor throws.
                    List<Dictionary<string, object>> jobsList = new List<object>(data["JOBS"] as List<object>).ConvertAll(dynamicDictionary => (Dictionary<string, object>)dynamicDictionary);

                    data["JOBS"] = new List<String>();

                    foreach (var jobList in jobsList)
                    {
                        var status = jobList["ST"] as string;

                        // Status matching is case-sensitive. A job with no ST value makes Equals
                        // throw, which leaves JOBS as the empty list set above.
                        if (status.Equals("Failed"))
                        {
                            failedJobs.Add(jobList);
                        }
                        else if (status.Equals("Succeeded") || status.Equals("Canceled"))
                        {
                            jobs.Add(jobList);
                        }
                        else
                        {
                            activeJobs.Add(jobList);
                        }
                    }
                    // Assigned through the indexer, so existing FAILEDJOBS or ACTIVEJOBS keys are
                    // overwritten rather than causing a duplicate-key error.
                    data["FAILEDJOBS"] = failedJobs;
                    data["ACTIVEJOBS"] = activeJobs;
                    data["JOBS"] = jobs;
                }

            }
            catch (Exception ex)
            {
                Global.log.PrintText("SQLInsightCollectData :: UpdateJobs :: Exception - " + ex.Message, Global.NORMAL_LEVEL);
            }
        }

        public void UpdateAppConfig()
        {

        }
    }
}
