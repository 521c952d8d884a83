using System;
using System.Reflection;
using MySQLBackupWebApp;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The classes that the three parts share by name, through the first commit's code they join.
    /// </summary>
    [Collection("sql")]
    public class SharedClassesTests
    {
        private readonly SqlServerFixture db;

        public SharedClassesTests(SqlServerFixture db)
        {
            this.db = db;
        }

        [Fact]
        public void UpdateJobStatus_sets_the_status_and_the_last_run_only_when_asked()
        {
            // A new JobID per test keeps its rows apart from those of other tests in the "sql"
            // collection, which all share one database.
            string jobId = Guid.NewGuid().ToString();
            db.Exec("insert into JobMaster (JobID, JobName, JobType) values (@id, 'status job', 1)", "@id", jobId);

            LogWriter.UpdateJobStatus(jobId, "Running in background..");
            Assert.Equal("Running in background..", db.Exec("select JobRunningStatus from JobMaster where JobID = @id", "@id", jobId));
            // Without the third argument LastRunDateTime stays NULL, which ExecuteScalar returns
            // as DBNull.Value.
            Assert.Equal(DBNull.Value, db.Exec("select LastRunDateTime from JobMaster where JobID = @id", "@id", jobId));

            LogWriter.UpdateJobStatus(jobId, "Idle", "1");
            Assert.Equal("Idle", db.Exec("select JobRunningStatus from JobMaster where JobID = @id", "@id", jobId));
            Assert.IsType<DateTime>(db.Exec("select LastRunDateTime from JobMaster where JobID = @id", "@id", jobId));
        }

        [Fact]
        public void JobLog_row_is_inserted_then_appended_and_counted_for_the_email_limit()
        {
            string jobId = Guid.NewGuid().ToString(), logId = Guid.NewGuid().ToString(), logName = "c_App_BackupLog_" + jobId + ".txt";
            // Both calls use the same logId, so the second updates this row instead of adding one.
            // It also takes the new success flag and appends its text after "--> ".
            LogWriter.InsertLog_In_CE_JobLog(logId, jobId, logName, "backup started", DateTime.Now, DateTime.Now, true, "", "", "/tmp/x.txt");
            LogWriter.InsertLog_In_CE_JobLog(logId, jobId, logName, "backup failed", DateTime.Now, DateTime.Now, false, "", "", "/tmp/x.txt", "1", "DBCC output");

            Assert.Equal(1, db.Exec("select count(*) from JobLog where JobID = @id", "@id", jobId));
            Assert.Equal(false, db.Exec("select JobExecutionSuccessOrFail from JobLog where JobID = @id", "@id", jobId));
            string description = (string)db.Exec("select LogDescription from JobLog where JobID = @id", "@id", jobId);
            Assert.StartsWith("backup started", description);
            Assert.EndsWith("--> backup failed", description);
            Assert.EndsWith("DBCC output", (string)db.Exec("select Additional_Msg from JobLog where JobID = @id", "@id", jobId));

            // The log name carries the JobID, so this count sees only the row written above.
            Assert.Equal(1, EmailSentCounterValidation.EmailSentCounter(logName, "/tmp/x.txt"));
        }

        [Fact]
        public void Licence_values_stay_empty_without_licence_rows_and_the_warning_reaches_the_dashboard()
        {
            LicenceValidation.licence_Professional_Key_Retrieve_DB();
            Assert.Equal("", AlertMethods.Globals.TRAIL_OR_PROF);
            Assert.Equal("", AlertMethods.Globals.LIC_ID);
            // An empty LIC_ID cannot be converted, so code that passes it to Convert.ToInt32
            // throws FormatException.
            Assert.Throws<FormatException>(() => Convert.ToInt32(AlertMethods.Globals.LIC_ID));

            LicenceValidation.Lic_Display_Warning_Msg_In_SQLPlanner("YOUR SQL PLANNER LICENCE IS INVALID");
            // get_LIC_Info_To_User is private and static, so it is reached by reflection and
            // invoked with no target. Renaming it breaks this test only at run time.
            MethodInfo dashboardText = typeof(DashBoard_Monitored_JobList).GetMethod("get_LIC_Info_To_User", BindingFlags.NonPublic | BindingFlags.Static);
            Assert.Equal("YOUR SQL PLANNER LICENCE IS INVALID", dashboardText.Invoke(null, null));
        }

        [Fact]
        public void Licence_usage_counts_instances_for_subscriptions_and_servers_otherwise()
        {
            string jobId = Guid.NewGuid().ToString();
            // SRV1\A and SRV1\B are two instances on one server, and SRV2 is another server.
            // SUBSCRIPTION counts instances and PERPETUAL counts servers, so these rows add one
            // more to the first total than to the second. Only the difference is checked, because
            // other tests add rows to the same tables.
            db.Exec("insert into BackupJobConfiguration (JobID, ServerAddress) values (@id, 'SRV1\\A')", "@id", jobId);
            db.Exec("insert into AlertMe (JobID, ServerAddress, SQL_Hosted_OSType) values (@id, 'SRV1\\B', 'Windows')", "@id", jobId);
            db.Exec("insert into AlertMe (JobID, ServerAddress) values (@id, 'SRV2')", "@id", Guid.NewGuid().ToString());

            int instances = Convert.ToInt32(CommonMethods.get_scalar_value_for_application("NA", "NO_OF_INSTANCE_MNTR", "SUBSCRIPTION"));
            int servers = Convert.ToInt32(CommonMethods.get_scalar_value_for_application("NA", "NO_OF_INSTANCE_MNTR", "PERPETUAL"));
            Assert.Equal(1, instances - servers);
            Assert.Equal("Windows", CommonMethods.get_scalar_value_for_application(jobId, "SQL_HOSTED_OSTYPE", ""));
            // An unknown JobID yields an empty string, not null.
            Assert.Equal("", CommonMethods.get_scalar_value_for_application(Guid.NewGuid().ToString(), "SQL_HOSTED_OSTYPE", ""));
        }
    }
}
