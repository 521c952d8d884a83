using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Web.UI;
using System.Web.UI.WebControls;

// Wait-Analysis page: stacked-bar chart of the repository's wait aggregates (sqlp_wta_*_Waits)
// plus a GridView of the top queries in the window, joined to query text, execution counts
// and any collected plan findings.
namespace MySQLBackupWebApp
{
    public partial class WaitAnalysis : System.Web.UI.Page
    {
        private enum Resolution { FiveMin, Hour, Day }
        private const string DefaultColor = "#7f8c8d";

        // Static category colors (SOS_SCHEDULER_YIELD in CPU orange, PAGEIOLATCH in disk blue, ...).
        // In the All-Servers overview (one dataset per server) no category matches, so it falls back
        // to a hashed-server color.
        private static readonly Dictionary<string, string> CategoryColors = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) {
            { "CPU", "#e67e22" }, { "Parallelism", "#f0ad4e" }, { "Memory", "#9b59b6" }, { "Disk I/O", "#337ab7" },
            { "Transaction Log", "#5bc0de" }, { "Buffer Latch", "#16a085" }, { "Locking / Blocking", "#d9534f" },
            { "Network / Client", "#2ecc71" }, { "High Availability", "#34495e" }, { "External / OS", "#95a5a6" },
            { "Other", "#bdc3c7" } };

        // Per-server colors: golden-angle hue steps crossed with 3 saturation x 3 lightness levels,
        // 256 entries. Built once at class load.
        private static readonly string[] ServerPalette = BuildServerPalette(256);
        private HashSet<string> keptSeries;   // series the last chart kept unfolded
        private static string RepositoryCs
        {
            get { return ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString; }
        }

        protected void Page_Load(object sender, EventArgs e)
        {
            if (!IsPostBack)
            {
                try
                {
                    if (!IsRegistered())
                    {
                        string script = "window.open('RegistrationForm.aspx', '_blank', 'width=600,height=600');";
                        // Register as a one-off startup script
                        ClientScript.RegisterStartupScript(this.GetType(), "openReg", script, true);
                    }
                    BindServerDropdown();
                    LoadDashboardData(ddlTimeframe.SelectedValue);
                }
                catch (Exception ex)
                {
                    // Serializing the message produces a quoted JS string literal, so quotes or
                    // newlines in the message cannot break the alert script.
                    var js = new System.Web.Script.Serialization.JavaScriptSerializer();
                    string jsonString = "Error: " + ex.Message.ToString();
                    string script = js.Serialize(jsonString);
                    string alertScript = string.Format("alert({0});", script);

                    ScriptManager.RegisterClientScriptBlock(
                        this.Page,
                        this.Page.GetType(),
                        "",
                        alertScript,
                        true
                    );
                }
            }
        }

        private bool IsRegistered()
        {
            using (var conn = new System.Data.SqlClient.SqlConnection(ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString))
            {
                conn.Open();
                var cmd = new System.Data.SqlClient.SqlCommand("SELECT val FROM ApplicationConfiguration WHERE ParameterDetails = 'IS_SQLPLANNER_REGISTERED'", conn);
                object result = cmd.ExecuteScalar();
                // The match is case- and whitespace-insensitive. A missing row or a NULL value
                // counts as not registered.
                return (result != null && result.ToString().Trim().ToUpper() == "YES");
            }
        }

        protected void Filter_Changed(object sender, EventArgs e)
        {
            // The window is recomputed from the timeframe, so any drill range is discarded.
            pnlDrill.Visible = false;   // changing the scope resets any drill-down
            LoadDashboardData(ddlTimeframe.SelectedValue);
        }

        protected void lnkReset_Click(object sender, EventArgs e)
        {
            pnlDrill.Visible = false;
            LoadDashboardData(ddlTimeframe.SelectedValue);
        }

        // Timeframe -> window and resolution (last hour in 5-minute buckets, up to 3 days hourly, longer windows daily).
        private void LoadDashboardData(string timeFrame)
        {
            DateTime utcNow = DateTime.UtcNow;
            DateTime startDate;
            Resolution res;
            switch (timeFrame)
            {
                case "1h": startDate = utcNow.AddHours(-1.0); res = Resolution.FiveMin; break;
                case "24h": startDate = utcNow.AddHours(-24.0); res = Resolution.Hour; break;
                case "3d": startDate = utcNow.AddDays(-3.0); res = Resolution.Hour; break;
                case "7d": startDate = utcNow.AddDays(-7.0); res = Resolution.Day; break;
                case "15d": startDate = utcNow.AddDays(-15.0); res = Resolution.Day; break;
                case "30d": startDate = utcNow.AddDays(-30.0); res = Resolution.Day; break;
                case "60d": startDate = utcNow.AddDays(-60.0); res = Resolution.Day; break;
                case "90d": startDate = utcNow.AddDays(-90.0); res = Resolution.Day; break;
                default: startDate = utcNow.AddHours(-24.0); res = Resolution.Hour; break;
            }
            Render(startDate, utcNow, res);
        }

