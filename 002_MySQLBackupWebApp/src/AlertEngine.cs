using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Text;
using System.Xml;

namespace MySQLBackupWebApp
{
    /// <summary>
    /// The alert engine of the SQL Server monitoring jobs (JobType 8) and of the server-level audit
    /// jobs (JobType 21), run by the console program on every scheduled pull:
    /// PullDataOfServer / PullAuditData read the monitored server's catalog views and DMVs with plain
    /// SELECTs and write them into the repository tables that the report pages read; each Detect_*
    /// method compares the repository data of the job with the thresholds that CreateAlert and
    /// EditAlert keep in AlertMe_Threshold_Definition, records each alert found as a row of
    /// Alert_Session_Data_Found (the rows the dashboards count and dismiss) and mails it to the job's
    /// recipients.
    ///
    /// Rules the detectors share:
    ///  * a category whose AlertMe_Threshold_Definition row is missing or has ThresholdRequired = 0
    ///    raises no alert; its data is still collected ("stored even if unselected", CreateAlert);
    ///  * a collection step whose category has PullData_Interval_Hour > 0 runs only when
    ///    PullData_LastPullDateTime is empty or that many hours old, and then stamps it;
    ///  * a condition (a database offline, a drive short of space, ...) is not recorded again for the
    ///    same job, category and object while its alert is undismissed and under an hour old;
    ///  * an event (an error-log line, a deadlock, a failed agent job, ...) is recorded once: only
    ///    events newer than the last alert of the category, and inside the category's window, count.
    /// </summary>
    public partial class AlertMethods
    {
        /// <summary>
        /// The minimum time between two alerts on the same undismissed condition.
        /// </summary>
        private const int Alert_Repeat_Minutes = 60;
        /// <summary>
        /// The average per-operation file latency, in milliseconds, at or above which
        /// DATABASE_IO_LATENCY alerts.
        /// </summary>
        private const int Db_Latency_Alert_Ms = 50;

        private static string RepositoryConnectionString
        {
            get { return ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString; }
        }

        #region data collection

        /// <summary>
        /// Collects one monitored SQL Server (or Azure SQL database) into the repository. Sets
        /// Globals.SQL_Server_Not_Reachable to "YES" (and records the connectivity alert) when the
        /// server cannot be reached; each collection step runs in its own try and logs its error.
        /// </summary>
        public static void PullDataOfServer(string JobID, string curTimestamp, string Frequency_Minute, string ServerName, string UserID, string Password, string DBName, string LogFilePath, string Extended_Event_File_Drive_Location, string SQL_Hosted_OSType, string Login_Authentication_Type)
        {
            DateTime runTime = Get_Run_Time(curTimestamp);
            string targetCs = CommonMethods.get_specific_sql_auth_conn_string(Login_Authentication_Type, ServerName, DBName, UserID, Password);
            Globals.Get_SQLManagedAzureDB_DB_Name = CommonMethods.get_scalar_value_for_application(JobID, "AZUREMANAGEDSQLDB_NAME", "");

            // When the server is unreachable, no collection step runs. The connectivity row and
            // alert have already been recorded by then.
            if (!Check_Server_Connectivity(JobID, runTime, targetCs, ServerName, LogFilePath))
            {
                return;
            }

            // An Azure SQL database gets only the steps below and then returns. The server-level
            // steps that follow are not run for it.
            if (SQL_Hosted_OSType == "SQL Database (ManagedDB)")
            {
                Run_Step("AZURE_CPU", LogFilePath, () => Collect_Azure_CPU(JobID, runTime, targetCs));
                Run_Step("DATABASE_STATE", LogFilePath, () => Collect_Database_State(JobID, runTime, targetCs));
                // sys.event_log is read in the logical server's master database, which needs a
                // connection string of its own.
                string masterCs = CommonMethods.get_specific_sql_auth_conn_string(Login_Authentication_Type, ServerName, "master", UserID, Password);
                Run_Step("AZURE_EVENT_LOG", LogFilePath, () => Collect_Azure_Event_Log(JobID, runTime, masterCs));
                return;
            }

            Run_Step("CPU", LogFilePath, () => Collect_CPU(JobID, runTime, targetCs));
            Run_Step("RAM", LogFilePath, () => Collect_RAM(JobID, runTime, targetCs));
            Run_Step("DATABASE_STATE", LogFilePath, () => Collect_Database_State(JobID, runTime, targetCs));
            Run_Step("SERVER_INFO", LogFilePath, () => Collect_Server_Info(JobID, runTime, targetCs));
            Run_Step("PERF_COUNTERS", LogFilePath, () => Collect_Perf_Counters(JobID, runTime, targetCs));
            Run_Step("BLOCKED_SESSIONS", LogFilePath, () => Collect_Blocked_Sessions(JobID, runTime, targetCs));
            Run_Step("ALWAYSON", LogFilePath, () => Collect_AlwaysOn(JobID, runTime, targetCs));
            Run_Step("DEADLOCK_BLOCKING", LogFilePath, () => Collect_Deadlock_Blocking_ExEv(JobID, runTime, targetCs, Extended_Event_File_Drive_Location, SQL_Hosted_OSType));
            Run_Due_Step(JobID, "DISKDRIVE", runTime, LogFilePath, () => Collect_Disk_Space(JobID, runTime, targetCs));
            Run_Due_Step(JobID, "SQLLOGERROR", runTime, LogFilePath, () => Collect_Error_Log(JobID, runTime, targetCs));
            Run_Due_Step(JobID, "MDFSIZE", runTime, LogFilePath, () => Collect_DB_File_Size(JobID, runTime, targetCs));
            Run_Due_Step(JobID, "BACKUP_HISTORY", runTime, LogFilePath, () => Collect_Backup_History(JobID, runTime, targetCs));
            Run_Due_Step(JobID, "AGENT_JOB_STATS", runTime, LogFilePath, () => Collect_Agent_Job_History(JobID, runTime, targetCs));
            Run_Due_Step(JobID, "HIGH_VLF", runTime, LogFilePath, () => Collect_Log_VLF(JobID, runTime, targetCs));
            Run_Due_Step(JobID, "DB_IO_STATS", runTime, LogFilePath, () => Collect_IO_Stats(JobID, runTime, targetCs));
            Run_Due_Step(JobID, "DBSTORAGEMONITORING", runTime, LogFilePath, () => Collect_Table_Index_Storage(JobID, runTime, ServerName, UserID, Password, Login_Authentication_Type));
            Run_Due_Step(JobID, "MONITOR_LONGQUERIES", runTime, LogFilePath, () =>
            {
                // The long-query pull of the web application (Extended Events file of the job).
                string result = ExecuteNow.get_On_demand_latest_executed_qry_from_ex_ev_file(JobID);
                LogWriter.LogWrite("\r \n" + DateTime.Now.ToString() + " MONITOR_LONGQUERIES : " + result, LogFilePath);
            });
        }

        /// <summary>
        /// Collects the server audit file (audit SQLPlanner_ServerAudit that Create_Srvr_Lvl_Audit_Job
        /// creates) of an audit job into Audit_Srvr_Lvl_Event, from the last event already stored.
        /// </summary>
        public static void PullAuditData(string JobID, string curTimestamp, string Frequency_Minute, string ServerName, string UserID, string Password, string DBName, string LogFilePath, string Extended_Event_File_Drive_Location, string SQL_Hosted_OSType)
        {
            DateTime runTime = Get_Run_Time(curTimestamp);
            string targetCs = CommonMethods.get_specific_sql_auth_conn_string("SQL Server Authentication", ServerName, DBName, UserID, Password);

            if (!Check_Server_Connectivity(JobID, runTime, targetCs, ServerName, LogFilePath))
            {
                return;
            }

            Run_Step("SERVER_AUDIT_DATA", LogFilePath, () =>
            {
                DataTable auditFile = Query_Target(targetCs, "SELECT log_file_path FROM sys.server_file_audits WHERE name = N'SQLPlanner_ServerAudit'");
                if (auditFile.Rows.Count == 0)
                {
                    throw new InvalidOperationException("server audit SQLPlanner_ServerAudit not found on " + ServerName);
                }

                object lastEvent = Scalar_Repo("select max([Event_Time]) from [Audit_Srvr_Lvl_Event] where [JobID] = @JobID", "@JobID", JobID);
                // Without any stored events, 1900-01-01 is used so that the whole audit file is
                // read on the first pull.
                DateTime from = lastEvent == null || lastEvent == DBNull.Value ? new DateTime(1900, 1, 1) : Convert.ToDateTime(lastEvent);

                // The audit's folder plus the audit name and * matches every rollover file of the
                // audit.
                DataTable events = Query_Target(targetCs,
                    "SELECT event_time, action_id, succeeded, class_type, session_server_principal_name, server_principal_name, server_instance_name, database_name, schema_name, object_name, statement " +
                    "FROM sys.fn_get_audit_file(@file_pattern, DEFAULT, DEFAULT) WHERE event_time > @from_time",
                    "@file_pattern", auditFile.Rows[0][0].ToString() + "SQLPlanner_ServerAudit*.sqlaudit", "@from_time", from);

                DataTable rows = New_Table("JobID", "Event_Time", "Action_ID", "Succeeded", "Class_Type", "Session_Server_Principal_Name", "Server_Principal_Name",
                    "Server_Instance_Name", "Database_Name", "Schema_Name", "Object_Name", "Statement", "CreateDateTime");
                foreach (DataRow e in events.Rows)
                {
                    rows.Rows.Add(JobID, e["event_time"], e["action_id"], e["succeeded"], e["class_type"], e["session_server_principal_name"], e["server_principal_name"],
                        e["server_instance_name"], e["database_name"], e["schema_name"], e["object_name"], e["statement"], runTime);
                }
                CopyDataTableToTable(rows, "Audit_Srvr_Lvl_Event", false);
                // The step is stamped after every successful read. Unlike Run_Due_Step it does not
                // wait for an interval, so it runs on every pull.
                Mark_Pulled(JobID, "SERVER_AUDIT_DATA", runTime);
                LogWriter.LogWrite("\r \n" + DateTime.Now.ToString() + " Audit events collected : " + rows.Rows.Count.ToString(), LogFilePath);
            });
        }

        /// <summary>
        /// "YES" when the job's threshold detectors and their alert e-mails are to run: the job is an
        /// alert job that is not deleted and its monitoring is switched on (AlertMe.Is_Monitoring,
        /// which Settings turns on and off; empty counts as on).
        /// </summary>
        public static string check_if_run_detect_alert_email(string JobID)
        {
            // A NULL Is_Monitoring counts as on. A deleted job or AlertMe row, or a missing row,
            // yields no value.
            object monitored = Scalar_Repo("select top 1 case when isnull(A.[Is_Monitoring], 1) = 1 then 'YES' else 'NO' end from [AlertMe] A inner join [JobMaster] J on J.[JobID] = A.[JobID] " +
                "where A.[JobID] = @JobID and J.[IsDeleted] = 0 and A.[IsDeleted] = 0", "@JobID", JobID);
            // No row means "NO".
            return monitored == null || monitored == DBNull.Value ? "NO" : monitored.ToString();
        }

