/*
 * Builds a process performance report: first load fills the server list, sets default filters and
 * runs the analysis, and each Apply click reruns it. BtnApplyFilter_Click turns the filter
 * controls into a date window, top-N limits and an optional server GUID, stores the dates in
 * Session and ViewState, then runs one stored procedure three times with categories CPU, NETWORK
 * and MEMORY. Each result is bound to its grid and kept in a field that the RowDataBound handlers
 * read during the same request. A summary query fills page labels through startup scripts, and row
 * buttons put the row's key in Session before opening a popup.
 */
using System;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

/// <summary>
/// Process Analysis Report - Main Code-Behind
/// Analyzes process performance across servers by CPU, Memory, and Network
/// Populates 3 GridViews with aggregated performance metrics
/// </summary>
public partial class ProcessAnalysisReport : System.Web.UI.Page
{
    /// <summary>
    /// Result of the last CPU query. Like the other two tables, it lives only for the current
    /// request, because page fields are not kept across postbacks.
    /// </summary>
    private DataTable _cpuDataTable;
    /// <summary>
    /// Network results, which gvNetworkAnalysis_RowDataBound reads back by using the grid row index
    /// as the table row index.
    /// </summary>
    private DataTable _networkDataTable;
    /// <summary>
    /// Memory results, which gvMemoryAnalysis_RowDataBound reads the same way.
    /// </summary>
    private DataTable _memoryDataTable;

    #region Page Events

