/*
 * Checks each monitored server against its alert thresholds and emails an HTML alert when a breach
 * is found. ProcessEmailSequentially calls SendEmail_AfterDetect_Threshold once for each server
 * GUID and each of six category names. Each of those calls opens one SQL connection and runs these
 * steps in order: a stored procedure decides whether alerting is enabled, another returns a
 * summary row and detail rows, a query reads the recipients, the HTML is built and sent, and the
 * send time is recorded. Many values pass between the steps through static members of Globals
 * rather than through parameters, so each step depends on what the step before it left there.
 * Delivery takes one of three routes, chosen by an ApplicationConfiguration setting: SMTP, SQL
 * Server Database Mail through msdb, or an HTTP form post.
 */
namespace DomainServerMonitoringSQLiteWinRM_W
{
    using System;
    using System.Collections.Generic;
    using System.Collections.Specialized;
    using System.Configuration;
    using System.Data;
    using System.Data.SqlClient;
    using System.IO;
    using System.Net;
    using System.Net.Mail;
    using System.Security.Cryptography;
    using System.Text;

    /// <summary>
    /// Service for handling email alerts when thresholds are breached
    /// </summary>
    public class EmailAlertService 
    {
        // Class-level constants
        private const string EMAIL_ATTACHMENT_PATH = @"C:\SQLMaintenancePlanner\Prerequisites\";
        /// <summary>
        /// Starting value for EmailConfiguration.SendEmailOn; the recipient query in
        /// GetEmailConfiguration does not overwrite it.
        /// </summary>
        private const int DEFAULT_SEND_EMAIL_ON = 9;

        /// <summary>
        /// Reads four values from AppConfigManager and builds a new connection string on every
        /// call. Blank server or database throws ConfigurationErrorsException. Username and
        /// password may be blank, which selects Windows authentication. Both the alert pipeline and
        /// every GetSMTPServerSetting lookup call it.
        /// </summary>
        public static string GetConnectionString()
        {
            // Use the new centralized configuration manager
            string server = AppConfigManager.SqlServer;
            string database = AppConfigManager.SqlDatabase;
            string username = AppConfigManager.SqlUsername;
            string password = AppConfigManager.SqlPassword;

            // Validate we have required values
            if (string.IsNullOrWhiteSpace(server))
            {
                throw new ConfigurationErrorsException("SQL Server name not configured in AppConfigManager");
            }
            if (string.IsNullOrWhiteSpace(database))
            {
                throw new ConfigurationErrorsException("SQL Database name not configured in AppConfigManager");
            }

            // Build connection string using the centralized manager values
            return BuildConnectionString(server, database, username, password);
        }

        // Helper method to build connection string
        private static string BuildConnectionString(
            string server,
            string database,
            string username = "",
            string password = "")
        {
            // Use Windows Authentication if username is empty
            if (string.IsNullOrEmpty(username))
            {
                // A null or empty username means integrated security, and any password is ignored;
                // for example, server DB01 and database Mon give
                // "Server=DB01;Database=Mon;Integrated Security=true;Connection Timeout=100;",
                // where 100 is the number of seconds allowed for opening the connection.
                return $"Server={server};Database={database};Integrated Security=true;Connection Timeout=100;";
            }

            // Otherwise use SQL Server Authentication
            return $"Server={server};Database={database};" +
                   $"User Id={username};Password={password};Connection Timeout=100;";
        }


        /// <summary>
        /// Runs the full alert pipeline for one server and one category. It returns early when
        /// thresholds are disabled or no summary row exists, and sends only when content rows
        /// exist. The blank-input checks below only log; they do not stop execution.
        /// </summary>
        public static void SendEmail_AfterDetect_Threshold(string jobId, string categoryName)
        {

            if (string.IsNullOrWhiteSpace(jobId))
            {
                Logger.LogError(" Job ID cannot be null or emptycategoryName =  :"
                           + categoryName.ToString()
                           + " , jobid - "
                           + jobId.ToString());
            }

            if (string.IsNullOrWhiteSpace(categoryName))
            {
                Logger.LogError(" categoryName cant be null  :"
                           + categoryName.ToString()
                           + " , jobid - "
                           + jobId.ToString());
            }


            // GetConnectionString is called before the try block, so a configuration exception
            // from it reaches the caller instead of the catch blocks below;
            // ProcessEmailSequentially catches it per category.
            string connectionStr = GetConnectionString() ;
            if (string.IsNullOrWhiteSpace(connectionStr))
            {
                Logger.LogError("Database connection string 'SQLPlanner_Compact_DB' not found");
            }


            Logger.LogInfo(" SendEmail_AfterDetect_Threshold started ");

            // Why? Because SqlConnection, SqlCommand, and ExecuteReader() allocate unmanaged memory, 
            // and failing to release them results in memory leaks that slowly consume system resources.
            using (var connection = new SqlConnection(connectionStr))
            {
                try
                {
                    // Every helper below shares this one open connection. Each helper disposes its
                    // reader before the next command runs, because a connection without multiple
                    // active result sets allows only one open reader at a time.
                    connection.Open();


                    // First gate: the stored procedure's first column says whether alerting is on
                    // for this server and category.
                    bool enableThreshold = CheckIfThresholdRequired(
                        connection,
                        jobId,
                        categoryName
                         );


                    Logger.LogInfo(" Threshold required for category {categoryName =  :" + categoryName.ToString() 
                        +" , threshold - " + enableThreshold.ToString());

                    // Disabled alerting ends the call here, before any summary, recipient or
                    // content query runs.
                    if (!enableThreshold)
                        return;


                    // Second gate: IsAlertFound is true only when the summary action returned at
                    // least one row.
                    var alertDetails = GetAlertDetails(connection, 
                        jobId,
                        categoryName 
                       );


                    if (!alertDetails.IsAlertFound)
                        return;


                    // Also copies the recipient addresses into Globals, which
                    // send_email_wrapper_per_alert reads later.
                    var emailConfig = GetEmailConfiguration(connection);
                    // Besides returning the header and rows, this call sets Globals.DNS_HostName,
                    // Globals.IsWarningOrCritical and the count flag, which the build and send
                    // steps below read.
                    var (headerInfo, detailRows) = GetEmailContent(connection, 
                        jobId, 
                        categoryName
                        );


                    // GetEmailContent resets this flag to 0 and sets it to 1 only when its query
                    // returns rows. For example, if a summary row exists but the content query
                    // returns nothing, no email is sent and no send time is recorded.
                    if (Globals.count_from_db_found_to_send_email_check==1)
                    {
                        Logger.LogInfo("SendAlertEmail Method will be called to send email");
                        SendAlertEmail(emailConfig, headerInfo, detailRows, alertDetails);
                        Logger.LogInfo("SendAlertEmail Method executed successfully");

                        // The send time is recorded only after SendAlertEmail returns normally; a
                        // failed send throws into the catch below, so the send time stays
                        // unrecorded.
                        MarkEmail_SentDateTime(connection, 
                            jobId, 
                            categoryName );
                    }

                }
                catch (SqlException ex)
                {
                    // Both catch blocks log the error and swallow it, so errors from the database
                    // or from sending do not reach the caller through this path.
                    Logger.LogError($"Database error in SendEmail_AfterDetect_Threshold for JobID: {jobId} {ex}");
                }
                catch (Exception ex)
                {
                    Logger.LogError($"Database error in SendEmail_AfterDetect_Threshold for JobID: {jobId} {ex}");
                }
            }

        }