        // One chart + one grid over an explicit [startUtc,endUtc) window at a fixed resolution (used for both the
        // default timeframe and a drill-down).
        private void Render(DateTime startUtc, DateTime endUtc, Resolution res)
        {
            long serverId = GetSelectedServerId();   // 0 = "All Servers" (overview)

            ViewState["res"] = (int)res;
            // The round-trip "o" format keeps the UTC kind, which the RoundtripKind parse in
            // RenderPersisted restores.
            ViewState["start"] = startUtc.ToString("o", CultureInfo.InvariantCulture);
            ViewState["end"] = endUtc.ToString("o", CultureInfo.InvariantCulture);
            // Having servers means anything other than the single "(no servers registered)"
            // placeholder that BindServerDropdown adds when the table is empty.
            bool hasServers = ddlServer.Items.Count > 0 && !(ddlServer.Items.Count == 1 && ddlServer.SelectedValue == "0" && ddlServer.SelectedItem != null && ddlServer.SelectedItem.Text.StartsWith("(no servers"));
            if (!hasServers)
            {
                // An empty but well-formed chart payload lets the client script still parse the
                // hidden field.
                hfChartData.Value = "{\"labels\":[],\"datasets\":[]}";
                hfBucketStarts.Value = "[]";
                gvTop.DataSource = null; gvTop.DataBind();
                return;
            }
            BuildChart(serverId, startUtc, endUtc, res);
            BuildGrid(serverId, startUtc, endUtc, res);
        }

        // SQL fragments for a resolution (table / bucket expression / chart label format / bucket width).
        private static string TableFor(Resolution res)
        {
            // Day resolution reads the hourly table and every finer resolution reads the minutely
            // table. The bucket expression then regroups those rows, so hourly rows add up into
            // whole days.
            switch (res) { case Resolution.Day: return "dbo.sqlp_wta_Hourly_Waits"; default: return "dbo.sqlp_wta_Minutely_Waits"; }
        }
        private static string BucketExprFor(Resolution res)
        {
            switch (res)
            {
                // Minutes since the SQL Server base date (day 0) are integer-divided by 5 and
                // multiplied back, so 10:37 falls into the 10:35 bucket. The day and hour
                // expressions work the same way without the division.
                case Resolution.FiveMin: return "DATEADD(MINUTE,(DATEDIFF(MINUTE,0,IntervalUtc)/5)*5,0)";
                case Resolution.Day: return "DATEADD(DAY,DATEDIFF(DAY,0,IntervalUtc),0)";
                default: return "DATEADD(HOUR,DATEDIFF(HOUR,0,IntervalUtc),0)";
            }
        }
        private static string LabelFormatFor(Resolution res)
        {
            switch (res) { case Resolution.FiveMin: return "HH:mm"; case Resolution.Day: return "MM/dd"; default: return "MM/dd HH:00"; }
        }
        private static TimeSpan WidthFor(Resolution res)
        {
            switch (res) { case Resolution.FiveMin: return TimeSpan.FromMinutes(5); case Resolution.Day: return TimeSpan.FromDays(1); default: return TimeSpan.FromHours(1); }
        }
        private static Resolution FinerThan(Resolution res)
        {
            // Five-minute buckets are the finest, so they cannot narrow further.
            if (res == Resolution.Hour) return Resolution.FiveMin;
            if (res == Resolution.Day) return Resolution.Hour;
            return Resolution.FiveMin;
        }