        private static bool Check_Server_Connectivity(string JobID, DateTime runTime, string targetCs, string ServerName, string LogFilePath)
        {
            // The flag is reset first, so a failure seen on an earlier pull does not carry over to
            // this one.
            Globals.SQL_Server_Not_Reachable = "NO";
            string description = "Connection Successful.";
            bool connected = true;
            try
            {
                using (SqlConnection conn = new SqlConnection(targetCs))
                {
                    conn.Open();
                }
            }
            catch (Exception ex)
            {
                connected = false;
                description = ex.Message;
                Globals.SQL_Server_Not_Reachable = "YES";
                LogWriter.LogWrite("\r \n" + DateTime.Now.ToString() + " SQL Server " + ServerName + " not reachable : " + ex.Message, LogFilePath);
            }

            // A row is written on every pull, whether the connection succeeded or failed.
            Exec_Repo("insert into [Alert_SQL_Server_Connectivity] ([JobID], [ServerConnected], [Descriptions], [CreateDateTime]) values (@JobID, @ServerConnected, @Descriptions, @CreateDateTime)",
                "@JobID", JobID, "@ServerConnected", connected, "@Descriptions", description, "@CreateDateTime", runTime);

            if (!connected && Is_Threshold_Required(JobID, "CONNECTIVITY"))
            {
                // The hour-long repeat limit means an outage that lasts several pulls is mailed at
                // most once an hour while its alert stays undismissed.
                Record_Alert(JobID, Convert.ToString(Scalar_Repo("select [JobName] from [JobMaster] where [JobID] = @JobID", "@JobID", JobID)), runTime, "CONNECTIVITY", ServerName, "Critical",
                    "SQL Server " + ServerName + " could not be reached : " + description, runTime, Alert_Repeat_Minutes, LogFilePath);
            }
            return connected;
        }

        private static void Collect_CPU(string JobID, DateTime runTime, string targetCs)
        {
            // One record a minute in the scheduler monitor ring buffer; its timestamp counts in
            // milliseconds of sys.dm_os_sys_info.ms_ticks.
            DataTable ticks = Query_Target(targetCs, "SELECT ms_ticks FROM sys.dm_os_sys_info");
            long msTicks = Convert.ToInt64(ticks.Rows[0][0]);
            // Only the SystemHealth records of the scheduler monitor carry the CPU figures read
            // below.
            DataTable records = Query_Target(targetCs, "SELECT [timestamp], [record] FROM sys.dm_os_ring_buffers WHERE ring_buffer_type = N'RING_BUFFER_SCHEDULER_MONITOR' AND [record] LIKE N'%<SystemHealth>%'");

            object lastSample = Scalar_Repo("select max([EventDateTime]) from [Alert_CPU_Usage] where [JobID] = @JobID", "@JobID", JobID);
            // Each record's time is derived from the clock of the current pull. The same
            // ring-buffer record can therefore come out a little later on the next pull. Records
            // are a minute apart, so the 30-second margin skips the records already stored without
            // dropping the next one.
            DateTime storedUntil = lastSample == null || lastSample == DBNull.Value ? DateTime.MinValue : Convert.ToDateTime(lastSample).AddSeconds(30);

            DataTable rows = New_Table("JobID", "SQLCPU_Usage", "Idle_CPU_Percent", "IdleCPU_Usage", "EventDateTime", "CreateDateTime");
            foreach (DataRow r in records.Rows)
            {
                XmlDocument record = new XmlDocument();
                record.LoadXml(r["record"].ToString());
                XmlNode health = record.SelectSingleNode("//SystemHealth");
                int sqlCpu = Convert.ToInt32(health.SelectSingleNode("ProcessUtilization").InnerText.Trim());
                int idle = Convert.ToInt32(health.SelectSingleNode("SystemIdle").InnerText.Trim());
                // The event time is now minus the record's age in ticks. Example: ms_ticks
                // 5,000,000 and a record timestamp of 4,940,000 give 60,000 ms, so the record is
                // placed one minute before now.
                DateTime eventTime = DateTime.Now.AddMilliseconds(-(msTicks - Convert.ToInt64(r["timestamp"])));
                if (eventTime <= storedUntil)
                {
                    continue;
                }
                // Idle_CPU_Percent holds the CPU of the other processes (QuestSQLPlanner shows it as
                // OtherProcessCPUUsed), IdleCPU_Usage the idle share.
                rows.Rows.Add(JobID, sqlCpu, Math.Max(0, 100 - sqlCpu - idle), idle, eventTime, runTime);
            }
            CopyDataTableToTable(rows, "Alert_CPU_Usage", false);
        }

        private static void Collect_Azure_CPU(string JobID, DateTime runTime, string targetCs)
        {
            // The rows are averages per interval. Rows up to the newest stored end time are
            // skipped.
            DataTable stats = Query_Target(targetCs, "SELECT end_time, avg_cpu_percent FROM sys.dm_db_resource_stats");
            object lastSample = Scalar_Repo("select max([EventDateTime]) from [Alert_CPU_Usage] where [JobID] = @JobID", "@JobID", JobID);
            DateTime storedUntil = lastSample == null || lastSample == DBNull.Value ? DateTime.MinValue : Convert.ToDateTime(lastSample);
            TimeSpan utcOffset = DateTime.Now - DateTime.UtcNow;

            DataTable rows = New_Table("JobID", "SQLCPU_Usage", "Idle_CPU_Percent", "IdleCPU_Usage", "EventDateTime", "CreateDateTime");
            foreach (DataRow r in stats.Rows)
            {
                // end_time is in UTC and is shifted by this machine's current UTC offset to match
                // the other local times in the repository.
                DateTime eventTime = Convert.ToDateTime(r["end_time"]).Add(utcOffset);
                if (eventTime <= storedUntil)
                {
                    continue;
                }
                int cpu = Convert.ToInt32(Math.Round(Convert.ToDouble(r["avg_cpu_percent"])));
                // Other-process CPU is stored as 0 and the idle share as 100 minus the database
                // CPU. Example: 37.6 rounds to 38, leaving 62 idle.
                rows.Rows.Add(JobID, cpu, 0, Math.Max(0, 100 - cpu), eventTime, runTime);
            }
            CopyDataTableToTable(rows, "Alert_CPU_Usage", false);
        }

        private static void Collect_RAM(string JobID, DateTime runTime, string targetCs)
        {
            DataTable sysMemory = Query_Target(targetCs, "SELECT total_physical_memory_kb, available_physical_memory_kb FROM sys.dm_os_sys_memory");
            DataTable sqlMemory = Query_Target(targetCs, "SELECT physical_memory_in_use_kb FROM sys.dm_os_process_memory");
            // The memory values are in KB. Example: 16,777,216 KB / 1,048,576 = 16 GB. Used memory
            // is the total minus the available memory.
            decimal totalGB = Convert.ToDecimal(sysMemory.Rows[0]["total_physical_memory_kb"]) / 1048576m;
            decimal usedGB = totalGB - Convert.ToDecimal(sysMemory.Rows[0]["available_physical_memory_kb"]) / 1048576m;
            decimal sqlGB = Convert.ToDecimal(sqlMemory.Rows[0]["physical_memory_in_use_kb"]) / 1048576m;

            Exec_Repo("insert into [Alert_RAM_Usage] ([JobID], [Total_Physical_Memory_GB], [Total_Memory_Used_GB], [Total_SQL_Server_instance_Memory_used_GB], [CreateDateTime]) " +
                "values (@JobID, @Total, @Used, @SQL, @CreateDateTime)",
                "@JobID", JobID, "@Total", Math.Round(totalGB, 2), "@Used", Math.Round(usedGB, 2), "@SQL", Math.Round(sqlGB, 2), "@CreateDateTime", runTime);
        }

        private static void Collect_Database_State(string JobID, DateTime runTime, string targetCs)
        {
            // All database states are stored on every pull. The state detectors read only the
            // latest pull.
            DataTable databases = Query_Target(targetCs, "SELECT name, state_desc, recovery_model_desc FROM sys.databases");
            DataTable rows = New_Table("JobID", "DBName", "State_Desc", "Recovery_Model_Desc", "CreateDateTime");
            foreach (DataRow r in databases.Rows)
            {
                rows.Rows.Add(JobID, r["name"], r["state_desc"], r["recovery_model_desc"], runTime);
            }
            CopyDataTableToTable(rows, "Alert_Database_State", false);
        }

        private static void Collect_Server_Info(string JobID, DateTime runTime, string targetCs)
        {
            DataTable info = Query_Target(targetCs, "SELECT sqlserver_start_time, CAST(SERVERPROPERTY('ComputerNamePhysicalNetBIOS') AS nvarchar(256)) AS physical_node_name FROM sys.dm_os_sys_info");
            Exec_Repo("insert into [Alert_Server_Info] ([JobID], [SQLServer_Start_Time], [Physical_Node_Name], [CreateDateTime]) values (@JobID, @Start, @Node, @CreateDateTime)",
                "@JobID", JobID, "@Start", info.Rows[0]["sqlserver_start_time"], "@Node", info.Rows[0]["physical_node_name"], "@CreateDateTime", runTime);
        }

        private static void Collect_Perf_Counters(string JobID, DateTime runTime, string targetCs)
        {
            DataTable counters = Query_Target(targetCs, "SELECT [object_name], counter_name, instance_name, cntr_value FROM sys.dm_os_performance_counters " +
                "WHERE counter_name IN (N'Buffer cache hit ratio', N'Buffer cache hit ratio base', N'Page life expectancy', N'Number of Deadlocks/sec', N'Batch Requests/sec', N'User Connections', N'Processes blocked', N'Memory Grants Pending')");
            DataTable rows = New_Table("JobID", "Object_Name", "Counter_Name", "Instance_Name", "Cntr_Value", "CreateDateTime");
            foreach (DataRow r in counters.Rows)
            {
                // These DMV columns are fixed-length and padded with spaces. They are trimmed so
                // that the detectors' equality tests on the counter names match.
                rows.Rows.Add(JobID, r["object_name"].ToString().Trim(), r["counter_name"].ToString().Trim(), r["instance_name"].ToString().Trim(), r["cntr_value"], runTime);
            }
            CopyDataTableToTable(rows, "Alert_Perf_Counter", false);
        }

        private static void Collect_Blocked_Sessions(string JobID, DateTime runTime, string targetCs)
        {
            DataTable blocked = Query_Target(targetCs, "SELECT r.session_id, r.blocking_session_id, r.wait_type, r.wait_time, d.name AS db_name FROM sys.dm_exec_requests r " +
                "LEFT JOIN sys.databases d ON d.database_id = r.database_id WHERE r.blocking_session_id > 0");
            DataTable rows = New_Table("JobID", "Event_Name", "EventDateTime", "DatabaseName", "Duration_Sec", "Event_Data", "CreateDateTime");
            foreach (DataRow r in blocked.Rows)
            {
                // wait_time is in milliseconds, so 45,000 becomes 45 seconds. The event is stamped
                // with the run time, so a session blocked across several pulls is stored once per
                // pull.
                rows.Rows.Add(JobID, "blocked_session", runTime, r["db_name"], Convert.ToDecimal(r["wait_time"]) / 1000m,
                    "session " + r["session_id"] + " blocked by session " + r["blocking_session_id"] + ", wait type " + r["wait_type"], runTime);
            }
            CopyDataTableToTable(rows, "Alert_Deadlock_Blocking_Event", false);
        }

        private static void Collect_AlwaysOn(string JobID, DateTime runTime, string targetCs)
        {
            // Only replicas that belong to availability groups return rows, so a server without
            // AlwaysOn stores nothing.
            DataTable replicas = Query_Target(targetCs, "SELECT d.name, rs.is_local, rs.synchronization_state_desc, rs.is_suspended, rs.suspend_reason_desc, rs.secondary_lag_seconds " +
                "FROM sys.dm_hadr_database_replica_states rs INNER JOIN sys.databases d ON d.database_id = rs.database_id");
            DataTable rows = New_Table("JobID", "DBName", "Is_Local", "Synchronization_State_Desc", "Is_Suspended", "Suspend_Reason_Desc", "Secondary_Lag_Seconds", "CreateDateTime");
            foreach (DataRow r in replicas.Rows)
            {
                rows.Rows.Add(JobID, r["name"], r["is_local"], r["synchronization_state_desc"], r["is_suspended"], r["suspend_reason_desc"], r["secondary_lag_seconds"], runTime);
            }
            CopyDataTableToTable(rows, "Alert_AlwaysOn_DB_State", false);
        }

