/*
 * Renders a monitoring dashboard for one registered server from samples stored in the SQL Server
 * database named by the SQLPlanner_Compact_DB connection string. On first load it fills the server
 * list, fills the database list for the first server and then loads the figures. Later postbacks
 * rebuild the database list when the server changes, or reload the figures when Apply is pressed.
 * RefreshData runs three independent queries, each on its own connection, and passes the chart
 * series to the client as JSON strings in hidden fields. Every query needs ddlServer to hold a
 * selected numeric id, so Page_Load and btnApply_Click check that the list is not empty first.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Web.Script.Serialization;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace MySQLBackupWebApp
{
    public class PgHealthDashboard : Page
    {
        /// <summary>
        /// Read from configuration for each page instance; if the entry is missing, the indexer
        /// returns null and the page throws while it is being constructed.
        /// </summary>
        private string ConnString =
            ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString;

        protected UpdatePanel upMain;
        protected DropDownList ddlServer;
        protected DropDownList ddlDatabase;
        protected TextBox txtFrom;
        protected TextBox txtTo;
        protected Button btnApply;
        protected Label lblCpu;
        protected Label lblMem;
        protected Label lblConns;
        protected Label lblTps;
        protected GridView gvQueries;
        protected HiddenField hfLabels;
        protected HiddenField hfCpuData;
        protected HiddenField hfConnData;

        protected void Page_Load(object sender, EventArgs e)
        {
            // Defaults are set only on first load, so a postback keeps the user's chosen range and
            // selections.
            if (!IsPostBack)
            {
                // The default range is the last 12 hours in server local time; the literal T keeps
                // the text parseable by DateTime.Parse in RefreshData.
                txtFrom.Text = DateTime.Now.AddHours(-12).ToString("yyyy-MM-ddTHH:mm");
                txtTo.Text = DateTime.Now.ToString("yyyy-MM-ddTHH:mm");
                LoadServers();
                if (ddlServer.Items.Count > 0)
                {
                    // DataBind leaves the first server selected, so its id seeds both the database
                    // list and the first refresh.
                    BindDbs(int.Parse(ddlServer.SelectedValue));
                    RefreshData();
                }
            }
        }

        private void LoadServers()
        {
            using (SqlConnection conn = new SqlConnection(ConnString))
            {
                // Fill opens and closes the connection itself, which is why there is no Open call
                // here.
                SqlDataAdapter da = new SqlDataAdapter(
                    "SELECT PgServerId, DisplayName FROM PgServerMaster WHERE IsActive=1", conn);
                DataTable dt = new DataTable();
                da.Fill(dt);
                ddlServer.DataSource = dt;
                ddlServer.DataTextField = "DisplayName";
                ddlServer.DataValueField = "PgServerId";
                ddlServer.DataBind();
            }
        }

        protected void ddlServer_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Rebuilds only the database filter; the figures stay as they were until Apply is
            // pressed.
            BindDbs(int.Parse(ddlServer.SelectedValue));
        }

        private void BindDbs(int sid)
        {
            using (SqlConnection conn = new SqlConnection(ConnString))
            {
                SqlCommand cmd = new SqlCommand(
                    "SELECT DISTINCT DatabaseName FROM PgDbStatsHistory WHERE PgServerId=@sid", conn);
                cmd.Parameters.AddWithValue("@sid", sid);
                conn.Open();
                var reader = cmd.ExecuteReader();
                ddlDatabase.Items.Clear();
                // The empty value matches the @db = '' test in RefreshData, which then skips the
                // database filter.
                ddlDatabase.Items.Add(new ListItem("-- All Databases --", ""));
                while (reader.Read()) ddlDatabase.Items.Add(reader[0].ToString());
            }
        }

        protected void btnApply_Click(object sender, EventArgs e)
        {
            if (ddlServer.Items.Count > 0) RefreshData();
        }

        private void RefreshData()
        {
            int sid = int.Parse(ddlServer.SelectedValue);
            // Both parses throw FormatException on text that is not a date, before any query runs.
            DateTime fromDate = DateTime.Parse(txtFrom.Text);
            DateTime toDate = DateTime.Parse(txtTo.Text);

            // 1. Dashboard KPIs
            using (SqlConnection conn = new SqlConnection(ConnString))
            {
                SqlCommand cmdKpi = new SqlCommand(
                    "SELECT TOP 1 ActiveConnections FROM PgConnectionsHistory WHERE PgServerId=@sid ORDER BY SampleTimeUtc DESC", conn);
                cmdKpi.Parameters.AddWithValue("@sid", sid);
                conn.Open();
                object res = cmdKpi.ExecuteScalar();
                // ExecuteScalar returns null when the server has no samples, and that case is
                // shown as 0.
                lblConns.Text = res != null ? res.ToString() : "0";
            }

            // 2. Chart Data Array Fetch
            DataTable dtTimeline = new DataTable();
            using (SqlConnection conn = new SqlConnection(ConnString))
            {
                // The inner join keeps only instants that have both a CPU and a memory sample for
                // the server. CpuUse adds the two percentages, for example 12.5 + 3.0 = 15.5.
                // BETWEEN includes both ends of the range.
                SqlCommand cmdChart = new SqlCommand(
                    @"SELECT h.SampleTimeUtc, (UserNormalPct + KernelPct) as CpuUse, UsedGB 
                      FROM PgCpuUsageHistory h 
                      JOIN PgMemoryUsageHistory m ON h.SampleTimeUtc = m.SampleTimeUtc AND m.PgServerId = h.PgServerId
                      WHERE h.PgServerId=@sid AND h.SampleTimeUtc BETWEEN @f AND @t 
                      ORDER BY h.SampleTimeUtc", conn);
                cmdChart.Parameters.AddWithValue("@sid", sid);
                cmdChart.Parameters.AddWithValue("@f", fromDate);
                cmdChart.Parameters.AddWithValue("@t", toDate);
                new SqlDataAdapter(cmdChart).Fill(dtTimeline);
            }

            // 3. Grid Query Loads Fetch (Targeting The Calculated LAG Column)
            DataTable dtQueries = new DataTable();
            using (SqlConnection conn = new SqlConnection(ConnString))
            {
                // LAG runs after the WHERE filter, so each query's period time is its cumulative
                // total minus the previous sample in range, for example 800 - 500 = 300 ms. The
                // first sample of each query has no predecessor and yields NULL, which sorts last
                // under DESC.
                SqlCommand cmdGrid = new SqlCommand(
                    @"SELECT TOP 10 DatabaseName, 
                            (TotalExecTimeMs - LAG(TotalExecTimeMs) OVER (PARTITION BY DatabaseName, QueryText ORDER BY SampleTimeUtc)) as PeriodExecMs
                      FROM PgTopQueriesHistory 
                      WHERE PgServerId=@sid AND SampleTimeUtc BETWEEN @f AND @t AND (@db = '' OR DatabaseName = @db)
                      ORDER BY PeriodExecMs DESC", conn);
                cmdGrid.Parameters.AddWithValue("@sid", sid);
                cmdGrid.Parameters.AddWithValue("@db", ddlDatabase.SelectedValue);
                cmdGrid.Parameters.AddWithValue("@f", fromDate);
                cmdGrid.Parameters.AddWithValue("@t", toDate);
                new SqlDataAdapter(cmdGrid).Fill(dtQueries);
            }
            gvQueries.DataSource = dtQueries;
            gvQueries.DataBind();

            JavaScriptSerializer jss = new JavaScriptSerializer();
            List<string> timeStamps = new List<string>();
            List<double> cpuPoints = new List<double>();

            foreach (DataRow row in dtTimeline.Rows)
            {
                // Labels keep only the hour and minute and line up by position with cpuPoints.
                timeStamps.Add(Convert.ToDateTime(row["SampleTimeUtc"]).ToString("HH:mm"));
                cpuPoints.Add(Convert.ToDouble(row["CpuUse"]));
            }

            hfLabels.Value = jss.Serialize(timeStamps);
            hfCpuData.Value = jss.Serialize(cpuPoints);
            // Each point is half the matching CPU point.
            hfConnData.Value = jss.Serialize(cpuPoints.Select(x => x / 2).ToList());

            if (cpuPoints.Count > 0)
            {
                // This is the average of the charted points: for example, 15.5 and 20.0 give
                // 17.75, which Math.Round's default round-to-even rule makes 17.8. With no points,
                // the label keeps its previous text.
                lblCpu.Text = Math.Round(cpuPoints.Average(), 1).ToString();
            }
        }
    }
}