        /// <summary>
        /// Returns the first column of the first row, converted with Convert.ToBoolean: a bit or a
        /// non-zero number gives true, and the text "True" or "False" converts by name. A NULL
        /// value throws InvalidCastException. No rows gives false.
        /// </summary>
        private static bool CheckIfThresholdRequired(SqlConnection connection,
            string jobId,
            string categoryName


           )
        {
            // The command's @JobID and @CategoryName parameters feed the procedure's @ServerGuid
            // and @CategoryType arguments.
            string query = "EXEC usp_get_set_win_Server_Alert_Threshold_Settings @action_type = 'GET',  @ServerGuid = @JobID, @CategoryType = @CategoryName";
            

            using (var command = new SqlCommand(query, connection))
            {

                command.Parameters.AddWithValue("@JobID", jobId);
                command.Parameters.AddWithValue("@CategoryName", categoryName);

                command.CommandType = CommandType.Text;
                command.CommandTimeout = 30;


                using (var reader = command.ExecuteReader())
                {
                    if (reader.HasRows)
                    {
                        reader.Read();
                        return Convert.ToBoolean(reader[0]);
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Fills an AlertDetails object from the first row of the GET_EMAIL_SUMMARY action; without
        /// a row, the object keeps its defaults and IsAlertFound stays false.
        /// </summary>
        private static AlertDetails GetAlertDetails(SqlConnection connection,
            string jobId,
            string categoryName 
            )
        {
            var alertDetails = new AlertDetails();

            string query = @"
                EXEC usp_win_server_email_send_content_whenfound 
                    @ServerGuid = @JobID, 
                    @ThresholdCategoryName = @CategoryName,
                    @action = 'GET_EMAIL_SUMMARY'";

            using (var command = new SqlCommand(query, connection))
            {
                command.CommandType = CommandType.Text;
                // Gives the procedure 300 seconds to run; a longer run throws SqlException, which
                // the caller's catch logs.
                command.CommandTimeout = 300;


                command.Parameters.Add("@JobID", SqlDbType.NVarChar).Value = jobId;
                command.Parameters.AddWithValue("@CategoryName", categoryName);
                

                using (var reader = command.ExecuteReader())
                {
                    // Columns are looked up by name, so the result set must contain
                    // CurrentUsageValue and EventToDate, or GetOrdinal throws
                    // IndexOutOfRangeException.
                    if (reader.HasRows && reader.Read())
                    {
                        alertDetails.IsAlertFound = true;
                        // A NULL usage value becomes 0; BuildEmailBody shows this value as the
                        // number of breaches.
                        alertDetails.CurrentUsageValue = reader.IsDBNull(reader.GetOrdinal("CurrentUsageValue"))
                            ? 0
                            : Convert.ToInt32(reader["CurrentUsageValue"]);
                        alertDetails.EventStartTime = reader.IsDBNull(reader.GetOrdinal("EventToDate"))
                            ?  string.Empty
                            : reader["EventToDate"].ToString();
                         alertDetails.EventEndTime = reader.IsDBNull(reader.GetOrdinal("EventToDate"))
                            ? string.Empty
                            : reader["EventToDate"].ToString();
                         alertDetails.ReportName = "";

                    }
                }
            }

            return alertDetails;
        }

        /// <summary>
        /// Sends both update actions in one batch and one round trip, with the same server and
        /// category values. The batch has no explicit transaction, so if the second EXEC fails, the
        /// first update's change remains.
        /// </summary>
        private static void MarkEmail_SentDateTime(SqlConnection connection,
            string jobId,
            string categoryName)
        {
            string query = @"EXEC USP_UPD_Srvr_Lastdatetime_When_Alertemail_Sent 
                     @OPERATION = 'UPD_LAST_TIME_TRACK', 
                     @ServerGuid = @JobID, 
                     @ThresholdCategoryName = @CategoryName;

                    EXEC USP_UPD_Srvr_Lastdatetime_When_Alertemail_Sent 
                                         @OPERATION = 'UPD_EMAIL_SENT_UNTIL_WHEN', 
                                         @ServerGuid = @JobID, 
                                         @ThresholdCategoryName = @CategoryName;
                    ";

            using (var command = new SqlCommand(query, connection))
            {
                command.CommandType = CommandType.Text;
                // Allows the batch 1000 seconds before the command times out.
                command.CommandTimeout = 1000;


                command.Parameters.Add("@JobID", SqlDbType.NVarChar).Value = jobId;

                command.Parameters.Add("@CategoryName", SqlDbType.NVarChar).Value = categoryName;

                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Reads recipients from the first row of get_os_server_recipients_email: column 0 is the
        /// first-level escalation list and column 1 the second-level list. NULL columns become
        /// empty strings.
        /// </summary>
        private static EmailConfiguration GetEmailConfiguration(SqlConnection connection)
        {
            var config = new EmailConfiguration
            {
                SendEmailOn = DEFAULT_SEND_EMAIL_ON
            };

            string query = " SELECT SERVER_ADMIN_FIRST_LEVEL_ESCALATION , SERVER_ADMIN_SECOND_LEVEL_ESCALATION  FROM get_os_server_recipients_email  ";

            using (var command = new SqlCommand(query, connection))
            {

                command.CommandType = CommandType.Text;
                command.CommandTimeout = 300;


                using (var reader = command.ExecuteReader())
                {
                    if (reader.HasRows && reader.Read())
                    {
                        config.Recipients = reader.IsDBNull(0) ? string.Empty: reader[0].ToString();
                        config.EscalatedRecipientsEmail = reader.IsDBNull(1) ? string.Empty : reader[1].ToString();

                        // The Globals copies are written only when a row is read; with no row,
                        // they keep whatever an earlier run left, and config.Recipients stays
                        // null.
                        Globals.EmailRecepient = reader.IsDBNull(0) ? string.Empty : reader[0].ToString();
                        Globals.EscalatedRecipientsEmail = reader.IsDBNull(1) ? string.Empty : reader[1].ToString();
                    }
                }
            }

            return config;
        }

        /// <summary>
        /// Returns a header built from the first row and one detail row for every row of the
        /// GET_EMAIL_Content action. When the query returns no rows, the header is null and the
        /// list is empty.
        /// </summary>
        private static (EmailHeaderInfo headerInfo, List<EmailDetailRow> detailRows) GetEmailContent(
            SqlConnection connection, 
            string jobId,
            string categoryName
            )
        {
            EmailHeaderInfo headerInfo = null;
            var detailRows = new List<EmailDetailRow>();
            // Resetting the flag here makes it reflect only this call's query, not a previous
            // server or category.
            Globals.count_from_db_found_to_send_email_check = 0;

            string query = @" EXEC usp_win_server_email_send_content_whenfound  @ServerGuid = @JobID, 
                    @ThresholdCategoryName = @CategoryName, @action = 'GET_EMAIL_Content'";

            using (var command = new SqlCommand(query, connection))
            {

                command.Parameters.AddWithValue("@JobID", jobId);
                command.Parameters.AddWithValue("@CategoryName", categoryName);

                command.CommandType = CommandType.Text;
                command.CommandTimeout = 300;


                using (var reader = command.ExecuteReader())
                {
                    if (reader.HasRows)
                    {
                        // The flag is set from HasRows before any row is read; the caller uses it
                        // to decide whether to send.
                        Globals.count_from_db_found_to_send_email_check = 1;
                        while (reader.Read())
                        {
                            // Only the first row supplies the header; later rows repeat the same
                            // server, so they only add detail rows.
                            if (headerInfo == null)
                            {

                                headerInfo = new EmailHeaderInfo
                                {
                                    DNSHostName = reader["DNSHostName"]?.ToString() ?? string.Empty,
                                    IPAddress = reader["IPAddress"]?.ToString() ?? string.Empty,
                                    ThresholdCategoryName = reader["ThresholdCategoryName"]?.ToString() ?? string.Empty,
                                    AlertCriticalityType = reader["IsWarningOrCritical"]?.ToString() ?? string.Empty
                                };

                            }


                            // Written to Globals on every row with the same header values.
                            // BuildEmailHeader, BuildEmailBody and GetAlertTypeText read these
                            // later.
                            Globals.DNS_HostName = headerInfo.DNSHostName.ToString() ?? string.Empty;
                            Globals.IsWarningOrCritical = headerInfo.AlertCriticalityType.ToString() ?? string.Empty;


                            // A NULL EventToDate becomes DateTime.MinValue, which the table prints
                            // as 0001-01-01 00:00:00.
                            detailRows.Add(new EmailDetailRow
                            {
                                
                                EventToDate = reader.IsDBNull(reader.GetOrdinal("EventToDate"))
                                    ? DateTime.MinValue
                                    : Convert.ToDateTime(reader["EventToDate"]),
                                IsWarningOrCritical = reader["IsWarningOrCritical"]?.ToString() ?? string.Empty,
                                ThresholdSetTo = reader["ThresholdSetTo"]?.ToString() ?? string.Empty,
                                CurrentUsageFound = reader["CurrentUsageFound"]?.ToString() ?? string.Empty
                            });
                        }
                    }

                    var res = (headerInfo, detailRows);

                    return res;


                }

            }

        }


        /// <summary>
        /// Builds the HTML body, then loads Globals with the recipient, header, body, subject and
        /// alert flag that send_email_wrapper_per_alert reads. Any failure is logged and rethrown,
        /// so the caller skips recording the send time.
        /// </summary>
        private static void SendAlertEmail(
            EmailConfiguration emailConfig,
            EmailHeaderInfo headerInfo,
            List<EmailDetailRow> detailRows,
          AlertDetails alertDetails)
        {
            try
            {
                // Build email body
                string emailBody = BuildEmailBody( headerInfo, detailRows, alertDetails);


                // Overwrites the recipient that GetEmailConfiguration stored, using the value from
                // the same row; when no recipient row existed, this is null.
                Globals.EmailRecepient = emailConfig.Recipients;
                // Uses the host name that GetEmailContent stored, so GetEmailContent must run
                // before this method.
                Globals.HTML_Email_HeaderContent = BuildEmailHeader(Globals.DNS_HostName);
                Globals.AlertJobStatusMsg= emailBody;
                // Subject prefix. For example, severity "Critical" and category "CPU" give
                // "Critical - CPU Alert Detected "; the wrapper then appends " At server: " and
                // the host, which leaves two spaces between the parts.
                Globals.AlertType = GetAlertTypeText(headerInfo.ThresholdCategoryName) ;
                Globals.AlertFoundServerName = " At server: " + Globals.DNS_HostName;
                Globals.AlertEmailContent = Globals.AlertType;
                // The wrapper sends nothing unless this flag is "1".
                Globals.AlertFound = "1";


                send_email_wrapper_per_alert(Globals.logFileName?.ToString() ?? string.Empty,
                                             Globals.file_path?.ToString() ?? string.Empty,
                                             Globals.TRAIL_OR_PROF?.ToString() ?? string.Empty,
                                             Globals.JobName?.ToString() ?? string.Empty
                                             );

            }
            catch (Exception ex)
            {
                Logger.LogError($"Error sending email for server: {emailConfig.ServerAddress} {ex}");
                throw;
            }
        }

        /// <summary>
        /// Wraps the severity from Globals and the server name in an h1 header; it is placed before
        /// the body and the CSS wrapper is added around both later.
        /// </summary>
        private static string BuildEmailHeader(string serverAddress)
        {
            string var_ret = "<div class=\"header\"><h1>" 
                + Globals.IsWarningOrCritical + " - Alert found at server: " 
                + serverAddress 
                + "</h1></div>";

            return var_ret;
        }

        /// <summary>
        /// Builds the HTML body from the header, rows and summary. Null rows or summary are
        /// replaced after logging. A null header is only logged: the first header access inside the
        /// try then throws, the catch logs it, and an empty string is returned.
        /// </summary>
        private static string BuildEmailBody(
            EmailHeaderInfo headerInfo,
            List<EmailDetailRow> detailRows,
            AlertDetails alertDetails)
        {
            if(headerInfo==null)
            {
                Logger.LogError("Email header info cannot be null." );
            }

            if (detailRows == null)
            {
                Logger.LogError("email detailRows list found null");
                detailRows = new List<EmailDetailRow>();
            }

            if (alertDetails == null)
            {
                Logger.LogError("email list alertDetails list found null");
                // The substitute summary uses the number of detail rows as its breach count.
                alertDetails = new AlertDetails { CurrentUsageValue = detailRows.Count };
            }


            var sb = new StringBuilder();


            try
            {
                // The match is exact and case-sensitive; any category not listed is shown
                // unchanged.
                string categoryDisplayName = headerInfo.ThresholdCategoryName switch
                {
                    "SERVER_DOWN" => "Server Unreachable / Down",
                    "IIS_Service" => "IIS Web Service Failure",
                    "ServiceName" => "System Service Stopped",
                    "Disk_storage" => "Low Disk Space Warning",
                    "CPU" => "High CPU Utilization",
                    "Memory" => "High Memory Usage",
                    _ => headerInfo.ThresholdCategoryName
                };


                sb.AppendLine("<div class=\"content\">");
                // A severity containing "Critical" (case-sensitive) gives a red heading (#d9534f);
                // any other severity gives amber (#f0ad4e).
                sb.AppendLine("<h2 style='color: " + (Globals.IsWarningOrCritical.Contains("Critical") ? "#d9534f" : "#f0ad4e") + ";'>");
                sb.AppendLine(Globals.IsWarningOrCritical.ToUpper() + ": " + categoryDisplayName);
                sb.AppendLine("</h2>");
                sb.AppendLine("<hr/>");

                sb.AppendLine("<h3>Server Information:</h3>");
                sb.AppendLine("<ul>");
                sb.AppendLine($"<li><strong>DNS Host Name:</strong> {headerInfo.DNSHostName}</li>");
                sb.AppendLine($"<li><strong>IP Address:</strong> {headerInfo.IPAddress}</li>");
                sb.AppendLine($"<li><strong>Category:</strong> {headerInfo.ThresholdCategoryName}</li>");
                // This is the local time when the email is built, not the time of the event.
                sb.AppendLine($"<li><strong>Alert Time:</strong> {DateTime.Now:yyyy-MM-dd HH:mm:ss}</li>");
                sb.AppendLine("</ul>");


                // Always true at this point, because a null summary was replaced above.
                if (alertDetails!=null)
                {
                    sb.AppendLine("<h3>Alert Summary:</h3>");
                    sb.AppendLine("<p>");
                    sb.AppendLine($"Found {alertDetails.CurrentUsageValue} threshold breach(es). ");
                    sb.AppendLine("Please find detailed report attached.");
                    sb.AppendLine("</p>");
                }


                if (detailRows != null && detailRows.Count > 0)
                {
                    sb.AppendLine("<h3>Threshold Details:</h3>");
                    sb.AppendLine("<table border=\"1\" cellpadding=\"5\" cellspacing=\"0\" style=\"border-collapse: collapse; width: 100%;\">");
                    sb.AppendLine("<thead>");
                    sb.AppendLine("<tr style=\"background-color: #f2f2f2;\">");
                    sb.AppendLine("<th>Event Date</th>");
                    sb.AppendLine("<th>Severity</th>");
                    sb.AppendLine("<th>Current Usage Found</th>");
                    
                    sb.AppendLine("</tr>");
                    sb.AppendLine("</thead>");
                    sb.AppendLine("<tbody>");

                    foreach (var row in detailRows)
                    {
                        // ToUpper makes this comparison ignore case, so "Critical" and "critical"
                        // both get the red row; a null severity gets the warning color.
                        string rowColor = row.IsWarningOrCritical?.ToUpper() == "CRITICAL"
                            ? "background-color: #ffcccc;"
                            : "background-color: #fff9e6;";

                        sb.AppendLine($"<tr style=\"{rowColor}\">");
                        // Rows keep the order the procedure returned them in; no sorting happens
                        // here.
                        sb.AppendLine($"<td>{row.EventToDate:yyyy-MM-dd HH:mm:ss}</td>");
                        sb.AppendLine($"<td><strong>{row.IsWarningOrCritical}</strong></td>");
                        sb.AppendLine($"<td>{row.CurrentUsageFound}</td>");
                        sb.AppendLine("</tr>");
                    }

                    sb.AppendLine("</tbody>");
                    sb.AppendLine("</table>");
                }


                sb.AppendLine("<br/>");

                sb.AppendLine("</div>");

            }
            catch (Exception ex)
            {
                // The error is logged and whatever HTML was built so far is returned, so the body
                // can end with tags left open.
                Logger.LogError(string.Format("Error while preparing email body : {0}", ex));
            }

            return sb.ToString();
        }

        /// <summary>
        /// Returns trimmed, non-blank ServerGuid values in the order they were read; duplicates are
        /// kept. On any error, the error is logged and the GUIDs collected so far are returned, so
        /// the result can be empty or partial.
        /// </summary>
        public static List<string> GetMonitoredServerGuids(String connectionString)
        {
            var serverGuids = new List<string>();


            using (var connection = new SqlConnection(connectionString))
            {
                try
                {
                    connection.Open();

                    // NOLOCK reads without waiting on locks, so rows that other sessions have
                    // changed but not yet committed can appear.
                    string strQry = @"SELECT ServerGuid FROM MonitoredServers WITH(NOLOCK) WHERE ServerGuid IS NOT NULL";

                    using (var command = new SqlCommand(strQry, connection))
                    {
                        command.CommandType = CommandType.Text;
                        command.CommandTimeout = 500;
                        

                        using (var reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {

                                var serverGuid = reader["ServerGuid"].ToString();
                                if (!string.IsNullOrWhiteSpace(serverGuid))
                                {
                                    serverGuids.Add(serverGuid.Trim());
                                }
                            }
                        }

                    }

                    Logger.LogInfo($"Retrieved {serverGuids.Count} server GUIDs from database");
                }
                catch (Exception ex)
                {
                    Logger.LogError("Failed to retrieve monitored server GUIDs", ex);
                }
            }


            return serverGuids;
        }


        /// <summary>
        /// Checks six categories for each GUID, in a fixed order. Each call has its own try block,
        /// so a failure in one category does not stop the rest. The category strings are passed
        /// unchanged to the stored procedures, which match them. A null list throws at the foreach.
        /// </summary>
        public static void ProcessEmailSequentially(List<string> serverGuids)
        {
            // For each ServerGuid, process thresholds individually
            foreach (var guid in serverGuids)
            {
                Logger.LogInfo(" Processing ServerGuid: " + guid.ToString());


                try { EmailAlertService.SendEmail_AfterDetect_Threshold(guid, "SERVER_DOWN"); }
                catch (Exception ex) { Logger.LogError("Failed to process ServerGuid: " + guid, ex); }

                
                try { EmailAlertService.SendEmail_AfterDetect_Threshold(guid, "ServiceName"); }
                catch (Exception ex) { Logger.LogError("Failed to process ServerGuid: " + guid, ex); }

                
                try { EmailAlertService.SendEmail_AfterDetect_Threshold(guid, "IIS_Service"); }
                catch (Exception ex) { Logger.LogError("Failed to process ServerGuid: " + guid, ex); }


                try { EmailAlertService.SendEmail_AfterDetect_Threshold(guid, "CPU"); }
                catch (Exception ex) { Logger.LogError("Failed to process ServerGuid: " + guid, ex); }


                try { EmailAlertService.SendEmail_AfterDetect_Threshold(guid, "MEMORY"); }
                catch (Exception ex) { Logger.LogError("Failed to process ServerGuid: " + guid, ex); }

                
                try { EmailAlertService.SendEmail_AfterDetect_Threshold(guid, "DISK_STORAGE"); }
                catch (Exception ex) { Logger.LogError("Failed to process ServerGuid: " + guid, ex); }


            }
        }


        //helper method for email

        private static string GetAlertTypeText(string categoryName)
        {
            
            // Builds the subject prefix from the stored severity, for example "Warning -
            // DISK_STORAGE Alert Detected ".
            return Globals.IsWarningOrCritical + " - " + categoryName + " Alert Detected ";
        }


        /// <summary>
        /// Sends the email only when Globals.AlertFound is "1". It appends the server name to the
        /// subject, wraps the header and body in the CSS start and end fragments, and sends to the
        /// stored recipient if that is non-empty. Errors are logged and rethrown.
        /// </summary>
        public static void send_email_wrapper_per_alert(string logFileName,
                                                string file_path,
                                                string TRAIL_OR_PROF,
                                                string JobName
            )
        {

            try
            {
                if (Globals.AlertFound == "1")
                {
                    // SendAlertEmail assigns AlertEmailContent and AlertJobStatusMsg just before
                    // each call, so these appends do not pile up across alerts sent through that
                    // path.
                    Globals.AlertEmailContent = Globals.AlertEmailContent  + Globals.AlertFoundServerName.ToString();

                    //build html email with following parameters in body
                    Globals.AlertJobStatusMsg =
                           Globals.HTML_Email_Start_CSS_Style
                         + Globals.HTML_Email_HeaderContent
                         + Globals.AlertJobStatusMsg
                         + Globals.HTML_Email_End_CSS_Style;


                    //Trigger a common sendmail function as below with parameters
                    if (!string.IsNullOrEmpty(Globals.EmailRecepient.ToString()))
                    {

                        //Trigger a common sendmail function with parameter Globals.EmailRecepient (email id of receiver) and Globals.AlertEmailContent which is subject of email.
                        EmailAlertService.SendEmailToClient.SendEmail(Globals.EmailRecepient,
                                                                      Globals.AlertEmailContent,
                                                                      Globals.AlertJobStatusMsg);


                        // Logged only after SendEmail returns; an empty recipient skips both the
                        // send and this log line.
                        Logger.LogInfo("\r \n" + DateTime.Now.ToString() + " The SQL Maintainance Background Application " +
                              "has sent email to Admin , for the job name : "


                             + JobName + " , on defined alert threshold.");


                    }
                }

            }
            catch (Exception e)
            {
                // Rethrows after logging, so SendAlertEmail's catch logs the error again and
                // rethrows it too.
                Logger.LogError("OS Server Monitorin SendEmail when Alert found , job name Job - "
                      + JobName.ToString()

                      + " , Failed to Execute, Error " + e.Message);
                throw;
            }

        }



        /// <summary>
        /// Appends one line to Emal_Sender_Log.txt, creating the directory and the file when
        /// missing. The LogFilePath setting is joined to the file name directly, so it needs a
        /// trailing path separator. Every error is swallowed.
        /// </summary>
        public static void LogWrite(string strLog)
        {
            string Logfile_path = System.Configuration.ConfigurationManager.AppSettings["LogFilePath"] + "Emal_Sender_Log.txt";

            FileStream fs = null;
            DirectoryInfo dirInfo = null;
            String strApplicationPath = Logfile_path;


            try
            {
                // Use the FileInfo object for information about the file name.
                FileInfo fileInfo = new FileInfo(strApplicationPath);

                // The DirectoryInfo object is used to create the new directory if needed
                dirInfo = new DirectoryInfo(fileInfo.DirectoryName);

                // If the directory doesn't exist, create it. 
                if (!dirInfo.Exists) dirInfo.Create();

                // If the file doesn't exist, create it.
                if (!fileInfo.Exists) fs = fileInfo.Create();
                else fs = new FileStream(strApplicationPath, FileMode.Append);

                // Get a StreamWriter that can be used to write to the file
                StreamWriter sWriter = new StreamWriter(fs);

                // Write the log text to the file.
                sWriter.WriteLine(strLog);

                // Close the underlying file.
                sWriter.Close();
            }
            catch (Exception) { }
        }



        /// <summary>
        /// Email configuration details
        /// </summary>
        private class EmailConfiguration
        {
            /// <summary>
            /// Set to DEFAULT_SEND_EMAIL_ON when created; no query here changes it.
            /// </summary>
            public int SendEmailOn { get; set; }
            /// <summary>
            /// First-level escalation addresses from column 0; stays null when the recipient query
            /// returns no row.
            /// </summary>
            public string Recipients { get; set; }

            public string EscalatedRecipientsEmail { get; set; }
            public string ServerAddress { get; set; }
        }

        /// <summary>
        /// Alert details
        /// </summary>
        private class AlertDetails
        {
            /// <summary>
            /// True only when the summary action returned a row.
            /// </summary>
            public bool IsAlertFound { get; set; }
            /// <summary>
            /// Filled from CurrentUsageValue, with NULL read as 0.
            /// </summary>
            public int CurrentUsageValue { get; set; }
            public string EventStartTime { get; set; }
            public string EventEndTime { get; set; }
            public string ReportName { get; set; }
        }

        /// <summary>
        /// Email header information
        /// </summary>
        private class EmailHeaderInfo
        {
            public string DNSHostName { get; set; }
            public string IPAddress { get; set; }
            public string ThresholdCategoryName { get; set; }
            public string AlertCriticalityType { get; set; }
        }

        /// <summary>
        /// Email detail row information
        /// </summary>
        private class EmailDetailRow
        {
            /// <summary>
            /// DateTime.MinValue when the column is NULL.
            /// </summary>
            public DateTime EventToDate { get; set; }
            public string IsWarningOrCritical { get; set; }
            public string ThresholdSetTo { get; set; }
            public string CurrentUsageFound { get; set; }
        }



        /// <summary>
        /// send email to client
        /// </summary>
        public static class SendEmailToClient
        {


            /// <summary>
            /// Send Email
            /// </summary>
            /// <param name="emailToAddress"></param>
            /// <param name="subject"></param>
            /// <param name="body"></param>
            public static void SendEmail(String emailToAddress,
                        String subject,
                        String body)
            {

                // Reads the DEFAULT_OR_PUBLIC setting to choose a route: "PUBLIC" for SMTP,
                // "DBMAIL" for Database Mail, "DEFAULT" for the HTTP post. The match is exact; any
                // other value, including an empty string when the key is missing, sends nothing
                // and returns quietly. Each setting lookup opens its own connection.
                GetEmailCredential ge = new GetEmailCredential();
                string EmailSelection_for_Email_Send = ge.GetSMTPServerSetting("DEFAULT_OR_PUBLIC");
                if (EmailSelection_for_Email_Send == "PUBLIC")
                {
                    string smtpServer = ge.GetSMTPServerSetting("SMTP");
                    // A missing PORT setting comes back as an empty string, and Convert.ToInt32
                    // throws FormatException on it; this happens before the try block, so it
                    // propagates without the log line below.
                    int port = Convert.ToInt32(ge.GetSMTPServerSetting("PORT"));
                    // SSL_REQUIRED is stored as a number: "1" converts to Int16 1 and then to
                    // true, and "0" gives false.
                    bool enableSLL = Convert.ToBoolean(Convert.ToInt16(ge.GetSMTPServerSetting("SSL_REQUIRED")));
                    string username = ge.GetSMTPServerSetting("USER");


                    // PASS is stored as Base64 TripleDES ciphertext and decrypted with the key
                    // from the SqlPlanner.CredentialKey app setting.
                    string passwordSmtp = CryptoEngine.Decrypt(ge.GetSMTPServerSetting("PASS"), System.Configuration.ConfigurationManager.AppSettings["SqlPlanner.CredentialKey"]);

                    try
                    {
                        using (MailMessage mm = new MailMessage())
                        {

                            // The USER setting serves as both sender address and login name, so it
                            // must parse as an email address, or MailAddress throws
                            // FormatException.
                            mm.From = new MailAddress(username);
                            // MailAddressCollection.Add accepts a comma-separated list, so several
                            // recipients can arrive in one string.
                            mm.To.Add(emailToAddress);
                            mm.Subject = subject;
                            mm.Body = body;
                            mm.IsBodyHtml = true;

                            using (SmtpClient smtp = new SmtpClient(smtpServer, port))
                            {
                                smtp.Credentials = new NetworkCredential(username, passwordSmtp);
                                smtp.EnableSsl = enableSLL;
                                smtp.Send(mm);
                            }
                        }

                    }
                    catch (Exception e)
                    {
                        // Logs the message and rethrows to the caller, which logs again.
                        Logger.LogError("\r \n" + DateTime.Now.ToString() + " SQL Planner Domain server monitoring tool Background Email send using public profile had Error : {0} " + e.Message);
                        e.InnerException?.ToString();
                        throw e;
                    }
                }

                else if (EmailSelection_for_Email_Send == "DBMAIL")
                {

                    // In this route the stored keys mean something else: SMTP holds the SQL Server
                    // instance that runs Database Mail, and PORT holds the Database Mail profile
                    // name.
                    string smtpserver_dbmail = ge.GetSMTPServerSetting("SMTP");
                    string profile_name = ge.GetSMTPServerSetting("PORT");
                    string db_mail_user_name = ge.GetSMTPServerSetting("USER");
                    string db_mail_password = CryptoEngine.Decrypt(ge.GetSMTPServerSetting("PASS"), System.Configuration.ConfigurationManager.AppSettings["SqlPlanner.CredentialKey"]);


                    // Connects to msdb with SQL authentication, using the decrypted Database Mail
                    // login.
                    string ConnStr_ = "Data Source=" + smtpserver_dbmail.ToString()
                        + ";Initial Catalog=msdb;User ID=" + db_mail_user_name.ToString()
                        + ";Password=" + db_mail_password.ToString()
                        + ";";


                    try
                    {
                        using (SqlConnection con = new SqlConnection(ConnStr_))
                        {
                            using (SqlCommand cmd_ = new SqlCommand("msdb.dbo.sp_send_dbmail", con))
                            {

                                cmd_.CommandType = CommandType.StoredProcedure;
                                cmd_.Parameters.Add("@profile_name", SqlDbType.NVarChar).Value = profile_name.ToString();
                                
                                cmd_.Parameters.Add("@recipients", SqlDbType.NVarChar).Value = emailToAddress.ToString(); ;
                                cmd_.Parameters.Add("@body", SqlDbType.NVarChar).Value = body.ToString();
                                cmd_.Parameters.Add("@subject", SqlDbType.NVarChar).Value = subject.ToString();
                                cmd_.Parameters.Add("@body_format", SqlDbType.NVarChar).Value = "HTML";

                                // Attaches Globals.Email_File_NameToAttached only when it is
                                // longer than 5 characters. sp_send_dbmail reads the attachment
                                // path on the SQL Server side, so the file must be reachable from
                                // that server.
                                if (Globals.Email_File_NameToAttached.ToString().Length > 5)
                                {
                                    cmd_.Parameters.Add("@file_attachments", SqlDbType.NVarChar).Value = Globals.Email_File_NameToAttached.ToString();
                                }


                                if (con.State == ConnectionState.Closed)
                                {
                                    con.Open();
                                }

                                cmd_.ExecuteNonQuery();

                                if (con.State == ConnectionState.Open)
                                {
                                    con.Close();
                                    con.Dispose();
                                }

                            }
                        }

                    }
                    catch (Exception eSendDBmail)
                    {
                        Logger.LogError("\r \n" + DateTime.Now.ToString() + " SQL Planner Domain server monitoring tool Background Email send using DBMAIL profile had Error : {0} " + eSendDBmail.Message);
                        throw;
                    }   
                }


                else if (EmailSelection_for_Email_Send == "DEFAULT")
                {

                    // Posts the message as form fields to an HTTP email API, sending the same HTML
                    // string as both the text body and the HTML body.
                    var values = new NameValueCollection();
                    values.Add("apikey", "<EMAIL_API_KEY>");
                    values.Add("from", "noreply@alerts.example");
                    values.Add("fromName", "SQL Planner");
                    values.Add("to", emailToAddress.ToString());
                    values.Add("subject", subject.ToString());
                    values.Add("bodyText", body.ToString());
                    values.Add("bodyHtml", body.ToString());
                    values.Add("isTransactional", "1");

                    // Send returns errors as text instead of throwing, so this prefix check turns
                    // a caught exception back into an InvalidOperationException.
                    string sendResult = Send("https://api.elasticemail.com/v2/email/send", values);
                    if (sendResult != null && sendResult.StartsWith("Exception caught: "))
                    {
                        throw new InvalidOperationException(sendResult);
                    }


                }

            }



            /// <summary>
            /// WebClient.UploadValues sends the fields as a form-encoded POST; the response bytes
            /// are decoded as UTF-8. Any exception becomes a string starting with "Exception
            /// caught: ", followed by its message and stack trace.
            /// </summary>
            static string Send(string address, NameValueCollection values)
            {
                using (WebClient client = new WebClient())
                {
                    try
                    {
                        byte[] response = client.UploadValues(address, values);

                        return Encoding.UTF8.GetString(response);
                    }
                    catch (System.Exception eAPI)
                    {
                        return "Exception caught: " + eAPI.Message + "\n" + eAPI.StackTrace;
                    }
                }
            }



            /// <summary>
            /// Looks up EMAILSETTING values in ApplicationConfiguration, one key per call.
            /// </summary>
            public class GetEmailCredential
            {



                /// <summary>
                /// Returns the Val column for the given key, or an empty string when no row
                /// matches. TOP 1 without ORDER BY means that when several rows share a key, which
                /// one is returned is not defined.
                /// </summary>
                public String GetSMTPServerSetting(String KEYNAME)
                {
                    String var_selected_email_server = "";

                    using (var con_ = new SqlConnection(GetConnectionString()))
                    {
                        SqlCommand cmd_ = new SqlCommand("select top 1 Val from [ApplicationConfiguration] where " +
                        " ParameterDetails = 'EMAILSETTING' and Keys = @KEYNAME ", con_);

                        cmd_.Parameters.AddWithValue("@KEYNAME", KEYNAME.ToString());
                        try
                        {
                            if (con_.State == ConnectionState.Closed) { con_.Open(); }
                            cmd_.CommandType = CommandType.Text;

                            SqlDataReader DR = cmd_.ExecuteReader();
                            if (DR.HasRows)
                            {
                                while (DR.Read())
                                {
                                    var_selected_email_server = DR[0].ToString(); ;
                                }

                                DR.Close();
                                DR.Dispose();
                            }
                        }
                        catch (Exception e)
                        {
                            // Rethrows, so connection or query errors reach SendEmail uncaught
                            // there.
                            throw e;
                        }

                        return var_selected_email_server;

                    }

                }


            }



            /// <summary>
            /// TripleDES in ECB mode with PKCS7 padding; the key is the UTF-8 bytes of the key
            /// string. Setting Key throws CryptographicException unless those bytes number 16 or
            /// 24. Encrypt pads to 8-byte blocks and returns Base64: a 3-byte input becomes one
            /// 8-byte block, which is 12 Base64 characters.
            /// </summary>
            public class CryptoEngine
            {
                public static string Encrypt(string input, string key)
                {
                    byte[] inputArray = UTF8Encoding.UTF8.GetBytes(input);
                    TripleDESCryptoServiceProvider tripleDES = new TripleDESCryptoServiceProvider();
                    tripleDES.Key = UTF8Encoding.UTF8.GetBytes(key);
                    tripleDES.Mode = CipherMode.ECB;
                    tripleDES.Padding = PaddingMode.PKCS7;
                    ICryptoTransform cTransform = tripleDES.CreateEncryptor();
                    byte[] resultArray = cTransform.TransformFinalBlock(inputArray, 0, inputArray.Length);
                    tripleDES.Clear();
                    return Convert.ToBase64String(resultArray, 0, resultArray.Length);
                }
            /// <summary>
            /// The input must be valid Base64, or FromBase64String throws FormatException. A wrong
            /// key usually fails the padding check with CryptographicException.
            /// </summary>
            public static string Decrypt(string input, string key)
                {
                    byte[] inputArray = Convert.FromBase64String(input);
                    TripleDESCryptoServiceProvider tripleDES = new TripleDESCryptoServiceProvider();
                    tripleDES.Key = UTF8Encoding.UTF8.GetBytes(key);
                    tripleDES.Mode = CipherMode.ECB;
                    tripleDES.Padding = PaddingMode.PKCS7;
                    ICryptoTransform cTransform = tripleDES.CreateDecryptor();
                    byte[] resultArray = cTransform.TransformFinalBlock(inputArray, 0, inputArray.Length);
                    tripleDES.Clear();
                    return UTF8Encoding.UTF8.GetString(resultArray);
                }
            }



        }
    }



}