        /// <summary>
        /// Reads the deadlock and blocked-process events of the job's Extended Events session
        /// (SQLPlanner_Deadlock_blocked_process, file target written where CreateAlert put it).
        /// </summary>
        private static void Collect_Deadlock_Blocking_ExEv(string JobID, DateTime runTime, string targetCs, string Drive_Location, string SQL_Hosted_OSType)
        {
            // On Windows, Drive_Location is a drive letter and the fixed folder is added to it. On
            // other hosts it is used as the folder itself, so it must end with the path separator.
            string folder = SQL_Hosted_OSType == "WINDOWS" ? Drive_Location + @":\SQLPlanner_dir_Deadlock_detect\" : Drive_Location;
            // The file name holds the JobID without hyphens, and the * matches the rollover files
            // of the session.
            string filePattern = folder + "SQLPlanner_Deadlock_detection_data_" + JobID.Replace("-", "") + "*.xel";
            DataTable events = Query_Target(targetCs, "SELECT [object_name], CAST(event_data AS nvarchar(max)) AS event_data FROM sys.fn_xe_file_target_read_file(@file_pattern, NULL, NULL, NULL)", "@file_pattern", filePattern);

            // The blocked_session rows are excluded here because Collect_Blocked_Sessions stamps
            // them with the run time. Counting them would push storedUntil past Extended Events
            // that have not been stored yet, and those events would then be skipped.
            object lastEvent = Scalar_Repo("select max([EventDateTime]) from [Alert_Deadlock_Blocking_Event] where [JobID] = @JobID and [Event_Name] <> 'blocked_session'", "@JobID", JobID);
            DateTime storedUntil = lastEvent == null || lastEvent == DBNull.Value ? DateTime.MinValue : Convert.ToDateTime(lastEvent);

            DataTable rows = New_Table("JobID", "Event_Name", "EventDateTime", "DatabaseName", "Duration_Sec", "Event_Data", "CreateDateTime");
            foreach (DataRow r in events.Rows)
            {
                XmlDocument xe = new XmlDocument();
                xe.LoadXml(r["event_data"].ToString());
                XmlElement ev = xe.DocumentElement;
                // The event timestamp is read as UTC and then shifted to local time by this
                // machine's current offset.
                DateTime eventTime = DateTime.Parse(ev.GetAttribute("timestamp"), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal).Add(DateTime.Now - DateTime.UtcNow);
                if (eventTime <= storedUntil)
                {
                    continue;
                }
                XmlNode duration = ev.SelectSingleNode("data[@name='duration']/value");
                XmlNode database = ev.SelectSingleNode("action[@name='database_name']/value") ?? ev.SelectSingleNode("data[@name='database_name']/value");
                // duration is in microseconds. Example: 2,500,000 becomes 2.5 seconds. An event
                // without a duration stores 0, and one without a database name stores NULL.
                rows.Rows.Add(JobID, r["object_name"].ToString(), eventTime, database == null ? (object)DBNull.Value : database.InnerText,
                    duration == null ? 0m : Convert.ToDecimal(duration.InnerText) / 1000000m, r["event_data"].ToString(), runTime);
            }
            CopyDataTableToTable(rows, "Alert_Deadlock_Blocking_Event", false);
        }

        private static void Collect_Disk_Space(string JobID, DateTime runTime, string targetCs)
        {
            // DISTINCT keeps one row per volume, because every database file on a volume returns
            // the same volume row.
            DataTable volumes = Query_Target(targetCs, "SELECT DISTINCT vs.volume_mount_point, vs.total_bytes, vs.available_bytes FROM sys.master_files AS f CROSS APPLY sys.dm_os_volume_stats(f.database_id, f.file_id) AS vs");
            DataTable rows = New_Table("JobID", "Drive_Name", "Drive_Size_GB", "Free_Space_GB", "Space_Free_Percentage", "CreateDateTime");
            foreach (DataRow r in volumes.Rows)
            {
                decimal total = Convert.ToDecimal(r["total_bytes"]);
                decimal free = Convert.ToDecimal(r["available_bytes"]);
                // Example: 536,870,912,000 total bytes and 53,687,091,200 free give 500 GB, 50 GB
                // and 10 % free. A volume reporting a total of 0 stores 0 %.
                rows.Rows.Add(JobID, r["volume_mount_point"], Math.Round(total / 1073741824m, 2), Math.Round(free / 1073741824m, 2), total == 0 ? 0m : Math.Round(free * 100m / total, 2), runTime);
            }
            CopyDataTableToTable(rows, "Alert_ServerDiskSpace", false);
        }

        private static void Collect_Error_Log(string JobID, DateTime runTime, string targetCs)
        {
            DataTable log = Query_Target(targetCs, "EXEC sys.xp_readerrorlog 0, 1");
            object lastLine = Scalar_Repo("select max([LogDate]) from [Alert_SQL_Error_Log] where [JobID] = @JobID", "@JobID", JobID);
            // Without earlier lines, only the last day of the log is stored. After that, only
            // lines newer than the newest line already stored are kept.
            DateTime storedUntil = lastLine == null || lastLine == DBNull.Value ? runTime.AddDays(-1) : Convert.ToDateTime(lastLine);

            DataTable rows = New_Table("JobID", "LogDate", "Descriptions");
            foreach (DataRow r in log.Rows)
            {
                if (Convert.ToDateTime(r["LogDate"]) > storedUntil)
                {
                    rows.Rows.Add(JobID, r["LogDate"], r["Text"]);
                }
            }
            CopyDataTableToTable(rows, "Alert_SQL_Error_Log", false);
        }

        private static void Collect_DB_File_Size(string JobID, DateTime runTime, string targetCs)
        {
            DataTable files = Query_Target(targetCs, "SELECT d.name AS db_name, f.name AS file_name, f.type_desc, f.size FROM sys.master_files f INNER JOIN sys.databases d ON d.database_id = f.database_id");
            DataTable rows = New_Table("JobID", "DB_Names", "Logical_File_Name", "File_Type", "File_Size_MB", "CreateDateTime");
            // Example: a size of 12,800 pages becomes 12,800 × 8 / 1,024 = 100 MB.
            foreach (DataRow r in files.Rows)
            {
                // size counts 8 KB pages.
                rows.Rows.Add(JobID, r["db_name"], r["file_name"], r["type_desc"], Math.Round(Convert.ToDecimal(r["size"]) * 8m / 1024m, 2), runTime);
            }
            CopyDataTableToTable(rows, "Alert_DBSIZE", false);
        }

        private static void Collect_Backup_History(string JobID, DateTime runTime, string targetCs)
        {
            DataTable backups = Query_Target(targetCs, "SELECT database_name, type, MAX(backup_finish_date) AS last_backup_finish_date FROM msdb.dbo.backupset GROUP BY database_name, type");
            DataTable rows = New_Table("JobID", "DBName", "Backup_Type", "Last_Backup_Finish_Date", "CreateDateTime");
            foreach (DataRow r in backups.Rows)
            {
                rows.Rows.Add(JobID, r["database_name"], r["type"], r["last_backup_finish_date"], runTime);
            }
            CopyDataTableToTable(rows, "Alert_Backup_History", false);
        }

        private static void Collect_Agent_Job_History(string JobID, DateTime runTime, string targetCs)
        {
            // step_id 0 is the job-outcome row of each run. Only the last two days are read, and
            // runs already stored are skipped below.
            DataTable history = Query_Target(targetCs, "SELECT j.name, h.run_date, h.run_time, h.run_status, h.message FROM msdb.dbo.sysjobhistory h " +
                "INNER JOIN msdb.dbo.sysjobs j ON j.job_id = h.job_id WHERE h.step_id = 0 AND h.run_date >= @from_date",
                "@from_date", Convert.ToInt32(runTime.AddDays(-2).ToString("yyyyMMdd", CultureInfo.InvariantCulture)));
            object lastRun = Scalar_Repo("select max([Run_DateTime]) from [Alert_Agent_Job_History] where [JobID] = @JobID", "@JobID", JobID);
            DateTime storedUntil = lastRun == null || lastRun == DBNull.Value ? DateTime.MinValue : Convert.ToDateTime(lastRun);

            DataTable rows = New_Table("JobID", "Agent_Job_Name", "Run_DateTime", "Run_Status", "Message", "CreateDateTime");
            foreach (DataRow r in history.Rows)
            {
                // run_date is yyyymmdd and run_time hhmmss, both as integers.
                DateTime runAt = DateTime.ParseExact(r["run_date"].ToString() + Convert.ToInt32(r["run_time"]).ToString("000000"), "yyyyMMddHHmmss", CultureInfo.InvariantCulture);
                if (runAt > storedUntil)
                {
                    rows.Rows.Add(JobID, r["name"], runAt, r["run_status"], r["message"], runTime);
                }
            }
            CopyDataTableToTable(rows, "Alert_Agent_Job_History", false);
        }

        private static void Collect_Log_VLF(string JobID, DateTime runTime, string targetCs)
        {
            // Only ONLINE databases are read.
            DataTable logs = Query_Target(targetCs, "SELECT d.name, ls.total_vlf_count, ls.total_log_size_mb FROM sys.databases d CROSS APPLY sys.dm_db_log_stats(d.database_id) ls WHERE d.state_desc = N'ONLINE'");
            DataTable rows = New_Table("JobID", "DBName", "VLF_Count", "Log_Size_MB", "CreateDateTime");
            foreach (DataRow r in logs.Rows)
            {
                rows.Rows.Add(JobID, r["name"], r["total_vlf_count"], r["total_log_size_mb"], runTime);
            }
            CopyDataTableToTable(rows, "Alert_Log_VLF", false);
        }

        private static void Collect_IO_Stats(string JobID, DateTime runTime, string targetCs)
        {
            DataTable io = Query_Target(targetCs, "SELECT d.name, vfs.file_id, vfs.num_of_reads, vfs.io_stall_read_ms, vfs.num_of_writes, vfs.io_stall_write_ms " +
                "FROM sys.dm_io_virtual_file_stats(NULL, NULL) vfs INNER JOIN sys.databases d ON d.database_id = vfs.database_id");
            DataTable rows = New_Table("JobID", "DB_Name", "File_ID", "Num_Of_Reads", "Io_Stall_Read_ms", "Num_Of_Writes", "Io_Stall_Write_ms", "CreateDateTime");
            foreach (DataRow r in io.Rows)
            {
                rows.Rows.Add(JobID, r["name"], r["file_id"], r["num_of_reads"], r["io_stall_read_ms"], r["num_of_writes"], r["io_stall_write_ms"], runTime);
            }
            CopyDataTableToTable(rows, "Alert_IO_Stats", false);
        }

        /// <summary>
        /// Table and index sizes of the databases chosen for storage analysis (DBSTORAGEMONITORING,
        /// Parameter1 "[db1],[db2]").
        /// </summary>
        private static void Collect_Table_Index_Storage(string JobID, DateTime runTime, string ServerName, string UserID, string Password, string Login_Authentication_Type)
        {
            Threshold storage = Get_Threshold(JobID, "DBSTORAGEMONITORING");
            // Without a DBSTORAGEMONITORING row there is no database list to read.
            // ThresholdRequired is not checked, so the sizes are collected even when the category
            // is not selected.
            if (storage == null)
            {
                return;
            }
            DataTable rows = New_Table("JobID", "DBNAME", "Table_Name", "Index_Name", "Row_Count", "Reserved_MB", "CreateDateTime");
            foreach (string db in Split_DB_List(storage.Parameter1))
            {
                // Partition stats are per database, so each chosen database gets a connection of
                // its own.
                string dbCs = CommonMethods.get_specific_sql_auth_conn_string(Login_Authentication_Type, ServerName, db, UserID, Password);
                DataTable sizes = Query_Target(dbCs, "SELECT o.name AS table_name, i.name AS index_name, ps.row_count, ps.reserved_page_count FROM sys.dm_db_partition_stats ps " +
                    "INNER JOIN sys.objects o ON o.object_id = ps.object_id LEFT JOIN sys.indexes i ON i.object_id = ps.object_id AND i.index_id = ps.index_id WHERE o.is_ms_shipped = 0");
                foreach (DataRow r in sizes.Rows)
                {
                    // Reserved pages are 8 KB each. Example: 1,280 pages become 10 MB.
                    rows.Rows.Add(JobID, db, r["table_name"], r["index_name"], r["row_count"], Math.Round(Convert.ToDecimal(r["reserved_page_count"]) * 8m / 1024m, 2), runTime);
                }
            }
            CopyDataTableToTable(rows, "Alert_Database_Table_Index_Storage_Detail", false);
        }

