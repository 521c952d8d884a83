/*
 * Shows one server's service records: on first load it reads the server GUID, date range and
 * service name from Session, runs a stored procedure against the database named by the
 * SQLPlanner_Compact_DB connection string, groups the rows by service and display name, and writes
 * collapsible HTML cards into serviceGroupsContainer. Errors from the loading steps are rethrown
 * up to Page_Load, whose catch shows the message and hides the loading panel. Each group's
 * duration is its row count read as minutes, and text taken from the rows is HTML-encoded or
 * replaced by a fixed badge before it enters the card markup.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Configuration;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Collections.Generic;
using System.Net;
using System.Text;


namespace MySQLBackupWebApp
{
    public partial class ServiceDetailsModal : System.Web.UI.Page
    {
        /// <summary>
        /// Loading runs only on the first request, so postbacks skip it. A missing Session key
        /// makes ToString throw and a date string that does not parse makes DateTime.Parse throw;
        /// both end in the catch below.
        /// </summary>
        protected void Page_Load(object sender, EventArgs e)
        {
            try
            {
                if (!IsPostBack)
                {
                    // Get parameters from session
                    string serverGuid = Session["_Win_Service_ServerGuid"].ToString();
                    // DateTime.Parse reads the session string using the current culture's date
                    // rules.
                    DateTime _startdate = DateTime.Parse(Session["_startdate"].ToString());
                    DateTime _Todate = DateTime.Parse(Session["_Todate"].ToString());
                    string _ServiceName = Session["_Win_Service_Name"].ToString();

                    // Only an empty GUID string reaches this branch, since a missing key already
                    // threw above; the dates are parsed first, so a bad date is reported before an
                    // empty GUID.
                    if (string.IsNullOrEmpty(serverGuid))
                    {
                        ShowError("Error: Server GUID not provided. Please close this window and try again.");
                        divLoading.Visible = false;
                        return;
                    }

                    // Load service details
                    LoadServiceDetails(serverGuid.ToString(), _startdate, _Todate, _ServiceName.ToString());
                }
            }
            catch (Exception ex)
            {
                // When there is no inner exception the second part interpolates as empty text.
                ShowError($"Error loading service details: {ex.Message}  {ex.InnerException}" );
                divLoading.Visible = false;
            }
        }

        /// <summary>
        /// Load service details from stored procedure and display grouped data
        /// </summary>
        private void LoadServiceDetails(string serverGuid, DateTime fromDate, DateTime toDate, string _ServiceName)
        {
            try
            {
                // Call the stored procedure in the SQLPlanner database
                DataTable dtServices = FetchServiceDetailsFromProcedure(serverGuid, fromDate, toDate, _ServiceName);
                
                // With no rows the no-data panel is shown and the method returns before any label
                // or group is filled.
                if (dtServices.Rows.Count == 0)
                {
                    divLoading.Visible = false;
                    divNoData.Visible = true;
                    return;
                }

                // Display server information
                if (dtServices.Rows.Count > 0)
                {
                    lblServerGuid.Text = serverGuid;
                    // The server name is taken from the first row alone.
                    lblServerName.Text = dtServices.Rows[0]["ServerName"].ToString();
                    lblLastUpdated.Text = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                    // This is the raw row count; the number of distinct service groups goes to
                    // lblUniqueServices below.
                    lblTotalServices.Text = dtServices.Rows.Count.ToString();
                }

                // Group services by ServiceName + DisplayName
                Dictionary<string, List<DataRow>> groupedData = GroupServicesByName(dtServices);

                // Update unique service groups count
                lblUniqueServices.Text = groupedData.Count.ToString();
                // The same group count feeds two labels, and lblRecordCount repeats the row count.
                lblGroupCount.Text = groupedData.Count.ToString();
                lblRecordCount.Text = dtServices.Rows.Count.ToString();

                // Build HTML for grouped services
                string html = BuildGroupedHTML(groupedData);
                // InnerHtml inserts the string as raw markup, so any encoding has to happen inside
                // BuildGroupedHTML.
                serviceGroupsContainer.InnerHtml = html;


                // Hide loading, show content
                divLoading.Visible = false;
                divServerInfo.Visible = true;
                divServiceDetails.Visible = true;
            }
            catch (Exception)
            {
                // A bare throw keeps the original stack trace and passes the exception on to
                // Page_Load's catch.
                throw;
            }
        }

        /// <summary>
        /// Group services by ServiceName + DisplayName combination
        /// </summary>
        private Dictionary<string, List<DataRow>> GroupServicesByName(DataTable dt)
        {
            // Rows with the same ServiceName and DisplayName share one list; for example svcA with
            // Service A gives the key "svcA / Service A", and DBNull values become empty strings
            // in the key.
            Dictionary<string, List<DataRow>> grouped = new Dictionary<string, List<DataRow>>();

            foreach (DataRow row in dt.Rows)
            {
                string serviceName = row["ServiceName"].ToString();
                string displayName = row["DisplayName"].ToString();
                string key = $"{serviceName} / {displayName}";

                if (!grouped.ContainsKey(key))
                {
                    grouped[key] = new List<DataRow>();
                }

                grouped[key].Add(row);
            }

            // Records the row and group counts, for example 12 rows grouped into 3 groups.
            FileLogger.Log($"ServiceDetailsModal - Grouped {dt.Rows.Count} services into {grouped.Count} unique groups");

            return grouped;
        }

        /// <summary>
        /// Calculate total downtime in "Xh Ym" format from total minutes
        /// </summary>
        private string GetDurationFromMinutes(int totalMinutes)
        {
            // Integer division and remainder split the total: 135 gives 2h 15m, 120 gives 2h, 45
            // gives 45m and 0 gives 0m.
            int hours = totalMinutes / 60;
            int minutes = totalMinutes % 60;

            if (hours == 0)
            {
                return $"{minutes}m";
            }
            else if (minutes == 0)
            {
                return $"{hours}h";
            }
            else
            {
                return $"{hours}h {minutes}m";
            }
        }

        /// <summary>
        /// Build HTML for grouped service cards with collapsible sections
        /// </summary>
        private string BuildGroupedHTML(Dictionary<string, List<DataRow>> groupedData)
        {
            StringBuilder html = new StringBuilder();
            int groupCount = 0;

            foreach (KeyValuePair<string, List<DataRow>> group in groupedData)
            {
                groupCount++;
                string serviceName = group.Key;
                List<DataRow> instances = group.Value;
                int instanceCount = instances.Count;
                
                // Assuming each row represents 1 minute of downtime
                int totalMinutes = instanceCount;
                // Each row counts as one minute, so a group of 75 rows shows 1h 15m.
                string totalDuration = GetDurationFromMinutes(totalMinutes);

                // Service group header
                html.Append($@"<div class=""service-group"">");
                // The header is focusable through role and tabindex, and a click passes the header
                // element to the client-side toggleGroup function.
                html.Append($@"<div class=""service-group-header"" onclick=""toggleGroup(this);"" role=""button"" tabindex=""0"">");
                html.Append($@"<span class=""toggle-icon"">+</span>");
                html.Append($@"<span class=""service-group-title"">{EscapeHtml(serviceName)}</span>");
                html.Append($@"<span class=""service-badges"">");
                // Groups always hold at least one row; a count of 1 gives "1 instance" and 3 gives
                // "3 instances".
                html.Append($@"<span class=""service-count"">{instances.Count} instance{(instances.Count > 1 ? "s" : "")}</span>");
                html.Append($@"<span class=""service-duration"">{totalDuration}</span>");
                html.Append($@"</span>");
                html.Append($@"</div>");

                // Service group details (collapsible content)
                html.Append($@"<div class=""service-group-details"">");

                foreach (DataRow instance in instances)
                {
                    html.Append($@"<div class=""service-item"">");
                    
                    // Status field
                    html.Append($@"<div class=""detail-field"">");
                    html.Append($@"<span class=""detail-label"">Status</span>");
                    // The badge markup is inserted as is because GetStatusBadge encodes
                    // unrecognised status text itself.
                    string statusBadge = GetStatusBadge(instance["Status"].ToString());
                    html.Append($@"<span class=""detail-value"">{statusBadge}</span>");
                    html.Append($@"</div>");

                    // Startup Type field
                    html.Append($@"<div class=""detail-field"">");
                    html.Append($@"<span class=""detail-label"">Startup Type</span>");
                    html.Append($@"<span class=""detail-value"">{EscapeHtml(instance["StartupType"].ToString())}</span>");
                    html.Append($@"</div>");

                    // Date/Time field
                    html.Append($@"<div class=""detail-field"">");
                    html.Append($@"<span class=""detail-label"">Last Check</span>");
                    html.Append($@"<span class=""detail-value"">{EscapeHtml(instance["_DateTime"].ToString())}</span>");
                    html.Append($@"</div>");

                    // Error Info field (full width)
                    if (instance["ErrorInfo"] != null && !string.IsNullOrEmpty(instance["ErrorInfo"].ToString()))
                    {
                        // This field appears only for non-empty ErrorInfo; a DBNull value turns
                        // into an empty string and is skipped, and grid-column 1 / -1 stretches
                        // the field across every grid column.
                        html.Append($@"<div class=""detail-field"" style=""grid-column: 1 / -1;"">");
                        html.Append($@"<span class=""detail-label"">Error Information</span>");
                        html.Append($@"<div class=""error-info"">{EscapeHtml(instance["ErrorInfo"].ToString())}</div>");
                        html.Append($@"</div>");
                    }

                    // Closes the service-item div opened at the top of the loop.
                    html.Append($@"</div>");
                }

                html.Append($@"</div>"); // Close service-group-details
                html.Append($@"</div>");   // Close service-group
                
            }

            return html.ToString();
        }

        /// <summary>
        /// Get HTML badge for service status
        /// </summary>
        protected string GetStatusBadge(string status)
        {
            if (string.IsNullOrEmpty(status))
                return $@"<span class=""status-badge"">Unknown</span>";

            // Trim and ToUpper make matching case-insensitive, so " running " gives the Running
            // badge, and an unmatched value such as paused is shown uppercased as PAUSED.
            status = status.Trim().ToUpper();

            switch (status)
            {
                case "STOPPED":
                    return $@"<span class=""status-badge status-stopped"">⊗ Stopped</span>";
                case "RUNNING":
                    return $@"<span class=""status-badge status-running"">✓ Running</span>";
                case "CRITICAL":
                    return $@"<span class=""status-badge status-critical"">⚠ Critical</span>";
                case "WARNING":
                    return $@"<span class=""status-badge status-warning"">⚠ Warning</span>";
                default:
                    return $@"<span class=""status-badge"">{EscapeHtml(status)}</span>";
            }
        }

        /// <summary>
        /// Escape HTML special characters
        /// </summary>
        protected string EscapeHtml(string text)
        {
            // Null and empty input both return an empty string, so empty column values add nothing
            // to the markup.
            if (string.IsNullOrEmpty(text))
                return "";

            // WebUtility.HtmlEncode turns characters such as <, >, & and quotes into entities, so
            // row text renders as text instead of markup.
            return WebUtility.HtmlEncode(text);
        }

        /// <summary>
        /// Fetch service details using stored procedure from SQLPlanner database
        /// </summary>
        private DataTable FetchServiceDetailsFromProcedure(string serverGuid, DateTime fromDate, DateTime toDate, string _ServiceName)
        {
            DataTable dt = new DataTable();
            // Reading ConnectionStrings with an unknown name returns null, so a missing
            // SQLPlanner_Compact_DB entry throws a NullReferenceException in the first line of
            // this block.
            try
            {
                // Get the SQLPlanner connection string
                string connectionString = ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString;

                using (SqlConnection conn = new SqlConnection(connectionString))
                {
                    using (SqlCommand command = new SqlCommand("usp_win_server_dashboard_report_details", conn))
                    {
                        command.CommandType = CommandType.StoredProcedure;
                        command.Parameters.AddWithValue("@ReportType", "SERVICE_NAME_DOWN");
                        command.Parameters.AddWithValue("@param1", serverGuid);
                        // DateTime.MinValue is sent as SQL NULL; the cast to object gives both
                        // branches of the conditional a common type.
                        command.Parameters.AddWithValue("@fromdate", fromDate == DateTime.MinValue ? DBNull.Value : (object)fromDate);
                        command.Parameters.AddWithValue("@todate", toDate == DateTime.MinValue ? DBNull.Value : (object)toDate);
                        command.Parameters.AddWithValue("@ServiceName", _ServiceName.ToString());
                        // Allows the procedure up to 300 seconds instead of the 30-second default.
                        command.CommandTimeout = 300;

                        using (SqlDataAdapter adapter = new SqlDataAdapter(command))
                        {
                            // Fill opens the closed connection itself and closes it again when
                            // done, so no explicit Open is needed.
                            adapter.Fill(dt);
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Rethrows unchanged to LoadServiceDetails and from there to Page_Load.
                throw;
            }
            return dt;
        }

        /// <summary>
        /// Display error message
        /// </summary>
        private void ShowError(string message)
        {
            // Sets the message and makes the label visible; the other panels are left as they are,
            // so callers hide the loading panel themselves.
            lblErrorMessage.Text = message;
            lblErrorMessage.Visible = true;
        }
    }
}
