-- The remote instance sqlremote (reached as tcp:sqlremote,1433): master, with its performance counters.
CREATE TABLE sys.databases (name TEXT, database_id INT, state INT, state_desc TEXT, recovery_model_desc TEXT, compatibility_level INT);
INSERT INTO sys.databases VALUES ('master', 1, 0, 'ONLINE', 'SIMPLE', 160), ('Orders', 5, 0, 'ONLINE', 'FULL', 160), ('Reports', 6, 0, 'ONLINE', 'SIMPLE', 160);
CREATE TABLE sys.dm_os_performance_counters (object_name TEXT, counter_name TEXT, instance_name TEXT, cntr_value INT, cntr_type INT);
INSERT INTO sys.dm_os_performance_counters VALUES
 ('SQLServer:General Statistics', 'User Connections', '', 17, 65792),
 ('SQLServer:General Statistics', 'Processes blocked', '', 1, 65792),
 ('SQLServer:Buffer Manager', 'Page life expectancy', '', 5400, 65792),
 ('SQLServer:SQL Statistics', 'Batch Requests/sec', '', 120000, 272696576),
 ('SQLServer:Databases', 'Data File(s) Size (KB)', 'Orders', 204800, 65792),
 ('SQLServer:Databases', 'Log File(s) Size (KB)', 'Orders', 51200, 65792),
 ('SQLServer:Databases', 'Log File(s) Used Size (KB)', 'Orders', 10240, 65792),
 ('SQLServer:Databases', 'Data File(s) Size (KB)', 'Reports', 102400, 65792),
 ('SQLServer:Databases', 'Log File(s) Size (KB)', 'Reports', 20480, 65792),
 ('SQLServer:Databases', 'Log File(s) Used Size (KB)', 'Reports', 4096, 65792),
 ('SQLServer:Databases', 'Data File(s) Size (KB)', '_Total', 307200, 65792),
 ('SQLServer:Databases', 'Log File(s) Size (KB)', '_Total', 71680, 65792),
 ('SQLServer:Databases', 'Log File(s) Used Size (KB)', '_Total', 14336, 65792);
