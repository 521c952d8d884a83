/*
 * Builds an alert report page for one monitored Windows server or for all of them, filling grids,
 * labels, a ReportViewer chart and an injected bar chart from stored procedures and queries on the
 * SQLPlanner_Compact_DB connection string. The selected server GUID lives in Session under
 * _Win_Server_ServerGuid_newGUI. Page_Load seeds it from the query string, the dropdown and Apply
 * handlers overwrite it, and LoadAllData passes it to every section loader. Each loader works out
 * its own time window through GetDateRange, which reads the time-range dropdown and the custom
 * date boxes. Row buttons and popup buttons pass context to other pages only through Session keys
 * plus a window.open startup script, and failures reach the user through ShowError, ShowSuccess
 * and ShowInfo.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace MySQLBackupWebApp
{
    public partial class AlertDetailsReport : System.Web.UI.Page
    {
        // Instance variables
        private DataTable _cpuDataTable;
        private DataTable _networkDataTable;
        /// <summary>
        /// Holds the MEMORY result from LoadMemoryAnalysis as well as binding it. A new page
        /// instance serves each request, so like the CPU table it lives only for the current
        /// request.
        /// </summary>
        private DataTable _memoryDataTable;



        // Page_Load
        protected void Page_Load(object sender, EventArgs e)
        {
            // Everything below runs only on the first GET. On postbacks, grids and labels come
            // back from view state, and the event handlers reload data themselves.
            if (!IsPostBack)
            {
                try
                {
                    var selectedserver = Session["_server_severity"]?.ToString();
                    var thresholdCategory = Session["_server_thresholdCategory"]?.ToString();
                    // The URL-decoded server query-string value becomes the selection that every
                    // other handler reads back from this session key.
                    Session["_Win_Server_ServerGuid_newGUI"] = HttpUtility.UrlDecode(Request.QueryString["server"]);


                    LoadUptimeDowntimeData(Session["_Win_Server_ServerGuid_newGUI"].ToString());


                    // The dropdown is loaded before LoadAllData because FetchDiskStorageData reads
                    // ddlServerFilter.SelectedValue. Also, LoadServerDropdown resets the session
                    // key to null when the GUID is not in its list, and the ?? "ALL" fallbacks on
                    // the next lines then turn that into the all-servers report. When the GUID is
                    // found, LoadServerDropdown also runs a full LoadAllData through
                    // ddlServerFilter_SelectedIndexChanged.
                    LoadServerDropdown();
                    LoadAllData(Session["_Win_Server_ServerGuid_newGUI"]?.ToString() ?? "ALL");
                    BindDiskStorageGrid(Session["_Win_Server_ServerGuid_newGUI"]?.ToString() ?? "ALL");
                }
                catch (Exception ex)
                {
                    // Exceptions from the session reads and ToString calls in this block land
                    // here. The loaders catch their own errors and call ShowError themselves.
                    ShowError("Error loading alert details: " + ex.Message);
                }
            }
        }
        /// <summary>
        /// Turns down minutes into a percentage width for a progress bar, using integer division so
        /// the result truncates. Returns 0 when the total is zero or negative, caps at 100, and
        /// raises anything below 5 to 1. Example: 144 of 1440 minutes gives 14400 / 1440 = 10; 30
        /// of 1440 gives 2, which becomes 1.
        /// </summary>
        protected int GetProgressBarWidth(int minutesDown, int totalMinute)
        {
            if (totalMinute <= 0) return 0;

            int width = (minutesDown * 100) / totalMinute;

            // Ensure it doesn't exceed 100%
            if (width > 100) width = 100;

            // Widths from 0 to 4 all collapse to 1, so a bar with no downtime and a bar with a few
            // minutes render as the same thin sliver.
            if (width >= 5) return width;
            return 1;
        }
        // ============================================
        // LOAD ALL DATA
        // ============================================
        private void LoadAllData(string _ServerGuid)
        {
            // Runs every section loader for one server GUID or "ALL". Each loader opens its own
            // connection, computes its own date range and catches its own errors, so one failing
            // section shows an error while the others still bind. Each loader calls GetDateRange
            // separately, so their upper bounds are separate DateTime.Now readings.
            LoadAffectedServers(_ServerGuid.ToString());
            LoadTopProcesses(_ServerGuid);
            LoadIISServiceDown(_ServerGuid);
            LoadWindowsServiceDown(_ServerGuid);
            BindDiskStorageGrid(_ServerGuid.ToString());
            // GenerateChartData maps "ALL" to a different procedure argument than the other
            // loaders do.
            GenerateChartData(_ServerGuid);
            LoadUptimeDowntimeData(_ServerGuid);
        }

        // ============================================
        // LOAD UPTIME/DOWNTIME
        // ============================================
        private void LoadUptimeDowntimeData(string serverGuid)
        {
            // Fills the uptime, downtime and down-minutes labels from the SERVER_UPTIME_DOWNTIME
            // summary row, saves the values and the window in session, and emits the uptime chart.
            try
            {
                DateTime fromDate;
                DateTime toDate;
                // The window is rebuilt from the time-range controls on every call, so a postback
                // with a changed dropdown gets a new range without any extra state.
                GetDateRange(out fromDate, out toDate);

                FileLogger.Log($"LoadUptimeDowntimeData - Server: {serverGuid}, From: {fromDate:yyyy-MM-dd HH:mm:ss}, To: {toDate:yyyy-MM-dd HH:mm:ss}");

                string connString = "SQLPlanner_Compact_DB";
                // SqlDataAdapter.Fill opens and closes a closed connection itself, which is why
                // there is no Open call. The using block still disposes the connection.
                using (var connection = new SqlConnection(System.Configuration.ConfigurationManager.ConnectionStrings[connString].ConnectionString))
                {
                    using (var cmd = new SqlCommand("usp_win_server_dashboard_report", connection))
                    {
                        cmd.CommandType = CommandType.StoredProcedure;
                        // The timeout is in seconds, so the procedure may run up to five minutes
                        // before a SqlException is thrown and caught below.
                        cmd.CommandTimeout = 300;
                        cmd.Parameters.AddWithValue("@ReportType", "SERVER_UPTIME_DOWNTIME");
                        cmd.Parameters.AddWithValue("@param1", serverGuid);
                        cmd.Parameters.AddWithValue("@fromdate", fromDate);
                        cmd.Parameters.AddWithValue("@todate", toDate);

                        using (var adapter = new SqlDataAdapter(cmd))
                        {
                            DataTable dt = new DataTable();
                            adapter.Fill(dt);

                            FileLogger.Log($"LoadUptimeDowntimeData returned {dt.Rows.Count} rows");

                            // Only the first returned row is read; any further rows are ignored.
                            if (dt.Rows.Count > 0)
                            {
                                int total_Minute = Convert.ToInt32(dt.Rows[0]["Total_Minute"] ?? 0);
                                int down_Minute = Convert.ToInt32(dt.Rows[0]["DownBy_Minutes"] ?? 0);
                                decimal downPercent = Convert.ToDecimal(dt.Rows[0]["DownTime_Percent"] ?? 0);
                                decimal upPercent = Convert.ToDecimal(dt.Rows[0]["UpTime_Percent"] ?? 0);

                                // F2 formats with two decimals, so an uptime of 99.5 shows as
                                // 99.50%.
                                lblUptimePercent.Text = $"{upPercent:F2}%";
                                lblDowntimePercent.Text = $"{downPercent:F2}%";
                                lblDownMinutes.Text = $"{down_Minute} min";

                                // Store for modal
                                Session["UptimeData_Total"] = total_Minute;
                                Session["UptimeData_Down"] = down_Minute;
                                Session["UptimeData_UpPercent"] = upPercent;
                                Session["UptimeData_DownPercent"] = downPercent;
                                // btnShowUptimeDetailsClick reads these two keys back so its
                                // detail query covers the same window as the summary shown here.
                                // It falls back to the last day if they are missing.
                                Session["UptimeFromDate"] = fromDate;
                                Session["UptimeToDate"] = toDate;

                                // The chart is regenerated on each load because registered client
                                // scripts are not kept across postbacks.
                                GenerateUptimeChart(upPercent, downPercent);
                            }
                            else
                            {
                                // With no row, the labels show N/A and no chart script is
                                // registered, and session values stored by an earlier load are
                                // left as they were.
                                lblUptimePercent.Text = "N/A";
                                lblDowntimePercent.Text = "N/A";
                                lblDownMinutes.Text = "N/A";

                                FileLogger.Log("WARNING: No uptime data returned");
                            }
                        }
                    }
                }

                FileLogger.Log("LoadUptimeDowntimeData completed successfully");
            }
            catch (Exception ex)
            {
                FileLogger.Log("LoadUptimeDowntimeData error: " + ex.Message);
                // Errors here are both logged and shown to the user, whereas GenerateUptimeChart
                // only logs.
                ShowError("Error loading uptime/downtime data: " + ex.Message);
            }
        }
        /// <summary>
        /// Emits inline CSS and a Chart.js horizontal bar chart of the uptime and downtime
        /// percentages as client script blocks keyed by this page type. Block scripts render ahead
        /// of the page's controls, which is why the chart script waits for DOMContentLoaded before
        /// looking up the uptimeChart canvas. ClientScriptManager ignores a second registration
        /// with the same type and key, so if this runs twice in one request, the first chart's
        /// values are kept.
        /// </summary>
        private void GenerateUptimeChart(decimal upPercent, decimal downPercent)
        {
            try
            {
                // Chart.js library include
                if (!Page.ClientScript.IsClientScriptBlockRegistered("ChartJsLibrary"))
                {
                    string chartJsInclude = @" ";


                    Page.ClientScript.RegisterClientScriptBlock(GetType(), "ChartJsLibrary", chartJsInclude);
                }

                // CRITICAL: CSS with hard height constraints
                string chartCss = @"
            <style>
                #uptimeChart {
                    max-height: 75px !important;  /* ~2cm height constraint */
                    height: 75px !important;
                    width: 100% !important;
                    display: block !important;
                }
                
                .uptime-chart-container {
                    height: 75px;
                    width: 100%;
                    margin: 0;
                    padding: 0;
                    overflow: hidden;
                }
            </style>
        ";
                // The style block pins the canvas and its container to 75px tall with !important,
                // so the chart stays within the compact card even if the library tries to resize
                // it.
                Page.ClientScript.RegisterClientScriptBlock(GetType(), "UptimeChartCss", chartCss);

                // JavaScript for horizontal bar chart
                string script = string.Format(@"
            <script>
                document.addEventListener('DOMContentLoaded', function() {{
                    var ctx = document.getElementById('uptimeChart').getContext('2d');
                    var chart = new Chart(ctx, {{
                        type: 'bar',
                        data: {{
                            labels: ['Uptime', 'Downtime'],
                            datasets: [{{
                                label: 'Percentage %',
                                data: [{0}, {1}],
                                backgroundColor: [
                                    '#388e3c',  // Green for Uptime
                                    '#d32f2f'   // Red for Downtime
                                ],
                                borderColor: [
                                    '#2e7d32',  // Darker green
                                    '#c62828'   // Darker red
                                ],
                                borderWidth: 1.5,
                                borderRadius: 4,
                                barThickness: 18,  // Smaller bars for compact height
                                barPercentage: 0.8,
                                categoryPercentage: 0.7
                            }}]
                        }},
                        options: {{
                            indexAxis: 'y',  // CRITICAL: Makes it horizontal
                            responsive: false,  // Prevent auto-scaling
                            maintainAspectRatio: false,  // Allow custom height
                            height: 75,  // Compact height ~2cm
                            scales: {{
                                x: {{
                                    beginAtZero: true,
                                    max: 100,
                                    ticks: {{
                                        stepSize: 20,
                                        callback: function(value) {{
                                            return value + '%';
                                        }},
                                        font: {{ size: 10, weight: 'normal' }},
                                        padding: 2
                                    }},
                                    grid: {{
                                        drawBorder: true,
                                        color: 'rgba(0, 0, 0, 0.08)',
                                        drawTicks: true
                                    }},
                                    border: {{
                                        display: true,
                                        width: 1
                                    }}
                                }},
                                y: {{
                                    grid: {{
                                        drawBorder: true,
                                        display: true
                                    }},
                                    ticks: {{
                                        font: {{ size: 10 }},
                                        padding: 3
                                    }},
                                    border: {{
                                        display: true,
                                        width: 1
                                    }}
                                }}
                            }},
                            plugins: {{
                                legend: {{
                                    display: false  // No legend for compact space
                                }},
                                tooltip: {{
                                    callbacks: {{
                                        label: function(context) {{
                                            return context.parsed.x + '%';
                                        }}
                                    }},
                                    backgroundColor: 'rgba(0, 0, 0, 0.8)',
                                    padding: 6,
                                    borderRadius: 3,
                                    titleFont: {{ size: 11, weight: 'bold' }},
                                    bodyFont: {{ size: 10 }},
                                    displayColors: false
                                }},
                                padding: {{
                                    top: 2,
                                    bottom: 2,
                                    left: 2,
                                    right: 2
                                }},
                                filler: {{
                                    propagate: true
                                }}
                            }},
                            layout: {{
                                padding: {{
                                    top: 2,
                                    bottom: 2,
                                    left: 2,
                                    right: 2
                                }}
                            }}
                        }},
                        plugins: [{{
                            id: 'textPlugin',
                            afterDatasetsDraw(chart) {{
                                const {{ctx, chartArea: {{left, top, width, height}}}} = chart;
                                chart.data.datasets.forEach((dataset, i) => {{
                                    const meta = chart.getDatasetMeta(i);
                                    meta.data.forEach((element, index) => {{
                                        const data = dataset.data[index];
                                        
                                        // Draw percentage text
                                        ctx.fillStyle = 'rgba(0, 0, 0, 0.8)';
                                        ctx.font = 'bold 10px Arial';
                                        ctx.textAlign = 'center';
                                        ctx.textBaseline = 'middle';
                                        
                                        const x = element.x - 20;  // Adjust for smaller bars
                                        const y = element.y;
                                        ctx.fillText(data + '%', x, y);
                                    }});
                                }});
                            }}
                        }}]
                    }});
                }});
            </script>
        ", upPercent, downPercent);


                // string.Format puts the up and down percentages into {0} and {1}. Every literal
                // JavaScript brace in the template is doubled as {{ or }} so Format does not read
                // it as a placeholder. The inline plugin then writes each value with a % sign 20
                // pixels left of its bar end.
                Page.ClientScript.RegisterClientScriptBlock(GetType(), "UptimeChartScript", script);

                FileLogger.Log("Uptime horizontal bar chart (compact height) script registered successfully");
            }
            catch (Exception ex)
            {
                // Failures here are only logged, so the page still shows the uptime labels, just
                // without a chart.
                FileLogger.Log("GenerateUptimeChart error: " + ex.Message);
            }
        }


        /// <summary>
        /// Loads per-period downtime rows for the selected server into gvUptimeDetails and opens
        /// the uptimeDetailsModal element through a startup script. The window comes from the
        /// session values saved by LoadUptimeDowntimeData rather than from the current controls.
        /// The summary is reloaded afterwards so the uptime chart is emitted again on this
        /// postback.
        /// </summary>
        protected void btnShowUptimeDetailsClick(object sender, EventArgs e)
        {
            try
            {
                // The boxed session values are cast back to DateTime. If the summary never ran,
                // the fallback is the 24 hours before now.
                DateTime fromDate = (DateTime)(Session["UptimeFromDate"] ?? DateTime.Now.AddDays(-1));
                DateTime toDate = (DateTime)(Session["UptimeToDate"] ?? DateTime.Now);
                // The session key may be null after LoadServerDropdown cleared an unknown GUID,
                // hence the "ALL" fallback.
                string selectedServerGUID = Session["_Win_Server_ServerGuid_newGUI"]?.ToString() ?? "ALL";

                FileLogger.Log($"btnShowUptimeDetailsClick - Server: {selectedServerGUID}, From: {fromDate:yyyy-MM-dd HH:mm:ss}, To: {toDate:yyyy-MM-dd HH:mm:ss}");




                string connString = "SQLPlanner_Compact_DB";

                using (var connection = new SqlConnection(System.Configuration.ConfigurationManager.ConnectionStrings[connString].ConnectionString))
                {
                    using (var cmd = new SqlCommand("usp_win_server_dashboard_report_details", connection))
                    {
                        cmd.CommandType = CommandType.StoredProcedure;
                        cmd.CommandTimeout = 300;

                        // Same connection string and parameter shape as the summary call, but with
                        // the details procedure and the SERVER_DOWNTIME_DETAILS report type.
                        cmd.Parameters.AddWithValue("@ReportType", "SERVER_DOWNTIME_DETAILS");
                        cmd.Parameters.AddWithValue("@param1", selectedServerGUID);
                        cmd.Parameters.AddWithValue("@fromdate", fromDate);
                        cmd.Parameters.AddWithValue("@todate", toDate);

                        using (var adapter = new SqlDataAdapter(cmd))
                        {
                            DataTable dt = new DataTable();
                            adapter.Fill(dt);

                            FileLogger.Log($"Uptime Details returned {dt.Rows.Count} rows");

                            if (dt.Rows.Count > 0)
                            {
                                gvUptimeDetails.DataSource = dt;
                                gvUptimeDetails.DataBind();
                                lblNoUptimeData.Visible = false;

                                // Show modal
                                string script = @"document.getElementById('uptimeDetailsModal').style.display='block';";
                                // RegisterStartupScript with true wraps the statement in script
                                // tags and renders it at the end of the form, after the modal
                                // markup, so getElementById can find the element.
                                ClientScript.RegisterStartupScript(GetType(), "ShowUptimeModal", script, true);
                            }
                            else
                            {
                                gvUptimeDetails.DataSource = null;
                                gvUptimeDetails.DataBind();
                                lblNoUptimeData.Visible = true;
                                // No rows means no downtime in the window: the grid is cleared,
                                // the empty label is shown and ShowInfo raises an alert. ShowInfo
                                // also makes lblInfoMessage visible, so hiding it right afterwards
                                // leaves only the popup.
                                ShowInfo("✅ There was no downtime found and server uptime is 100%.");
                                lblInfoMessage.Visible = false;
                            }
                        }
                    }
                }
                // Runs after either branch so the summary labels and chart script are rebuilt for
                // this response.
                LoadUptimeDowntimeData(Session["_Win_Server_ServerGuid_newGUI"]?.ToString() ?? "ALL");
            }
            catch (Exception ex)
            {
                FileLogger.Log($"btnShowUptimeDetailsClick error: " + ex.Message);
                ShowError("Error loading uptime details: " + ex.Message);
            }
        }




        // ============================================
        // LOAD SERVER DROPDOWN
        // ============================================
        private void LoadServerDropdown()
        {
            // Fills ddlServerFilter with an "All Servers"/ALL entry followed by one item per row
            // of usp_get_Win_Server_list_crossed_threshold, called as a text batch with two
            // empty-string arguments. It then reconciles the dropdown with the session GUID. A
            // listed GUID is selected and triggers a full reload; an unlisted one is cleared from
            // session.
            var query = " exec usp_get_Win_Server_list_crossed_threshold '',''  ";

            try
            {
                using (SqlConnection con = new SqlConnection(System.Configuration.ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString))
                {
                    using (SqlCommand cmd = new SqlCommand(query, con))
                    {
                        cmd.CommandTimeout = 300;
                        // ExecuteReader needs an open connection, unlike the adapter-based
                        // loaders, where Fill opens the connection itself.
                        con.Open();

                        SqlDataReader reader = cmd.ExecuteReader();

                        // Clearing first lets this method run again without duplicating items. The
                        // ALL entry is always at index 0, which the fallbacks below select.
                        ddlServerFilter.Items.Clear();
                        ddlServerFilter.Items.Add(new ListItem("All Servers", "ALL"));

                        int serverCount = 0;
                        while (reader.Read())
                        {
                            // Text is the server name and Value is its GUID, so SelectedValue
                            // elsewhere yields either a GUID or "ALL".
                            string serverGuid = reader["ServerGuid"].ToString();
                            string serverName = reader["ServerName"].ToString();

                            ddlServerFilter.Items.Add(new ListItem(serverName, serverGuid));
                            serverCount++;
                        }

                        // serverCount does not include the ALL entry, so this fires only when the
                        // procedure returned no rows.
                        if (serverCount == 0)
                        {
                            ShowInfo("No servers found with alerts in the last 24 hours. Try selecting a different time range.");
                        }

                        // Set selected server
                        if (Session["_Win_Server_ServerGuid_newGUI"] != null)
                        {
                            string selectedServerGUID = Session["_Win_Server_ServerGuid_newGUI"].ToString();
                            // FindByValue returns null when the session GUID is not among the
                            // listed servers.
                            if (ddlServerFilter.Items.FindByValue(selectedServerGUID) != null)
                            {
                                ddlServerFilter.SelectedValue = selectedServerGUID;
                                // Calling the change handler directly with null arguments rewrites
                                // the session key and runs LoadAllData. On first load, all
                                // sections are therefore loaded here as well as by Page_Load's own
                                // LoadAllData call.
                                ddlServerFilter_SelectedIndexChanged(null, null);
                            }
                            else
                            {
                                // Nulling the key makes later ?? "ALL" fallbacks choose the
                                // all-servers report.
                                Session["_Win_Server_ServerGuid_newGUI"] = null;
                                ddlServerFilter.SelectedIndex = 0;
                            }
                        }
                        else
                        {
                            ddlServerFilter.SelectedIndex = 0;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Passes the exception object to FileLogger.LogError, while most other loaders
                // here only call ShowError.
                FileLogger.LogError("LoadServerDropdown failed", ex);
                ShowError("Error loading server list: " + ex.Message);
            }
        }

        // ============================================
        // DISK STORAGE
        // ============================================

        private void BindDiskStorageGrid(string _ServerGuid)
        {
            // Clear existing data before reload
            gvDiskStorage.DataSource = null;


            // Only the data source is reset before the fetch. If FetchDiskStorageData throws,
            // DataBind is skipped and ShowError reports the failure.
            try
            {
                DataTable diskData = FetchDiskStorageData(_ServerGuid.ToString());
                gvDiskStorage.DataSource = diskData;
                gvDiskStorage.DataBind();
            }
            catch (Exception ex)
            {
                ShowError("Error loading disk storage data:  " + ex.Message);



            }
        }

        /// <summary>
        /// Returns the STORAGE_SHORTAGE rows for the current date range for the caller to bind. Any
        /// value other than "ALL" is replaced by ddlServerFilter.SelectedValue, so the dropdown
        /// rather than the argument decides which single server is queried. The dropdown must
        /// therefore already be loaded.
        /// </summary>
        private DataTable FetchDiskStorageData(string _ServerGuid)
        {
            DateTime fromDate;
            DateTime toDate;
            GetDateRange(out fromDate, out toDate);
            string selectedServerGUID = _ServerGuid.ToString() ?? "ALL";

            if (selectedServerGUID.ToString() != null)
            {
                if (selectedServerGUID.ToString() != "ALL")
                {
                    selectedServerGUID = ddlServerFilter.SelectedValue;
                }
            }

            DataTable dt = new DataTable();
            string connString = "SQLPlanner_Compact_DB";

            using (var connection = new SqlConnection(System.Configuration.ConfigurationManager.ConnectionStrings[connString].ConnectionString))
            {
                using (var cmd = new SqlCommand("usp_win_server_dashboard_report", connection))
                {
                    // No CommandTimeout is set, so this call uses the SqlCommand default of 30
                    // seconds rather than the 300 seconds used by the other loaders.
                    cmd.CommandType = CommandType.StoredProcedure;

                    cmd.Parameters.AddWithValue("@ReportType", "STORAGE_SHORTAGE");
                    cmd.Parameters.AddWithValue("@param1", selectedServerGUID);
                    cmd.Parameters.AddWithValue("@fromdate", fromDate);
                    cmd.Parameters.AddWithValue("@todate", toDate);

                    // Fill opens and closes the connection. Exceptions propagate to
                    // BindDiskStorageGrid, which shows them.
                    var adapter = new SqlDataAdapter(cmd);
                    adapter.Fill(dt);
                }
            }

            return dt;
        }
        /// <summary>
        /// Binds IIS service-down rows for the server or for ALL to GridView_IIS_Service_Down, and
        /// shows lblNoIISData when the result is empty.
        /// </summary>
        private void LoadIISServiceDown(string _ServerGuid)
        {
            try
            {
                DateTime fromDate;
                DateTime toDate;
                GetDateRange(out fromDate, out toDate);
                string selectedServerGUID = _ServerGuid.ToString() ?? "ALL";


                // The report type is a literal inside the EXEC text, while the server and dates
                // are bound as parameters. The names @Param1, @FromDate and @ToDate must match the
                // parameters added below.
                string query = @"EXEC [usp_win_server_dashboard_report]  @ReportType = 'IIS_SERVICE_DOWN',@param1 = @Param1,
                    @fromdate = @FromDate, @todate = @ToDate";

                using (SqlConnection con = new SqlConnection(System.Configuration.ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString))
                {
                    using (SqlCommand cmd = new SqlCommand(query, con))
                    {
                        // DateTime.MinValue is sent as SQL NULL. The date is cast to object so
                        // both branches of the conditional share one type with DBNull.Value.
                        cmd.Parameters.AddWithValue("@FromDate", fromDate == DateTime.MinValue ? DBNull.Value : (object)fromDate);
                        cmd.Parameters.AddWithValue("@ToDate", toDate == DateTime.MinValue ? DBNull.Value : (object)toDate);
                        cmd.Parameters.AddWithValue("@Param1", selectedServerGUID.ToString());
                        cmd.CommandTimeout = 300;

                        using (SqlDataAdapter adapter = new SqlDataAdapter(cmd))
                        {
                            DataTable table = new DataTable();
                            adapter.Fill(table);

                            // An empty result still rebinds with null so rows from a previous
                            // selection disappear, and the label explains the empty grid.
                            if (table.Rows.Count > 0)
                            {
                                GridView_IIS_Service_Down.DataSource = table;
                                GridView_IIS_Service_Down.DataBind();
                                lblNoIISData.Visible = false;
                            }
                            else
                            {
                                GridView_IIS_Service_Down.DataSource = null;
                                GridView_IIS_Service_Down.DataBind();
                                lblNoIISData.Visible = true;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ShowError("Error loading IIS service down data: " + ex.Message);
            }
        }

        /// <summary>
        /// Same flow as LoadIISServiceDown, but for the SERVICE_NAME_DOWN report, binding
        /// GridView_Service_Down and lblNoServiceData.
        /// </summary>
        private void LoadWindowsServiceDown(string _ServerGuid)
        {
            try
            {
                DateTime fromDate;
                DateTime toDate;
                GetDateRange(out fromDate, out toDate);
                string selectedServerGUID = _ServerGuid.ToString() ?? "ALL";




                string query = @"EXEC [usp_win_server_dashboard_report] @ReportType = 'SERVICE_NAME_DOWN',@param1 = @Param1,
                        @fromdate = @FromDate,@todate = @ToDate";

                using (SqlConnection con = new SqlConnection(System.Configuration.ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString))
                {
                    using (SqlCommand cmd = new SqlCommand(query, con))
                    {
                        cmd.Parameters.AddWithValue("@FromDate", fromDate == DateTime.MinValue ? DBNull.Value : (object)fromDate);
                        cmd.Parameters.AddWithValue("@ToDate", toDate == DateTime.MinValue ? DBNull.Value : (object)toDate);
                        cmd.Parameters.AddWithValue("@Param1", selectedServerGUID.ToString());
                        // This report gets 900 seconds, three times the timeout of the other
                        // loaders.
                        cmd.CommandTimeout = 900;

                        using (SqlDataAdapter adapter = new SqlDataAdapter(cmd))
                        {
                            DataTable table = new DataTable();
                            adapter.Fill(table);

                            if (table.Rows.Count > 0)
                            {
                                GridView_Service_Down.DataSource = table;
                                GridView_Service_Down.DataBind();
                                lblNoServiceData.Visible = false;
                            }
                            else
                            {
                                GridView_Service_Down.DataSource = null;
                                GridView_Service_Down.DataBind();
                                lblNoServiceData.Visible = true;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ShowError("Error loading Windows service down data: " + ex.Message);
            }
        }


        /// <summary>
        /// Handles the ViewDetailsIIS button of the IIS grid. It splits a pipe-separated argument
        /// of server GUID, service name and app pool or site, stores these with the current date
        /// range in session, and opens IIS_ServiceDetailModal.aspx in a popup.
        /// </summary>
        protected void GridView_IIS_Service_Down_RowCommand(object sender, GridViewCommandEventArgs e)
        {
            if (e.CommandName == "ViewDetailsIIS")
            {
                try
                {
                    // An argument such as "guid|svc|pool" splits into three parts. One with fewer
                    // than three parts throws IndexOutOfRangeException, which the catch turns into
                    // an error message.
                    string[] args = e.CommandArgument.ToString().Split('|');
                    string serverGuid = args[0];
                    string serviceName = args[1];
                    string AppPoolSite = args[2];

                    // An empty GUID or the literal text NULL stops here, before any session key is
                    // written.
                    if (string.IsNullOrEmpty(serverGuid) || serverGuid == "NULL")
                    {
                        ShowError("Error: Server GUID not found. Please try again.");
                        return;
                    }

                    // Store in session
                    Session["_IIS_Service_ServerGuid"] = serverGuid.ToString();
                    Session["_IIS_Service_Name"] = serviceName.ToString();
                    Session["_IIS_Service_determineAppPoolSite"] = AppPoolSite.ToString();

                    DateTime fromDate;
                    DateTime toDate;
                    GetDateRange(out fromDate, out toDate);

                    // _startdate and _Todate are also written by the Windows service handler, so
                    // whichever popup was opened last sets these values.
                    Session["_startdate"] = fromDate;
                    Session["_Todate"] = toDate;

                    // Open modal popup
                    string popupUrl = "IIS_ServiceDetailModal.aspx";
                    // Because the window target is named, an already open IISServiceDetails window
                    // is reused instead of opening another one.
                    string script = "window.open('" + popupUrl + "', 'IISServiceDetails', " +
                                  "'width=1400,height=900,left=50,top=50,resizable=1,scrollbars=1');";

                    ClientScript.RegisterStartupScript(this.GetType(), "OpenIISModal", script, true);
                }
                catch (Exception ex)
                {
                    ShowError("Error opening IIS service details: " + ex.Message);
                }
            }
        }



        protected void GridView_IIS_Service_Down_RowDataBound(object sender, GridViewRowEventArgs e)
        {
        }



        /// <summary>
        /// Handles ViewDetailsService like the IIS handler, but the argument has two pipe-separated
        /// parts: server GUID and service or process name.
        /// </summary>
        protected void GridView_Service_Down_RowCommand(object sender, GridViewCommandEventArgs e)
        {
            if (e.CommandName == "ViewDetailsService")
            {
                try
                {
                    // Only args[0] and args[1] are read, so extra parts are ignored. Fewer than
                    // two parts throw, ending in the generic error message.
                    string[] args = e.CommandArgument.ToString().Split('|');
                    string serverGuid = args[0];
                    string serviceProcess = args[1];


                    // Store in session
                    Session["_Win_Service_ServerGuid"] = serverGuid.ToString();
                    Session["_Win_Service_Name"] = serviceProcess.ToString();


                    DateTime fromDate;
                    DateTime toDate;
                    GetDateRange(out fromDate, out toDate);

                    Session["_startdate"] = fromDate;
                    Session["_Todate"] = toDate;



                    // The popup reuses the window named ServiceDetails if it is already open.
                    string popupUrl = "ServiceDetailsModal.aspx";
                    string script = "window.open('" + popupUrl + "', 'ServiceDetails', " +
                                  "'width=1400,height=900,left=50,top=50,resizable=1,scrollbars=1');";

                    ClientScript.RegisterStartupScript(this.GetType(), "OpenModal", script, true);
                }
                catch (Exception ex)
                {
                    ShowError("Error: " + ex.Message);
                }
            }
        }

        protected void GridView_Service_Down_RowDataBound(object sender, GridViewRowEventArgs e)
        {
        }






        // ============================================
        // SERVICE DETAILS
        // ============================================
        private DataTable FetchServiceDetails(string reportType)
        {
            // Runs the details procedure with the given report type and a fixed 'ALL' server,
            // passing no dates, and returns the filled table. Errors are logged with the exception
            // and rethrown with throw, which keeps the original stack trace.
            DataTable dt = new DataTable();

            try
            {
                string query = @"
                EXEC [usp_win_server_dashboard_report_details] 
                    @ReportType = @ReportType,
                    @param1 = 'ALL'";

                using (SqlConnection con = new SqlConnection(System.Configuration.ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString))
                {
                    using (SqlCommand cmd = new SqlCommand(query, con))
                    {
                        cmd.Parameters.AddWithValue("@ReportType", reportType);
                        cmd.CommandTimeout = 300;

                        SqlDataAdapter adapter = new SqlDataAdapter(cmd);
                        adapter.Fill(dt);
                    }
                }
            }
            catch (Exception ex)
            {
                FileLogger.LogError("FetchServiceDetails error", ex);
                throw;
            }

            return dt;
        }

        // ============================================
        // UTILITY METHODS
        // ============================================

        protected string GetUsageBarStyleWithColor(object usedSpace, object fullSize)
        {
            double used = Convert.ToDouble(usedSpace);
            double total = Convert.ToDouble(fullSize);
            double usagePercent = (used / total) * 100;

            string barColor;

            if (usagePercent >= 90)
                barColor = "#d32f2f";  // Red - Critical (90%+)
            else if (usagePercent >= 80)
                barColor = "#f57c00";  // Orange - High (80-89%)
            else if (usagePercent >= 70)
                barColor = "#fbc02d";  // Yellow/Amber - Warning (70-79%)
            else
                barColor = "#388e3c";  // Green - Normal (0-69%)

            // F1 keeps one decimal in the width, so 42.567 becomes 42.6%.
            return $"width:{usagePercent:F1}%; background:{barColor}; height:24px; border-radius:4px; display:inline-block; transition: width 0.3s ease;";
        }

        private void LoadAlertDetails(string thresholdCategory, string severity)
        {
            // Queries up to 2000 undismissed alerts matching a category and severity, newest end
            // time first, and logs how many rows came back.
            FileLogger.Log($"LoadAlertDetails started - Category: {thresholdCategory}, Severity: {severity}");

            try
            {
                string connString = "SQLPlanner_Compact_DB";
                string selectedServerGUID = ddlServerFilter.SelectedValue ?? "ALL";

                FileLogger.Log("  Selected server: " + selectedServerGUID);

                string query = @"
                        SELECT TOP 2000
                            a.ServerGuid,
                            s.Name ServerName,
                            a.ThresholdCategoryName,
                            a.Warning_Or_Critical,
                            a.EventDateServer_EndTime,
                            a.Max_Value,
                            a.EventDateServer_FromTime
                        FROM Alert_Session_Data_Found_Warning_Critical a WITH(NOLOCK)
                        INNER JOIN MonitoredServers s WITH(NOLOCK) ON a.ServerGuid = s.ServerGuid
                        WHERE a.ThresholdCategoryName = @ThresholdCategoryName
                            AND a.Warning_Or_Critical = @Severity
                            AND a.Dismiss = 0
                        ORDER BY a.EventDateServer_EndTime DESC";

                using (var connection = new SqlConnection(System.Configuration.ConfigurationManager.ConnectionStrings[connString].ConnectionString))
                using (var cmd = new SqlCommand(query, connection))
                {
                    // Null or empty filters are sent as empty strings, which the equality
                    // conditions match only against stored empty values.
                    cmd.Parameters.AddWithValue("@ThresholdCategoryName", (object)(string.IsNullOrEmpty(thresholdCategory) ? "" : thresholdCategory));
                    cmd.Parameters.AddWithValue("@Severity", (object)(string.IsNullOrEmpty(severity) ? "" : severity));
                    cmd.CommandTimeout = 300;


                    using (var adapter = new SqlDataAdapter(cmd))
                    {
                        DataTable dt = new DataTable();
                        adapter.Fill(dt);

                        FileLogger.Log($"  LoadAlertDetails returned {dt.Rows.Count} rows");


                        if (dt.Rows.Count == 0)
                        {
                            FileLogger.Log("  WARNING: No data found. Running diagnostic... LoadAlertDetails cmd: " + cmd);

                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ShowError("Error loading alert details: " + ex.Message);
            }
        }
        private void LoadAffectedServers(string _ServerGuid)
        {
            try
            {
                DateTime fromDate;
                DateTime toDate;
                GetDateRange(out fromDate, out toDate);
                string selectedServerGUID = _ServerGuid.ToString() ?? "ALL";

                // The WHERE clause is built as text. The date window and Dismiss = 0 always apply,
                // and the single-server condition is appended only when a GUID is selected. The
                // GUID itself stays a parameter; only fixed SQL fragments are concatenated.
                string serverFilter = @"
                    WHERE  a.EventDateServer_EndTime >= @FromDate
                        AND a.EventDateServer_EndTime <= @ToDate
                        AND a.Dismiss = 0";

                if (selectedServerGUID != "ALL")
                {
                    // CAST to UNIQUEIDENTIFIER raises a SqlException for a value that is not a
                    // valid GUID, which ends in ShowError.
                    serverFilter += " AND a.ServerGuid = CAST(@ServerGuid AS UNIQUEIDENTIFIER)";
                }

                // GROUP BY collapses alerts to one row per server, category and severity, so the
                // grid lists which kinds of alert each server had rather than each occurrence.
                // Rows are ordered by the severity text, ascending.
                string query = $@"
                          SELECT 
                            s.ServerGuid,
                            s.Name ServerName,
                         a.ThresholdCategoryName ,a.Warning_Or_Critical
                        FROM Alert_Session_Data_Found_Warning_Critical a WITH(NOLOCK)
                        INNER JOIN MonitoredServers s WITH(NOLOCK) ON a.ServerGuid = s.ServerGuid 
            
                        {serverFilter}
                        GROUP BY s.ServerGuid, s.Name , a.ThresholdCategoryName ,a.Warning_Or_Critical
                        ORDER BY a.Warning_Or_Critical ASC";



                using (var connection = new SqlConnection(System.Configuration.ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString))
                using (var cmd = new SqlCommand(query, connection))
                {
                    cmd.Parameters.AddWithValue("@FromDate", fromDate);
                    cmd.Parameters.AddWithValue("@ToDate", toDate);
                    // The parameter is added under the same condition that put @ServerGuid into
                    // the SQL, keeping the text and the parameter list in step.
                    if (selectedServerGUID != "ALL")
                    {
                        cmd.Parameters.AddWithValue("@ServerGuid", selectedServerGUID);
                    }
                    cmd.CommandTimeout = 300;


                    using (var adapter = new SqlDataAdapter(cmd))
                    {
                        DataTable dt = new DataTable();
                        adapter.Fill(dt);

                        GridView_Affected_Servers.DataSource = dt;
                        GridView_Affected_Servers.DataBind();
                    }
                }
            }
            catch (Exception ex)
            {
                ShowError("Error loading affected servers: " + ex.Message);
            }
        }


        /// <summary>
        /// Loads the top 10 processes of the top 1 server, first for CPU and then for MEMORY, and
        /// stores the server GUID and date window in session for the process popups.
        /// </summary>
        private void LoadTopProcesses(string _ServerGuid)
        {
            try
            {

                DateTime fromDate;
                DateTime toDate;
                GetDateRange(out fromDate, out toDate);
                string selectedServerGUID = _ServerGuid.ToString() ?? "ALL";

                // ServerGuid_Individual, StartDate and EndDate are written before the analyses
                // run, so they are set even if a query later fails.
                Session["ServerGuid_Individual"] = selectedServerGUID.ToString();

                int topProcess = 10;
                int topServers = 1;
                string serverGuid = selectedServerGUID.ToString();

                // Store in Session for popup
                Session["StartDate"] = fromDate;
                Session["EndDate"] = toDate;
                string Category_Focused = "CPU";


                // Load data for each category
                LoadCPUAnalysis(fromDate, toDate, topServers, topProcess, serverGuid, Category_Focused);
                // Category_Focused is reassigned between the calls so each analysis gets its own
                // focus value. Each analysis has its own catch, so a CPU failure does not stop the
                // memory grid from loading.
                Category_Focused = "MEMORY";
                LoadMemoryAnalysis(fromDate, toDate, topServers, topProcess, serverGuid, Category_Focused);
            }
            catch (Exception ex)
            {
                ShowError("Error loading process data: " + ex.Message);
            }
        }

        // ============================================
        // 1. CPU ANALYSIS
        // ============================================
        private void LoadCPUAnalysis(DateTime startDate, DateTime endDate, int topServers, int topProcess, string serverGuid, string Category_Focused = "CPU")
        {
            try
            {
                // The shared procedure returns CPU-focused rows because of the CPU focus value.
                // The result is kept in _cpuDataTable as well as bound to the grid.
                _cpuDataTable = ExecuteAnalysisQuery("usp_GetProcessAnalysis_CPU_Memory_Network_Focused",
                    startDate, endDate, topServers, topProcess, serverGuid, Category_Focused);

                if (gvCPUAnalysis != null)
                {
                    gvCPUAnalysis.DataSource = _cpuDataTable;
                    gvCPUAnalysis.DataBind();
                }
            }
            catch (Exception ex)
            {
                ShowError("Error loading CPU Analysis: " + ex.Message);
            }
        }

        // ============================================
        // 2. MEMORY ANALYSIS
        // ============================================
        private void LoadMemoryAnalysis(DateTime startDate, DateTime endDate, int topServers, int topProcess, string serverGuid, string Category_Focused = "MEMORY")
        {
            try
            {
                // Same procedure as the CPU grid; only the MEMORY focus value differs.
                _memoryDataTable = ExecuteAnalysisQuery("usp_GetProcessAnalysis_CPU_Memory_Network_Focused",
                    startDate, endDate, topServers, topProcess, serverGuid, Category_Focused);

                if (gvMemoryAnalysis != null)
                {
                    gvMemoryAnalysis.DataSource = _memoryDataTable;
                    gvMemoryAnalysis.DataBind();
                }
            }
            catch (Exception ex)
            {
                ShowError("Error loading Memory Analysis: " + ex.Message);
            }
        }

        // ============================================
        // COMMON EXECUTION METHOD
        // ============================================
        private DataTable ExecuteAnalysisQuery(string storedProcName, DateTime startDate,
            DateTime endDate, int topServers, int topProcess, string serverGuid, string Category_Focused)
        {
            // Runs the named stored procedure with the date window, top-N limits, focus category
            // and server GUID, and returns the filled table. An empty or null GUID is sent as SQL
            // NULL, while "ALL" is passed as the literal string.
            DataTable dt = new DataTable();

            try
            {
                using (SqlConnection conn = new SqlConnection(System.Configuration.ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString))
                using (SqlCommand cmd = new SqlCommand(storedProcName, conn))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.CommandTimeout = 300;
                    cmd.Parameters.AddWithValue("@StartDate", startDate);
                    cmd.Parameters.AddWithValue("@EndDate", endDate);
                    cmd.Parameters.AddWithValue("@TopServers", topServers);
                    cmd.Parameters.AddWithValue("@TopProcesses", topProcess);
                    cmd.Parameters.AddWithValue("@Category_Focused", Category_Focused);
                    // Only add GUID parameter if it's not empty
                    if (!string.IsNullOrEmpty(serverGuid))
                    {
                        cmd.Parameters.AddWithValue("@ServerGuid", serverGuid);
                    }
                    else
                    {
                        cmd.Parameters.AddWithValue("@ServerGuid", DBNull.Value);
                    }

                    using (SqlDataAdapter adapter = new SqlDataAdapter(cmd))
                    {
                        adapter.Fill(dt);
                    }
                }
            }
            catch (Exception ex)
            {
                // Wraps any failure in a new Exception carrying the procedure name and the
                // original message text, which the Load*Analysis callers then show.
                throw new Exception($"Error executing {storedProcName}: {ex.Message}");
            }

            return dt;
        }






        /// <summary>
        /// Stores a focus value and the GridViewRow containing the clicked button in session, then
        /// opens Process_Individual_DetailedChart.aspx centred on the screen. The CPU and network
        /// buttons store the same focus value; only the memory button differs.
        /// </summary>
        protected void BtnCPUPopup_Click(object sender, EventArgs e)
        {

            Session["Category_Focused"] = "PROCESS_DTL_BY_CPU_OR_NETWORK";
            // The NamingContainer of a button inside a grid row is its GridViewRow. A sender that
            // is not a Button makes the as-cast null and throws NullReferenceException.
            Session["gridview_row_cpu_memory_net"] = (sender as Button).NamingContainer as GridViewRow;


            // JavaScript to open popup in center
            string script =
            "var w=1100,h=700,x=(window.screen.width-w)/2,y=(window.screen.height-h)/2;" +
            "window.open('Process_Individual_DetailedChart.aspx', " +
            "'ProcessDetailsPopup', " +
            "'width='+w+',height='+h+',left='+x+',top='+y+',resizable=yes,scrollbars=yes');";

            // The script centres a 1100x700 window: on a 1920x1080 screen, x = (1920-1100)/2 = 410
            // and y = (1080-700)/2 = 190. All three popup buttons use the key "script", so only
            // one such script registers per request.
            ClientScript.RegisterStartupScript(this.GetType(), "script", script, true);
        }

        /// <summary>
        /// Identical to BtnCPUPopup, including the PROCESS_DTL_BY_CPU_OR_NETWORK focus value and
        /// the popup window name.
        /// </summary>
        protected void BtnNetworkPopup_Click(object sender, EventArgs e)
        {

            Session["Category_Focused"] = "PROCESS_DTL_BY_CPU_OR_NETWORK";
            Session["gridview_row_cpu_memory_net"] = (sender as Button).NamingContainer as GridViewRow;


            // JavaScript to open popup in center
            string script =
            "var w=1100,h=700,x=(window.screen.width-w)/2,y=(window.screen.height-h)/2;" +
            "window.open('Process_Individual_DetailedChart.aspx', " +
            "'ProcessDetailsPopup', " +
            "'width='+w+',height='+h+',left='+x+',top='+y+',resizable=yes,scrollbars=yes');";

            ClientScript.RegisterStartupScript(this.GetType(), "script", script, true);
        }
        /// <summary>
        /// Differs from the other popup buttons only in storing PROCESS_DTL_BY_MEMORY_OR_NETWORK as
        /// the focus value. It uses the same ProcessDetailsPopup window name, so an open popup is
        /// reused.
        /// </summary>
        protected void BtnMemoryPopup_Click(object sender, EventArgs e)
        {

            Session["Category_Focused"] = "PROCESS_DTL_BY_MEMORY_OR_NETWORK";
            Session["gridview_row_cpu_memory_net"] = (sender as Button).NamingContainer as GridViewRow;


            // JavaScript to open popup in center
            string script =
            "var w=1100,h=700,x=(window.screen.width-w)/2,y=(window.screen.height-h)/2;" +
            "window.open('Process_Individual_DetailedChart.aspx', " +
            "'ProcessDetailsPopup', " +
            "'width='+w+',height='+h+',left='+x+',top='+y+',resizable=yes,scrollbars=yes');";

            ClientScript.RegisterStartupScript(this.GetType(), "script", script, true);
        }
        // ============================================
        // CHART DATA
        // ============================================
        private void GenerateChartData(string _ServerGuid)
        {
            try
            {
                DateTime fromDate;
                DateTime toDate;
                GetDateRange(out fromDate, out toDate);

                // Default_top3 is what the procedure receives for the ALL selection, while a
                // specific GUID is passed through unchanged.
                string selectedServerGUID = "Default_top3";

                string _Serverguid = _ServerGuid.ToString() ?? "ALL";

                if (_Serverguid.ToString() != null)
                {
                    if (_Serverguid.ToString() != "ALL")
                    {
                        selectedServerGUID = _Serverguid.ToString() ;
                    }
                }




                    using (var conn = new SqlConnection(System.Configuration.ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString))
                    {
                        // The connection is opened explicitly so the three Fill calls below share
                        // it. Fill leaves an already open connection open instead of opening and
                        // closing it each time.
                        if (conn.State == ConnectionState.Closed)
                            conn.Open();

                    // The DataSetAlertReports instance collects the three result tables under the
                    // names the report data sources are built from.
                    DataSetAlertReports dataSet = new DataSetAlertReports();



                    using (var cmd = new SqlCommand("usp_win_server_dashboard_report", conn))
                    {
                        cmd.CommandType = System.Data.CommandType.StoredProcedure;
                        cmd.CommandTimeout = 180;
                        cmd.Parameters.AddWithValue("@ReportType", "TOP3ServerWithHighCPU_Mem_Last24Hour");
                        cmd.Parameters.AddWithValue("@param1", selectedServerGUID);
                        cmd.Parameters.AddWithValue("@fromdate", fromDate);
                        cmd.Parameters.AddWithValue("@todate", toDate);

                        // One adapter is reused for all three tables. Only the @ReportType value
                        // changes between fills; the server and date parameters stay the same.
                        SqlDataAdapter adapter = new SqlDataAdapter(cmd);
                        adapter.Fill(dataSet, "tbl_win_srvr_TOP3ServerWithHighCPU_Mem_Last24Hour");

                        adapter.SelectCommand.Parameters["@ReportType"].Value = "NETWORK_IO_GRAPH";
                        adapter.Fill(dataSet, "tbl_win_networkIO_Speed");

                        adapter.SelectCommand.Parameters["@ReportType"].Value = "DISK_IO_GRAPH";
                        adapter.Fill(dataSet, "tbl_win_disk_io_speed");

                        ReportViewer_Server_AlertTrendReport.LocalReport.Refresh();
                        // Local processing renders the RDLC file on this server from the data
                        // sources added below.
                        ReportViewer_Server_AlertTrendReport.ProcessingMode = Microsoft.Reporting.WebForms.ProcessingMode.Local;
                        ReportViewer_Server_AlertTrendReport.AsyncRendering = true;


                        // Server.MapPath turns the app-relative path into a file path on disk for
                        // the local report.
                        ReportViewer_Server_AlertTrendReport.LocalReport.ReportPath = Server.MapPath("~/Reports/Rpt_Server_AlertTrendReport.rdlc");

                        // ✅ Reset datasource each render
                        ReportViewer_Server_AlertTrendReport.LocalReport.DataSources.Clear();

                        // The names DataSetAlertReports, DS_NetworkIO and DS_DiskIO must match
                        // dataset names defined in the RDLC. Otherwise rendering fails with a
                        // missing data source.
                        Microsoft.Reporting.WebForms.ReportDataSource DSChart =
  new Microsoft.Reporting.WebForms.ReportDataSource("DataSetAlertReports", dataSet.Tables["tbl_win_srvr_TOP3ServerWithHighCPU_Mem_Last24Hour"]);
                        Microsoft.Reporting.WebForms.ReportDataSource DSNetworkChart =
new Microsoft.Reporting.WebForms.ReportDataSource("DS_NetworkIO", dataSet.Tables["tbl_win_networkIO_Speed"]);
                        Microsoft.Reporting.WebForms.ReportDataSource DSDiskChart =
new Microsoft.Reporting.WebForms.ReportDataSource("DS_DiskIO", dataSet.Tables["tbl_win_disk_io_speed"]);

                        ReportViewer_Server_AlertTrendReport.LocalReport.DataSources.Clear();
                        ReportViewer_Server_AlertTrendReport.LocalReport.DataSources.Add(DSChart);
                        ReportViewer_Server_AlertTrendReport.LocalReport.DataSources.Add(DSNetworkChart);
                        ReportViewer_Server_AlertTrendReport.LocalReport.DataSources.Add(DSDiskChart);

                        // Calling Refresh after the sources are in place makes the viewer render
                        // the new data in this response.
                        ReportViewer_Server_AlertTrendReport.LocalReport.Refresh();
                    }
                }
            }
            catch (Exception ex)
            {
                ShowError("Error loading chart data: " + ex.Message);
            }
        }
        // ============================================
        // EVENT HANDLERS
        // ============================================
        protected void GridView_Alert_Details_RowCommand(object sender, GridViewCommandEventArgs e)
        {
            // Dismisses alerts matching a "guid|endtime" argument by setting Dismiss = 1, then
            // reloads all sections for that server. The affected-server query filters on Dismiss =
            // 0, so dismissed alerts drop out of that grid.
            if (e.CommandName == "DismissAlert")
            {
                try
                {
                    string[] args = e.CommandArgument.ToString().Split('|');
                    // Exactly two pipe-separated parts are required; anything else is rejected
                    // before the database is touched.
                    if (args.Length != 2)
                    {
                        ShowError("Invalid alert data");
                        return;
                    }

                    string serverGuid = args[0];
                    // DateTime.Parse uses the current culture, so the end time must be in a format
                    // that culture reads. A parse failure lands in the catch.
                    DateTime endTime = DateTime.Parse(args[1]);

                    string connString = "SQLPlanner_Compact_DB";

                    // Every row for that server with exactly this end time is marked, so alerts of
                    // several categories sharing the timestamp are dismissed together.
                    string query = @"
                        UPDATE Alert_Session_Data_Found_Warning_Critical 
                        SET Dismiss = 1 
                        WHERE ServerGuid = CAST(@ServerGuid AS UNIQUEIDENTIFIER) 
                            AND EventDateServer_EndTime = @EventDateServer_EndTime";

                    using (var connection = new SqlConnection(System.Configuration.ConfigurationManager.ConnectionStrings[connString].ConnectionString))
                    using (var cmd = new SqlCommand(query, connection))
                    {
                        cmd.Parameters.AddWithValue("@ServerGuid", serverGuid);
                        cmd.Parameters.AddWithValue("@EventDateServer_EndTime", endTime);

                        connection.Open();
                        cmd.ExecuteNonQuery();
                    }

                    // Reloads with the GUID from the argument rather than the dropdown, and leaves
                    // the session key unchanged.
                    LoadAllData(serverGuid.ToString());

                    ShowSuccess("Alert dismissed successfully");
                }
                catch (Exception ex)
                {
                    ShowError("Error dismissing alert: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Choosing CUSTOM only reveals the date inputs and the Apply button, with no reload until
        /// btnApplyCustom_Click. Any other choice hides them and reloads at once, since
        /// GetDateRange reads the new selection.
        /// </summary>
        protected void ddlTimeRange_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Enable or disable date inputs based on whether "Custom Range" is selected
            if (ddlTimeRange.SelectedValue == "CUSTOM")
            {
                // Show the date input divs when "Custom Range" is selected
                divCustomFrom.Visible = true;
                divCustomTo.Visible = true;
                divApply.Visible = true;
            }
            else
            {
                // Hide them and reload for the selected time range
                divCustomFrom.Visible = false;
                divCustomTo.Visible = false;
                divApply.Visible = false;

                // The reload uses the dropdown server, not the session key.
                string selectedServerGUID = ddlServerFilter.SelectedValue.ToString() ?? "ALL";
                LoadAllData(selectedServerGUID.ToString());
            }
        }

        /// <summary>
        /// Makes the dropdown value the session selection, then reloads. LoadServerDropdown also
        /// calls this with null arguments to apply a preselected server.
        /// </summary>
        protected void ddlServerFilter_SelectedIndexChanged(object sender, EventArgs e)
        {
            Session["_Win_Server_ServerGuid_newGUI"] = ddlServerFilter.SelectedValue.ToString();
            LoadAllData(Session["_Win_Server_ServerGuid_newGUI"].ToString());
        }

        /// <summary>
        /// Applies the custom dates by reloading with the current server; GetDateRange reads
        /// txtFromDate and txtToDate during each loader's call.
        /// </summary>
        protected void btnApplyCustom_Click(object sender, EventArgs e)
        {
            Session["_Win_Server_ServerGuid_newGUI"] = ddlServerFilter.SelectedValue.ToString();
            LoadAllData(Session["_Win_Server_ServerGuid_newGUI"].ToString());
        }

        protected void btnGoBack_Click(object sender, EventArgs e)
        {
            Response.Redirect("ServerBoxControl.aspx");
        }

        // ============================================
        // HELPER METHODS
        // ============================================

        private void GetDateRange(out DateTime fromDate, out DateTime toDate)
        {
            // Works out the reporting window used by every loader. toDate starts as now. CUSTOM
            // uses the two date boxes, any other value is read as a number of hours back from now,
            // and everything else, including exceptions, falls back to the last 24 hours.
            toDate = DateTime.Now;
            try
            {
                if (ddlTimeRange.SelectedValue == "CUSTOM")
                {
                    if (!string.IsNullOrEmpty(txtFromDate.Text) && !string.IsNullOrEmpty(txtToDate.Text))
                    {
                        // If either Parse throws, the catch below sets a 24-hour window and toDate
                        // keeps the now value, because toDate is reassigned only after both parses
                        // succeed.
                        fromDate = DateTime.Parse(txtFromDate.Text);
                        DateTime rawToDate = DateTime.Parse(txtToDate.Text);


                        // Moving to the next midnight first lets the range cover the whole of the
                        // chosen To day when the box holds only a date.
                        rawToDate = rawToDate.AddDays(1);

                        // Subtract 1 second to go back to 23:59:59
                        toDate = rawToDate.AddSeconds(-1);
                    }
                    else
                    {
                        // Fallback if dates are empty
                        fromDate = toDate.AddHours(-24);
                    }
                }
                else
                {
                    int converted_DateRangeSelectedValue;

                    if (!string.IsNullOrEmpty(ddlTimeRange.SelectedValue) && int.TryParse(ddlTimeRange.SelectedValue, out converted_DateRangeSelectedValue))
                    {
                        // The dropdown value is the span in hours, so 168 gives now minus 7 days.
                        fromDate = toDate.AddHours(-converted_DateRangeSelectedValue);
                    }
                    else
                    {
                        FileLogger.Log("GetDateRange - DEFAULT (no selection): Using 24-hour range");
                        fromDate = toDate.AddHours(-24);
                    }
                }
            }
            catch (Exception)
            {
                // Final fallback to ensure no exceptions crash the report
                fromDate = toDate.AddHours(-24);
            }
        }






        /// <summary>
        /// Reports an error in two ways: a browser alert registered as a startup script, and the
        /// encoded text of lblErrorMessage, while hiding the success and info labels. The alert key
        /// is fixed, so when several loaders fail in one request only the first message pops up,
        /// while the label shows the last.
        /// </summary>
        private void ShowError(string message)
        {
            // Show popup alert
            string alertScript = $"alert('❌ Error:\\n\\n{HttpUtility.JavaScriptStringEncode(message)}');";
            // JavaScriptStringEncode escapes quotes and line breaks in the message so it stays
            // inside the single-quoted JavaScript string. The label text uses HtmlEncode instead,
            // because it is rendered as HTML.
            ClientScript.RegisterStartupScript(this.GetType(), "ErrorAlert", alertScript, true);

            // Also show in label
            lblErrorMessage.Text = HttpUtility.HtmlEncode(message);
            lblErrorMessage.Visible = true;
            lblSuccessMessage.Visible = false;
            lblInfoMessage.Visible = false;
        }

        /// <summary>
        /// Same pattern as ShowError with its own SuccessAlert key, so a success message and an
        /// error message can both pop up in one request.
        /// </summary>
        private void ShowSuccess(string message)
        {
            // Show popup alert
            string alertScript = $"alert('✓ Success:\\n\\n{HttpUtility.JavaScriptStringEncode(message)}');";
            ClientScript.RegisterStartupScript(this.GetType(), "SuccessAlert", alertScript, true);

            // Also show in label
            lblSuccessMessage.Text = HttpUtility.HtmlEncode(message);
            lblSuccessMessage.Visible = true;
            lblErrorMessage.Visible = false;
            lblInfoMessage.Visible = false;
        }

        /// <summary>
        /// Same pattern with the InfoAlert key. btnShowUptimeDetailsClick hides the label right
        /// after calling this, so only the popup remains.
        /// </summary>
        private void ShowInfo(string message)
        {
            // Show popup alert
            string alertScript = $"alert('ℹ\uFE0F Info:\\n\\n{HttpUtility.JavaScriptStringEncode(message)}');";
            ClientScript.RegisterStartupScript(this.GetType(), "InfoAlert", alertScript, true);

            // Also show in label
            lblInfoMessage.Text = HttpUtility.HtmlEncode(message);
            lblInfoMessage.Visible = true;
            lblErrorMessage.Visible = false;
            lblSuccessMessage.Visible = false;
        }
    }
}
