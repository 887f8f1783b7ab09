/*
 * Collects per-database SQL Server metrics for one instance. It looks up the databases enabled for
 * monitoring in Global.DatabaseKeys and builds a quoted name list for the overall queries. It then
 * runs per-database queries on a worker set only for databases those queries returned. Databases
 * that are enabled but missing from the overall results get ST 0 and skip the per-database
 * queries. The results are flattened, merged with perfmon data unless marked deleted, and given ST
 * from DbSt. CollectData returns DATABASES plus DCError, or null on missing inputs, empty results
 * or an exception.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Text;
using GalreTix.APPInterfaces;
using PerfMonitor.Services;

namespace GalreTix.Apps
{
	class SQLDB
	{
		#region constants
		/// <summary>
		/// Both files are used by one SQLUtil: the overall queries run first, then queryFile is
		/// switched to the per-database file.
		/// </summary>
		private const string OVERALLQUERYFILENAME = "SQLDBOverallQueries.xml";
		private const string DBQUERYFILENAME = "SQLDBQueries.xml";
		#endregion
		
		#region private methods
		/// <summary>
		/// Builds a SQL-style quoted list from the hashtable keys, doubling single quotes inside
		/// each name. For keys a and b's, the builder holds a','b''s','; prefixing a quote and
		/// removing the last two characters gives 'a','b''s'. Returns null for a null or empty
		/// table, or on an exception.
		/// </summary>
		public string GetDatabaseNames(Hashtable dbList){
			string dbNames = null;
			try{
				if(dbList != null){
					if(dbList.Count > 0){
						StringBuilder builder = new StringBuilder();
						foreach (string dbName in dbList.Keys) {
							builder.Append(dbName.Replace("'", "''") + "','");
						}
						dbNames = "'" + builder.ToString();
						dbNames = dbNames.Remove(dbNames.Length - 2);
					}
					else{
						Global.log.PrintText("SQLDB :: Child database keys not found.", Global.NORMAL_LEVEL);
					}
				}
			}
			catch(Exception ex){
				Global.log.PrintText("SQLDB :: GetDatabaseNames :: Exception - " + ex.ToString(), Global.NORMAL_LEVEL);
			}
			return dbNames;
		}
		
		/// <summary>
		/// Walks Global.DatabaseKeys[dbType][MONKEY]["MSSQL_DATABASE"] and returns that table,
		/// whose keys are database names and whose values become each database's cid. Any missing
		/// or non-Hashtable step logs and returns null.
		/// </summary>
		private Hashtable GetDatabasesList(string dbType, string instanceName){
			try{
				Hashtable mssqlObj = null;
				Hashtable instanceObj = null;
				string monkey = DataCollection.GetJSONElementKey(dbType, instanceName, "MONKEY");
				if(string.IsNullOrEmpty(monkey)) {
					Global.log.PrintText("GetDatabasesList :: monkey is null ", Global.NORMAL_LEVEL); 
					return null;
				}
				if(Global.DatabaseKeys == null || !Global.DatabaseKeys.ContainsKey(dbType)) {
					Global.log.PrintText("SQLDB :: GetDatabasesList :: SQLSERVER not present in Global.DatabaseKeys", Global.NORMAL_LEVEL);
					return null;
				}
				
				instanceObj = (Hashtable) Global.DatabaseKeys[dbType];
				if(instanceObj == null || !instanceObj.ContainsKey(monkey)) {
					Global.log.PrintText("SQLDB :: GetDatabasesList :: monkey not present in mssqlJSONObj for instance - " + instanceName, Global.NORMAL_LEVEL);
					return null;
				}

				mssqlObj = instanceObj[monkey] as Hashtable;
				
				if(mssqlObj == null || !mssqlObj.ContainsKey("MSSQL_DATABASE")) {
					Global.log.PrintText("SQLDB :: GetDatabasesList :: MSSQL_DATABASE not present in mssqlJSONObj for instance - " + instanceName, Global.NORMAL_LEVEL);
					return null;
				}
				return mssqlObj["MSSQL_DATABASE"] as Hashtable;
			}
			catch(Exception ex) {
				Global.log.PrintText("SQLDB :: GetDatabasesList :: Error - " + ex.ToString(), Global.NORMAL_LEVEL);
			}
			return null;
		}
		#endregion
		
		#region public methods
		/// <summary>
		/// finalPerfMonData may be null; perfmon merging is then skipped. Entries in it must be
		/// dictionaries keyed by database name.
		/// </summary>
		public Dictionary<string, object> CollectData(string instanceName, Dictionary<string, object> finalPerfMonData){
			try{
				Dictionary<string, object> overallDBData = new Dictionary<string, object>();
				Dictionary<string, object> finalData = new Dictionary<string, object>();
				Dictionary<string, object> finalDatabasesData = new Dictionary<string, object>();
				Dictionary<string, object> databasesData = new Dictionary<string, object>();
				List<string> errorList = new List<string>();
				// Captured once, so every database in this run gets the same ct value.
				long currentTime = Util.GetCurrentMillis();
				Global.log.PrintText("SQLDB :: DC started for instance - " + instanceName, Global.NORMAL_LEVEL);
				
				// Getting the db's list to be monitored
				Hashtable dbList = GetDatabasesList("SQLSERVER", instanceName);
				// Receives only databases present in the overall results; it is the set passed to
				// the threaded per-database queries.
				Hashtable childDBHashtable = new Hashtable();
				
				if(dbList == null) {
					Global.log.PrintText("SQLDB :: dbList is null :: instance - " + instanceName, Global.NORMAL_LEVEL);
					return null;
				}
				string dbNames = GetDatabaseNames(dbList);
				if(string.IsNullOrEmpty(dbNames)) {
					Global.log.PrintText("dbNames is empty for instance - " + instanceName + ". Hence returning...", Global.NORMAL_LEVEL);
					return null;
				}
				Global.log.PrintText("SQLDB :: instance - " + instanceName + " :: List of dbs added for monitoring - " + dbNames, Global.NORMAL_LEVEL);
				
				// Get the overall dbs data
				Dictionary<string, string> staticKeyValues = new Dictionary<string, string>();
				// The quoted list from GetDatabaseNames is handed to SQLUtil under the DB_NAMES
				// key.
				staticKeyValues.Add("DB_NAMES", dbNames);
				
				SQLUtil sqlUtil = new SQLUtil(instanceName, OVERALLQUERYFILENAME, staticKeyValues);
				sqlUtil.ConnectAndCollectData(ref overallDBData, ref errorList, false, null, null);
				
				// An empty result returns null before any ST 0 records are built, so no database
				// entries are produced for this run.
				if(overallDBData.Count == 0) {
					Global.log.PrintText("overallDBData is empty for instance - " + instanceName + ". Hence returning...", Global.NORMAL_LEVEL);
					return null;
				}
				// Presence in the DatabaseOverall category decides whether a configured database
				// counts as existing on the server.
				Dictionary<string, object> databasesOverallData = overallDBData["DatabaseOverall"] as Dictionary<string, object>;
				foreach(string staticKey in dbList.Keys) {
					if(databasesOverallData.ContainsKey(staticKey)) {
						childDBHashtable.Add(staticKey, dbList[staticKey]);
					}
					else {
						// Placeholder for a configured database the server did not return, e.g.
						// dbList {x: 12} with x absent gives {ST: 0, db: x, cid: 12}.
						Dictionary<string, object> dbHash = new Dictionary<string, object>();
						dbHash["ST"] = 0;
						dbHash["db"] = staticKey;
						dbHash["cid"] = dbList[staticKey];
						finalDatabasesData[staticKey] = dbHash;
						Global.log.PrintText("SQLDB :: CollectData - database not present in sql server but enabled for monitoring :: instanceName - " + instanceName + " :: dbName - " + staticKey, Global.NORMAL_LEVEL);
					}
				}
				
				// Flattens every category into one dictionary per database; metrics for db1 under
				// two categories both merge into finalDatabasesData["db1"].
				foreach(string dbCategory in overallDBData.Keys) {
					Dictionary<string, object> overallCategoryData = overallDBData[dbCategory] as Dictionary<string, object>;
					foreach(string dbName in overallCategoryData.Keys) {
						Dictionary<string, object> overallMetricsData = overallCategoryData[dbName] as Dictionary<string, object>;
						Dictionary<string, object> finalDBData = null;
						if(finalDatabasesData.ContainsKey(dbName)) {
							finalDBData = finalDatabasesData[dbName] as Dictionary<string, object>;
						}
						finalDatabasesData[dbName] = Util.MergeDictionaries(finalDBData, overallMetricsData);
					}
				}
				Global.log.PrintText("SQLDB :: CollectData - Overall DB DC completed :: instance - " + instanceName, Global.NORMAL_LEVEL);
				
				// Get the other dbs metrics
				sqlUtil.queryFile = DBQUERYFILENAME;
				// The same instance and DB_NAMES values are reused for the per-database run, with
				// the cached query document cleared alongside the file change.
				sqlUtil.xdoc = null;
				sqlUtil.ConnectAndCollectInThreads(ref databasesData, ref errorList, false, childDBHashtable);
				Global.log.PrintText("SQLDB :: CollectData - DBLevel DC completed :: instance - " + instanceName, Global.NORMAL_LEVEL);				
				
				finalDatabasesData = Util.MergeDictionaries(finalDatabasesData, databasesData);
				// The loop assigns into finalDatabasesData while visiting it, so it iterates over
				// a copied key array, not the live key collection.
				string[] keysArray = new string[finalDatabasesData.Keys.Count];
				finalDatabasesData.Keys.CopyTo(keysArray, 0);
				foreach (string dbName in keysArray) {
					Dictionary<string, object> dbData = finalDatabasesData[dbName] as Dictionary<string, object>;
					dbData.Add("ct",currentTime);
					// Fields under DatabaseDetails are lifted to the top level of the database
					// entry, and the nested copy is removed.
					if(dbData.ContainsKey("DatabaseDetails")) {
						Dictionary<string, object> strDictionary = dbData["DatabaseDetails"] as Dictionary<string, object>;
						dbData = Util.MergeDictionaries(dbData, strDictionary);
						dbData.Remove("DatabaseDetails");
						finalDatabasesData[dbName] = dbData;
					}
					
					// Perfmon values are merged only for databases whose perfmon entry lacks a
					// "deleted" key; deleted ones keep their SQL data only.
					if(finalPerfMonData != null && finalPerfMonData.ContainsKey(dbName)){			
						Dictionary<string, object> perfmonHash = finalPerfMonData[dbName] as Dictionary<string, object>;
						if(!perfmonHash.ContainsKey("deleted")) {							
							 finalDatabasesData[dbName] = Util.MergeDictionaries(dbData, perfmonHash);
						} else {
							Global.log.PrintText("SQLDB :: CollectData :: deleted - true :: dbName - " + dbName, Global.NORMAL_LEVEL);
						}
					}	
				}
				// Runs after all merges so a DbSt from any source decides ST.
				UpdateDatabaseState(ref finalDatabasesData);
				Global.log.PrintText("SQLDB :: CollectData - perfmon data added :: instance - " + instanceName, Global.NORMAL_LEVEL);				
				
				finalData.Add("DATABASES", finalDatabasesData);
				finalData.Add("DCError", errorList);
				Global.log.PrintText("SQLDBCollectData :: overallDBExceptions json - " + JSONAdaptor.JSONFormatter.Instance.ToJSON(errorList), Global.NORMAL_LEVEL);
				Global.log.PrintText("SQLDB :: DC completed for instance - " + instanceName, Global.NORMAL_LEVEL);
				return finalData;
			}
			catch(Exception ex) {
				Global.log.PrintText("SQLDB :: CollectData :: Exception - " + ex.ToString(), Global.NORMAL_LEVEL);
			}
			return null;
		}
		
		/// <summary>
		/// Sets ST from DbSt on each database entry in place: 5 or 6 give ST 0 and every other
		/// value gives ST 1, e.g. DbSt 0 gives ST 1. Entries without DbSt keep their current ST,
		/// such as the 0 on placeholders. A DbSt that does not convert to a byte throws, and the
		/// remaining databases are left unchanged.
		/// </summary>
		private void UpdateDatabaseState(ref Dictionary<string, object> finalDatabasesData) {
			try {
				foreach(string databaseName in finalDatabasesData.Keys) {
					Dictionary<string, object> finalDatabaseData = finalDatabasesData[databaseName] as Dictionary<string, object>;
					if(finalDatabaseData.ContainsKey("DbSt")) {
						int dbStatus = Convert.ToByte(finalDatabaseData["DbSt"]);
						if(dbStatus == 5 || dbStatus == 6) {
							finalDatabaseData["ST"] = 0;
						}
						else {
							finalDatabaseData["ST"] = 1;
						}
					} else {
						Global.log.PrintText("SQLDB :: UpdateDatabaseState :: metric 'DbSt' is missing for db - " + databaseName, Global.NORMAL_LEVEL);
					}
				}
			}
			catch(Exception ex) {
				Global.log.PrintText("SQLDB :: UpdateDatabaseState :: Exception - " + ex.ToString(), Global.NORMAL_LEVEL);
			}
		}
		#endregion
    }
}