    protected void Page_Load(object sender, EventArgs e)
    {
        // Setup runs only on the first request. On postbacks the grids and dropdowns keep their
        // contents from view state, and a new analysis runs only through BtnApplyFilter_Click.
        if (!IsPostBack)
        {
            try
            {
                InitializeFilters();
                // Load default analysis on page load
                LoadDefaultAnalysis();
            }
            catch (Exception ex)
            {
                ShowError("Error loading page: " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Initialize filter controls (server dropdown, dates, etc.)
    /// </summary>
    private void InitializeFilters()
    {
        // Fills the server dropdown, then presets the custom date boxes to yesterday and today in
        // yyyy-MM-dd form. BtnApplyFilter_Click reads these boxes only when the date range value
        // is 0.
        try
        {
            // Populate server dropdown
            LoadServerList();

            // Set default date range (last 24 hours)
            if (txtStartDate != null)
                txtStartDate.Text = DateTime.Now.AddDays(-1).ToString("yyyy-MM-dd");
            if (txtEndDate != null)
                txtEndDate.Text = DateTime.Now.ToString("yyyy-MM-dd");
        }
        catch (Exception ex)
        {
            ShowError("Error initializing filters: " + ex.Message);
        }
    }

    /// <summary>
    /// Load list of available servers for dropdown
    /// </summary>
    private void LoadServerList()
    {
        try
        {
            // DISTINCT removes only rows that repeat all three columns. NOLOCK lets the read run
            // without taking shared locks.
            string query = @"SELECT Distinct ServerGuid, Name, DNSHostName FROM MonitoredServers WITH(NOLOCK) ORDER BY Name";

            using (SqlConnection conn = new SqlConnection(
                ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString))
            {
                using (SqlCommand cmd = new SqlCommand(query, conn))
                {
                    cmd.CommandTimeout = 30;
                    conn.Open();
                    using (SqlDataReader reader = cmd.ExecuteReader())
                    {
                        // The list is cleared only once the reader is open, so a failed connection
                        // or query leaves the previous items in place. 'ALL' goes first, and
                        // BtnApplyFilter_Click maps it to an empty GUID, meaning no server filter.
                        ddlServer.Items.Clear();
                        ddlServer.Items.Add(new ListItem("All Servers", "ALL"));

                        int srCounter = 0;
                        while (reader.Read())
                        {
                            string serverGuid = reader["ServerGuid"].ToString();
                            string serverName = reader["Name"].ToString();
                            string serverDNS = reader["DNSHostName"].ToString();

                            // The text is 'Name (DNSHostName)' with both parts HTML-encoded. The
                            // value is the GUID string that is later passed on as @ServerGuid.
                            ddlServer.Items.Add(new ListItem(
                                $"{HttpUtility.HtmlEncode(serverName)} ({HttpUtility.HtmlEncode(serverDNS)})",
                                serverGuid));
                            srCounter++;
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            ShowError("Error loading server list: " + ex.Message);
        }
    }

    /// <summary>
    /// Turns minutes down over total minutes into a whole percent for a bar width, using integer
    /// division. For example, 30 of 120 gives 3000/120 = 25, and 150 of 100 gives 150, which is
    /// capped to 100. With 2 of 120 the result is 1, and any result below 5, including negatives,
    /// is set to 1. A total of zero or less returns 0 before the division is reached.
    /// </summary>
    protected int GetProgressBarWidth(int minutesDown, int totalMinute)
    {
        if (totalMinute <= 0) return 0;
        int progressBarWidth = (minutesDown * 100) / totalMinute;
        if (progressBarWidth > 100) progressBarWidth = 100; // cap at 100%
        if (progressBarWidth < 5) progressBarWidth = 1; // min width for visibility
        return progressBarWidth;
    }

    /// <summary>
    /// Load default analysis on page load
    /// Shows Last 24 Hours analysis with top results
    /// </summary>
    private void LoadDefaultAnalysis()
    {
        // Setting SelectedValue needs a matching item in the dropdown's list; if '1' or '5' is
        // missing, the setter throws and the catch reports it, so no default analysis runs. The
        // click handler is then called directly with null arguments, which it never reads.
        try
        {
            // Set default selections
            if (ddlDateRange != null)
                ddlDateRange.SelectedValue = "1"; // Last 24 Hours

            if (ddlTopServers != null)
                ddlTopServers.SelectedValue = "5"; // Top 5 Servers

            // Trigger analysis with default parameters
            BtnApplyFilter_Click(null, null);
        }
        catch (Exception ex)
        {
            ShowError("Error loading default analysis: " + ex.Message);
        }
    }

    /// <summary>
    /// Apply filter button click event
    /// </summary>
    protected void BtnApplyFilter_Click(object sender, EventArgs e)
    {
        try
        {
            // ShowLoading and HideLoading both register scripts in this same response, so the
            // loading panel ends up hidden once the page renders.
            ShowLoading();

            // Get date range
            int dateRange = 1; // Default: 1 day
            // The date range value is a day count: '1' gives a window from now minus one day to
            // now, and 0 selects the custom text boxes below. A non-numeric value makes
            // Convert.ToInt32 throw, which lands in the catch at the bottom.
            if (ddlDateRange != null && !string.IsNullOrEmpty(ddlDateRange.SelectedValue))
            {
                dateRange = Convert.ToInt32(ddlDateRange.SelectedValue);
            }

            DateTime startDate = DateTime.Now.AddDays(-dateRange);
            DateTime endDate = DateTime.Now;

            // If custom date range is selected, override with custom dates
            if (dateRange == 0)
            {
                // Start becomes midnight of the typed day. End becomes the typed day plus one day
                // minus 10 ms, that is 23:59:59.990 of that day, so nearly all of the end day is
                // covered. The text is parsed with the current culture, and an unparsable value
                // throws into the outer catch.
                if (txtStartDate != null && !string.IsNullOrEmpty(txtStartDate.Text))
                    startDate = Convert.ToDateTime(txtStartDate.Text).Date;
                if (txtEndDate != null && !string.IsNullOrEmpty(txtEndDate.Text))
                    endDate = Convert.ToDateTime(txtEndDate.Text).Date.AddDays(1).AddMilliseconds(-10);
            }

            // Get top servers limit
            int topServers = 5; // Default
            // These values reach the procedure as @TopServers and @TopProcesses. Both fall back to
            // 5 when the dropdown is absent or has no value.
            if (ddlTopServers != null && !string.IsNullOrEmpty(ddlTopServers.SelectedValue))
            {
                topServers = Convert.ToInt32(ddlTopServers.SelectedValue);
            }

            // Get top processes limit
            int topProcess = 5; // Default
            if (ddlTopProcesses != null && !string.IsNullOrEmpty(ddlTopProcesses.SelectedValue))
            {
                topProcess = Convert.ToInt32(ddlTopProcesses.SelectedValue);
            }

            // Get server filter
            string serverGuid = string.Empty;
            // Any value other than 'ALL' is taken as a server GUID. An empty value stays empty and
            // later becomes a NULL parameter.
            if (ddlServer != null && ddlServer.SelectedValue != "ALL")
            {
                serverGuid = ddlServer.SelectedValue;
            }

            // Store in session
            Session["StartDate"] = startDate.Date;
            // The Session end is the last tick of the end date. With the default range endDate is
            // now, so this is the end of today. With a custom range endDate is already
            // 23:59:59.990 of the typed day, so .Date gives that day and the result is one tick
            // before the next midnight.
            Session["EndDate"] = endDate.Date.AddDays(1).AddTicks(-1);
            // The RowDataBound handlers read these to build the trend links.
            ViewState["StartDate"] = startDate.ToString("yyyy-MM-dd");
            // ViewState keeps only the day part. With a custom range the end string is the typed
            // end day, because endDate falls late on that day.
            ViewState["EndDate"] = endDate.ToString("yyyy-MM-dd");

            // Load CPU Analysis
            string Category_Focused = "CPU";
            // The ViewState dates above must be set first, because DataBind in these loaders
            // raises RowDataBound, which reads them. Each loader catches its own errors, so one
            // failing category does not stop the others.
            LoadCPUAnalysis(startDate, endDate, topServers,topProcess, serverGuid, Category_Focused);

            // Load Network Analysis
            Category_Focused = "NETWORK";
            LoadNetworkAnalysis(startDate, endDate, topServers, topProcess, serverGuid, Category_Focused);

            // Load Memory Analysis
            Category_Focused = "MEMORY";
            LoadMemoryAnalysis(startDate, endDate, topServers,topProcess, serverGuid, Category_Focused);

            // Update summary
            UpdateSummary(startDate, endDate, serverGuid);

            HideLoading();
            // ShowError registers under the key 'showError'. Hiding the panel only when no such
            // script was registered keeps a loader's error message visible after an otherwise
            // successful run.
            if (!ClientScript.IsStartupScriptRegistered(this.GetType(), "showError"))
                HideError();
        }
        catch (Exception ex)
        {
            // Reached for errors outside the loaders, such as a non-numeric dropdown value or an
            // unparsable custom date.
            HideLoading();
            ShowError("Error applying filters: " + ex.Message);
        }
    }

    #endregion

    #region Data Loading Methods

    /// <summary>
    /// Load CPU Analysis - Aggregated by ProcessName with averages
    /// </summary>
    private void LoadCPUAnalysis(DateTime startDate, DateTime endDate, int topServers, int topProcess, string serverGuid, string Category_Focused = "CPU")
    {
        try
        {
            // The category string is passed through as @Category_Focused. This loader and its two
            // siblings differ only in that value, the field they fill and the grid they bind.
            _cpuDataTable = ExecuteAnalysisQuery(
                "usp_GetProcessAnalysis_CPU_Memory_Network_Focused",
                startDate, endDate, topServers, topProcess, serverGuid, Category_Focused);

            if (gvCPUAnalysis != null)
            {
                gvCPUAnalysis.DataSource = _cpuDataTable;
                gvCPUAnalysis.DataBind();
            }
        }
        catch (Exception ex)
        {
            // The message nests the text thrown by ExecuteAnalysisQuery, for example 'Error
            // loading CPU Analysis: Error executing usp_...: ' followed by the SQL error text.
            ShowError("Error loading CPU Analysis: " + ex.Message);
        }
    }

    /// <summary>
    /// Load Network Analysis - Aggregated by ProcessName with network metrics
    /// </summary>
    private void LoadNetworkAnalysis(DateTime startDate, DateTime endDate, int topServers, int topProcess, string serverGuid, string Category_Focused = "NETWORK")
    {
        try
        {
            _networkDataTable = ExecuteAnalysisQuery(
                "usp_GetProcessAnalysis_CPU_Memory_Network_Focused",
                startDate, endDate, topServers, topProcess, serverGuid, Category_Focused);

            // Binding raises gvNetworkAnalysis_RowDataBound for each data row, and that handler
            // reads _networkDataTable, so the assignment must come before DataBind.
            if (gvNetworkAnalysis != null)
            {
                gvNetworkAnalysis.DataSource = _networkDataTable;
                gvNetworkAnalysis.DataBind();
            }
        }
        catch (Exception ex)
        {
            ShowError("Error loading Network Analysis: " + ex.Message);
        }
    }

    /// <summary>
    /// Load Memory Analysis - Aggregated by ProcessName with memory metrics
    /// </summary>
    private void LoadMemoryAnalysis(DateTime startDate, DateTime endDate, int topServers, int topProcess, string serverGuid, string Category_Focused = "MEMORY")
    {
        try
        {
            _memoryDataTable = ExecuteAnalysisQuery(
                "usp_GetProcessAnalysis_CPU_Memory_Network_Focused",
                startDate, endDate, topServers, topProcess, serverGuid, Category_Focused);

            // Same ordering as the network loader: _memoryDataTable is set before binding triggers
            // gvMemoryAnalysis_RowDataBound.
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

    /// <summary>
    /// Execute stored procedure and return DataTable
    /// </summary>
    private DataTable ExecuteAnalysisQuery(string storedProcName, DateTime startDate,
        DateTime endDate, int topServers, int topProcess, string serverGuid, string Category_Focused)
    {
        // The table starts empty, so a procedure that returns no rows yields an empty table rather
        // than null.
        DataTable dataTable = new DataTable();

        try
        {
            using (SqlConnection conn = new SqlConnection(
                ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString))
            {
                using (SqlCommand cmd = new SqlCommand(storedProcName, conn))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    // A five-minute timeout for the analysis procedure, against 30 seconds for the
                    // simpler queries on this page.
                    cmd.CommandTimeout = 300; // 5 minutes

                    // Add parameters
                    cmd.Parameters.AddWithValue("@StartDate", startDate);
                    cmd.Parameters.AddWithValue("@EndDate", endDate);
                    cmd.Parameters.AddWithValue("@TopServers", topServers);
                    cmd.Parameters.AddWithValue("@TopProcesses", topProcess);
                    cmd.Parameters.AddWithValue("@Category_Focused", Category_Focused);
                    // An empty GUID is sent as DBNull, so the procedure receives SQL NULL. The
                    // parameter is sent in both cases.
                    if (!string.IsNullOrEmpty(serverGuid))
                        cmd.Parameters.AddWithValue("@ServerGuid", serverGuid);
                    else
                        cmd.Parameters.AddWithValue("@ServerGuid", DBNull.Value);

                    using (SqlDataAdapter adapter = new SqlDataAdapter(cmd))
                    {
                        // Fill opens and closes the connection itself and loads the first result
                        // set into the table.
                        adapter.Fill(dataTable);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Only the message travels on, prefixed with the procedure name. The loaders catch
            // this and hand the text to ShowError.
            throw new Exception($"Error executing {storedProcName}: {ex.Message}");
        }

        return dataTable;
    }

    #endregion

    #region GridView Button Click Events - Popup Detail View

    /// <summary>
    /// Stores the popup's context in Session, then registers a script that opens
    /// Process_Individual_DetailedChart.aspx in a centred 1100x700 window. The clicked Button's
    /// NamingContainer is its GridViewRow, whose index picks the DataKeys entry. DataKeys keeps the
    /// key values for each row across postbacks, so this works without rebinding.
    /// </summary>
    protected void BtnCPUPopup_Click(object sender, EventArgs e)
    {
        // Store current values as Session or ViewState
        Session["Category_Focused"] = "PROCESS_DTL_BY_CPU_OR_NETWORK";

        // Then open popup
        Session["gridview_row_cpu_memory_net"] = (sender as Button).NamingContainer as GridViewRow;
        GridViewRow row = (GridViewRow)((Button)sender).NamingContainer;
        // The key value is stored as a string. DataKeys has entries only if the grid defines
        // DataKeyNames.
        Session["ServerGuid_Individual"] = gvCPUAnalysis.DataKeys[row.RowIndex].Value.ToString();

        // Centring math: on a 1920-pixel-wide screen, x is (1920-1100)/2 = 410.
        string popupScript =
            "var w=1100,h=700,x=(window.screen.width-w)/2,y=(window.screen.height-h)/2;" +
            "window.open('Process_Individual_DetailedChart.aspx', 'ProcessDetailsPopup', " +
            "'width='+w+',height='+h+',left='+x+',top='+y+',resizable=yes,scrollbars=yes');";

        // All three popup handlers use the key 'script', so at most one popup script is emitted
        // per request.
        ClientScript.RegisterStartupScript(this.GetType(), "script", popupScript, true);
    }

    /// <summary>
    /// Same flow as the CPU handler, using the same category value but reading the key from
    /// gvNetworkAnalysis.
    /// </summary>
    protected void BtnNetworkPopup_Click(object sender, EventArgs e)
    {
        // Store current values as Session or ViewState
        Session["Category_Focused"] = "PROCESS_DTL_BY_CPU_OR_NETWORK";

        // Then open popup
        Session["gridview_row_cpu_memory_net"] = (sender as Button).NamingContainer as GridViewRow;
        GridViewRow row = (GridViewRow)((Button)sender).NamingContainer;
        Session["ServerGuid_Individual"] = gvNetworkAnalysis.DataKeys[row.RowIndex].Value.ToString();

        string popupScript =
            "var w=1100,h=700,x=(window.screen.width-w)/2,y=(window.screen.height-h)/2;" +
            "window.open('Process_Individual_DetailedChart.aspx', 'ProcessDetailsPopup', " +
            "'width='+w+',height='+h+',left='+x+',top='+y+',resizable=yes,scrollbars=yes');";

        ClientScript.RegisterStartupScript(this.GetType(), "script", popupScript, true);
    }

    /// <summary>
    /// Same flow again, but with the memory category value and the key taken from gvMemoryAnalysis.
    /// </summary>
    protected void BtnMemoryPopup_Click(object sender, EventArgs e)
    {
        // Store current values as Session or ViewState
        Session["Category_Focused"] = "PROCESS_DTL_BY_MEMORY_OR_NETWORK";

        // Then open popup
        Session["gridview_row_cpu_memory_net"] = (sender as Button).NamingContainer as GridViewRow;
        GridViewRow row = (GridViewRow)((Button)sender).NamingContainer;
        Session["ServerGuid_Individual"] = gvMemoryAnalysis.DataKeys[row.RowIndex].Value.ToString();

        string popupScript =
            "var w=1100,h=700,x=(window.screen.width-w)/2,y=(window.screen.height-h)/2;" +
            "window.open('Process_Individual_DetailedChart.aspx', 'ProcessDetailsPopup', " +
            "'width='+w+',height='+h+',left='+x+',top='+y+',resizable=yes,scrollbars=yes');";

        ClientScript.RegisterStartupScript(this.GetType(), "script", popupScript, true);
    }
    #endregion

    #region GridView Row Events

    /// <summary>
    /// Makes every cell of a data row call the client function openProcessTrend with the row's
    /// process name, server GUID, server name and the ViewState dates. The grid row index is used
    /// directly as the row index into _networkDataTable. That holds only while the grid shows the
    /// table's rows in order from zero. If anything throws, the catch leaves the row plain.
    /// </summary>
    protected void gvNetworkAnalysis_RowDataBound(object sender, GridViewRowEventArgs e)
    {
        if (e.Row.RowType == DataControlRowType.DataRow && _networkDataTable != null)
        {
            try
            {
                DataRow dataRow = _networkDataTable.Rows[e.Row.RowIndex];
                // A missing column throws and is swallowed by the catch. DBNull values become
                // empty strings through ToString.
                string processName = dataRow["ProcessName"]?.ToString() ?? "";
                // An empty GUID is replaced by 'ALL', the same value the server dropdown uses for
                // no filter.
                string serverGuid = dataRow["ServerGuid"]?.ToString() ?? "";
                string serverName = dataRow["ServerName"]?.ToString() ?? "";

                // Default to "ALL" if serverGuid is empty
                if (string.IsNullOrEmpty(serverGuid))
                    serverGuid = "ALL";

                // Get dates from server-side - use ViewState
                string selectedStartDate = ViewState["StartDate"]?.ToString() ?? DateTime.Now.AddDays(-1).ToString("yyyy-MM-dd");
                // The fallbacks match the defaults in InitializeFilters. Both dates come from a
                // fixed yyyy-MM-dd format, so they are inserted without JavaScript encoding, while
                // the three data values are encoded.
                string selectedEndDate = ViewState["EndDate"]?.ToString() ?? DateTime.Now.ToString("yyyy-MM-dd");

                // Create onclick script with proper escaping
                string onclick = string.Format(
                    "openProcessTrend('{0}', '{1}', '{2}', '{3}', '{4}');",
                    HttpUtility.JavaScriptStringEncode(processName),
                    HttpUtility.JavaScriptStringEncode(serverGuid),
                    HttpUtility.JavaScriptStringEncode(serverName),
                    selectedStartDate,
                    selectedEndDate
                );

                // Add to all cells in the row
                foreach (TableCell cell in e.Row.Cells)
                {
                    cell.Attributes.Add("onclick", onclick);
                    cell.Attributes.Add("style", "cursor: pointer;");
                }

                e.Row.CssClass = "clickable";
            }
            catch (Exception)
            {
                // Silent fail
            }
        }
    }

    /// <summary>
    /// Same as gvNetworkAnalysis_RowDataBound but indexed into _memoryDataTable. The two handlers
    /// must be changed together to keep the trend links alike.
    /// </summary>
    protected void gvMemoryAnalysis_RowDataBound(object sender, GridViewRowEventArgs e)
    {
        if (e.Row.RowType == DataControlRowType.DataRow && _memoryDataTable != null)
        {
            try
            {
                DataRow dataRow = _memoryDataTable.Rows[e.Row.RowIndex];
                string processName = dataRow["ProcessName"]?.ToString() ?? "";
                string serverGuid = dataRow["ServerGuid"]?.ToString() ?? "";
                string serverName = dataRow["ServerName"]?.ToString() ?? "";

                // Default to "ALL" if serverGuid is empty
                if (string.IsNullOrEmpty(serverGuid))
                    serverGuid = "ALL";

                // Get dates from server-side - use ViewState
                string selectedStartDate = ViewState["StartDate"]?.ToString() ?? DateTime.Now.AddDays(-1).ToString("yyyy-MM-dd");
                string selectedEndDate = ViewState["EndDate"]?.ToString() ?? DateTime.Now.ToString("yyyy-MM-dd");

                // Create onclick script with proper escaping
                string onclick = string.Format(
                    "openProcessTrend('{0}', '{1}', '{2}', '{3}', '{4}');",
                    HttpUtility.JavaScriptStringEncode(processName),
                    HttpUtility.JavaScriptStringEncode(serverGuid),
                    HttpUtility.JavaScriptStringEncode(serverName),
                    selectedStartDate,
                    selectedEndDate
                );

                // Add to all cells in the row
                foreach (TableCell cell in e.Row.Cells)
                {
                    cell.Attributes.Add("onclick", onclick);
                    cell.Attributes.Add("style", "cursor: pointer;");
                }

                e.Row.CssClass = "clickable";
            }
            catch (Exception)
            {
                // Silent fail
            }
        }
    }
    #endregion

    #region Summary Methods

    /// <summary>
    /// Update summary statistics
    /// </summary>
    private void UpdateSummary(DateTime startDate, DateTime endDate, string serverGuid)
    {
        // Any database error is swallowed here, leaving the summary labels with whatever text they
        // already had.
        try
        {
            // Counts distinct servers, distinct processes and all rows in the memory performance
            // table for the window. @ServerGuid IS NULL turns off the server filter when an empty
            // GUID was sent as DBNull. An aggregate without GROUP BY always returns one row; with
            // no matches the counts are 0 and LastUpdate is NULL, so the last-updated label is not
            // touched.
            string query = @"
                SELECT 
                    COUNT(DISTINCT ServerGuid) AS ServerCount,
                    COUNT(DISTINCT ProcessName) AS ProcessCount,
                    COUNT(*) AS RecordCount,
                    MAX(Timestamp) AS LastUpdate
                FROM Srvr_Process_by_Memory_Performance WITH(NOLOCK)
                WHERE Timestamp >= @StartDate 
                    AND Timestamp <= @EndDate
                    AND (@ServerGuid IS NULL OR ServerGuid = @ServerGuid)
            ";

            using (SqlConnection conn = new SqlConnection(
                ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString))
            {
                using (SqlCommand cmd = new SqlCommand(query, conn))
                {
                    cmd.CommandTimeout = 30;
                    // This uses the unrounded window from BtnApplyFilter_Click, not the Session
                    // end date, so with the default range it ends at the current time.
                    cmd.Parameters.AddWithValue("@StartDate", startDate);
                    cmd.Parameters.AddWithValue("@EndDate", endDate);
                    if (!string.IsNullOrEmpty(serverGuid))
                        cmd.Parameters.AddWithValue("@ServerGuid", serverGuid);
                    else
                        cmd.Parameters.AddWithValue("@ServerGuid", DBNull.Value);

                    conn.Open();
                    using (SqlDataReader reader = cmd.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            // Update server count
                            if (reader["ServerCount"] != DBNull.Value)
                            {
                                int serverCount = Convert.ToInt32(reader["ServerCount"]);
                                // The values are ints or a fixed date format, so they go into the
                                // script unescaped. Each label has its own script key, so all
                                // three scripts can register in one request.
                                ClientScript.RegisterStartupScript(this.GetType(), "updateServer",
                                    $"document.getElementById('lblServerCount').innerText = '{serverCount}';", true);
                            }

                            // Update process count
                            if (reader["ProcessCount"] != DBNull.Value)
                            {
                                int processCount = Convert.ToInt32(reader["ProcessCount"]);
                                ClientScript.RegisterStartupScript(this.GetType(), "updateProcess",
                                    $"document.getElementById('lblProcessCount').innerText = '{processCount}';", true);
                            }

                            // Update last updated
                            if (reader["LastUpdate"] != DBNull.Value)
                            {
                                DateTime lastUpdate = Convert.ToDateTime(reader["LastUpdate"]);
                                ClientScript.RegisterStartupScript(this.GetType(), "updateTime",
                                    $"document.getElementById('lblLastUpdated').innerText = '{lastUpdate:yyyy-MM-dd HH:mm:ss}';", true);
                            }
                        }
                    }
                }
            }
        }
        catch (Exception)
        {
            // Silent fail for summary update
        }
    }

    #endregion

    #region UI Helper Methods

    /// <summary>
    /// These helpers only queue client scripts by key. The elements divLoading and divError must
    /// exist in the rendered page for the scripts to work in the browser.
    /// </summary>
    private void ShowLoading()
    {
        try
        {
            ClientScript.RegisterStartupScript(this.GetType(), "showLoading",
                "document.getElementById('divLoading').style.display='block';", true);
        }
        catch { }
    }

    private void HideLoading()
    {
        try
        {
            ClientScript.RegisterStartupScript(this.GetType(), "hideLoading",
                "document.getElementById('divLoading').style.display='none';", true);
        }
        catch { }
    }

    private void ShowError(string message)
    {
        try
        {
            // The message is JavaScript-string encoded before it goes inside the single-quoted
            // literal, and innerText shows it as plain text. Because the key is fixed, only the
            // first ShowError call in a request takes effect.
            string escapedMessage = HttpUtility.JavaScriptStringEncode(message);
            ClientScript.RegisterStartupScript(this.GetType(), "showError",
                $"document.getElementById('divError').innerText='{escapedMessage}'; " +
                "document.getElementById('divError').style.display='block';", true);
        }
        catch { }
    }

    /// <summary>
    /// Registered under a different key from ShowError, so both scripts could be emitted.
    /// BtnApplyFilter_Click avoids that by checking for 'showError' first.
    /// </summary>
    private void HideError()
    {
        try
        {
            ClientScript.RegisterStartupScript(this.GetType(), "hideError",
                "document.getElementById('divError').style.display='none';", true);
        }
        catch { }
    }

    #endregion
}