        // The categories currently checkbox-deselected in the chart legend (carried round-trip via hfExcluded).
        private List<string> GetExcluded()
        {
            // Exclusions are a '|'-separated list of category names. Blank and whitespace-only
            // entries are dropped.
            string ex = ViewState["excludedCats"] as string;
            var list = new List<string>();
            if (!string.IsNullOrEmpty(ex))
                foreach (string s in ex.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries))
                    if (s.Trim().Length > 0) list.Add(s.Trim());
            return list;
        }

        // A legend checkbox changed -> persist the exclusion set, jump back to page 1 (the deselect shifts which waits make the
        // top-50) and redraw both chart+grid over the current window.
        protected void btnToggleCat_Click(object sender, EventArgs e)
        {
            ViewState["excludedCats"] = hfExcluded.Value;
            // Page 1 is forced because the top-50 set changes when exclusions change.
            gvTop.PageIndex = 0;
            // An open drill-down panel stays open across the re-render unless the current window is at day resolution.
            bool preserveDrill = (ViewState["res"] != null && Convert.ToInt32(ViewState["res"]) != (int)Resolution.Day) && pnlDrill.Visible;
            RenderPersisted();   // full re-render: chart + grid over the persisted window
            pnlDrill.Visible = (preserveDrill || pnlDrill.Visible);
        }

        // Counts the datasets of the last-rendered chart. Reads the JSON already written into hfChartData,
        // so it needs no extra DB query.
        private int CountChartCategories()
        {
            try
            {
                var js2 = new System.Web.Script.Serialization.JavaScriptSerializer();
                // Any parse failure yields 0 categories rather than an exception.
                var dict = js2.Deserialize<Dictionary<string, object>>(hfChartData.Value);
                if (dict != null && dict.ContainsKey("datasets"))
                {
                    var ds = dict["datasets"] as System.Collections.IEnumerable;
                    int n = 0;
                    if (ds != null) foreach (var _ in ds) n++;
                    return n;
                }
            }
            catch { }
            return 0;
        }

        // Re-render (chart + grid) using the persisted window + exclusions.
        private void RenderPersisted()
        {
            // Without a persisted window, rendering falls back to the dropdown timeframe.
            if (ViewState["start"] == null || ViewState["res"] == null)
            {
                LoadDashboardData(ddlTimeframe.SelectedValue);
                return;
            }
            // RoundtripKind keeps these values as UTC, so they compare correctly with the stored
            // IntervalUtc values.
            DateTime startUtc = DateTime.Parse((string)ViewState["start"], CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            DateTime endUtc = DateTime.Parse((string)ViewState["end"], CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            Resolution res = (Resolution)Convert.ToInt32(ViewState["res"]);
            Render(startUtc, endUtc, res);
        }

        // Stacked bar chart: wait ms per bucket, one series per wait category (or per server in the All Servers overview);
        // series beyond the top ones are folded into "Other".
        private void BuildChart(long serverId, DateTime startUtc, DateTime endUtc, Resolution res)
        {
            const int topN = 8;
            bool AllServers = (serverId == 0);

            // Ranks by what dominates in the window across all waits (not just per-bar peaks). Bucket and series collected in one pass.
            // In All Servers mode the series is the server itself so one busy instance doesn't hide the others; the matching
            // ServerId is remembered per series for the server hand-off (btnPickServer).
            string bex = BucketExprFor(res).Replace("IntervalUtc", "w.IntervalUtc");
            string sex = AllServers ? "ISNULL(ms.FriendlyName, CONVERT(VARCHAR(20), w.ServerId))" : WaitCategorySql("w.WaitType");
            // GROUP BY repeats the bucket and series expressions because T-SQL cannot group by a
            // SELECT alias. In overview mode ServerId is grouped too, so two servers with the same
            // friendly name still come back as separate rows.
            string chartSql = "SELECT " + bex + " AS Bucket, " + (AllServers ? "w.ServerId AS Sid, " : "") + sex + " AS Series, SUM(w.TotalWaitTimeMs) AS WaitMs FROM " + TableFor(res) + " AS w " + 
                (AllServers ? "LEFT JOIN dbo.sqlp_wta_Monitored_Servers ms ON ms.ServerId = w.ServerId " : "") +
                "WHERE " + ServerPredicate(serverId, "w") + " AND w.IntervalUtc >= @start AND w.IntervalUtc < @end GROUP BY " + bex + ", " + (AllServers ? "w.ServerId, " : "") + sex + " ORDER BY Bucket;";

            var bucketOrder = new List<DateTime>();
            var bucketIndex = new Dictionary<DateTime, int>();
            var totals = new Dictionary<string, long>(StringComparer.Ordinal);
            var bucketRows = new List<Tuple<DateTime, string, long>>();
            var seriesServer = new Dictionary<string, string>(StringComparer.Ordinal);

            using (var cn = new SqlConnection(RepositoryCs))
            using (var cmd = new SqlCommand(chartSql, cn))
            {
                // @sid is bound only for a single server. The SQL references it only in that case.
                if (serverId != 0) cmd.Parameters.AddWithValue("@sid", serverId);
                cmd.Parameters.AddWithValue("@start", startUtc);
                cmd.Parameters.AddWithValue("@end", endUtc);
                cn.Open();
                using (var r = cmd.ExecuteReader())
                    while (r.Read())
                    {
                        DateTime bb = (DateTime)r["Bucket"];
                        string ss = r["Series"] as string;
                        long w = Convert.ToInt64(r["WaitMs"]);
                        // Only the first ServerId seen for a series name is recorded. Two servers
                        // that share a friendly name collapse into one series and one map entry.
                        if (AllServers && !seriesServer.ContainsKey(ss)) seriesServer[ss] = Convert.ToString(r["Sid"]);  // legend to scope drill-down by
                        if (!bucketIndex.ContainsKey(bb)) { bucketIndex[bb] = bucketOrder.Count; bucketOrder.Add(bb); }
                        long cur; totals.TryGetValue(ss, out cur); totals[ss] = cur + w;
                        bucketRows.Add(Tuple.Create(bb, ss, w));
                    }
            }

            // The overview keeps up to 30 servers and a single server keeps up to 8 categories.
            // Everything ranked below that is summed into "Other".
            int maxTotals = AllServers ? 30 : topN;
            var keep = new HashSet<string>(totals.OrderByDescending(kv => kv.Value).Take(maxTotals).Select(kv => kv.Key), StringComparer.Ordinal);
            keptSeries = keep;

            var chart = new Dictionary<string, long[]>(StringComparer.Ordinal);
            foreach (var br in bucketRows)
            {
                // Folded series land in the same "Other" key as the real "Other" wait category, so
                // both add into one dataset.
                string key = keep.Contains(br.Item2) ? br.Item2 : "Other";
                long[] arr;
                // Each series array is sized to the full bucket count. A bucket the series has no
                // rows for therefore stays 0, keeping every dataset aligned with the labels.
                if (!chart.TryGetValue(key, out arr)) { arr = new long[bucketOrder.Count]; chart[key] = arr; }
                arr[bucketIndex[br.Item1]] += br.Item3;
            }

            // Auto-scale unit (ms / s / min / hr) against the hottest visible bar.
            HashSet<string> excludedSet = new HashSet<string>(GetExcluded(), StringComparer.Ordinal);
            long peak = 0;
            for (int i = 0; i < bucketOrder.Count; i++)
            {
                long bar = 0;
                // Hidden series are left out of the peak, so the unit fits the bars that are
                // actually visible. Changing the exclusions can change the unit.
                foreach (var kv in chart) if (!excludedSet.Contains(kv.Key)) bar += kv.Value[i];
                if (bar > peak) peak = bar;
            }
            double divisor; string unit;
            // The unit is picked from the peak. For example, a peak of 90,000 ms is at least
            // 60,000, so it becomes "min" and the bar plots as 1.5.
            if (peak >= 3600000) { divisor = 3600000.0; unit = "hr"; }
            else if (peak >= 60000) { divisor = 60000.0; unit = "min"; }
            else if (peak >= 1000) { divisor = 1000.0; unit = "s"; }
            else { divisor = 1.0; unit = "ms"; }

            string labelFmt = LabelFormatFor(res);
            var labels = bucketOrder.Select(b => b.ToString(labelFmt, CultureInfo.InvariantCulture)).ToList();
            var datasets = new List<object>();
            // Datasets are ordered by their total across the window, largest first. This ordering
            // sets the stacking and legend order.
            foreach (var kv in chart.OrderByDescending(s => s.Value.Sum()))
            {
                string color;
                // Category colors win. Only in the overview does an unknown label get a hashed
                // server color, and otherwise the default grey is used.
                if (!CategoryColors.TryGetValue(kv.Key, out color)) color = AllServers ? ServerColor(kv.Key) : DefaultColor;
                // Values are rounded to one decimal in the chosen unit. With the "hr" unit, a 100
                // ms slice rounds to 0.0.
                double[] vals = Array.ConvertAll(kv.Value, x => Math.Round(x / divisor, 1));
                // Excluded series are still sent but flagged hidden, so the client legend can show
                // them again without a new query.
                datasets.Add(new Dictionary<string, object> { { "label", kv.Key }, { "data", vals }, { "backgroundColor", color }, { "hidden", excludedSet.Contains(kv.Key) } });
            }
            var enc = new System.Web.Script.Serialization.JavaScriptSerializer();
            hfChartData.Value = enc.Serialize(new Dictionary<string, object> { { "labels", labels }, { "datasets", datasets }, { "unit", unit }, { "mode", AllServers ? "servers" : "category" }, { "serverMap", seriesServer } });
            // Bucket starts survive as raw sortable data so a bar click can map its clicked index back to a DB window for drill-down.
            var bucketStarts = bucketOrder.Select(b => b.ToString("o", CultureInfo.InvariantCulture)).ToList();
            hfBucketStarts.Value = enc.Serialize(bucketStarts);
            // btnDrill_Click reads the bucket starts from this ViewState copy. The index it
            // receives must therefore match the order of the labels rendered here.
            ViewState["buckets"] = bucketStarts;   // server copy for btnDrill_Click (avoids round-tripping the client value through a hidden field)
        }

        // Table-cell display only: hours/minutes/seconds/ms.
        public static string FormatWait(object ms)
        {
            // Thresholds match the chart units. For example, 4,500 ms shows as "4.5 s".
            if (ms == null || ms == DBNull.Value) return "";
            double d = Convert.ToDouble(ms);
            if (d < 1000) return d.ToString("N0") + " ms";
            if (d < 60000) return (d / 1000.0).ToString("N1") + " s";
            if (d < 3600000) return (d / 60000.0).ToString("N1") + " min";
            return (d / 3600000.0).ToString("N1") + " hr";
        }

        private void BuildGrid(long serverId, DateTime startUtc, DateTime endUtc, Resolution res)
        {
            // Honors the legend checkboxes: a category the user deselected in the chart is excluded from the top-50 list.
            var excluded = GetExcluded();
            string excludeSql = "";
            if (excluded.Count > 0)
            {
                string col = serverId == 0 ? "ISNULL((SELECT ms2.FriendlyName FROM dbo.sqlp_wta_Monitored_Servers ms2 WHERE ms2.ServerId = w.ServerId), CONVERT(VARCHAR(20), w.ServerId))" : WaitCategorySql("w.WaitType");
                string op = " NOT IN (";
                if (keptSeries != null && excluded.Contains("Other"))
                {
                    excluded = keptSeries.Except(excluded).ToList();
                    op = " IN (";
                }
                var ps = new string[excluded.Count];
                for (int i = 0; i < excluded.Count; i++) ps[i] = "@x" + i;
                // One @xN parameter is created per excluded category, and these must match the
                // names added in the loop below. The category CASE (or, in the overview, the server
                // name) is reapplied here so exclusions hit the same series the chart uses. A hidden
                // "Other" also hides the series folded into it, so only the kept, shown ones are listed.
                excludeSql = excluded.Count == 0 ? " AND 1=0" : " AND " + col + op + string.Join(",", ps) + ")";
            }
            // In All Servers mode ServerId is projected so a row can hand its own server off to QueryDetail.
            bool AllServers = (serverId == 0);
            string sql =
                "WITH waits AS (" +
                "    SELECT " + (AllServers ? "w.ServerId, " : "") + "w.SqlHash, w.WaitType, SUM(w.TotalWaitTimeMs) AS TotalWaitMs" +
                "    FROM " + TableFor(res) + " AS w" +
                "    WHERE " + ServerPredicate(serverId, "w") + " AND w.IntervalUtc >= @start AND w.IntervalUtc < @end" + excludeSql +
                "    GROUP BY " + (AllServers ? "w.ServerId, " : "") + "w.SqlHash, w.WaitType" +
                ")," +
                "stats AS (" +
                "    SELECT " + (AllServers ? "ServerId, " : "") + "SqlHash, (MAX(ExecutionCount) - MIN(ExecutionCount)) AS Execs" +
                "    FROM dbo.sqlp_wta_QueryStats" +
                "    WHERE " + ServerPredicate(serverId, "") + " AND IntervalUtc >= @start AND IntervalUtc < @end" +
                "    GROUP BY " + (AllServers ? "ServerId, " : "") + "SqlHash" +
                ") " +
                "SELECT TOP (50) " + (AllServers ? "   ISNULL(ms.FriendlyName, CONVERT(VARCHAR(20), waits.ServerId)) AS ServerName, waits.ServerId AS SidVal, " : "   @sid AS SidVal, ") +
                "   CONVERT(VARCHAR(18), waits.SqlHash, 1) AS SqlHashHex," +
                "   t.SqlText," +
                "   waits.WaitType," +
                "   " + WaitCategorySql("waits.WaitType") + " AS Category," +
                "   waits.TotalWaitMs AS TotalWaitMs," +
                "   CAST(100.0 * waits.TotalWaitMs / NULLIF(SUM(waits.TotalWaitMs) OVER (), 0) AS DECIMAL(5,2)) AS Pct," +
                "   ISNULL(s.Execs, 0) AS ExecCount," +
                "   p.Findings AS Findings" +
                " FROM waits" +
                (AllServers ? " LEFT JOIN dbo.sqlp_wta_Monitored_Servers ms ON ms.ServerId = waits.ServerId" : "") +
                " LEFT JOIN dbo.sqlp_wta_SqlText AS t ON " + (AllServers ? "t.ServerId = waits.ServerId AND t.SqlHash = waits.SqlHash" : "t.ServerId = @sid AND t.SqlHash = waits.SqlHash") +
                " LEFT JOIN stats AS s ON " + (AllServers ? "s.ServerId = waits.ServerId AND s.SqlHash = waits.SqlHash" : "s.SqlHash = waits.SqlHash") +
                " OUTER APPLY (" +
                "   SELECT TOP 1 pp.Findings FROM dbo.sqlp_wta_QueryPlans AS pp " +
                "   WHERE " + (AllServers ? "pp.ServerId = waits.ServerId AND pp.SqlHash = waits.SqlHash" : "pp.ServerId = @sid AND pp.SqlHash = waits.SqlHash") +
                "   ORDER BY pp.LastSeenUtc DESC" +
                " ) AS p" +
                " ORDER BY waits.TotalWaitMs DESC;";

            using (var cn = new SqlConnection(RepositoryCs))
            using (var cmd = new SqlCommand(sql, cn))
            {
                if (serverId != 0) cmd.Parameters.AddWithValue("@sid", serverId);
                cmd.Parameters.AddWithValue("@start", startUtc);
                cmd.Parameters.AddWithValue("@end", endUtc);
                // Parameter names are rebuilt in the same order as the placeholders above, so @x0
                // binds to excluded[0].
                for (int i = 0; i < excluded.Count; i++) cmd.Parameters.AddWithValue("@x" + i, excluded[i]);
                cn.Open();
                var dt = new DataTable();
                using (var r = cmd.ExecuteReader()) dt.Load(r);
                gvTop.DataSource = dt;
                // Column 0 is assumed to be the server-name column. It is shown only in the
                // overview, where ServerName exists in the result.
                if (gvTop.Columns.Count > 0) gvTop.Columns[0].Visible = AllServers;  // server-name column, All Servers only
                gvTop.DataBind();
            }
        }

        protected void gvTop_PageIndexChanging(object sender, GridViewPageEventArgs e)
        {
            gvTop.PageIndex = e.NewPageIndex;
            RenderPersisted();   // same window + exclusions, next slice of the 50
        }

        // Render the header row inside a THEAD section.
        protected void gvTop_DataBound(object sender, EventArgs e)
        {
            if (gvTop.Rows.Count > 0 && gvTop.HeaderRow != null)
            {
                gvTop.UseAccessibleHeader = true;
                gvTop.HeaderRow.TableSection = TableRowSection.TableHeader;
            }
        }

        // Single-line, length-capped query text for a table cell.
        protected static string TrimSql(object value)
        {
            string s = value as string;
            if (string.IsNullOrEmpty(s)) return "(unattributed / no active request)";
            s = System.Text.RegularExpressions.Regex.Replace(s, @"\s+", " ").Trim();
            // Text is cut at 140 characters after whitespace is collapsed, and an ellipsis is
            // appended.
            if (s.Length > 140) s = s.Substring(0, 140) + "…";
            return s;
        }


        // Clicking a chart bar sets hfDrillIndex via JS then fires a hidden button. Index -> SQL window via the server copy,
        // re-run Render() at one resolution finer, and show the range under "Drill down".
        protected void btnDrill_Click(object sender, EventArgs e)
        {
            int idx;
            if (!int.TryParse(hfDrillIndex.Value, out idx)) return;
            Resolution res = (Resolution)Convert.ToInt32(ViewState["res"]);
            Resolution finer = FinerThan(res);
            // Five-minute buckets cannot go finer, so a bar click at that resolution does nothing.
            if (finer == res) return;
            var buckets = ViewState["buckets"] as List<string>;
            // The index comes from the client, so it is bounds-checked against the stored bucket
            // list before use.
            if (buckets == null || idx < 0 || idx >= buckets.Count) return;
            DateTime b = DateTime.Parse(buckets[idx], CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            // The drill window is exactly one bucket at the current resolution. For example,
            // clicking a daily bar for 03/05 renders 03/05 00:00 to 03/06 00:00 in hourly buckets.
            DateTime e2 = b.Add(WidthFor(res));
            Render(b, e2, finer);
            pnlDrill.Visible = true;
            litRange.Text = b.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) + " &ndash; " + e2.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) + " (UTC)";
        }

        // Dropdown: "All Servers" overview plus every active monitored server.
        private void BindServerDropdown()
        {
            using (var cn = new SqlConnection(RepositoryCs))
            using (var cmd = new SqlCommand(
                "SELECT ServerId, FriendlyName FROM dbo.sqlp_wta_Monitored_Servers WHERE IsActive = 1 ORDER BY FriendlyName;", cn))
            {
                cn.Open();
                using (SqlDataReader r = cmd.ExecuteReader())
                {
                    ddlServer.DataTextField = "FriendlyName";
                    ddlServer.DataValueField = "ServerId";
                    ddlServer.DataSource = r;
                    ddlServer.DataBind();
                }
            }
            // The placeholder uses value 0, the same as the overview. Render tells them apart only
            // by the "(no servers" text.
            if (ddlServer.Items.Count == 0) { ddlServer.Items.Add(new ListItem("(no servers registered)", "0")); return; }
            ddlServer.Items.Insert(0, new ListItem("◉ All Servers (overview)", "0"));
            // The overview item is inserted at index 0 after binding, so it must be selected
            // explicitly.
            ddlServer.SelectedIndex = 0;   // default to the overview, not whichever server registered with the lowest ServerId
        }

        private static string ServerPredicate(long serverId, string alias)   // 0 = overview across all servers
        {
            string col = string.IsNullOrEmpty(alias) ? "ServerId" : alias + ".ServerId";
            // "1=1" keeps the "WHERE ... AND ..." concatenation valid in the overview, where no
            // @sid parameter is added.
            return serverId == 0 ? "1=1" : (col + " = @sid");
        }

        // Builds the per-server palette once: steps the hue by the golden angle (137.508 degrees) and cycles
        // through saturation/lightness pairs, so consecutive servers get well spread-out colors.
        private static string[] BuildServerPalette(int count)
        {
            var palette = new string[count];
            double hue = 0.0;
            double[] saturationSteps = new[] { 0.62, 0.48, 0.76 };  double[] lightnessSteps = new[] { 0.55, 0.45, 0.63 };
            // Saturation cycles every entry and lightness every third entry, giving 9 pairings
            // that repeat with the rotating hue.
            for (int i = 0; i < count; i++) { double s = saturationSteps[i % saturationSteps.Length]; 
                double l = lightnessSteps[(i / saturationSteps.Length) % lightnessSteps.Length]; palette[i] = HslToHex(hue, s, l); hue += 137.508;
                // Hue is wrapped back into 0..360 after each golden-angle step.
                if (hue >= 360.0) hue -= 360.0; }
            return palette;
        }

        // HSL (h: 0-360, s/l: 0-1) -> "#RRGGBB", standard HSL->RGB conversion.
        private static string HslToHex(double h, double s, double l)
        {
            h = h % 360.0;   if (h < 0) h += 360.0;
            // Chroma, the second-largest component and the lightness offset of the standard HSL
            // formula. With h=0, s=1 and l=0.5 the result is #FF0000.
            double c = (1.0 - Math.Abs(2.0 * l - 1.0)) * s;   double x = c * (1.0 - Math.Abs((h / 60.0) % 2.0 - 1.0));   double m = l - (c / 2.0);
            double r1, g1, b1;
            if (h < 60) { r1 = c; g1 = x; b1 = 0; }
            else if (h < 120) { r1 = x; g1 = c; b1 = 0; }
            else if (h < 180) { r1 = 0; g1 = c; b1 = x; }
            else if (h < 240) { r1 = 0; g1 = x; b1 = c; }
            else if (h < 300) { r1 = x; g1 = 0; b1 = c; }
            else { r1 = c; g1 = 0; b1 = x; }
            int r = (int)Math.Round((r1 + m) * 255), g = (int)Math.Round((g1 + m) * 255), b = (int)Math.Round((b1 + m) * 255);
            return "#" + r.ToString("X2") + g.ToString("X2") + b.ToString("X2");
        }

        private static string ServerColor(string name)
        { if (string.IsNullOrEmpty(name)) return DefaultColor; if (name == "Other") return "#bdc3c7"; int h = 0;
            // This is a 31-multiplier string hash that wraps on overflow. The sign bit is masked
            // before the modulo, so the index is always within 0..255 and the same name always
            // gets the same color.
            foreach (char ch in name) h = unchecked((h * 31) + ch); return ServerPalette[(h & 0x7fffffff) % ServerPalette.Length]; }

        protected void btnPickServer_Click(object sender, EventArgs e)
        {
            string val = hfPickServer.Value;
            var item = ddlServer.Items.FindByValue(val);
            if (item != null) { ddlServer.ClearSelection(); item.Selected = true; }
            pnlDrill.Visible = false;   // drilled-down slice belongs to the prior scope
            // Scoping to one server means a previous full-server view's category deselects are meaningless (and possibly confusing).
            ViewState["excludedCats"] = null; hfExcluded.Value = "";
            LoadDashboardData(ddlTimeframe.SelectedValue);
            // The dropdown lives in upFilter, so it must be refreshed explicitly for the new
            // selection to show.
            upFilter.Update();
        }

        protected string DetailUrl(object serverId, object hashHex)
        { return "QueryDetail.aspx?server=" + Server.UrlEncode(Convert.ToString(serverId)) + "&hash=" + Server.UrlEncode(Convert.ToString(hashHex)); }

        // Stored plan findings (';'-separated tokens) rendered as small colored badges (Missing Index with its impact %,
        // Implicit Conversion, Key Lookup, Scan, tempdb Spill).
        protected string FindingsBadges(object tokens)
        {
            string t = tokens as string;
            if (string.IsNullOrEmpty(t)) return "<span class=\"text-muted\" style=\"font-size:11px;\">&mdash;</span>";
            var sb = new System.Text.StringBuilder();
            foreach (string tok in t.Split(new[] { ';' }))
            {
                string tk = tok.Trim();   if (tk.Length == 0) continue;
                string css = "label-default", text = tk;
                if (tk.StartsWith("MissingIndex", StringComparison.OrdinalIgnoreCase)) 
                { css = "label-danger"; int colon = tk.IndexOf(':');   text = colon > 0 ? ("Missing index (" + tk.Substring(colon + 1) + "%)") : "Missing index"; }
                else if (tk.Equals("ImplicitConversion", StringComparison.OrdinalIgnoreCase)) { css = "label-warning"; 
                text = "Implicit conversion"; } else if (tk.Equals("KeyLookup", StringComparison.OrdinalIgnoreCase)) { css = "label-info";   
                text = "Key lookup"; }        else if (tk.Equals("Scan", StringComparison.OrdinalIgnoreCase)) { css = "label-warning";   
                text = "Scan"; }                else if (tk.Equals("Spill", StringComparison.OrdinalIgnoreCase)) { css = "label-danger";  
                text = "tempdb spill"; }
                // Unrecognized tokens still render as grey badges with their raw text,
                // HTML-encoded.
                sb.Append("<span class=\"label " + css + "\" style=\"margin-right:4px;font-size:85%;\">" + Server.HtmlEncode(text) + "</span>");
            }
            return sb.ToString();
        }

        private long GetSelectedServerId()
        {
            long id;
            // An unparsable selection is treated as 0, the overview.
            return long.TryParse(ddlServer.SelectedValue, out id) ? id : 0;
        }

        private static string WaitCategorySql(string c)
        {
            // WHEN order matters because the first match wins. PREEMPTIVE_HADR% must stay ahead of
            // the generic PREEMPTIVE% rule, or HA waits would be counted as External / OS. [_]
            // makes the underscore literal, since a bare _ is a LIKE wildcard.
            return "CASE WHEN " + c + " = 'WRITELOG' OR " + c + " LIKE 'LOGMGR%' OR " + c + " LIKE 'LOGBUFFER%' OR " + c + " LIKE 'LOGPOOL%' THEN 'Transaction Log' " +
                "WHEN " + c + " LIKE 'PAGEIOLATCH%' OR " + c + " IN ('IO_COMPLETION','ASYNC_IO_COMPLETION','WRITE_COMPLETION','BACKUPIO','BACKUPBUFFER') THEN 'Disk I/O' " +
                "WHEN " + c + " LIKE 'PAGELATCH[_]%' THEN 'Buffer Latch' " +
                "WHEN " + c + " IN ('RESOURCE_SEMAPHORE','RESOURCE_SEMAPHORE_QUERY_COMPILE','CMEMTHREAD') OR " + c + " LIKE 'MEMORY[_]%' OR " + c + " LIKE '%MEMORY_ALLOCATION%' THEN 'Memory' " +
                "WHEN " + c + " IN ('SOS_SCHEDULER_YIELD','THREADPOOL') THEN 'CPU' " +
                "WHEN " + c + " LIKE 'CX%' OR " + c + " = 'EXCHANGE' THEN 'Parallelism' " +
                "WHEN " + c + " LIKE 'LCK[_]%' THEN 'Locking / Blocking' " +
                "WHEN " + c + " IN ('ASYNC_NETWORK_IO','NETWORK_IO') THEN 'Network / Client' " +
                "WHEN " + c + " LIKE 'HADR%' OR " + c + " LIKE 'DBMIRROR%' OR " + c + " LIKE 'REPL[_]%' OR " + c + " LIKE 'PREEMPTIVE[_]HADR%' THEN 'High Availability' " +
                "WHEN " + c + " LIKE 'PREEMPTIVE%' THEN 'External / OS' " +
                "ELSE 'Other' END";
        }
    }
}
