-- The local default instance (SQLSERVER) on WINHOST01: its master database, with the msdb job tables.
ATTACH DATABASE ':memory:' AS msdb;
CREATE TABLE sys.dm_exec_sessions (session_id INT, is_user_process INT);
INSERT INTO sys.dm_exec_sessions VALUES (51, 1), (52, 1), (53, 1), (1, 0);
CREATE TABLE sys.databases (name TEXT, database_id INT, state INT, state_desc TEXT, recovery_model_desc TEXT, compatibility_level INT);
INSERT INTO sys.databases VALUES ('master', 1, 0, 'ONLINE', 'SIMPLE', 150), ('SalesDB', 5, 0, 'ONLINE', 'FULL', 150), ('HRDB', 6, 6, 'OFFLINE', 'FULL', 140);
CREATE TABLE sys.objects (object_id INT, name TEXT);
CREATE TABLE sys.sql_modules (object_id INT, definition TEXT);
INSERT INTO sys.objects VALUES (1001, 'usp_TopCustomers'), (1002, 'usp_Archive');
INSERT INTO sys.sql_modules VALUES (1001, 'SELECT name FROM customers WHERE region = ''EMEA'' AND total > 5000'), (1002, 'DELETE FROM orders WHERE order_date < ''2020-01-01''');
CREATE TABLE msdb.sysjobs (job_id INT, name TEXT);
CREATE TABLE msdb.sysjobhistory (job_id INT, step_id INT, run_status INT, run_date INT, run_time INT);
INSERT INTO msdb.sysjobs VALUES (1, 'Nightly backup'), (2, 'Index rebuild'), (3, 'ETL load');
INSERT INTO msdb.sysjobhistory VALUES (1, 0, 1, 20261209, 220000), (2, 0, 0, 20261209, 230000), (3, 0, 4, 20261210, 10000), (3, 1, 1, 20261210, 10000);
CREATE TABLE sys.dm_os_performance_counters (object_name TEXT, counter_name TEXT, instance_name TEXT, cntr_value INT, cntr_type INT);
INSERT INTO sys.dm_os_performance_counters VALUES ('SQLServer:General Statistics', 'User Connections', '', 3, 65792);