        /// <summary>
        /// sys.event_log of the Azure SQL logical server (read in its master database): connection
        /// failures, throttling and the other events of the monitored databases.
        /// </summary>
        private static void Collect_Azure_Event_Log(string JobID, DateTime runTime, string masterCs)
        {
            TimeSpan utcOffset = DateTime.Now - DateTime.UtcNow;
            object lastEvent = Scalar_Repo("select max([Start_Time]) from [Alert_AzureSQLDB_Event_Log] where [JobID] = @JobID", "@JobID", JobID);
            // sys.event_log holds UTC times and the repository holds local times. The start point
            // is therefore converted back to UTC. On the first pull only the last day is read.
            DateTime fromUtc = (lastEvent == null || lastEvent == DBNull.Value ? runTime.AddDays(-1) : Convert.ToDateTime(lastEvent)).Subtract(utcOffset);

            DataTable events = Query_Target(masterCs, "SELECT database_name, start_time, end_time, event_category, event_type, event_subtype_desc, severity, event_count, description FROM sys.event_log WHERE start_time > @from_time",
                "@from_time", fromUtc);
            DataTable rows = New_Table("JobID", "Database_Name", "Start_Time", "End_Time", "Event_Category", "Event_Type", "Event_Subtype_Desc", "Severity", "Event_Count", "Description", "CreateDateTime");
            foreach (DataRow r in events.Rows)
            {
                rows.Rows.Add(JobID, r["database_name"], Convert.ToDateTime(r["start_time"]).Add(utcOffset), Convert.ToDateTime(r["end_time"]).Add(utcOffset), r["event_category"], r["event_type"],
                    r["event_subtype_desc"], r["severity"], r["event_count"], r["description"], runTime);
            }
            CopyDataTableToTable(rows, "Alert_AzureSQLDB_Event_Log", false);
        }

        #endregion

        #region detectors: database state, deadlocks and blocking (always run)

        public static void Detect_OfflineDatabases(string curTimestamp, string JobID, string JobName, string LogFilePath)
        {
            Detect_Database_State(curTimestamp, JobID, JobName, LogFilePath, "OFFLINE", "OFFLINE_DB", "OFFLINE_DB");
        }

        public static void Detect_SuspectDatabases(string curTimestamp, string JobID, string JobName, string LogFilePath)
        {
            Detect_Database_State(curTimestamp, JobID, JobName, LogFilePath, "SUSPECT", "SUSPECT_DB", null);
        }

        public static void Detect_EmergencyDatabases(string curTimestamp, string JobID, string JobName, string LogFilePath)
        {
            Detect_Database_State(curTimestamp, JobID, JobName, LogFilePath, "EMERGENCY", "EMERGENCY_DB", null);
        }

        public static void Detect_RECOVERING_Databases(string curTimestamp, string JobID, string JobName, string LogFilePath)
        {
            Detect_Database_State(curTimestamp, JobID, JobName, LogFilePath, "RECOVERING", "RECOVERING_DB", null);
        }

        public static void Detect_RECOVERING_Pending_Databases(string curTimestamp, string JobID, string JobName, string LogFilePath)
        {
            Detect_Database_State(curTimestamp, JobID, JobName, LogFilePath, "RECOVERY_PENDING", "RECOVERY_PENDING_DB", null);
        }

        /// <summary>Deadlocks captured by the job's Extended Events session (DEADLOCK_BLOCKING).</summary>
        public static void DetectDeadLockThreshold(string curTimestamp, string JobID, string JobName, string LogFilePath)
        {
            if (!Is_Threshold_Required(JobID, "DEADLOCK_BLOCKING"))
            {
                return;
            }
            // The database name serves as both the object and the details of a deadlock.
            Detect_Events(curTimestamp, JobID, JobName, LogFilePath, "DEADLOCK", "Warning", 60,
                "select [EventDateTime] [Event_Time], [DatabaseName] [Object_Name], [DatabaseName] [Details] from [Alert_Deadlock_Blocking_Event] where [JobID] = @JobID and [Event_Name] = 'xml_deadlock_report'");
        }

        /// <summary>
        /// Sessions blocked for at least DEADLOCK_BLOCKING's Parameter2 seconds (blocked-process
        /// events of the session, or blocked requests seen at the pull).
        /// </summary>
        public static void DetectBLockThreshold(string curTimestamp, string JobID, string JobName, string LogFilePath)
        {
            Threshold t = Get_Threshold(JobID, "DEADLOCK_BLOCKING");
            if (t == null || !t.Required)
            {
                return;
            }
            // The blocking duration limit defaults to 30 seconds. Both blocked-process events from
            // the session and blocked requests seen at the pull count.
            Detect_Events(curTimestamp, JobID, JobName, LogFilePath, "BLOCKING", "Warning", 60,
                "select [EventDateTime] [Event_Time], [DatabaseName] [Object_Name], [Event_Data] [Details] from [Alert_Deadlock_Blocking_Event] where [JobID] = @JobID " +
                "and [Event_Name] in ('blocked_process_report', 'blocked_session') and [Duration_Sec] >= @Seconds", "@Seconds", t.Number2(30));
        }

        #endregion

        #region detectors: thresholds

        /// <summary>CPU: average CPU use (SQL Server and other processes) of the last Parameter2 minutes at or above Parameter1 %.</summary>
        public static void DetectCPUThreshold(string curTimestamp, string JobID, string JobName, string LogFilePath)
        {
            Threshold t = Get_Threshold(JobID, "CPU");
            if (t == null || !t.Required)
            {
                return;
            }
            DateTime runTime = Get_Run_Time(curTimestamp);
            DateTime from = runTime.AddMinutes(-t.Number2(1));
            // The average covers SQL Server CPU plus other processes' CPU. Example: samples of
            // 70+10 and 90+5 give 87.5. Parameter2 defaults to 1 minute and Parameter1 to 100 %.
            object average = Scalar_Repo("select avg(cast([SQLCPU_Usage] + [Idle_CPU_Percent] as float)) from [Alert_CPU_Usage] where [JobID] = @JobID and [EventDateTime] >= @From",
                "@JobID", JobID, "@From", from);
            if (average == null || average == DBNull.Value || Convert.ToDouble(average) < t.Number1(100))
            {
                return;
            }
            // The samples of the window are tagged with the category once the threshold is
            // crossed.
            Exec_Repo("update [Alert_CPU_Usage] set [ThresholdCategoryName] = 'CPU' where [JobID] = @JobID and [EventDateTime] >= @From", "@JobID", JobID, "@From", from);
            Record_Alert(JobID, JobName, runTime, "CPU", "CPU", "Critical",
                string.Format(CultureInfo.InvariantCulture, "Average CPU usage {0:0.#} % over the last {1} minute(s), threshold {2} %.", Convert.ToDouble(average), t.Parameter2, t.Parameter1),
                runTime, Alert_Repeat_Minutes, LogFilePath);
        }

        /// <summary>RAM: average memory in use of the last Parameter2 hours at or above Parameter1 % of the physical memory.</summary>
        public static void DetectRAMThreshold(string curTimestamp, string JobID, string JobName, string LogFilePath)
        {
            Threshold t = Get_Threshold(JobID, "RAM");
            if (t == null || !t.Required)
            {
                return;
            }
            DateTime runTime = Get_Run_Time(curTimestamp);
            DateTime from = runTime.AddHours(-t.Number2(1));
            // The average is memory used as a percent of physical memory per sample. Example: 12
            // GB used of 16 GB gives 75. Rows with zero total memory are left out to avoid
            // dividing by zero.
            object average = Scalar_Repo("select avg(cast([Total_Memory_Used_GB] as float) * 100 / [Total_Physical_Memory_GB]) from [Alert_RAM_Usage] where [JobID] = @JobID and [CreateDateTime] >= @From and [Total_Physical_Memory_GB] > 0",
                "@JobID", JobID, "@From", from);
            if (average == null || average == DBNull.Value || Convert.ToDouble(average) < t.Number1(100))
            {
                return;
            }
            Exec_Repo("update [Alert_RAM_Usage] set [ThresholdCategoryName] = 'RAM' where [JobID] = @JobID and [CreateDateTime] >= @From", "@JobID", JobID, "@From", from);
            Record_Alert(JobID, JobName, runTime, "RAM", "RAM", "Critical",
                string.Format(CultureInfo.InvariantCulture, "Average memory usage {0:0.#} % over the last {1} hour(s), threshold {2} %.", Convert.ToDouble(average), t.Parameter2, t.Parameter1),
                runTime, Alert_Repeat_Minutes, LogFilePath);
        }

        /// <summary>MDFSIZE: data files of a chosen database (Parameter1) at or above Parameter2 MB in all.</summary>
        public static void DetectMDFSizeThreshold(string curTimestamp, string JobID, string JobName, string LogFilePath)
        {
            Detect_File_Size(curTimestamp, JobID, JobName, LogFilePath, "MDFSIZE", "ROWS");
        }

        /// <summary>LDFSIZE: log files of a chosen database (Parameter1) at or above Parameter2 MB in all.</summary>
        public static void DetectLDFSizeThreshold(string curTimestamp, string JobID, string JobName, string LogFilePath)
        {
            Detect_File_Size(curTimestamp, JobID, JobName, LogFilePath, "LDFSIZE", "LOG");
        }

        /// <summary>DISKDRIVE: a drive of the latest pull with less than Parameter1 % free space.</summary>
        public static void DetectDISKDRIVEThreshold(string curTimestamp, string JobID, string JobName, string LogFilePath)
        {
            Threshold t = Get_Threshold(JobID, "DISKDRIVE");
            if (t == null || !t.Required)
            {
                return;
            }
            DateTime runTime = Get_Run_Time(curTimestamp);
            // The limit falls back to 0 when Parameter1 is not a number, and no drive has less
            // than 0 % free, so no drive alerts. Only drives of the latest pull are read, and each
            // drive is tagged and alerted on its own.
            DataTable drives = Query_Repo("select [Drive_Name], [Free_Space_GB], [Drive_Size_GB], [Space_Free_Percentage], [CreateDateTime] from [Alert_ServerDiskSpace] where [JobID] = @JobID and [Space_Free_Percentage] < @Percent " +
                "and [CreateDateTime] = (select max([CreateDateTime]) from [Alert_ServerDiskSpace] where [JobID] = @JobID)", "@JobID", JobID, "@Percent", t.Number1(0));
            foreach (DataRow d in drives.Rows)
            {
                Exec_Repo("update [Alert_ServerDiskSpace] set [ThresholdCategoryName] = 'DISKDRIVE' where [JobID] = @JobID and [Drive_Name] = @Drive and [CreateDateTime] = @CreateDateTime",
                    "@JobID", JobID, "@Drive", d["Drive_Name"], "@CreateDateTime", d["CreateDateTime"]);
                Record_Alert(JobID, JobName, runTime, "DISKDRIVE", d["Drive_Name"].ToString(), "Critical",
                    "Drive " + d["Drive_Name"] + " has " + d["Free_Space_GB"] + " GB free of " + d["Drive_Size_GB"] + " GB (" + d["Space_Free_Percentage"] + " %), threshold " + t.Parameter1 + " % free.",
                    Convert.ToDateTime(d["CreateDateTime"]), Alert_Repeat_Minutes, LogFilePath);
            }
        }

