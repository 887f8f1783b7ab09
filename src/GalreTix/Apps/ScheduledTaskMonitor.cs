/*
 * Monitors the tasks listed as activated elements of the SCHEDULEDTASK config entry. Init gathers
 * their names, creates one App per task and rebuilds the per-task NRT/LRT config file. CollectData
 * passes that config string to a PowerShell script, writes each task's execution records through
 * its App and saves the first record's run times back into the config. The task list, count and
 * App array are static, so all instances share them, and each constructor resets the list and
 * count. CollectData needs a successful Init, since it indexes the App array up to the task count.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.IO;
using GalreTix.APPInterfaces;
using PerfMonitor.Services;

namespace GalreTix.Apps
{
	class ScheduledTaskMonitor:IAPPMonitor
	{
		#region fields
		/// <summary>
		/// Index i here matches scheduledTaskApp[i] and the order of entries in the rebuilt config.
		/// </summary>
		static internal List<string> scheduledTasks;   
		static internal int scheduledTaskCount;
		//object for each ScheduledTask
		static App[] scheduledTaskApp;
		/// <summary>
		/// Loop counter shared by Init, CollectData and UpdateScheduleTaskConfig; Init calls
		/// UpdateScheduleTaskConfig before its own loop starts, so the loops never overlap.
		/// </summary>
		int taskNumber;
		#endregion

		#region constructor
		public ScheduledTaskMonitor()
		{
			scheduledTaskCount = 0;
			scheduledTasks = new List<string>();
		}
		#endregion

		#region properties inherited from IAPPMonitor
		public string monitorType {get;set;}
		public int AppPollInterval {get;set;}
		public DateTime lastAppDCTime {get;set;}
		#endregion

		#region public methods
		
		public bool Init()
		{
			try
			{
				// True whenever the SCHEDULEDTASK entry exists, even with no activated tasks; Init
				// then succeeds with a count of 0 and no Apps.
				if(GetScheduledTasks()){
					//getting Count
					scheduledTaskCount = scheduledTasks.Count;
					// The count and array are set before UpdateScheduleTaskConfig runs, because it
					// loops up to scheduledTaskCount.
					scheduledTaskApp = new App[scheduledTaskCount];
					//configFile
					UpdateScheduleTaskConfig();
					
					Global.log.PrintText("Scheduled TasksCount ..... "+scheduledTaskCount, Global.NORMAL_LEVEL);
					
					for(taskNumber=0;taskNumber<scheduledTaskCount;taskNumber++)
					{
						scheduledTaskApp[taskNumber] = new App();
						Global.log.PrintText("Scheduled TaskName ..... "+scheduledTasks[taskNumber], Global.NORMAL_LEVEL);
						string lastCreatedJSONNum = DataCollection.GetJSONElementKey("SCHEDULEDTASK", scheduledTasks[taskNumber], "LastCreatedJSONNum");
						if (!String.IsNullOrEmpty(lastCreatedJSONNum)) {
							string monkey= DataCollection.GetJSONElementKey("SCHEDULEDTASK",scheduledTasks[taskNumber],"MONKEY");
							// The App name embeds the task's MONKEY between @ marks, e.g. MONKEY
							// 42 gives SCHEDULEDTASK_@42@.
							scheduledTaskApp[taskNumber].Initialise("SCHEDULEDTASK_@"+monkey+"@", lastCreatedJSONNum, null,null,null);
						}else{
							Global.log.PrintText("Init :: ERROR in "+scheduledTasks[taskNumber], Global.NORMAL_LEVEL);
							// One task without LastCreatedJSONNum fails the whole Init; Apps
							// already created stay in the array.
							return false;
						}
					}
				}else{
					Global.log.PrintText("Init :: No ScheduledTasks Available ......", Global.NORMAL_LEVEL);
					return false;
				}
			}
			catch(Exception ex)
			{
				Global.log.PrintText("ScheduledTask :: Init :: Exception - "+ex.Message, Global.NORMAL_LEVEL);
				return false;
			}	
			// Set only on success; for example, a pollInterval of 60 gives 60000.
			AppPollInterval = Global.pollInterval*1000;
			return true;
		}
		
		public void CollectData()
		{
			try
			{
				string result;
				Dictionary<string,object> jsonObj = new Dictionary<string, object>();
				string errorOutput = string.Empty;
				bool isConfUpdated = false; 
				//get json obj from configJSON file					
				ArrayList scheduledTaskConfArray = new ArrayList();
				scheduledTaskConfArray = JSONAdaptor.JSONFormatter.Instance.ToObject(Global.scheduledTaskConfStr) as ArrayList;
				ArrayList updatedArray = new ArrayList();
				// Activated tasks are counted only to decide whether the script runs at all; the
				// script still receives the full config string.
				foreach (Hashtable taskConfHash in scheduledTaskConfArray) {
					string key = ((string)taskConfHash["TASKNAME"]);
					string monitorActivated =  DataCollection.GetJSONElementKey("SCHEDULEDTASK", key, "MONITORACTIVATED");
					if (monitorActivated.Equals("TRUE")) {
						updatedArray.Add(new Hashtable(taskConfHash));
					}else{
						Global.log.PrintText("CollectData :: "+key+" Monitor Activated is "+monitorActivated, Global.NORMAL_LEVEL);
					}
				}
				string updatedSchedTaskConfStr=JSONAdaptor.JSONFormatter.Instance.ToJSON(updatedArray);
				if( updatedArray.Count != 0)
				{
					string scheduleTasksStr = Global.scheduledTaskConfStr;
					// Single quotes are doubled and double quotes get a backtick so the JSON fits
					// inside a single-quoted argument, e.g. a'b becomes a''b and "x" becomes
					// `"x`".
					string encodedScheduleTasksStr = scheduleTasksStr.Replace("'", "''").Replace("\"", "`\"");
					string args = "'" + encodedScheduleTasksStr + "' " + "'" + Global.scriptTimeout.ToString()  + "' ";
					result=Script.ScriptUtil.ExecuteScript(Global.scriptDir+"GetScheduledTaskDetails.ps1", args,Global.scriptTimeout.ToString(),ref errorOutput);
					Dictionary<string,object> errors = new Dictionary<string, object>();
					if (!string.IsNullOrEmpty(errorOutput)) {
						Global.log.PrintText("ScheduledTaskMonitor :: UpdateData :: error - "+errorOutput, Global.NORMAL_LEVEL);
						try{
						Global.log.PrintText("ScheduledTaskMonitor CollectData :: ScheduledTaskDetails - "+errorOutput, Global.NORMAL_LEVEL);
						errors.Add("GetScheduledTaskDetails.ps1",errorOutput);
						}catch(Exception ex){
							Global.log.PrintText("ScheduledTaskMonitor CollectData :: DcError :: Exception - "+ex.Message, Global.NORMAL_LEVEL);
						}
					}
					// On empty script output jsonObj stays empty, so each task gets an empty
					// executions list and keeps its stored NRT and LRT.
					if(!string.IsNullOrEmpty(result))
					{
						Global.log.PrintText("Scheduled Tasks :: Data - "+result, Global.NORMAL_LEVEL);
						jsonObj = Util.JSONStringToDictionary(result);	
					}
					for (taskNumber = 0; taskNumber < scheduledTaskCount; taskNumber++) {
						Dictionary<string, object> appendToTaskData = new Dictionary<string, object>();
						ArrayList scheduledTaskData = new ArrayList();
						// Script output is keyed by task name, with an array of execution records
						// per task.
						if (jsonObj.ContainsKey(scheduledTasks[taskNumber]))
							scheduledTaskData =  jsonObj[scheduledTasks[taskNumber]] as ArrayList;
						string tt_nrt = null;
						string tt_lrt = null;
						bool setNRT = true;
						foreach (Hashtable taskdata in scheduledTaskData) {
							Dictionary<string, object> taskdataDic = JSONAdaptor.JSONParser.SimpleJSON.ConvertHashTableToDictionary(taskdata);
							// Only the first record supplies nextruntime and lastruntime, and a
							// "-" value is stored as "0".
							if (setNRT) {
								if (taskdataDic.ContainsKey("nextruntime")) {
								    tt_nrt = taskdataDic["nextruntime"] as string;
									if(tt_nrt.Equals("-")){
									tt_nrt = "0";
									}
									Global.log.PrintText("data :: NRT - "+tt_nrt, Global.NORMAL_LEVEL);
								}
								if (taskdataDic.ContainsKey("lastruntime")) {
									tt_lrt = taskdataDic["lastruntime"] as string;
									if(tt_lrt.Equals("-")){
									tt_lrt = "0";
									}
									Global.log.PrintText("data :: LRT - "+tt_lrt, Global.NORMAL_LEVEL);
								}
								setNRT = false;
							}
							// Every record of the task is tagged with the task's MONKEY under
							// "mid".
							taskdata["mid"] = DataCollection.GetJSONElementKey("SCHEDULEDTASK",scheduledTasks[taskNumber],"MONKEY");
						}
						// The run times are copied into the matching config entry, and
						// isConfUpdated marks that the config must be saved. NRT is still stored
						// when LRT is missing.
						foreach (Hashtable taskConfHash in scheduledTaskConfArray) {
							string key = ((string)taskConfHash["TASKNAME"]);
							if (key.Equals(scheduledTasks[taskNumber])) {
								if (tt_nrt != null) {
									taskConfHash["NRT"] = tt_nrt;
									isConfUpdated = true;
								}
								if (tt_lrt == null)
									break;
								isConfUpdated = true;
								taskConfHash["LRT"] = tt_lrt;
								break;
							}
						}
						appendToTaskData.Add("executions", scheduledTaskData);
						//writing file
						string strJSON=JSONAdaptor.JSONFormatter.Instance.ToJSON(appendToTaskData);
						// Written for every task index, including tasks with no records.
						scheduledTaskApp[taskNumber].WriteFile(strJSON,false);
						Global.log.PrintText("CollectData :: write data over", Global.NORMAL_LEVEL);
					}
					if (isConfUpdated) {
						// Saved as UTF-16 little-endian without a byte order mark, matching the
						// Encoding.Unicode read in UpdateScheduleTaskConfig.
						Global.scheduledTaskConfStr=JSONAdaptor.JSONFormatter.Instance.ToJSON(scheduledTaskConfArray);
						Global.log.PrintText("UpdateScheduleConfig ::  array  " + Global.scheduledTaskConfStr, Global.NORMAL_LEVEL);
						File.WriteAllText(Global.scheduleTaskConfigFilePath, Global.scheduledTaskConfStr, new UnicodeEncoding(false, false));
					}
					if (errors != null) {
						errors.Clear();
						errors = null;
					}
				}else{
					Global.log.PrintText("Scheduled TaskCount ..... "+updatedArray.Count, Global.NORMAL_LEVEL);
				}
			}
			catch(Exception ex)
			{
				Global.log.PrintText("ScheduledTask CollectData :: Exception - "+ex.Message, Global.NORMAL_LEVEL);
			}	
		}
		
		public void UpdateAppConfig()
		{
		}
	
		#endregion
		#region private methods
		/// <summary>
		/// Scans every config entry whose NAME is SCHEDULEDTASK and adds the ELEMENTNAME of each
		/// element whose MONITORACTIVATED is "TRUE". The result turns true once such an entry is
		/// found, whatever the number of tasks added. On an exception it keeps the current flag and
		/// any names already added.
		/// </summary>
		private bool GetScheduledTasks()
		{
			bool isElementAdded = false;
			try
			{
				// Cleared first so a repeated Init does not duplicate task names.
				scheduledTasks.Clear();
				foreach (Hashtable dbList in DataCollection.configJSONObj) {
					Dictionary<string, object> jsondata = JSONAdaptor.JSONParser.SimpleJSON.ConvertHashTableToDictionary(dbList);		
  					String nameOfTheMonitor = (String)jsondata["NAME"];	
					
					if(nameOfTheMonitor.Equals("SCHEDULEDTASK"))
					{
						//adds elements if present and enabled
						ArrayList serverDetails = jsondata["Elements"] as ArrayList;	
						foreach (Hashtable serverDetailHash in serverDetails) {
							Dictionary<string, object> serverdata = JSONAdaptor.JSONParser.SimpleJSON.ConvertHashTableToDictionary(serverDetailHash);
  							string monitoractivated = serverDetailHash["MONITORACTIVATED"] as string;
							if(monitoractivated.Equals("TRUE"))
							{
								string taskname = serverDetailHash["ELEMENTNAME"] as string;
								scheduledTasks.Add(taskname);
							}
						}
						isElementAdded = true;
					}
				}
			}
			catch(Exception ex)
			{
				Global.log.PrintText("GetScheduledTasks :: "+ex.ToString(), Global.NORMAL_LEVEL);
			}
			return isElementAdded;
		}
		
		/// <summary>
		/// Rebuilds the config list in scheduledTasks order: it keeps a copy of any existing entry
		/// for a task and adds NRT and LRT "0" for new tasks. Entries for tasks no longer listed
		/// are dropped. For example, a file holding A and C with tasks A and B gives A unchanged, B
		/// with zeros, and no C. The result replaces both Global.scheduledTaskConfStr and the file.
		/// </summary>
		public void UpdateScheduleTaskConfig()
		{
			try
			{
				ArrayList scheduleTaskConfArray = new ArrayList();
				if(File.Exists(Global.scheduleTaskConfigFilePath))
				{
					
					string scheduleTasksConfStr=File.ReadAllText(Global.scheduleTaskConfigFilePath,Encoding.Unicode);
					ArrayList alscheduleTaskConfArray = JSONAdaptor.JSONFormatter.Instance.ToObject(scheduleTasksConfStr) as ArrayList;	
					for (taskNumber = 0; taskNumber < scheduledTaskCount; taskNumber++) {
						//if not present adding
						bool task_exist = false;
						//addding existing config to array list
						foreach (Hashtable taskConfHash in alscheduleTaskConfArray) {
							Dictionary<string, object> taskConf = JSONAdaptor.JSONParser.SimpleJSON.ConvertHashTableToDictionary(taskConfHash);
							string taskname = taskConf["TASKNAME"] as string;
							if (taskname.Equals(scheduledTasks[taskNumber])) {
								// A copy of the entry is stored, so later edits to this list do
								// not touch the parsed file array.
								scheduleTaskConfArray.Add(new Hashtable(taskConfHash));
								task_exist = true;
								break;
							}
						}
						if (!task_exist) {
							Hashtable taskConf = new Hashtable();
							taskConf.Add("TASKNAME",scheduledTasks[taskNumber]);
							taskConf.Add("NRT","0");
							taskConf.Add("LRT","0");
							scheduleTaskConfArray.Add(new Hashtable(taskConf));
						}
					}
				}else{
					for (taskNumber = 0; taskNumber < scheduledTaskCount; taskNumber++) {
						Hashtable taskConf = new Hashtable();
						taskConf.Add("TASKNAME",scheduledTasks[taskNumber]);
						taskConf.Add("NRT","0");
						taskConf.Add("LRT","0");
						scheduleTaskConfArray.Add(new Hashtable(taskConf));
						
					}
				}
				Global.scheduledTaskConfStr=JSONAdaptor.JSONFormatter.Instance.ToJSON(scheduleTaskConfArray);
				Global.log.PrintText("UpdateScheduleConfig ::  array  " + Global.scheduledTaskConfStr, Global.NORMAL_LEVEL);
				if (File.Exists(Global.scheduleTaskConfigFilePath)) {
					Global.log.PrintText("UpdateScheduleConfig :: file is Deleted", Global.NORMAL_LEVEL);
					File.Delete(Global.scheduleTaskConfigFilePath);
				}
				// Written with the same encoding as the save in CollectData, so later reads with
				// Encoding.Unicode decode it.
				File.WriteAllText(Global.scheduleTaskConfigFilePath, Global.scheduledTaskConfStr, new UnicodeEncoding(false, false));
				Global.log.PrintText("UpdateScheduleConfig :: WriteFile :: Successfully File written "+Global.scheduleTaskConfigFilePath, Global.NORMAL_LEVEL);
				
			}
			catch(Exception ex)
			{
				Global.log.PrintText("UpdateScheduleConfig :: "+ex.ToString(), Global.NORMAL_LEVEL);
			}
		}
	   #endregion
	}
}
