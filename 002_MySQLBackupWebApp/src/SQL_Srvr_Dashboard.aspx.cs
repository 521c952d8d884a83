/*
 * An ASP.NET Web Forms dashboard that shows one card per job and server pair for the signed-in
 * user, and offers a page method that returns CPU trend points. On the first request, Page_Load
 * calls BindDashboard. BindDashboard needs Session["_APP_User_ID"] to be set, runs the report
 * procedure through GetData, folds the rows into cards with BuildServerCards, and binds the sorted
 * cards to rptServers. rptServers_ItemDataBound then fills each card's nested issue list, and the
 * markup uses the Get…Class helpers to turn severity and color strings into CSS class names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.UI.WebControls;
using Npgsql;
using System.Data;
using System.Configuration;
using System.Data.SqlClient;
using System.Web.Security;
using System.Data.Sql;
using System.Web.Services;

namespace MySQLBackupWebApp
{
    public partial class SQL_Srvr_Dashboard : System.Web.UI.Page
    {
        #region Page Load / Initial Bind

        protected void Page_Load(object sender, EventArgs e)
        {
            // Binds only on the first request, so the repeater's data is not rebuilt on postbacks.
            if (!IsPostBack)
            {
                BindDashboard();
            }
        }

        #endregion

        #region Data Bind / Build

        private void BindDashboard()
        {
            int numberOfDays = 1;

            // With numberOfDays = 1, the window runs from midnight yesterday to 23:59:59 today.
            // The day count is joined into the text as an integer, while @UserID stays a parameter
            // that GetData supplies.
            string SQLQ = @"DECLARE @startDate datetime= DATEADD(day, -" + numberOfDays.ToString() + @", CAST(GETDATE() AS date)), 
                                    @EndDate datetime = CAST(CAST(CAST(GETDATE() AS date) AS varchar) + ' 23:59:59.000' AS datetime);
                                    EXEC [usp_SQL_Server_Dashboard_Cart_Report] 
                                                   @FromDate=@startDate,@ToDate=@EndDate,@UserID=@UserID";

            // Without a user id there is nothing to query, so the page redirects to login, and the
            // return stops binding from running.
            if (Session["_APP_User_ID"] == null)
            {
                FormsAuthentication.RedirectToLoginPage();
                return;
            }

            DataTable dt = GetData(SQLQ, Session["_APP_User_ID"].ToString());
            List<ServerCard> cards = BuildServerCards(dt);
            // Cards with the highest OrderPriority come first, and ties are sorted by server
            // address.
            rptServers.DataSource = cards
                .OrderByDescending(c => c.OrderPriority)
                .ThenBy(c => c.ServerAddress);
            rptServers.DataBind();
        }

        /// <summary>
        /// Matches the row's Color value exactly, so case matters. A null becomes an empty string
        /// and maps to issue-neutral.
        /// </summary>
        protected string GetIssueCssClass(object colorObj)
        {
            switch (Convert.ToString(colorObj))
            {
                case "Red":    return "issue-critical";
                case "Yellow": return "issue-warning";
                case "Green":  return "issue-idle";
                default:       return "issue-neutral";
            }
        }

        private DataTable GetData(string sql, string userId)
        {
            using (var con = new SqlConnection(ConfigurationManager.
                    ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString))
            using (var cmd = new SqlCommand(sql, con))
            using (var da = new SqlDataAdapter(cmd))
            {
                cmd.Parameters.AddWithValue("@UserID", userId);
                var dt = new DataTable();
                da.Fill(dt);
                return dt;
            }
        }

        /// <summary>
        /// Ranks severities without regard to case so the most serious row can be picked. Null or
        /// unknown text ranks 0, below "idle".
        /// </summary>
        private static int SeverityRank(string s)
        {
            switch ((s ?? "").ToLowerInvariant())
            {
                case "critical": return 3;
                case "warning":  return 2;
                case "idle":     return 1;
                default:         return 0;
            }
        }

        private static List<ServerCard> BuildServerCards(DataTable raw)
        {
            // Each distinct JobID and ServerAddress pair becomes one card, so a server that
            // appears under two jobs gets two cards.
            var grouped = raw.AsEnumerable()
                .GroupBy(r => new
                {
                    JobId = r.Field<Guid>("JobID"),
                    ServerAddress = r.Field<string>("ServerAddress")
                });

            var cards = new List<ServerCard>();

            // For each group, the top row is the one with the highest severity rank, and
            // OrderPriority only breaks ties. For example, a Warning row with priority 5 and a
            // Critical row with priority 2 give a Critical card with priority 2.
            foreach (var g in grouped)
            {
                // Banner color
                var topRow = g.OrderByDescending(r => SeverityRank(r.Field<string>("Severity")))
                              .ThenByDescending(r => r.Field<int>("OrderPriority"))
                              .First();

                // Rows with no ThresholdCategoryName are left out of Issues, so a server whose
                // rows all lack one still gets a card with an empty list. Rows that share a
                // category and color collapse into one issue, which keeps the first row's comment.
                var card = new ServerCard
                {
                    JobId = g.Key.JobId,
                    ServerAddress = g.Key.ServerAddress,
                    Severity = topRow.Field<string>("Severity"),
                    Color = topRow.Field<string>("Color"),
                    OrderPriority = topRow.Field<int>("OrderPriority"),
                    Issues = g
                        .Where(r => !r.IsNull("ThresholdCategoryName"))
                        .GroupBy(r => new
                        {
                            ThresholdCategoryName = r.Field<string>("ThresholdCategoryName"),
                            Color = r.Field<string>("Color")
                        })
                        .Select(ig => new DashboardIssue
                        {
                            ThresholdCategoryName = ig.Key.ThresholdCategoryName,
                            Comment = ig.First().Field<string>("comment"),
                            Color = ig.Key.Color
                        })
                        .ToList()
                };

                cards.Add(card);
            }

            return cards;
        }

        /// <summary>
        /// The match is case sensitive. "Idle", null and any other value all fall to
        /// server-card-idle.
        /// </summary>
        protected string GetCardCssClass(object severityObj)
        {
            switch (Convert.ToString(severityObj))
            {
                case "Critical": return "server-card-critical";
                case "Warning":  return "server-card-warning";
                default:         return "server-card-idle";
            }
        }

        #endregion

        #region Repeater Events / Web Methods

        /// <summary>
        /// Header, footer and separator items carry no ServerCard, so only data items go on.
        /// </summary>
        protected void rptServers_ItemDataBound(object sender, RepeaterItemEventArgs e)
        {
            if (e.Item.ItemType != ListItemType.Item && e.Item.ItemType != ListItemType.AlternatingItem)
                return;

            var card = (ServerCard)e.Item.DataItem;
            var rptIssues = (Repeater)e.Item.FindControl("rptIssues");
            var pnlNoIssues = (Panel)e.Item.FindControl("pnlNoIssues");

            // Each card shows either its nested issue list or the "no issues" panel, never both.
            if (card.Issues != null && card.Issues.Count > 0)
            {
                rptIssues.DataSource = card.Issues;
                rptIssues.DataBind();
                pnlNoIssues.Visible = false;
                return;
            }

            pnlNoIssues.Visible = true;
        }

        /// <summary>
        /// Badge classes follow the same Critical/Warning/other split as GetCardCssClass.
        /// </summary>
        protected string GetSeverityBadgeClass(object severityObj)
        {
            switch (Convert.ToString(severityObj))
            {
                case "Critical": return "badge-critical";
                case "Warning":  return "badge-warning";
                default:         return "badge-idle";
            }
        }

        /// <summary>
        /// A static page method that client script can call. A blank or non-GUID jobId returns an
        /// empty list instead of running the query.
        /// </summary>
        [WebMethod]
        public static List<CpuPoint> GetCpuUsageTrend(string jobId)
        {
             
            var points = new List<CpuPoint>();

            if (string.IsNullOrWhiteSpace(jobId))
                return points;

            Guid parsedJobId;
            if (!Guid.TryParse(jobId, out parsedJobId))
                return points;

            // Takes rows created in the last 24 hours for one job. It adds the two CPU columns and
            // sums them per server and per value of fn_get_date_Hour_Minute, in ascending order of
            // that value.
            const string sql = @"SELECT A.[ServerAddress],
                         SUM(SQLCPU_Usage + Idle_CPU_Percent) AS Total_CPU,
                         [dbo].[fn_get_date_Hour_Minute]([EventDateTime]) AS EventDateTime
                  FROM Alert_CPU_Usage CPU WITH(NOLOCK)
                  INNER JOIN vw_get_server_address A WITH(NOLOCK)
                      ON A.JobID = CPU.JobID
                  WHERE CPU.CreateDateTime >= DATEADD(HOUR, -24, GETDATE())
                    AND CPU.JobID = @JobID
                  GROUP BY A.[ServerAddress], [dbo].[fn_get_date_Hour_Minute]([EventDateTime])
                  ORDER BY EventDateTime ASC;";

            string connStr = ConfigurationManager
                .ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString;

            using (var con = new SqlConnection(connStr))
            using (var cmd = new SqlCommand(sql, con))
            {
                // A typed uniqueidentifier parameter carries the already parsed Guid, so the raw
                // string never reaches the SQL text.
                cmd.Parameters.Add("@JobID", System.Data.SqlDbType.UniqueIdentifier).Value = parsedJobId;

                con.Open();
                using (var rdr = cmd.ExecuteReader())
                {
                    while (rdr.Read())
                    {
                        // Total_CPU is converted to int and EventDateTime to its string form, in
                        // the order the query returns them.
                        points.Add(new CpuPoint
                        {
                            EventTime = Convert.ToString(rdr["EventDateTime"]),
                            TotalCpu = Convert.ToInt32(rdr["Total_CPU"]),
                        });
                    }
                }
            }

            return points;
        }


        #endregion

        #region Report classes

        /// <summary>
        /// One row of a card's nested issue list.
        /// </summary>
        public class DashboardIssue
        {
            public string ThresholdCategoryName { get; set; }
            public string Comment { get; set; }
            public string Color { get; set; }
        }

        /// <summary>
        /// The view model for one server card. Severity, Color and OrderPriority come from the
        /// group's top row.
        /// </summary>
        public class ServerCard
        {
            public Guid JobId { get; set; }
            public string ServerAddress { get; set; }
            public string Severity { get; set; }      // "Critical" / "Warning" / "Idle"
            public string Color { get; set; }
            public int OrderPriority { get; set; }
            public List<DashboardIssue> Issues { get; set; }
        }

        /// <summary>
        /// One point of the CPU trend. EventTime keeps the string form the query returned.
        /// </summary>
        public class CpuPoint
        {
            public string EventTime { get; set; }
            public int TotalCpu { get; set; }
        }
        #endregion
       
    }
}
