/*
 * Creates, deletes, enables, disables and stops Windows scheduled tasks through schtasks.exe, and
 * keeps a record of schedules in the ScheduleDetailMaster table. Each schtasks method removes
 * double quotes from its inputs, builds an argument string and starts schtasks with the runas verb
 * through the shell. None of them waits for schtasks or reads its exit code, so only a failure to
 * start the process is seen. The existence check queries the Task Scheduler managed library
 * instead of schtasks. The three database methods each open their own connection from the same
 * configured connection string and run one parameterized insert, update or delete.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32.TaskScheduler;
using System.Data.SqlClient;
using System.Data;
using System.Configuration;
namespace MySQLBackupWebApp
{
    public static class SchedulerCommand
    {
        static string m_exePath = string.Empty;

        /// <summary>
        /// Removes every double quote, so a value cannot close the quotes the command builders put
        /// around task names and paths. A null value comes back as null.
        /// </summary>
        private static string StripQuotes(string value)
        {
            return value == null ? null : value.Replace("\"", string.Empty);
        }

        /// <summary>
        /// Removes quotes and all whitespace from fields where schtasks expects a single token. For
        /// example, "09 : 30" (with its quotes) becomes 09:30.
        /// </summary>
        private static string StripQuotesAndWhitespace(string value)
        {
            return value == null ? null : new string(StripQuotes(value).Where(c => !char.IsWhiteSpace(c)).ToArray());
        }

        /// <summary>
        /// ScheduleSelection_1_daily_week must be ONCE, DAILY or WEEKLY, and
        /// RecurOnceAtOrRepeatTaskAtEveryMinute must be ONCE or REPEAT. For DAILY and WEEKLY, any
        /// other repeat value builds no command and starts nothing; the ONCE schedule ignores the
        /// repeat value. Every task is created to run as SYSTEM.
        /// </summary>
        public static void Schedule_CreateJob(string ScheduledJobName, string ApplicationFullPathName, string ApplicationArg, string StartDate, string StartTime, string ScheduleSelection_1_daily_week, string RecurOnceAtOrRepeatTaskAtEveryMinute, string DaysNames, string RecurAtEveryNWeek, string SelectedHourTimeValue, string RecurAtEveryNDay)
        {
            try
            {
                ScheduledJobName = StripQuotes(ScheduledJobName);
                ApplicationFullPathName = StripQuotes(ApplicationFullPathName);
                ApplicationArg = StripQuotes(ApplicationArg);
                StartTime = StripQuotesAndWhitespace(StartTime);
                // schtasks /sd takes the short date's order with "/" between the parts.
                StartDate = StripQuotesAndWhitespace(StartDate?.Replace(System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.DateSeparator, "/"));
                DaysNames = StripQuotesAndWhitespace(DaysNames);
                RecurAtEveryNWeek = StripQuotesAndWhitespace(RecurAtEveryNWeek);
                SelectedHourTimeValue = StripQuotesAndWhitespace(SelectedHourTimeValue);
                RecurAtEveryNDay = StripQuotesAndWhitespace(RecurAtEveryNDay);

                string cmd_str = String.Empty;
                // SelectedHourTimeValue must be non-null even when no repeat is asked for, because
                // IndexOf is called on it unconditionally; null raises an exception, which the
                // outer catch rethrows.
                int hr_min_separating_index = SelectedHourTimeValue.IndexOf(":");
                int hr_index_starting = 0;
                string stHouronly = String.Empty;
                string stMinonly = String.Empty;
                string repeatBasedonMinute = String.Empty;
                // For REPEAT, the hh:mm value becomes a whole-minute interval. "01:30" splits into
                // "01" and "30", giving 1*60+30 = 90. A value with no colon makes IndexOf return
                // -1, and Substring(0, -1) throws.
                if(RecurOnceAtOrRepeatTaskAtEveryMinute == "REPEAT")
                {
                    stHouronly = SelectedHourTimeValue.Substring(hr_index_starting, hr_min_separating_index);
                    stMinonly = SelectedHourTimeValue.Substring(hr_min_separating_index + 1);
                    // A "00" hour is turned into "0" so the branch below uses the minute text as
                    // it is. For example, "00:05" gives "05", keeping the leading zero.
                    if(stHouronly=="00")
                    {
                        stHouronly = "0";
                    }

                    if (stHouronly != "0")
                    {
                        repeatBasedonMinute = ((Int32.Parse(stHouronly) * 60) + Int32.Parse(stMinonly)).ToString();                        
                    }
                    else
                        repeatBasedonMinute = stMinonly;
                }
                // ONCE schedule: one run at StartTime, with /sd added only when a start date was
                // given. In /tr, the program path is wrapped in escaped quotes and ApplicationArg
                // follows the closing quote directly, so the argument needs its own leading space.
                // For example, C:\a.exe with " -x" gives "\"C:\a.exe\" -x".
                if (ScheduleSelection_1_daily_week == "ONCE")
                {
                    cmd_str = "/create /sc once /ru SYSTEM /st " + StartTime.ToString() + (string.IsNullOrEmpty(StartDate) ? string.Empty : " /sd " + StartDate)
                    + " /tn " + "\"" + ScheduledJobName.ToString() + "\"" + " /tr " + "\"\\\"" + ApplicationFullPathName.ToString() + "\\\"" + ApplicationArg.ToString() + "\"";

                    Process proc = new Process();
                    proc.StartInfo.UseShellExecute = true;
                    proc.StartInfo.FileName = "schtasks.exe";
                    proc.StartInfo.Verb = "runas";
                    proc.StartInfo.Arguments = cmd_str;
                    proc.StartInfo.CreateNoWindow = true;
                    try
                    {
                        proc.Start();
                    }
                    catch (Win32Exception e)
                    {
                        // Only native error code 1223 is rethrown. Any other Win32Exception from
                        // starting the process is swallowed, and the method returns as if the task
                        // had been created.
                        if (e.NativeErrorCode == 1223)
                        {
                            throw e;
                        }
                    }

                }
                else if (ScheduleSelection_1_daily_week == "DAILY")
                {
                    // DAILY with ONCE: /mo runs the task every RecurAtEveryNDay days at StartTime.
                    // StartDate is not passed, so schtasks picks its own start date.
                    if (RecurOnceAtOrRepeatTaskAtEveryMinute == "ONCE")
                    {

                        //Create a new task
                        cmd_str = "/create /sc daily /ru SYSTEM /mo " + RecurAtEveryNDay.ToString() + " /st " + StartTime.ToString()
                       + " /tn " + "\"" + ScheduledJobName.ToString() + "\"" + " /tr " + "\"\\\"" + ApplicationFullPathName.ToString() + "\\\"" + ApplicationArg.ToString() + "\"";

                        Process proc = new Process();
                        proc.StartInfo.UseShellExecute = true;
                        proc.StartInfo.FileName = "schtasks.exe";
                        proc.StartInfo.Verb = "runas";
                        proc.StartInfo.Arguments = cmd_str;
                        proc.StartInfo.CreateNoWindow = true;
                        try
                        {
                            proc.Start();
                        }
                        catch (Win32Exception e)
                        {
                            if (e.NativeErrorCode == 1223)
                            {
                                throw e;
                            }
                        }
                    }
                    else if (RecurOnceAtOrRepeatTaskAtEveryMinute == "REPEAT")
                    {
                        //Create a new task
                        cmd_str = "/create /sc minute /ru SYSTEM " + "/mo " + repeatBasedonMinute.ToString() + " /st " + StartTime.ToString()
                       + " /tn " + "\"" + ScheduledJobName.ToString() + "\"" + " /tr " + "\"\\\"" + ApplicationFullPathName.ToString() + "\\\"" + ApplicationArg.ToString() + "\"";

                        // DAILY with REPEAT uses a minute schedule whose /mo is the computed
                        // interval, for example 90 for "01:30". The task then repeats every 90
                        // minutes from StartTime, and RecurAtEveryNDay is not used.
                        Process proc = new Process();
                        proc.StartInfo.UseShellExecute = true;
                        proc.StartInfo.FileName = "schtasks.exe";
                        proc.StartInfo.Verb = "runas";
                        proc.StartInfo.Arguments = cmd_str;
                        proc.StartInfo.CreateNoWindow = true;
                        try
                        {
                            proc.Start();
                        }
                        catch (Win32Exception e)
                        {
                            if (e.NativeErrorCode == 1223)
                            {
                                throw e;
                            }
                        }
                    }
                }
                else if (ScheduleSelection_1_daily_week == "WEEKLY")
                {

                    // WEEKLY with ONCE: runs every RecurAtEveryNWeek weeks on the listed days at
                    // StartTime. Whitespace was stripped from DaysNames, so "MON, WED" reaches
                    // schtasks as MON,WED.
                    if (RecurOnceAtOrRepeatTaskAtEveryMinute == "ONCE")
                    {
                        //Create a new task
                        cmd_str = "/create /sc weekly /ru SYSTEM /mo " + RecurAtEveryNWeek.ToString() + " /d " + DaysNames.ToString() + " /st " + StartTime.ToString()
                        + " /tn " + "\"" + ScheduledJobName.ToString() + "\"" + " /tr " + "\"\\\"" + ApplicationFullPathName.ToString() + "\\\"" + ApplicationArg.ToString() + "\"";


                        Process proc = new Process();
                        proc.StartInfo.UseShellExecute = true;
                        proc.StartInfo.FileName = "schtasks.exe";
                        proc.StartInfo.Verb = "runas";
                        proc.StartInfo.Arguments = cmd_str;
                        proc.StartInfo.CreateNoWindow = true;
                        try
                        {
                            proc.Start();
                        }
                        catch (Win32Exception e)
                        {
                            if (e.NativeErrorCode == 1223)
                            {
                                throw e;
                            }
                        }
                    }
                    else if (RecurOnceAtOrRepeatTaskAtEveryMinute == "REPEAT")
                    {

                        //Create a new task
                        cmd_str = "/create /sc weekly /ru SYSTEM /mo " + RecurAtEveryNWeek.ToString() + " /d " + DaysNames.ToString() + " /st " + StartTime.ToString()
                        + " /ri " + repeatBasedonMinute.ToString() + " /du 24:00" + " /tn " + "\"" + ScheduledJobName.ToString() + "\"" + " /tr " + "\"\\\"" + ApplicationFullPathName.ToString() + "\\\"" + ApplicationArg.ToString() + "\"";

                        // WEEKLY with REPEAT adds /ri with the minute interval and a /du of 24:00.
                        // On each listed day, the task repeats at that interval for a full day
                        // from StartTime.
                        Process proc = new Process();
                        proc.StartInfo.UseShellExecute = true;
                        proc.StartInfo.FileName = "schtasks.exe";
                        proc.StartInfo.Verb = "runas";
                        proc.StartInfo.Arguments = cmd_str;
                        proc.StartInfo.CreateNoWindow = true;
                        try
                        {
                            proc.Start();
                        }
                        catch (Win32Exception e)
                        {
                            if (e.NativeErrorCode == 1223)
                            {
                                throw e;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
              
                throw ex;
           
            }
        }

        /// <summary>
        /// Deletes the named task with /f so schtasks does not ask for confirmation. Unlike
        /// Schedule_CreateJob, every Win32Exception is rethrown here; for code 1223 a message box
        /// is shown first.
        /// </summary>
        public static void Schedule_DeleteJob(string ScheduledJobName)
        {
            ScheduledJobName = StripQuotes(ScheduledJobName);
            string cmd_str = String.Empty;
            cmd_str = "/delete"
            + " /tn " + "\"" + ScheduledJobName.ToString() + "\"" + " /f";

            Process proc = new Process();
            proc.StartInfo.UseShellExecute = true;
            proc.StartInfo.FileName = "schtasks.exe";
            proc.StartInfo.Verb = "runas";//Gives admin perm while executing this file .
            proc.StartInfo.Arguments = cmd_str;
            proc.StartInfo.CreateNoWindow = true;
            try
            {
                proc.Start();
            }
            catch (Win32Exception e)
            {
                if (e.NativeErrorCode == 1223)
                {
                    MessageBox.Show("System could not delete schedule this job since it was not given sufficient Admin permission.");
                }
                throw e;
            }
        }
        /// <summary>
        /// Returns "Y" or "N" after checking RootFolder.AllTasks for a task whose Name exactly
        /// equals jobName, case-sensitively and without the quote stripping the other methods
        /// apply. The "UNKNOWN" default is returned only if TaskService throws, and then the
        /// exception propagates instead.
        /// </summary>
        public static string Find_ScheduleJobNameinWinTaskSched_Exists(string jobName)
        {
            string task_exists = "UNKNOWN";
            using (TaskService ts = new TaskService())
            {
                bool taskExists = ts.RootFolder.AllTasks.Any(t => t.Name == jobName);
                if (!taskExists)
                {
                    task_exists = "N";
                }
                else
                    task_exists = "Y";
            }
            return task_exists;
        }
        /// <summary>
        /// Turns an existing task on through schtasks /change. As in the delete method, any
        /// Win32Exception is rethrown, with a message box first for code 1223.
        /// </summary>
        public static void Schedule_EnableJob(string ScheduledJobName)
        {
            ScheduledJobName = StripQuotes(ScheduledJobName);
            string cmd_str = String.Empty;
            cmd_str = "/change /ENABLE /tn " + "\"" + ScheduledJobName.ToString() + "\"";


            Process proc = new Process();
            proc.StartInfo.UseShellExecute = true;
            proc.StartInfo.FileName = "schtasks.exe";
            proc.StartInfo.Verb = "runas";
            proc.StartInfo.Arguments = cmd_str;
            proc.StartInfo.CreateNoWindow = true;
            try
            {
                proc.Start();
            }
            catch (Win32Exception e)
            {
                if (e.NativeErrorCode == 1223)
                {
                    MessageBox.Show("System could not schedule this job since it was not given sufficient Admin permission.");
                }
                throw e;
            }
        }

        /// <summary>
        /// Same as Schedule_EnableJob but with /DISABLE, and it shows the same message text on code
        /// 1223.
        /// </summary>
        public static void Schedule_DisableJob(string ScheduledJobName)
        {
            ScheduledJobName = StripQuotes(ScheduledJobName);
            string cmd_str = String.Empty;
            cmd_str = "/change /DISABLE /tn " + "\"" + ScheduledJobName.ToString() + "\"";

            Process proc = new Process();
            proc.StartInfo.UseShellExecute = true;
            proc.StartInfo.FileName = "schtasks.exe";
            proc.StartInfo.Verb = "runas";//Gives admin perm while executing this file .
            proc.StartInfo.Arguments = cmd_str;
            proc.StartInfo.CreateNoWindow = true;
            try
            {
                proc.Start();
            }
            catch (Win32Exception e)
            {
                if (e.NativeErrorCode == 1223)
                {
                    MessageBox.Show("System could not schedule this job since it was not given sufficient Admin permission.");
                }
                throw e;
            }
        }

        /// <summary>
        /// Ends the task's current run through schtasks /end. The task definition stays in place.
        /// </summary>
        public static void Schedule_StopRunningJob(string ScheduledJobName)
        {
            ScheduledJobName = StripQuotes(ScheduledJobName);
            string cmd_str = String.Empty;
            cmd_str = "/end /tn " + "\"" + ScheduledJobName.ToString() + "\" /f";

            Process proc = new Process();
            proc.StartInfo.UseShellExecute = true;
            proc.StartInfo.FileName = "schtasks.exe";
            proc.StartInfo.Verb = "runas";//Gives admin perm while executing this file .
            proc.StartInfo.Arguments = cmd_str;
            proc.StartInfo.CreateNoWindow = true;
            try
            {
                proc.Start();
            }
            catch (Win32Exception e)
            {
                if (e.NativeErrorCode == 1223)
                {
                    MessageBox.Show("System could not schedule this job since it was not given sufficient Admin permission.");
                }
                throw e;
            }
        }
        /// <summary>
        /// Inserts one schedule row. Every value goes through a parameter, and
        /// ScheduleStartDateTime is passed as a DateTime, so no date string formatting is involved.
        /// A duplicate key or other database error reaches the caller after the finally block has
        /// closed the connection.
        /// </summary>
        public static void Schedule_InsertJobDetailsInCE_DB(string ScheduleID, string JobID, string ScheduleName, DateTime ScheduleStartDateTime, string Sch_Description, string Frequency)
        {
            SqlConnection DBConn = new SqlConnection(ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString);
            try
            {

                // The connection was just created, so this check always finds it closed and opens
                // it.
                if (DBConn.State == ConnectionState.Closed)
                    DBConn.Open();

                using (SqlCommand DBCmd = new SqlCommand("INSERT INTO " + "[" + "ScheduleDetailMaster" + "]"
                + "([ScheduleID],[JobID],[ScheduleName],[ScheduleStartDateTime],[Sch_Description],[Frequency])"
                + " VALUES(" + "@ScheduleID"
                + "," + "@JobID"
                + "," + "@ScheduleName"
                + "," + "@ScheduleStartDateTime"
                + "," + "@Sch_Description"
                + "," + "@Frequency" + ")", DBConn))
                {
                    DBCmd.Parameters.AddWithValue("@ScheduleID", ScheduleID);
                    DBCmd.Parameters.AddWithValue("@JobID", JobID);
                    DBCmd.Parameters.AddWithValue("@ScheduleName", ScheduleName);
                    DBCmd.Parameters.AddWithValue("@ScheduleStartDateTime", ScheduleStartDateTime);
                    DBCmd.Parameters.AddWithValue("@Sch_Description", Sch_Description);
                    DBCmd.Parameters.AddWithValue("@Frequency", Frequency);
                    DBCmd.CommandType = CommandType.Text;

                    DBCmd.ExecuteNonQuery();
                    DBCmd.Dispose();
                }
            }
            catch (Exception ex)
            {
               
                throw ex;
              
            }
            finally
            {
                if (DBConn.State == ConnectionState.Open)
                {
                    DBConn.Close();
                    DBConn.Dispose();
                }
            }
        }

        /// <summary>
        /// Changes the description, frequency and name of the row matching both ScheduleID and
        /// JobID. The start time is left as it is, and if no row matches, zero rows change without
        /// an error.
        /// </summary>
        public static void Schedule_UpdateJobDetailsInCE_DB(string ScheduleID, string JobID, string Sch_Description, string Frequency, string ScheduledJobName)
        {
            SqlConnection DBConn = new SqlConnection(ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString);
            try
            {

                if (DBConn.State == ConnectionState.Closed)
                    DBConn.Open();

                // Parameter @ScheduledJobName fills the ScheduleName column; the parameter name
                // and column name differ.
                using (SqlCommand DBCmd = new SqlCommand("Update " + "[" + "ScheduleDetailMaster" + "]"
                + " set Sch_Description = " + "@Sch_Description"
                + "," + "[Frequency]" + " = " + "@Frequency"
                + "," + "ScheduleName" + " = " + "@ScheduledJobName"
                + " where " + "[ScheduleID]" + " = " + "@ScheduleID"
                + " and " + "[JobID]" + " = " + "@JobID" + " ", DBConn))
                {
                    DBCmd.Parameters.AddWithValue("@ScheduleID", ScheduleID);
                    DBCmd.Parameters.AddWithValue("@JobID", JobID);
                    DBCmd.Parameters.AddWithValue("@Sch_Description", Sch_Description);
                    DBCmd.Parameters.AddWithValue("@Frequency", Frequency);
                    DBCmd.Parameters.AddWithValue("@ScheduledJobName", ScheduledJobName);
                    DBCmd.CommandType = CommandType.Text;

                    DBCmd.ExecuteNonQuery();
                    DBCmd.Dispose();
                }
            }
            catch (Exception ex)
            {
               
                throw ex;
              

            }
            finally
            {
                if (DBConn.State == ConnectionState.Open)
                {
                    DBConn.Close();
                    DBConn.Dispose();
                }
            }
        }

        /// <summary>
        /// When ScheduleID is null or empty, nothing happens and no connection is opened.
        /// Otherwise, every row with that ScheduleID is deleted, whatever its JobID.
        /// </summary>
        public static void Schedule_DeleteJobDetailsInCE_DB(string ScheduleID)
        {
            if (ScheduleID != "" && ScheduleID != null)
            {
                SqlConnection DBConn = new SqlConnection(ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString);
                try
                {

                    if (DBConn.State == ConnectionState.Closed)
                        DBConn.Open();



                    // The WHERE keyword is joined straight to the bracketed column name; SQL
                    // Server still parses it, because the opening bracket ends the keyword.
                    using (SqlCommand DBCmd = new SqlCommand("delete from " + "[" + "ScheduleDetailMaster" + "]"
                     + " where" + "[" + "ScheduleID" + "]" + " = " + "@ScheduleID" + " ; " + " ", DBConn))
                    {
                        DBCmd.Parameters.AddWithValue("@ScheduleID", ScheduleID);

                        DBCmd.CommandType = CommandType.Text;

                        DBCmd.ExecuteNonQuery();
                        DBCmd.Dispose();
                    }
                }
                catch (Exception ex)
                {
                 
                    throw ex;
                 
                }
                finally
                {
                    // Close and Dispose run only when the connection is open, which covers both
                    // the success path and a failure in the command after Open.
                    if (DBConn.State == ConnectionState.Open)
                    {
                        DBConn.Close();
                        DBConn.Dispose();
                    }
                }
            }
        }
    }

}