        /// <summary>BUFFER_CACHE_HIT_RATIO_LOW: buffer cache hit ratio of the latest pull under Parameter1 %.</summary>
        public static void Detect_BufferCacheHitRatio_Low(string curTimestamp, string JobID, string JobName, string LogFilePath)
        {
            Threshold t = Get_Threshold(JobID, "BUFFER_CACHE_HIT_RATIO_LOW");
            if (t == null || !t.Required)
            {
                return;
            }
            DataTable counters = Query_Repo("select [Counter_Name], [Cntr_Value], [CreateDateTime] from [Alert_Perf_Counter] where [JobID] = @JobID and [Counter_Name] in ('Buffer cache hit ratio', 'Buffer cache hit ratio base') " +
                "and [CreateDateTime] = (select max([CreateDateTime]) from [Alert_Perf_Counter] where [JobID] = @JobID)", "@JobID", JobID);
            double ratio = 0, ratioBase = 0;
            foreach (DataRow c in counters.Rows)
            {
                if (c["Counter_Name"].ToString() == "Buffer cache hit ratio") ratio += Convert.ToDouble(c["Cntr_Value"]);
                else ratioBase += Convert.ToDouble(c["Cntr_Value"]);
            }
            // A base of 0, or no counters in the latest pull, means there is no ratio to judge.
            if (ratioBase <= 0)
            {
                return;
            }
            // The counter is a ratio of two values, so both parts are summed across instances
            // first. Example: a ratio of 9,900 and a base of 10,000 give 99 %.
            double percent = ratio * 100 / ratioBase;
            // The limit falls back to 0 when Parameter1 is not a number, so no alert is raised.
            if (percent < t.Number1(0))
            {
                DateTime runTime = Get_Run_Time(curTimestamp);
                Record_Alert(JobID, JobName, runTime, "BUFFER_CACHE_HIT_RATIO_LOW", "Buffer cache", "Warning",
                    string.Format(CultureInfo.InvariantCulture, "Buffer cache hit ratio {0:0.##} %, threshold {1} %.", percent, t.Parameter1), Convert.ToDateTime(counters.Rows[0]["CreateDateTime"]), Alert_Repeat_Minutes, LogFilePath);
            }
        }

        /// <summary>HIGH_VLF: a database log of the latest pull with at least Parameter2 virtual log files.</summary>
        public static void Detect_HIGH_VLF(string curTimestamp, string JobID, string JobName, string LogFilePath)
        {
            Threshold t = Get_Threshold(JobID, "HIGH_VLF");
            if (t == null || !t.Required)
            {
                return;
            }
            DateTime runTime = Get_Run_Time(curTimestamp);
            // The VLF limit defaults to 1000 when Parameter2 is not a number.
            DataTable logs = Query_Repo("select [DBName], [VLF_Count], [Log_Size_MB], [CreateDateTime] from [Alert_Log_VLF] where [JobID] = @JobID and [VLF_Count] >= @Count " +
                "and [CreateDateTime] = (select max([CreateDateTime]) from [Alert_Log_VLF] where [JobID] = @JobID)", "@JobID", JobID, "@Count", t.Number2(1000));
            foreach (DataRow l in logs.Rows)
            {
                Record_Alert(JobID, JobName, runTime, "HIGH_VLF", l["DBName"].ToString(), "Warning",
                    "Database " + l["DBName"] + " log has " + l["VLF_Count"] + " virtual log files (log size " + l["Log_Size_MB"] + " MB), threshold " + t.Parameter2 + ".",
                    Convert.ToDateTime(l["CreateDateTime"]), Alert_Repeat_Minutes, LogFilePath);
            }
        }

        /// <summary>
        /// DATABASE_IO_LATENCY: a database file whose reads or writes took on average 50 ms or more
        /// between the last two pulls (since the server started, at the first pull).
        /// </summary>
        public static void Detect_db_latency(string curTimestamp, string JobID, string JobName, string LogFilePath)
        {
            if (!Is_Threshold_Required(JobID, "DATABASE_IO_LATENCY"))
            {
                return;
            }
            DataTable stats = Query_Repo("select [DB_Name], [File_ID], [Num_Of_Reads], [Io_Stall_Read_ms], [Num_Of_Writes], [Io_Stall_Write_ms], [CreateDateTime] from [Alert_IO_Stats] where [JobID] = @JobID " +
                "and [CreateDateTime] in (select distinct top 2 [CreateDateTime] from [Alert_IO_Stats] where [JobID] = @JobID order by [CreateDateTime] desc) order by [CreateDateTime] desc", "@JobID", JobID);
            if (stats.Rows.Count == 0)
            {
                return;
            }
            DateTime runTime = Get_Run_Time(curTimestamp);
            DateTime latest = Convert.ToDateTime(stats.Rows[0]["CreateDateTime"]);
            Dictionary<string, DataRow> previous = new Dictionary<string, DataRow>();
            foreach (DataRow r in stats.Rows)
            {
                // The map is keyed by database and file id. Each file of the latest pull is
                // compared with the same file of the pull before. A file that is new in the latest
                // pull is measured against zero.
                if (Convert.ToDateTime(r["CreateDateTime"]) != latest) previous[r["DB_Name"] + "|" + r["File_ID"]] = r;
            }
            foreach (DataRow r in stats.Rows)
            {
                if (Convert.ToDateTime(r["CreateDateTime"]) != latest) continue;
                DataRow p;
                previous.TryGetValue(r["DB_Name"] + "|" + r["File_ID"], out p);
                // Only the difference between the two pulls is used. Example: reads go from 1,000
                // to 1,200 and the read stall from 10,000 to 22,000 ms. That gives 12,000 / 200 =
                // 60 ms per read, which is at or above Db_Latency_Alert_Ms and raises an alert.
                double reads = Delta(r, p, "Num_Of_Reads"), readStall = Delta(r, p, "Io_Stall_Read_ms");
                double writes = Delta(r, p, "Num_Of_Writes"), writeStall = Delta(r, p, "Io_Stall_Write_ms");
                // A file with no reads or writes in the interval counts as 0 ms, which avoids
                // dividing by zero.
                double readMs = reads > 0 ? readStall / reads : 0, writeMs = writes > 0 ? writeStall / writes : 0;
                if (readMs >= Db_Latency_Alert_Ms || writeMs >= Db_Latency_Alert_Ms)
                {
                    Record_Alert(JobID, JobName, runTime, "DATABASE_IO_LATENCY", r["DB_Name"] + " file " + r["File_ID"], "Warning",
                        string.Format(CultureInfo.InvariantCulture, "Database {0} file {1}: average read latency {2:0.#} ms, write latency {3:0.#} ms (alert at {4} ms).", r["DB_Name"], r["File_ID"], readMs, writeMs, Db_Latency_Alert_Ms),
                        latest, Alert_Repeat_Minutes, LogFilePath);
                }
            }
        }

        /// <summary>SERVER_REBOOTED: SQL Server started within the last Parameter1 minutes.</summary>
        public static void Detect_ServerRebooted(string curTimestamp, string JobID, string JobName, string LogFilePath)
        {
            Threshold t = Get_Threshold(JobID, "SERVER_REBOOTED");
            if (t == null || !t.Required)
            {
                return;
            }
            // DISTINCT keeps one row per start time even though every pull stores it. Only a start
            // time newer than the last alert and inside Parameter1 minutes (default 10) alerts.
            Detect_Events(curTimestamp, JobID, JobName, LogFilePath, "SERVER_REBOOTED", "Critical", t.Number1(10),
                "select distinct [SQLServer_Start_Time] [Event_Time], 'SQL Server' [Object_Name], 'SQL Server service started' [Details] from [Alert_Server_Info] where [JobID] = @JobID");
        }

        /// <summary>SQL_SERVER_FAILOVER: the instance moved to another physical node within the last Parameter1 minutes.</summary>
        public static void Detect_SQLServerFailover(string curTimestamp, string JobID, string JobName, string LogFilePath)
        {
            Threshold t = Get_Threshold(JobID, "SQL_SERVER_FAILOVER");
            if (t == null || !t.Required)
            {
                return;
            }
            DataTable nodes = Query_Repo("select top 2 [Physical_Node_Name], [CreateDateTime] from [Alert_Server_Info] where [JobID] = @JobID order by [CreateDateTime] desc", "@JobID", JobID);
            // A failover needs two pulls whose node names differ. A single pull, or an unchanged
            // node, never alerts.
            if (nodes.Rows.Count < 2 || nodes.Rows[0]["Physical_Node_Name"].ToString() == nodes.Rows[1]["Physical_Node_Name"].ToString())
            {
                return;
            }
            DateTime runTime = Get_Run_Time(curTimestamp);
            DateTime movedAt = Convert.ToDateTime(nodes.Rows[0]["CreateDateTime"]);
            // The move counts as happening at the time of the latest pull. It is alerted only
            // inside the Parameter1 window (default 10 minutes), and only once, because it must be
            // newer than the last SQL_SERVER_FAILOVER alert. For the same reason the repeat
            // interval passed is 0.
            if (movedAt >= runTime.AddMinutes(-t.Number1(10)) && movedAt > Last_Alert_Event_Time(JobID, "SQL_SERVER_FAILOVER"))
            {
                Record_Alert(JobID, JobName, runTime, "SQL_SERVER_FAILOVER", nodes.Rows[0]["Physical_Node_Name"].ToString(), "Critical",
                    "SQL Server failed over from node " + nodes.Rows[1]["Physical_Node_Name"] + " to node " + nodes.Rows[0]["Physical_Node_Name"] + ".", movedAt, 0, LogFilePath);
            }
        }

        /// <summary>AGENT_JOB_STATS: SQL Agent jobs that failed since the last alert (runs of the last day).</summary>
        public static void DetectAgentJobFailure(string curTimestamp, string JobID, string JobName, string LogFilePath)
        {
            if (!Is_Threshold_Required(JobID, "AGENT_JOB_STATS"))
            {
                return;
            }
            // Failed runs (run_status 0) of the last 1440 minutes are counted, one alert per batch
            // of new failures.
            Detect_Events(curTimestamp, JobID, JobName, LogFilePath, "AGENT_JOB_FAILURE", "Critical", 1440,
                "select [Run_DateTime] [Event_Time], [Agent_Job_Name] [Object_Name], [Message] [Details] from [Alert_Agent_Job_History] where [JobID] = @JobID and [Run_Status] = 0");
        }

        public static void Detect_FULL_BACKUP_MISSING_ALERT_ONLY_Threshold(string curTimestamp, string JobID, string JobName, string LogFilePath)
        {
            Detect_Backup_Missing(curTimestamp, JobID, JobName, LogFilePath, "FULL_BACKUP_MISSING_ALERT_ONLY", "D", TimeSpan.FromDays(1), "day(s)");
        }

        public static void Detect_DIFF_BACKUP_MISSING_ALERT_ONLY_Threshold(string curTimestamp, string JobID, string JobName, string LogFilePath)
        {
            Detect_Backup_Missing(curTimestamp, JobID, JobName, LogFilePath, "DIFF_BACKUP_MISSING_ALERT_ONLY", "I", TimeSpan.FromHours(1), "hour(s)");
        }

        public static void Detect_LOG_BACKUP_MISSING_ALERT_ONLY_Threshold(string curTimestamp, string JobID, string JobName, string LogFilePath)
        {
            Detect_Backup_Missing(curTimestamp, JobID, JobName, LogFilePath, "LOG_BACKUP_MISSING_ALERT_ONLY", "L", TimeSpan.FromMinutes(1), "minute(s)");
        }

