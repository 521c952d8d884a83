/*
 * Shows the IIS service details for one server in a modal page. On first load it reads the server
 * GUID, date range and service name from session state and passes them to LoadServiceDetails. That
 * method calls FetchServiceDetailsFromProcedure, groups the returned rows with
 * GroupIISServicesByDetails and renders them with BuildGroupedHTML into collapsible groups.
 * Server-side divs for loading, no-data, server info, details and error are shown or hidden to
 * match the outcome. ShowError is the shared error path: it writes into divError, and the last
 * call's message wins.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Text;
using System.Net;

namespace MySQLBackupWebApp
{
    public partial class IIS_ServiceDetailModal : System.Web.UI.Page
    {
        /// <summary>
        /// Only the first request loads data; a postback runs nothing here.
        /// </summary>
        protected void Page_Load(object sender, EventArgs e)
        {
            try
            {
                if (!IsPostBack)
                {
                    // The null-conditional call turns a missing GUID into null, so it reaches the
                    // empty check below instead of throwing.
                    string serverGuid = Session["_IIS_Service_ServerGuid"]?.ToString();
                    // These lines run before the GUID check. A missing key throws
                    // NullReferenceException and unparsable text throws FormatException; both land
                    // in the catch below. DateTime.Parse reads the text with the server's current
                    // culture.
                    DateTime fromate = DateTime.Parse(Session["_startdate"].ToString());
                    DateTime todate = DateTime.Parse(Session["_Todate"].ToString());
                    string _ServiceName = Session["_IIS_Service_Name"].ToString();

                    if (string.IsNullOrEmpty(serverGuid))
                    {
                        ShowError("Error: Server GUID not provided. Please close this window and try again.");
                        divLoading.Visible = false;
                        return;
                    }

                    LoadServiceDetails(serverGuid, fromate, todate, _ServiceName.ToString());
                }
            }
            catch (Exception ex)
            {
                // This catch also receives the exception that LoadServiceDetails rethrows. Its
                // ShowError call replaces the message that method already wrote, because ShowError
                // overwrites lblErrorMessage.
                ShowError("Error loading IIS service details: " + ex.Message.ToString());
                divLoading.Visible = false;
            }
        }

        /// <summary>
        /// Loads IIS service details from stored procedure and displays them grouped
        /// </summary>
        private void LoadServiceDetails(string serverGuid, DateTime fromDate, DateTime toDate, string _ServiceName)
        {
            try
            {
                // SQL failures do not throw out of this call: the fetch reports them through
                // ShowError and returns the table, which is then normally empty and leads to the
                // no-data branch.
                DataTable dt = FetchServiceDetailsFromProcedure(serverGuid, fromDate, toDate, _ServiceName);

                // With zero rows the no-data panel replaces the info and details panels. If the
                // fetch failed, the error panel also stays visible.
                if (dt.Rows.Count == 0)
                {
                    divLoading.Visible = false;
                    divNoData.Visible = true;
                    divServerInfo.Visible = false;
                    divServiceDetails.Visible = false;
                    return;
                }

                // Get server info from first row
                if (dt.Rows.Count > 0)
                {
                    // The header takes its server name from the first row only. A database null
                    // reads as DBNull, whose text is empty.
                    string serverName = dt.Rows[0]["ServerName"]?.ToString() ?? "Unknown";                    
                    lblServerName.InnerText = serverName;
                }

                // Group data by Service Name + Details (prevents duplicates)
                var groupedData = GroupIISServicesByDetails(dt);

                // Update stats
                lblUniqueServices.InnerText = groupedData.Count.ToString();
                // Groups and raw rows are counted separately: for example, 5 rows sharing 2
                // distinct keys show 2 unique services and 5 records.
                lblRecordCount.InnerText = dt.Rows.Count.ToString();

                // Build HTML for grouped services
                string groupedHtml = BuildGroupedHTML(groupedData);
                // InnerHtml inserts the string as markup without encoding. Every data value
                // therefore has to be encoded by the builder, which it does through EscapeHtml and
                // the badge and label helpers.
                serviceGroupsContainer.InnerHtml = groupedHtml;

                // Show service details
                divLoading.Visible = false;
                divServerInfo.Visible = true;
                divServiceDetails.Visible = true;
            }
            catch (Exception ex)
            {
                divLoading.Visible = false;
                ShowError("Error in LoadServiceDetails: " + ex.Message.ToString() + " " + ex.StackTrace.ToString());
                // The rethrow sends the error on to Page_Load's catch, after loading has been
                // hidden here.
                throw;
            }
        }

        /// <summary>
        /// Groups IIS services by Service Name and all details
        /// </summary>
        private Dictionary<string, List<DataRow>> GroupIISServicesByDetails(DataTable dt)
        {
            // The key joins name, category and health status. For example, "DefaultAppPool |
            // ApplicationPool | Started" collects every row with those three values, in table
            // order.
            Dictionary<string, List<DataRow>> groupedData = new Dictionary<string, List<DataRow>>();

            foreach (DataRow row in dt.Rows)
            {
                // Extract fields
                string serverName = row["ServerName"]?.ToString();
                string serverGuid = row["ServerGUID"]?.ToString();
                // These columns must exist in the result set, or the DataRow indexer throws
                // ArgumentException. A database null comes back as DBNull, so it adds empty text
                // to the key rather than the fallback.
                string serviceName = row["Name"]?.ToString() ?? "Unknown";
                string category = row["Category"]?.ToString() ?? "ApplicationPool";
                string healthStatus = row["HealthStatus"]?.ToString() ?? "Unknown";
                string severity = row["Severity"]?.ToString();                

                // Create combined key
                string combinedKey = serviceName + " | " + category + " | " + healthStatus ;

                // A list is created on the first sighting of a key and always gets that row. Every
                // group therefore holds at least one row, which BuildGroupedHTML relies on when it
                // reads serviceRecords[0].
                if (!groupedData.ContainsKey(combinedKey))
                {
                    groupedData[combinedKey] = new List<DataRow>();
                }

                groupedData[combinedKey].Add(row);
            }

            return groupedData;
        }

        /// <summary>
        /// Builds collapsible grouped service details HTML
        /// </summary>
        private string BuildGroupedHTML(Dictionary<string, List<DataRow>> groupedData)
        {
            StringBuilder html = new StringBuilder();
            int groupIndex = 0;

            // Groups are sorted by key with the default string comparer, so their display order
            // does not depend on dictionary order.
            foreach (var group in groupedData.OrderBy(x => x.Key))
            {
                groupIndex++;
                string combinedKey = group.Key;
                List<DataRow> serviceRecords = group.Value;

                // Extract unique fields from the grouped data
                var firstRecord = serviceRecords[0];
                // The header badges come from the group's first row. Rows in a group share
                // HealthStatus, but State and Severity can differ between them.
                string healthStatus = firstRecord["HealthStatus"]?.ToString() ?? "Unknown";
                string severity = firstRecord["Severity"]?.ToString() ?? "Info";
                string state = firstRecord["State"]?.ToString() ?? "Unknown";

                string statusBadge = GetStatusBadge(healthStatus, state );
                string severityBadge = GetSeverityBadge(severity);

                // Start service group
                html.Append("<div class='service-group'>");

                // Service group header (clickable)
                html.Append("<div class='service-group-header' onclick=\"toggleGroup(this)\">");
                html.Append("  <div class='group-left'>");
                html.Append("    <span class='toggle-icon'>+</span>");
                html.Append("    <span class='group-title'>");                
                // The key is built from database text, so it is encoded before it is placed in the
                // title.
                html.Append(EscapeHtml(combinedKey));               
                html.Append("    </span>");
                html.Append("  </div>");
                html.Append("  <span class='meta-badge'>");
                html.Append(serviceRecords.Count);
                html.Append(" entry(ies)</span>");
                html.Append("  " + statusBadge + "");
                html.Append("  " + severityBadge + "");
                html.Append("</div>");

                // Service group details section (hidden by default via CSS)
                html.Append("<div class='service-group-details'>");
                int itemIndex = 0;

                // Each row in the group becomes one service-item, in the order the rows were
                // added.
                foreach (DataRow service in serviceRecords)
                {
                    itemIndex++;
                    html.Append("<div class='service-item'>");
                    html.Append("<div class='service-group-details-grid'>");                    

                    // 3. Timestamp
                    html.Append("<div class='service-item-field'>");
                    html.Append("<span class='service-item-label'>📅 Recorded Date</span>");
                    html.Append("<span class='service-item-value'>");
                    // The timestamp text comes from the value's own ToString, so its format
                    // follows the server culture.
                    html.Append(EscapeHtml(service["_DateTime"]?.ToString() ?? "N/A"));
                    html.Append("</span></div>");

                    // 5. Managed Pipeline Mode
                    html.Append("<div class='service-item-field'>");
                    html.Append("<span class='service-item-label'>⚙️ Pipeline Mode</span>");
                    html.Append("<span class='service-item-value'>");
                    html.Append(EscapeHtml(service["ManagedPipelineMode"]?.ToString() ?? "N/A"));
                    html.Append("</span></div>");

                    // 6. State
                    html.Append("<div class='service-item-field'>");
                    html.Append("<span class='service-item-label'>🔄 State</span>");
                    html.Append("<span class='service-item-value'>");
                    // The state label encodes an unrecognised value before it reaches the
                    // markup.
                    html.Append(GetStateLabel(service["State"]?.ToString()));
                    html.Append("</span></div>");

                    // 7. Runtime Version
                    html.Append("<div class='service-item-field'>");
                    html.Append("<span class='service-item-label'>📦 Runtime Version</span>");
                    html.Append("<span class='service-item-value'>");
                    html.Append(EscapeHtml(service["RuntimeVersion"]?.ToString() ?? "N/A"));
                    html.Append("</span></div>");

                    // 8. Health Status
                    html.Append("<div class='service-item-field'>");
                    html.Append("<span class='service-item-label'>❤️ Health Status</span>");
                    html.Append("<span class='service-item-value'>");
                    // Each row gets its own status badge, falling back to its own State when
                    // HealthStatus is empty.
                    html.Append(GetStatusBadge(service["HealthStatus"]?.ToString(), service["State"]?.ToString()));
                    html.Append("</span></div>");

                    // 9. Category
                    html.Append("<div class='service-item-field'>");
                    html.Append("<span class='service-item-label'>📂 Category</span>");
                    html.Append("<span class='service-item-value'>");
                    html.Append(EscapeHtml(service["Category"]?.ToString() ?? "N/A"));
                    html.Append("</span></div>");

                    // 10. Severity
                    html.Append("<div class='service-item-field'>");
                    html.Append("<span class='service-item-label'>🚨 Severity</span>");
                    html.Append("<span class='service-item-value'>");
                    html.Append(GetSeverityBadge(service["Severity"]?.ToString()));
                    html.Append("</span></div>");
                    
                    // 11. Error Info (if any)
                    string errorInfo = service["ErrorInfo"]?.ToString() ?? "";
                    // Empty text, which includes a database null, and the literal word null in any
                    // casing both leave out the error block.
                    if (!string.IsNullOrEmpty(errorInfo) && errorInfo.ToLower() != "null")
                    {
                        html.Append("<div class='service-item-field' style='grid-column:1 / -1;'>");
                        html.Append("<span class='service-item-label'>⚠️ Error Information</span>");
                        html.Append("<span class='service-item-value'>");
                        html.Append(EscapeHtml(errorInfo));
                        html.Append("</span></div>");
                    }

                    html.Append("</div>"); // service-group-details-grid
                    html.Append("</div>"); // service-item

                }

                html.Append("</div>"); // service-group-details
                html.Append("</div>"); // service-group
            }

            return html.ToString();
        }

        /// <summary>
        /// Generates status badge HTML
        /// </summary>
        private string GetStatusBadge(string healthStatus, string state)
        {
            // Status falls back to the state. For example, an empty health status with state
            // "Stopping" becomes "STOPPING" and gets the stopped badge.
            if (string.IsNullOrEmpty(healthStatus))
                healthStatus = state ?? "Unknown";

            healthStatus = healthStatus.Trim().ToUpper();
            string badgeClass = "status-badge status-unknown";
            string displayText = "Unknown";

            // Comparison runs on the trimmed upper-case text, so "running" and " Started " both
            // map to the up badge.
            if (healthStatus == "STARTED" || healthStatus == "RUNNING")
            {
                badgeClass = "status-badge status-up";
                displayText = "✓ Started";
            }
            else if (healthStatus == "STOPPED" || healthStatus == "STOPPING")
            {
                badgeClass = "status-badge status-down";
                displayText = "⊗ Stopped";
            }
            else if (healthStatus == "DEGRADED")
            {
                badgeClass = "status-badge status-critical";
                displayText = "⚠ Degraded";
            }
            else if (healthStatus == "UNKNOWN")
            {
                badgeClass = "status-badge status-unknown";
                displayText = "? Unknown";
            }
            else
            {
                // Unmatched values are shown in upper case, HTML encoded.
                displayText = WebUtility.HtmlEncode(healthStatus);
            }

            return "<span class=\"" + badgeClass + "\">" + displayText + "</span>";
        }

        /// <summary>
        /// Generates severity badge HTML
        /// </summary>
        private string GetSeverityBadge(string severity)
        {
            // An empty severity becomes "INFO" after upper-casing and so gets the info badge.
            if (string.IsNullOrEmpty(severity))
                severity = "Info";

            severity = severity.Trim().ToUpper();
            string badgeClass = "severity-info";
            string displayText = severity;

            if (severity == "CRITICAL")
            {
                badgeClass = "severity-critical";
                displayText = "🔴 Critical";
            }
            else if (severity == "WARNING")
            {
                badgeClass = "severity-warning";
                displayText = "🟡 Warning";
            }
            else if (severity == "INFO" || severity == "INFORMATION")
            {
                badgeClass = "severity-info";
                displayText = "ℹ️ Info";
            }
            else
            {
                // As with status, unmatched severities appear upper-cased and encoded.
                displayText = WebUtility.HtmlEncode(severity);
            }

            // The base class is added here, so the helper's classes only carry the
            // severity-specific part.
            return "<span class=\"status-badge " + badgeClass + "\">" + displayText + "</span>";
        }

        /// <summary>
        /// Gets readable state label
        /// </summary>
        private string GetStateLabel(string state)
        {
            // Empty input returns plain "Unknown"; "starting" in any casing maps to the starting
            // label.
            if (string.IsNullOrEmpty(state))
                return "Unknown";

            state = state.Trim().ToUpper();
            if (state == "STARTED") return "▶️ Started";
            if (state == "STOPPED") return "⏹️ Stopped";
            if (state == "STOPPING") return "⏳ Stopping";
            if (state == "STARTING") return "⏳ Starting";
            return WebUtility.HtmlEncode(state);
        }

        /// <summary>
        /// HTML escaping for safe output
        /// </summary>
        private string EscapeHtml(string text)
        {
            // Empty text and the word null in any casing both become a dash. Because of this, a
            // database null shows "-" rather than the callers' "N/A".
            if (string.IsNullOrEmpty(text) || text.ToLower() == "null")
                return "-";
            return WebUtility.HtmlEncode(text);
        }

        /// <summary>
        /// Fetches IIS service details from stored procedure
        /// </summary>
        private DataTable FetchServiceDetailsFromProcedure(string serverGuid, DateTime fromDate, DateTime toDate, string _ServiceName)
        {
            DataTable dt = new DataTable();

            try
            {
                // The connection is not opened here. SqlDataAdapter.Fill opens a closed connection
                // itself and closes it again afterwards.
                using (SqlConnection conn = new SqlConnection(ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString))
                {
                    using (SqlCommand cmd = new SqlCommand("usp_win_server_dashboard_report_details", conn))
                    {
                        cmd.CommandType = CommandType.StoredProcedure;
                        // ReportType corresponds to IIS_SERVICE_DOWN
                        cmd.Parameters.AddWithValue("@ReportType", "IIS_SERVICE_DOWN");
                        cmd.Parameters.AddWithValue("@param1", serverGuid);
                        // DateTime.MinValue is sent as SQL NULL, leaving that end of the range to
                        // the procedure.
                        cmd.Parameters.AddWithValue("@fromdate", fromDate == DateTime.MinValue ? (object)DBNull.Value : fromDate);
                        cmd.Parameters.AddWithValue("@todate", toDate == DateTime.MinValue ? (object)DBNull.Value : toDate);
                        cmd.Parameters.AddWithValue("@ServiceName", _ServiceName.ToString());
                        // CommandTimeout is measured in seconds.
                        cmd.CommandTimeout = 900; // 15 minutes

                        SqlDataAdapter sda = new SqlDataAdapter(cmd);
                        sda.Fill(dt);
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception is reported but not rethrown, so the caller gets the table as it
                // stands after the failed Fill.
                ShowError("Proc Error: " + ex.Message.ToString() + " " + ex.StackTrace.ToString() + " ");
            }

            return dt;
        }

        /// <summary>
        /// Shows error message
        /// </summary>
        private void ShowError(string message)
        {
            // Only the error panel and its text change here; each caller hides the loading div
            // itself. InnerText encodes the message.
            divError.Visible = true;
            lblErrorMessage.InnerText = message;
        }

    }
}
