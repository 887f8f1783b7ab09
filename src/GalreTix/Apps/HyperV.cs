/*
 * Gathers Hyper-V service status and performance data and writes them as one JSON file per poll.
 * Init reads the stored JSON counter and initialises the App with the metrics XML. CollectData
 * does work only when the monitor is activated. It first records service states through
 * AddServicesData; only if the ST service is up does it run the performance monitor service and
 * merge in script output through UpdateData. In both cases it then maps ids, attaches the
 * collected errors, writes the file and clears the errors. Init has to run before CollectData and
 * UpdateAppConfig, because they use the service and App objects it creates.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;

using System.Xml.XPath;
using GalreTix.APPInterfaces;
using PerfMonitor.Services;

namespace GalreTix.Apps
{
	class HyperV:IAPPMonitor
	{
		#region Fields
		/// <summary>
		/// Created in Init; each up-state poll starts it with the App's XML name, records, exports
		/// and then resets it.
		/// </summary>
		private IPerformanceMonitorService hyperVService;
		private App hyperVApp;
		/// <summary>
		/// Read from config in Init; a null or empty value makes Init return false without
		/// initialising the App.
		/// </summary>
		private string lastCreatedJSONNum;
		#endregion

		#region properties inherited from IAPPMonitor
		public string monitorType {get;set;}
		public int AppPollInterval {get;set;}
		public DateTime lastAppDCTime {get;set;}
		#endregion

		#region constructor
		public HyperV()
		{
		}
		#endregion

		#region public methodss
		public bool Init()
		{
			Global.log.PrintText("Init Hyperv....", Global.NORMAL_LEVEL);
			hyperVService = new PerformanceMonitorService();
			
			hyperVApp = new App();
			lastCreatedJSONNum = DataCollection.GetJSONElementKey("HYPERV", "HYPERV", "LastCreatedJSONNum");
			if (!String.IsNullOrEmpty(lastCreatedJSONNum)) {
				hyperVApp.Initialise("HYPERV", lastCreatedJSONNum, "HyperVMetricsConfig.xml", null, null);
				return true;
			}
			return false;
		}

		public void CollectData()
		{
			try
			{
				string monitorActivated = DataCollection.GetJSONElementKey("HYPERV", "HYPERV","MONITORACTIVATED");
				
				// Re-read on every call, so the interval follows the current config value.
				AppPollInterval = Util.GetPollInterval("HYPERV", "HYPERV");

				// A null config value throws here; the catch below logs it and nothing is written
				// for this poll.
				if (monitorActivated.Equals("TRUE")) {
					Dictionary<string,object> finalData=new Dictionary<string, object>();
					// finalData is replaced inside AddServicesData through the ref, and the result
					// is 0 only when the ST service status is 0.
					int UP = AddServicesData(ref finalData);
					if (UP != 0) {
						hyperVService.Start(hyperVApp.xmlName);
						hyperVService.RecordData();
						string hyperVStrJSON=hyperVService.Export();
						
						Global.log.PrintText("CollectData :: Record data over - "+hyperVStrJSON, Global.NORMAL_LEVEL);
						// Perfmon errors go into DCErrors before UpdateData adds any script error,
						// so both can end up in the same written file.
						hyperVApp.DCErrors.Add("Perfmon", Util.GetPerfmonErrorFromPerfDic(Util.JSONStringToDictionary(hyperVStrJSON)));
						// When the script reports an error or throws, UpdateData returns the
						// exported JSON unchanged, so perfmon data is still written.
						hyperVStrJSON = UpdateData(hyperVStrJSON);
						Hashtable hyperVJSONObj = JSONAdaptor.JSONFormatter.Instance.ToObject(hyperVStrJSON)as Hashtable;
						Dictionary<string, object> hyperVJSONDic = Util.HashTableToDictionary(hyperVJSONObj);
						finalData = Util.MergeDictionaries(finalData, hyperVJSONDic);
						hyperVService.ResetData();
					}else{
						Global.log.PrintText("HYPERV :: CollectData :: status is down!!!", Global.NORMAL_LEVEL);
					}
					// This also runs when the service is down, so the written file then holds only
					// the HyperV status block with error code 16600, plus DCError.
					Util.MapIds(hyperVApp.name+"_ID.info", finalData, DataCollection.GetJSONElementKey("HYPERV", "HYPERV", "MONKEY"),true);
					finalData.Add("DCError",hyperVApp.DCErrors);
					string strjson=JSONAdaptor.JSONFormatter.Instance.ToJSON(finalData);
					hyperVApp.WriteFile(strjson, false);
					Global.log.PrintText("HYPERV :: CollectData :: write data over", Global.NORMAL_LEVEL);
					// Errors are cleared only after the write, so each file carries the errors of
					// its own poll.
					hyperVApp.ClearDCErrors();
				}
				else
				{
					Global.log.PrintText("HYPERV :: CollectData :: Monitor Activated is "+monitorActivated, Global.NORMAL_LEVEL);
				}
			}
			catch(Exception ex) 
			{
				Global.log.PrintText("HYPERV :: CollectData :: Exception -> " + ex.Message, Global.NORMAL_LEVEL);
			}
		}

		public void UpdateAppConfig()
		{
			// Only the service is stopped; the next CollectData calls Start again with the App's
			// XML name.
			hyperVService.Stop();
			Global.log.PrintText("Updated conf file for ...... HYPERV", Global.NORMAL_LEVEL);	
		}
		#endregion

		#region private methods
		/// <summary>
		/// Merges VM details from a script into the exported JSON. On Windows Server 2008 it runs
		/// the VBScript; on any other OS it runs the PowerShell script. The merge happens only when
		/// errorOutput stays empty; otherwise, or on an exception, the original json is returned.
		/// </summary>
		private string UpdateData(string json)
		{
			Global.log.PrintText("Updating json data .....", Global.NORMAL_LEVEL);
			string jsonString;
			string errorOutput = string.Empty;
			jsonString = null;
			Hashtable h = null;
			try {
				h = JSONAdaptor.JSONFormatter.Instance.ToObject(json)as Hashtable;
				Dictionary<string, object> jsonObj = Util.HashTableToDictionary(h);
				if (Global.osName.Contains("Windows Server 2008")) {
					jsonString=Script.ScriptUtil.ExecuteScript(Global.scriptDir+"GetHyperv.vbs", "localhost","90",ref errorOutput);
					if (!string.IsNullOrEmpty(errorOutput)) {
						Global.log.PrintText("HYPERV :: UpdateData :: error - "+errorOutput, Global.NORMAL_LEVEL);
						hyperVApp.DCErrors.Add("GetHyperv.vbs", errorOutput);
						}
				}else{
					// The data directory is wrapped in single quotes so a path with spaces stays
					// one argument, e.g. a monDir of C:\Mon\ gives 'C:\Mon\bin\data\'.
					string quotedMonDir = "'" + Global.monDir + @"bin\data\" + "'";
					string args = quotedMonDir + " " + Global.scriptTimeout.ToString();
					jsonString=Script.ScriptUtil.ExecuteScript(Global.scriptDir+"GetHyperv.ps1",args, null,ref errorOutput);
					if (!string.IsNullOrEmpty(errorOutput)) {
						Global.log.PrintText("HYPERV :: UpdateData :: error - "+errorOutput, Global.NORMAL_LEVEL);
						hyperVApp.DCErrors.Add("GetHyperv.ps1", errorOutput);
					}
				}
				if (string.IsNullOrEmpty(errorOutput)) {	
					Global.log.PrintText("Print :: VMData - "+jsonString, Global.DEBUG_LEVEL);
					Dictionary<string, object> jsonDic = Util.JSONStringToDictionary(jsonString);
					jsonObj = Util.MergeDictionaries(jsonObj, jsonDic);   
					jsonString = JSONAdaptor.JSONFormatter.Instance.ToJSON(jsonObj);
					return jsonString;
				}
			} catch(Exception ex) {
				Global.log.PrintText("HYPERV :: UpdateData :: Exception :: " + ex.Message, Global.NORMAL_LEVEL);
			}
			// Reached after a script error or an exception, leaving the input JSON as the result.
			return json;
		}
        /// <summary>
        /// Maps each watched service name to a short key, fills those keys with status values and
        /// nests them under "HyperV" in dataDic. UP starts at 1 and drops to 0 only when the ST key
        /// is present and converts to 0. So if ST is missing, or an exception is caught before that
        /// check, the service is treated as up.
        /// </summary>
        private int AddServicesData(ref Dictionary<string,object> dataDic) {
            int UP = 1;
			try {
				Dictionary<string,object> hyperVStDic = new Dictionary<string,object>();	
				Dictionary<string, string> monitoredServices = null;
				if (!string.IsNullOrEmpty(Global.osName)) {
					Global.log.PrintText("AddServicesData :: osName - "+Global.osName, Global.NORMAL_LEVEL);
					if (Global.osName.Contains("Windows Server 2008")) {
						// vmms maps to ST in both lists, so the up/down decision always rests on
						// that service.
						monitoredServices = new Dictionary<string, string> () { {"vmms","ST"}, {"vhdsvc","HIMSt"}, {"nvspwmi","HNMSt"}};
					} else {
						monitoredServices = new Dictionary<string, string> () { {"vmms","ST"}, {"vmickvpexchange","HDES"}, {"vmicshutdown","HGSS"}, {"vmicheartbeat","HHS"}, {"vmicrdv","HRDVS"}, {"vmictimesync","HTSS"}, {"vmicvss","HVSCR"}};
					}
				}else{
					Global.log.PrintText("AddServicesData :: osname is null!!!", Global.NORMAL_LEVEL);
				}
				Util.GetServicesStatus(monitoredServices, hyperVStDic);
				Global.log.PrintText("AddServicesData :: serviceStDic - "+hyperVStDic.Count, Global.NORMAL_LEVEL);
				// For example, ST = 0 gives UP = 0 and EC "16600"; ST = 1 or no ST gives EC "-".
				if (hyperVStDic.ContainsKey("ST") && Convert.ToInt32(hyperVStDic["ST"]) == 0) {
					UP = 0;
					hyperVStDic.Add("EC", "16600");
				}
				else
				{
					hyperVStDic.Add("EC", "-");
				}
				Dictionary<string,object> hyperVDetailsDic = new Dictionary<string,object>();	
				hyperVDetailsDic.Add("HyperV",hyperVStDic);
				// The status block is merged under the single "HyperV" key, so it sits beside the
				// perfmon keys merged in later by CollectData.
				dataDic = Util.MergeDictionaries(dataDic, hyperVDetailsDic);
			} catch (Exception ex) {
				Global.log.PrintText("AddServicesData ::  Exception - "+ex.Message, Global.NORMAL_LEVEL);
			}
            return UP;
		}
		#endregion
	}
}