        /// <summary>ALWAYSON_SECONDARY_LAG_DELAY: a replica database of the latest pull lagging Parameter1 seconds or more.</summary>
        public static void Detect_AlwaysOn_SecReplicaLag_Delay(string curTimestamp, string JobID, string JobName, string LogFilePath)
        {
            Threshold t = Get_Threshold(JobID, "ALWAYSON_SECONDARY_LAG_DELAY");
            if (t == null || !t.Required)
            {
                return;
            }
            DateTime runTime = Get_Run_Time(curTimestamp);
            // The lag limit defaults to 60 seconds when Parameter1 is not a number.
            DataTable lagging = Query_Repo("select [DBName], [Secondary_Lag_Seconds], [CreateDateTime] from [Alert_AlwaysOn_DB_State] where [JobID] = @JobID and [Secondary_Lag_Seconds] >= @Seconds " +
                "and [CreateDateTime] = (select max([CreateDateTime]) from [Alert_AlwaysOn_DB_State] where [JobID] = @JobID)", "@JobID", JobID, "@Seconds", t.Number1(60));
            foreach (DataRow r in lagging.Rows)
            {
                Record_Alert(JobID, JobName, runTime, "ALWAYSON_SECONDARY_LAG_DELAY", r["DBName"].ToString(), "Warning",
                    "Availability database " + r["DBName"] + " secondary lag " + r["Secondary_Lag_Seconds"] + " seconds, threshold " + t.Parameter1 + " seconds.",
                    Convert.ToDateTime(r["CreateDateTime"]), Alert_Repeat_Minutes, LogFilePath);
            }
        }

        public static void Detect_Always_On_Suspend_SUSPEND_FROM_USER(string curTimestamp, string JobID, string JobName, string LogFilePath)
        {
            Detect_AlwaysOn_Suspended(curTimestamp, JobID, JobName, LogFilePath, "SUSPEND_FROM_USER");
        }

        public static void Detect_Always_On_Suspend_SUSPEND_FROM_PARTNER(string curTimestamp, string JobID, string JobName, string LogFilePath)
        {
            Detect_AlwaysOn_Suspended(curTimestamp, JobID, JobName, LogFilePath, "SUSPEND_FROM_PARTNER");
        }

        public static void Detect_Always_On_Suspend_SUSPEND_FROM_RESTART(string curTimestamp, string JobID, string JobName, string LogFilePath)
        {
            Detect_AlwaysOn_Suspended(curTimestamp, JobID, JobName, LogFilePath, "SUSPEND_FROM_RESTART");
        }

        public static void Detect_Always_On_Suspend_SUSPEND_FROM_REDO(string curTimestamp, string JobID, string JobName, string LogFilePath)
        {
            Detect_AlwaysOn_Suspended(curTimestamp, JobID, JobName, LogFilePath, "SUSPEND_FROM_REDO");
        }

        public static void Detect_Always_On_Suspend_SUSPEND_FROM_Apply(string curTimestamp, string JobID, string JobName, string LogFilePath)
        {
            Detect_AlwaysOn_Suspended(curTimestamp, JobID, JobName, LogFilePath, "SUSPEND_FROM_APPLY");
        }

        public static void Detect_Always_On_Suspend_SUSPEND_FROM_CAPTURE(string curTimestamp, string JobID, string JobName, string LogFilePath)
        {
            Detect_AlwaysOn_Suspended(curTimestamp, JobID, JobName, LogFilePath, "SUSPEND_FROM_CAPTURE");
        }

        public static void Detect_Always_On_Suspend_SUSPEND_FROM_UNDO(string curTimestamp, string JobID, string JobName, string LogFilePath)
        {
            Detect_AlwaysOn_Suspended(curTimestamp, JobID, JobName, LogFilePath, "SUSPEND_FROM_UNDO");
        }

        public static void Detect_Always_On_Suspend_SUSPEND_FROM_REVALIDATION(string curTimestamp, string JobID, string JobName, string LogFilePath)
        {
            Detect_AlwaysOn_Suspended(curTimestamp, JobID, JobName, LogFilePath, "SUSPEND_FROM_REVALIDATION");
        }

        public static void Detect_Always_On_Suspend_SUSPEND_FROM_XRF_UPDATE(string curTimestamp, string JobID, string JobName, string LogFilePath)
        {
            Detect_AlwaysOn_Suspended(curTimestamp, JobID, JobName, LogFilePath, "SUSPEND_FROM_XRF_UPDATE");
        }

        /// <summary>Connection failures of the Azure SQL database in sys.event_log (CONNECTIVITY).</summary>
        public static void Detect_AZ_SQL_DB_CONNECTION_FAILED(string curTimestamp, string JobID, string JobName, string LogFilePath, string AzureDBName)
        {
            if (!Is_Threshold_Required(JobID, "CONNECTIVITY"))
            {
                return;
            }
            // An empty @DB matches every database in the log.
            Detect_Events(curTimestamp, JobID, JobName, LogFilePath, "AZ_SQL_DB_CONNECTION_FAILED", "Critical", 60,
                "select [Start_Time] [Event_Time], [Database_Name] [Object_Name], [Description] [Details] from [Alert_AzureSQLDB_Event_Log] where [JobID] = @JobID " +
                "and [Event_Type] like 'connection_failed%' and (@DB = '' or [Database_Name] = @DB)", "@DB", AzureDBName ?? "");
        }

        /// <summary>Throttling of the Azure SQL database in sys.event_log (no setting of its own: always on).</summary>
        public static void Detect_AZ_SQL_DB_Throttled_Alert(string curTimestamp, string JobID, string JobName, string LogFilePath, string AzureDBName)
        {
            // This check has no threshold row, so it runs for every job that calls it.
            Detect_Events(curTimestamp, JobID, JobName, LogFilePath, "AZ_SQL_DB_THROTTLED", "Warning", 60,
                "select [Start_Time] [Event_Time], [Database_Name] [Object_Name], [Description] [Details] from [Alert_AzureSQLDB_Event_Log] where [JobID] = @JobID " +
                "and [Event_Type] like 'throttling%' and (@DB = '' or [Database_Name] = @DB)", "@DB", AzureDBName ?? "");
        }

        #endregion

        #region detectors: SQL Server error log

        public static void Detect_BACKUP_FAILED(string curTimestamp, string JobID, string JobName, string LogFilePath)
        {
            // BACKUP_FAILED (and SQL_SERVER_AUDIT below) are switched on by the SQLLOGERROR
            // setting, but they are recorded under a category of their own.
            Detect_Error_Log(curTimestamp, JobID, JobName, LogFilePath, "BACKUP_FAILED", "SQLLOGERROR", "Critical", "%BACKUP failed%");
        }

        public static void Detect_INVALID_LOGIN(string curTimestamp, string JobID, string JobName, string LogFilePath)
        {
            Detect_Error_Log(curTimestamp, JobID, JobName, LogFilePath, "INVALID_LOGIN", "INVALID_LOGIN", "Warning", "Login failed for user%");
        }

        public static void Detect_IO_Longer_than15Sec(string curTimestamp, string JobID, string JobName, string LogFilePath)
        {
            Detect_Error_Log(curTimestamp, JobID, JobName, LogFilePath, "IO_TAKING_LONGER_THAN_15_SECONDS", "IO_TAKING_LONGER_THAN_15_SECONDS", "Warning", "%I/O requests taking longer than 15 seconds%");
        }

        public static void Detect_SQL_Server_Adit_Events(string curTimestamp, string JobID, string JobName, string LogFilePath)
        {
            Detect_Error_Log(curTimestamp, JobID, JobName, LogFilePath, "SQL_SERVER_AUDIT", "SQLLOGERROR", "Warning", "%Audit%fail%", "%Audit%shut%down%", "%Audit%stopped%");
        }

        public static void Detect_FATAL_ERROR(string curTimestamp, string JobID, string JobName, string LogFilePath)
        {
            Detect_Error_Log(curTimestamp, JobID, JobName, LogFilePath, "FATAL ERROR", "FATAL ERROR", "Critical", "%Severity: 20,%", "%Severity: 21,%", "%Severity: 22,%", "%Severity: 23,%", "%Severity: 24,%", "%Severity: 25,%");
        }

        public static void Detect_MEMORY_PRESSURE(string curTimestamp, string JobID, string JobName, string LogFilePath)
        {
            Detect_Error_Log(curTimestamp, JobID, JobName, LogFilePath, "MEMORY PRESSURE", "MEMORY PRESSURE", "Warning", "%Error: 701,%", "%insufficient system memory%", "%process memory has been paged out%");
        }

        public static void Detect_SEVERE_ERROR(string curTimestamp, string JobID, string JobName, string LogFilePath)
        {
            Detect_Error_Log(curTimestamp, JobID, JobName, LogFilePath, "SEVERE ERROR", "SEVERE ERROR", "Warning", "%Severity: 17,%", "%Severity: 18,%", "%Severity: 19,%");
        }

        public static void Detect_CORRUPTION_ERROR(string curTimestamp, string JobID, string JobName, string LogFilePath)
        {
            Detect_Error_Log(curTimestamp, JobID, JobName, LogFilePath, "CORRUPTION ERROR", "CORRUPTION ERROR", "Critical", "%Error: 823,%", "%Error: 824,%", "%Error: 825,%", "%Error: 829,%", "%corrupt%");
        }

        public static void Detect_OPERATING_SYSTEM_ERROR(string curTimestamp, string JobID, string JobName, string LogFilePath)
        {
            Detect_Error_Log(curTimestamp, JobID, JobName, LogFilePath, "OPERATING SYSTEM ERROR", "OPERATING SYSTEM ERROR", "Warning", "%operating system error%");
        }

        public static void Detect_MISSING_LOG_BLOCK_IN_ALWAYS_ON_DB(string curTimestamp, string JobID, string JobName, string LogFilePath)
        {
            Detect_Error_Log(curTimestamp, JobID, JobName, LogFilePath, "MISSING LOG BLOCK IN ALWAYS ON DB", "MISSING LOG BLOCK IN ALWAYS ON DB", "Critical", "%missing%log block%", "%log block%missing%");
        }

        #endregion

        #region detector helpers

        private static void Detect_Database_State(string curTimestamp, string JobID, string JobName, string LogFilePath, string State, string Category, string ThresholdCategory)
        {
            // A null ThresholdCategory means the state is always checked. Only OFFLINE depends on
            // a setting.
            if (ThresholdCategory != null && !Is_Threshold_Required(JobID, ThresholdCategory))
            {
                return;
            }
            DateTime runTime = Get_Run_Time(curTimestamp);
            // Only the latest pull is read, so a database that has come back online stops
            // alerting.
            DataTable databases = Query_Repo("select [DBName], [CreateDateTime] from [Alert_Database_State] where [JobID] = @JobID and [State_Desc] = @State " +
                "and [CreateDateTime] = (select max([CreateDateTime]) from [Alert_Database_State] where [JobID] = @JobID)", "@JobID", JobID, "@State", State);
            foreach (DataRow d in databases.Rows)
            {
                Record_Alert(JobID, JobName, runTime, Category, d["DBName"].ToString(), "Critical", "Database " + d["DBName"] + " is " + State + ".",
                    Convert.ToDateTime(d["CreateDateTime"]), Alert_Repeat_Minutes, LogFilePath);
            }
        }

        private static void Detect_File_Size(string curTimestamp, string JobID, string JobName, string LogFilePath, string Category, string FileType)
        {
            Threshold t = Get_Threshold(JobID, Category);
            if (t == null || !t.Required)
            {
                return;
            }
            DateTime runTime = Get_Run_Time(curTimestamp);
            // The sizes of all files of the type (ROWS or LOG) are summed per database, using only
            // the latest pull.
            DataTable sizes = Query_Repo("select [DB_Names], sum([File_Size_MB]) Size_MB, max([CreateDateTime]) CreateDateTime from [Alert_DBSIZE] where [JobID] = @JobID and [File_Type] = @FileType " +
                "and [CreateDateTime] = (select max([CreateDateTime]) from [Alert_DBSIZE] where [JobID] = @JobID) group by [DB_Names]", "@JobID", JobID, "@FileType", FileType);
            List<string> chosen = Split_DB_List(t.Parameter1);
            foreach (DataRow s in sizes.Rows)
            {
                // The size limit falls back to double.MaxValue when Parameter2 is not a number, so
                // no alert is raised. The database names are matched case-sensitively against the
                // Parameter1 list.
                if (chosen.Contains(s["DB_Names"].ToString()) && Convert.ToDouble(s["Size_MB"]) >= t.Number2(double.MaxValue))
                {
                    Record_Alert(JobID, JobName, runTime, Category, s["DB_Names"].ToString(), "Warning",
                        "Database " + s["DB_Names"] + " " + (FileType == "LOG" ? "log" : "data") + " files are " + s["Size_MB"] + " MB, threshold " + t.Parameter2 + " MB.",
                        Convert.ToDateTime(s["CreateDateTime"]), Alert_Repeat_Minutes, LogFilePath);
                }
            }
        }

        /// <summary>
        /// Chosen databases (Parameter1) whose last backup of the type, in the latest backup history
        /// pull, is older than Parameter2 units or missing. A differential backup is not looked for on
        /// the week days listed in Notification_postpone_HowLong_HH_MM_DD.
        /// </summary>
        private static void Detect_Backup_Missing(string curTimestamp, string JobID, string JobName, string LogFilePath, string Category, string BackupType, TimeSpan Unit, string UnitName)
        {
            Threshold t = Get_Threshold(JobID, Category);
            if (t == null || !t.Required)
            {
                return;
            }
            DateTime runTime = Get_Run_Time(curTimestamp);
            // Each comma-separated entry of at least three letters is compared case-insensitively
            // with the start of the English day name, so "Sun" and "sunday" both match Sunday.
            // Shorter entries are ignored. The check applies to whichever backup category is
            // passed in.
            foreach (string skipDay in (t.Postpone ?? "").Split(','))
            {
                string day = skipDay.Trim();
                if (day.Length >= 3 && runTime.DayOfWeek.ToString().StartsWith(day, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }
            }
            DataTable last = Query_Repo("select [DBName], max([Last_Backup_Finish_Date]) Last_Backup from [Alert_Backup_History] where [JobID] = @JobID and [Backup_Type] = @Type " +
                "and [CreateDateTime] = (select max([CreateDateTime]) from [Alert_Backup_History] where [JobID] = @JobID) group by [DBName]", "@JobID", JobID, "@Type", BackupType);
            // Names from Parameter1 are matched against the backup history case-insensitively.
            Dictionary<string, DateTime> lastBackup = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
            foreach (DataRow r in last.Rows)
            {
                // A NULL finish date is dropped, so the database counts as having no backup.
                if (r["Last_Backup"] != DBNull.Value) lastBackup[r["DBName"].ToString()] = Convert.ToDateTime(r["Last_Backup"]);
            }
            // The allowed age is Unit times Parameter2, with Parameter2 cut to a whole number
            // (default 1). Example: a full backup with Parameter2 "2" on a run at Monday 08:00
            // gives due = Saturday 08:00. An older backup, or no backup at all, raises an alert.
            DateTime due = runTime.Subtract(TimeSpan.FromTicks(Unit.Ticks * (long)t.Number2(1)));
            foreach (string db in Split_DB_List(t.Parameter1))
            {
                DateTime backupAt;
                bool found = lastBackup.TryGetValue(db, out backupAt);
                // A chosen database missing from the latest history pull raises a "no backup"
                // alert.
                if (!found || backupAt < due)
                {
                    Record_Alert(JobID, JobName, runTime, Category, db, "Critical",
                        "Database " + db + (found ? " last backup (type " + BackupType + ") finished " + backupAt.ToString("yyyy-MM-dd HH:mm") : " has no backup (type " + BackupType + ")") +
                        ", allowed age " + t.Parameter2 + " " + UnitName + ".", runTime, Alert_Repeat_Minutes, LogFilePath);
                }
            }
        }

        private static void Detect_AlwaysOn_Suspended(string curTimestamp, string JobID, string JobName, string LogFilePath, string Reason)
        {
            if (!Is_Threshold_Required(JobID, "AO_SUSPENDED_FROM_REASONS"))
            {
                return;
            }
            DateTime runTime = Get_Run_Time(curTimestamp);
            DataTable suspended = Query_Repo("select [DBName], [CreateDateTime] from [Alert_AlwaysOn_DB_State] where [JobID] = @JobID and [Is_Suspended] = 1 and [Suspend_Reason_Desc] = @Reason " +
                "and [CreateDateTime] = (select max([CreateDateTime]) from [Alert_AlwaysOn_DB_State] where [JobID] = @JobID)", "@JobID", JobID, "@Reason", Reason);
            foreach (DataRow r in suspended.Rows)
            {
                // Each reason is recorded under its own category, "AO_" plus the reason. All
                // reasons share the AO_SUSPENDED_FROM_REASONS setting.
                Record_Alert(JobID, JobName, runTime, "AO_" + Reason, r["DBName"].ToString(), "Critical", "Availability database " + r["DBName"] + " data movement is suspended (" + Reason + ").",
                    Convert.ToDateTime(r["CreateDateTime"]), Alert_Repeat_Minutes, LogFilePath);
            }
        }

        /// <summary>
        /// Error-log lines of the job matching one of the LIKE patterns, newer than the last alert of
        /// the category and inside the threshold's window (Parameter1 minutes, 60 when not a number).
        /// </summary>
        private static void Detect_Error_Log(string curTimestamp, string JobID, string JobName, string LogFilePath, string Category, string ThresholdCategory, string Severity, params string[] Patterns)
        {
            Threshold t = Get_Threshold(JobID, ThresholdCategory);
            if (t == null || !t.Required)
            {
                return;
            }
            List<object> parameters = new List<object>();
            StringBuilder like = new StringBuilder();
            for (int i = 0; i < Patterns.Length; i++)
            {
                // The patterns are passed as parameters @p0, @p1 and so on, and joined with "or",
                // so a line matching any one of them counts.
                like.Append(i == 0 ? "" : " or ").Append("[Descriptions] like @p" + i);
                parameters.Add("@p" + i);
                parameters.Add(Patterns[i]);
            }
            // The category is used as Object_Name, so all matching lines of a category share one
            // object. The window defaults to 60 minutes when Parameter1 is not a number.
            Detect_Events(curTimestamp, JobID, JobName, LogFilePath, Category, Severity, t.Number1(60),
                "select [LogDate] [Event_Time], @Category [Object_Name], [Descriptions] [Details] from [Alert_SQL_Error_Log] where [JobID] = @JobID and (" + like + ")",
                Append(parameters, "@Category", Category).ToArray());
        }

        /// <summary>
        /// Runs an event query (columns Event_Time, Object_Name, Details; parameter @JobID) and records
        /// one alert for the events newer than the category's last alert and inside the window.
        /// </summary>
        private static void Detect_Events(string curTimestamp, string JobID, string JobName, string LogFilePath, string Category, string Severity, double WindowMinutes, string EventSql, params object[] Parameters)
        {
            DateTime runTime = Get_Run_Time(curTimestamp);
            DateTime from = runTime.AddMinutes(-WindowMinutes);
            // The window starts at the later of two times: WindowMinutes before the run, or the
            // Event_DateTime of the category's last alert. Only events strictly after that time
            // are counted, so each event raises at most one alert. Example: window 60, run at
            // 10:00, last alert event at 09:30, events at 09:45, 09:50 and 09:55 give one alert
            // stamped 09:55, and the next run starts after 09:55.
            DateTime lastAlerted = Last_Alert_Event_Time(JobID, Category);
            if (lastAlerted > from)
            {
                from = lastAlerted;
            }
            // The caller's query is wrapped so that one time filter and order apply to any event
            // source. It must return the columns Event_Time, Object_Name and Details.
            DataTable events = Query_Repo("select [Event_Time], [Object_Name], [Details] from (" + EventSql + ") e where [Event_Time] > @From order by [Event_Time]",
                Append(Append(new List<object>(Parameters), "@JobID", JobID), "@From", from).ToArray());
            if (events.Rows.Count == 0)
            {
                return;
            }
            // The rows are ordered by time, so the last row is the newest event. Its time becomes
            // the alert's Event_DateTime and therefore the next run's starting point.
            DataRow latest = events.Rows[events.Rows.Count - 1];
            // A NULL object name falls back to the category, so the alert row always has an
            // object.
            string objectName = latest["Object_Name"] == DBNull.Value ? Category : latest["Object_Name"].ToString();
            Record_Alert(JobID, JobName, runTime, Category, objectName, Severity,
                events.Rows.Count.ToString() + " event(s) since " + from.ToString("yyyy-MM-dd HH:mm:ss") + ", latest at " + Convert.ToDateTime(latest["Event_Time"]).ToString("yyyy-MM-dd HH:mm:ss") + " : " + latest["Details"],
                Convert.ToDateTime(latest["Event_Time"]), 0, LogFilePath);
        }

        private static DateTime Last_Alert_Event_Time(string JobID, string Category)
        {
            object last = Scalar_Repo("select max([Event_DateTime]) from [Alert_Session_Data_Found] where [JobID] = @JobID and [Alert_Category] = @Category", "@JobID", JobID, "@Category", Category);
            return last == null || last == DBNull.Value ? DateTime.MinValue : Convert.ToDateTime(last);
        }

        /// <summary>
        /// Records one alert in Alert_Session_Data_Found and mails it, unless RepeatAfterMinutes > 0
        /// and the same job, category and object already has an undismissed alert that recent.
        /// </summary>
        private static bool Record_Alert(string JobID, string JobName, DateTime runTime, string Category, string ObjectName, string Severity, string Message, DateTime EventTime, int RepeatAfterMinutes, string LogFilePath)
        {
            // A RepeatAfterMinutes of 0 skips this check. Event detectors pass 0 because
            // Detect_Events already limits them to new events.
            if (RepeatAfterMinutes > 0)
            {
                // Only undismissed alerts of the same job, category and object pulled within the
                // last RepeatAfterMinutes suppress a new one. Dismissing an alert lets the
                // condition alert again on the next run.
                object recent = Scalar_Repo("select count(*) from [Alert_Session_Data_Found] where [JobID] = @JobID and [Alert_Category] = @Category and [Object_Name] = @Object " +
                    "and isnull([Dismiss], 0) = 0 and [DataPulledAtDateTime] > @Since", "@JobID", JobID, "@Category", Category, "@Object", ObjectName, "@Since", runTime.AddMinutes(-RepeatAfterMinutes));
                if (Convert.ToInt32(recent) > 0)
                {
                    return false;
                }
            }

            bool emailSent = Send_Alert_Email(JobID, JobName, Category, Severity, ObjectName, Message, LogFilePath);
            // The mail is attempted before the row is written so that Email_Sent records the
            // outcome. A failed or skipped mail still records the alert.
            Exec_Repo("insert into [Alert_Session_Data_Found] ([JobID], [DataPulledAtDateTime], [Dismiss], [Alert_Category], [Object_Name], [Severity], [Alert_Msg], [Event_DateTime], [Email_Sent]) " +
                "values (@JobID, @DataPulledAtDateTime, 0, @Category, @Object, @Severity, @Msg, @EventTime, @EmailSent)",
                "@JobID", JobID, "@DataPulledAtDateTime", runTime, "@Category", Category, "@Object", ObjectName, "@Severity", Severity, "@Msg", Message, "@EventTime", EventTime, "@EmailSent", emailSent);
            LogWriter.LogWrite("\r \n" + DateTime.Now.ToString() + " Alert " + Category + " (" + Severity + ") on " + ObjectName + " : " + Message, LogFilePath);
            return true;
        }

        /// <summary>
        /// Mails an alert to the job's recipients (AlertMe, else JobMaster) when the job's SendEmailOn
        /// is 0 (on failure) or 2 (always) and a mail route is set; false when no mail was handed to
        /// the mail route.
        /// </summary>
        private static bool Send_Alert_Email(string JobID, string JobName, string Category, string Severity, string ObjectName, string Message, string LogFilePath)
        {
            // Recipients come from AlertMe unless that value is empty, and then from JobMaster.
            // SendEmailOn comes from AlertMe unless it is NULL. A job without an AlertMe row gets
            // no mail.
            DataTable job = Query_Repo("select top 1 A.[ServerAddress], coalesce(nullif(A.[JobExecutionStatusEmailRecepient], ''), J.[JobExecutionStatusEmailRecepient]) Recipients, coalesce(A.[SendEmailOn], J.[SendEmailOn]) SendEmailOn " +
                "from [AlertMe] A inner join [JobMaster] J on J.[JobID] = A.[JobID] where A.[JobID] = @JobID", "@JobID", JobID);
            // No job row, or no recipients, means no mail is sent.
            if (job.Rows.Count == 0 || job.Rows[0]["Recipients"].ToString().Trim() == "")
            {
                return false;
            }
            string sendOn = job.Rows[0]["SendEmailOn"].ToString();
            // Only SendEmailOn 0 and 2 send mail. Any other value, including empty, returns false.
            if (sendOn != "0" && sendOn != "2")
            {
                return false;
            }
            // SendEmail does nothing for a route other than these (Settings stores 'none' when no mail route is chosen).
            string route = new GetEmailCredential().GetSMTPServerSetting("DEFAULT_OR_PUBLIC");
            if (route != "PUBLIC" && route != "DBMAIL" && route != "DEFAULT")
            {
                LogWriter.LogWrite("\r \n" + DateTime.Now.ToString() + " Alert " + Category + " not mailed : no mail route is set (EMAILSETTING DEFAULT_OR_PUBLIC = '" + route + "').", LogFilePath);
                return false;
            }
            try
            {
                // This Globals field is cleared so that this mail goes out without any file name
                // left behind by an earlier mail.
                Globals.Email_File_NameToAttached = "";
                string server = job.Rows[0]["ServerAddress"].ToString();
                // Every piece of text that comes from the server, the message or the job name is
                // HTML-encoded before it goes into the mail body.
                string body = DomainServerMonitoringSQLiteWinRM_W.Globals.HTML_Email_Start_CSS_Style + "<div class=\"header\">SQL Planner alert - " + System.Web.HttpUtility.HtmlEncode(server) + "</div><div class=\"content\">" +
                    "<p>" + System.Web.HttpUtility.HtmlEncode(Severity + " alert " + Category + " on " + ObjectName) + "</p><p>" + System.Web.HttpUtility.HtmlEncode(Message) + "</p>" +
                    "<p>Job : " + System.Web.HttpUtility.HtmlEncode(JobName) + "</p></div>" + DomainServerMonitoringSQLiteWinRM_W.Globals.HTML_Email_End_CSS_Style;
                SendEmailToClient.SendEmail(job.Rows[0]["Recipients"].ToString(), "SQL Planner " + Severity + " Alert - " + Category + " on " + server, body);
                return true;
            }
            catch (Exception ex)
            {
                LogWriter.LogWrite("\r \n" + DateTime.Now.ToString() + " Alert e-mail " + Category + " could not be sent : " + ex.Message, LogFilePath);
                // A mail failure is logged and reported as not sent. The alert is still recorded.
                return false;
            }
        }

        #endregion

        #region thresholds, pull intervals and data access

        private sealed class Threshold
        {
            public bool Required;
            public string Parameter1;
            public string Parameter2;
            public string Postpone;

            public double Number1(double whenNotANumber) { return To_Number(Parameter1, whenNotANumber); }
            public double Number2(double whenNotANumber) { return To_Number(Parameter2, whenNotANumber); }

            private static double To_Number(string value, double whenNotANumber)
            {
                double number;
                // The invariant culture makes "2.5" parse the same on every machine. A value that
                // does not parse, such as "2,5", gives the fallback.
                return double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out number) ? number : whenNotANumber;
            }
        }

        private static Threshold Get_Threshold(string JobID, string Category)
        {
            DataTable t = Query_Repo("select top 1 [ThresholdRequired], [Parameter1], [Parameter2], [Notification_postpone_HowLong_HH_MM_DD] from [AlertMe_Threshold_Definition] where [JobID] = @JobID and [CategoryName] = @Category",
                "@JobID", JobID, "@Category", Category);
            if (t.Rows.Count == 0)
            {
                return null;
            }
            // A NULL ThresholdRequired counts as not required. NULL parameters become empty
            // strings, which fail To_Number and so take each caller's default.
            return new Threshold
            {
                Required = t.Rows[0][0] != DBNull.Value && Convert.ToBoolean(t.Rows[0][0]),
                Parameter1 = t.Rows[0][1].ToString(),
                Parameter2 = t.Rows[0][2].ToString(),
                Postpone = t.Rows[0][3].ToString()
            };
        }

        private static bool Is_Threshold_Required(string JobID, string Category)
        {
            Threshold t = Get_Threshold(JobID, Category);
            return t != null && t.Required;
        }

        /// <summary>"[db1],[db2]" (CreateAlert's list of chosen databases) as names.</summary>
        private static List<string> Split_DB_List(string Parameter)
        {
            List<string> names = new List<string>();
            foreach (string part in (Parameter ?? "").Split(','))
            {
                string name = part.Trim();
                // Example: "[Sales], [HR]" becomes Sales and HR.
                if (name.StartsWith("[") && name.EndsWith("]")) name = name.Substring(1, name.Length - 2);
                // Empty entries and the placeholders DB_NameList and NOT_REQUIRED are never taken
                // as database names.
                if (name.Length > 0 && name != "DB_NameList" && name != "NOT_REQUIRED") names.Add(name);
            }
            return names;
        }

        /// <summary>True when the category's data is due (PullData_Interval_Hour elapsed since PullData_LastPullDateTime).</summary>
        private static bool Is_Pull_Due(string JobID, string Category, DateTime runTime)
        {
            DataTable t = Query_Repo("select top 1 [PullData_Interval_Hour], [PullData_LastPullDateTime] from [AlertMe_Threshold_Definition] where [JobID] = @JobID and [CategoryName] = @Category",
                "@JobID", JobID, "@Category", Category);
            // The step is due when there is no row, an empty or non-positive interval, or no
            // earlier pull.
            if (t.Rows.Count == 0 || t.Rows[0][0] == DBNull.Value || Convert.ToInt32(t.Rows[0][0]) <= 0 || t.Rows[0][1] == DBNull.Value)
            {
                return true;
            }
            // Example: an interval of 6 hours with the last pull at 02:00 makes the step due at
            // 08:00 or later. The step is always due when there is no row, when the interval is
            // empty or at most 0, or when there has never been a pull.
            return Convert.ToDateTime(t.Rows[0][1]).AddHours(Convert.ToInt32(t.Rows[0][0])) <= runTime;
        }

        private static void Mark_Pulled(string JobID, string Category, DateTime runTime)
        {
            Exec_Repo("update [AlertMe_Threshold_Definition] set [PullData_LastPullDateTime] = @Pulled where [JobID] = @JobID and [CategoryName] = @Category",
                "@Pulled", runTime, "@JobID", JobID, "@Category", Category);
        }

        private static void Run_Step(string Step, string LogFilePath, Action Work)
        {
            try
            {
                // A failing step is logged and does not stop the steps after it.
                Work();
            }
            catch (Exception ex)
            {
                LogWriter.LogWrite("\r \n" + DateTime.Now.ToString() + " Data collection " + Step + " failed : " + ex.Message, LogFilePath);
            }
        }

        private static void Run_Due_Step(string JobID, string Category, DateTime runTime, string LogFilePath, Action Work)
        {
            // The due check runs inside the step's try, so a repository error is logged like a
            // collection error.
            Run_Step(Category, LogFilePath, () =>
            {
                if (Is_Pull_Due(JobID, Category, runTime))
                {
                    Work();
                    // The pull is stamped only after Work returns. A step that throws stays due
                    // and is retried on the next run. If the category has no
                    // AlertMe_Threshold_Definition row, the stamp updates nothing, and Is_Pull_Due
                    // keeps returning true.
                    Mark_Pulled(JobID, Category, runTime);
                }
            });
        }

        /// <summary>The run's timestamp ("yyyy/MM/dd HH:mm:ss.fff", as the console program passes it).</summary>
        private static DateTime Get_Run_Time(string curTimestamp)
        {
            DateTime runTime;
            // A timestamp that does not match the format falls back to the clock.
            return DateTime.TryParseExact(curTimestamp, "yyyy/MM/dd HH:mm:ss.fff", CultureInfo.InvariantCulture, DateTimeStyles.None, out runTime) ? runTime : DateTime.Now;
        }

        private static double Delta(DataRow latest, DataRow previous, string Column)
        {
            double now = Convert.ToDouble(latest[Column]);
            // With no earlier pull for the file, the cumulative value is used, so the first pull
            // measures the average since SQL Server started.
            if (previous == null) return now;
            double before = Convert.ToDouble(previous[Column]);
            // The counters start again from zero when SQL Server restarts.
            return now >= before ? now - before : now;
        }

        private static DataTable New_Table(params string[] Columns)
        {
            DataTable table = new DataTable();
            foreach (string column in Columns)
            {
                table.Columns.Add(column);
                // Columns added by name default to string. Setting them to object keeps each
                // value's own type and lets DBNull through.
                table.Columns[column].DataType = typeof(object);
            }
            return table;
        }

        private static List<object> Append(List<object> Parameters, string Name, object Value)
        {
            Parameters.Add(Name);
            Parameters.Add(Value);
            return Parameters;
        }

        private static void Add_Parameters(SqlCommand cmd, object[] NameValuePairs)
        {
            // The arguments are read as name, value pairs. A trailing name without a value is
            // ignored.
            for (int i = 0; i + 1 < NameValuePairs.Length; i += 2)
            {
                // A null value is replaced by DBNull.Value, because AddWithValue with a null
                // leaves the parameter without a value.
                cmd.Parameters.AddWithValue((string)NameValuePairs[i], NameValuePairs[i + 1] ?? DBNull.Value);
            }
        }

        private static DataTable Query_Target(string TargetConnectionString, string Sql, params object[] NameValuePairs)
        {
            using (SqlConnection conn = new SqlConnection(TargetConnectionString))
            using (SqlCommand cmd = new SqlCommand(Sql, conn))
            {
                // Catalog and DMV reads of a busy server can take longer than the default 30
                // seconds. Scalar_Repo and Exec_Repo keep the default.
                cmd.CommandTimeout = 120;
                Add_Parameters(cmd, NameValuePairs);
                DataTable result = new DataTable();
                using (SqlDataAdapter adapter = new SqlDataAdapter(cmd))
                {
                    adapter.Fill(result);
                }
                return result;
            }
        }

        private static DataTable Query_Repo(string Sql, params object[] NameValuePairs)
        {
            return Query_Target(RepositoryConnectionString, Sql, NameValuePairs);
        }

        private static object Scalar_Repo(string Sql, params object[] NameValuePairs)
        {
            using (SqlConnection conn = new SqlConnection(RepositoryConnectionString))
            using (SqlCommand cmd = new SqlCommand(Sql, conn))
            {
                Add_Parameters(cmd, NameValuePairs);
                conn.Open();
                return cmd.ExecuteScalar();
            }
        }

        private static int Exec_Repo(string Sql, params object[] NameValuePairs)
        {
            using (SqlConnection conn = new SqlConnection(RepositoryConnectionString))
            using (SqlCommand cmd = new SqlCommand(Sql, conn))
            {
                Add_Parameters(cmd, NameValuePairs);
                conn.Open();
                return cmd.ExecuteNonQuery();
            }
        }

        #endregion
    }
}
