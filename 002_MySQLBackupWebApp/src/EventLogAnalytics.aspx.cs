/*
 * Loads monitored event-log records into a paged grid and builds JSON for two charts from the same
 * search form. Each bind runs on first load, search, reset or paging. It reads the server list
 * box, event source, message, event type and the two date boxes, then runs three parameterised SQL
 * Server queries on the same connection string. One query returns raw rows for the grid, one
 * counts rows per hour and event type, and one counts rows per computer and event type. The two
 * count results become JSON in hidden fields, and any exception during a bind appears as a browser
 * alert instead of failing the page.
 */
using Microsoft.CSharp;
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
    public partial class EventLogAnalytics : System.Web.UI.Page
    {
        /// <summary>
        /// On the first request the date boxes default to yesterday through today. The data is
        /// bound before the server list box is filled, so that first query runs with no selected
        /// server and therefore no server filter. Postbacks skip this block and use the values and
        /// list items the controls carry over between requests.
        /// </summary>
        protected void Page_Load(object sender, EventArgs e)
        {
            if (!IsPostBack)
            {
                txtToDate.Text = DateTime.Now.ToString("yyyy-MM-dd");
                txtFromDate.Text = DateTime.Now.AddDays(-1).ToString("yyyy-MM-dd");
                BindData();
                BindServerNameDropDownWithData();
            }
        }

        /// <summary>
        /// Reruns all three queries with whatever the filter controls hold now. The grid's
        /// PageIndex is not reset here.
        /// </summary>
        protected void btnSearch_Click(object sender, EventArgs e)
        {
            BindData();
        }

        /// <summary>
        /// Puts the filters back to their defaults and rebinds. TextBoxMessage is not cleared, so
        /// any text in it still filters the rebound grid and charts.
        /// </summary>
        protected void btnReset_Click(object sender, EventArgs e)
        {
            ListBox_Individual_Server_Select.ClearSelection();
            txtEventSource.Text = string.Empty;
            // Index 0 restores the first list entry; the queries skip the event-type filter only
            // when SelectedValue is empty.
            ddlEventType.SelectedIndex = 0;
            txtToDate.Text = DateTime.Now.ToString("yyyy-MM-dd");
            txtFromDate.Text = DateTime.Now.AddDays(-1).ToString("yyyy-MM-dd");
            BindData();
        }

        /// <summary>
        /// The grid does not keep its rows between requests, so a page change has to set the new
        /// index and rebind, which reruns the queries with the current filter values.
        /// </summary>
        protected void gvEventLogs_PageIndexChanging(object sender, GridViewPageEventArgs e)
        {
            gvEventLogs.PageIndex = e.NewPageIndex;
            BindData();
        }

        /// <summary>
        /// Fills the grid first and then both chart payloads. If a query throws, the steps after it
        /// are skipped. For example, a timeout in the hourly query leaves the grid bound, while
        /// both hidden chart fields keep the values posted back from the previous request.
        /// </summary>
        private void BindData()
        {
            try
            {
                DataTable dtLogs = GetEventLogs();
                gvEventLogs.DataSource = dtLogs;
                gvEventLogs.DataBind();

                DataTable dtChart = GetErrorRecordsCount_ForChartJs();
                BuildChartModel(dtChart);

                DataTable dtServer = GetErrorRecordsCount_ServerLevel_ForChartJs();
                BuildServerChartModel(dtServer);
            }
            catch (Exception ex)
            {
                // Serialising the message turns it into a quoted, escaped JavaScript string
                // literal, so quotes or line breaks in the exception text cannot break the
                // generated alert call. The final true argument has the script manager add the
                // script tags.
                string message = new JavaScriptSerializer().Serialize(ex.Message.ToString());
                string script = string.Format("alert({0});", message);
                ScriptManager.RegisterClientScriptBlock(this.Page, this.Page.GetType(), "", script, true);
            }
        }

        /// <summary>
        /// Binds the list box to active servers: each item's value is the ServerGuid and its text
        /// is the combined name built by GetServerName_data_tbl. Errors use the same alert pattern
        /// as BindData.
        /// </summary>
        private void BindServerNameDropDownWithData()
        {
            try
            {
                DataTable data = GetServerName_data_tbl();
                ListBox_Individual_Server_Select.DataSource = data;
                ListBox_Individual_Server_Select.DataValueField = "ServerGuid";
                ListBox_Individual_Server_Select.DataTextField = "ServerName";
                ListBox_Individual_Server_Select.DataBind();
            }
            catch (Exception ex)
            {
                string message = new JavaScriptSerializer().Serialize(ex.Message.ToString());
                string script = string.Format("alert({0});", message);
                ScriptManager.RegisterClientScriptBlock(this.Page, this.Page.GetType(), "", script, true);
            }
        }

        private DataTable GetEventLogs()
        {
            DataTable dt = new DataTable();
            string strConnString = ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString;

            using (SqlConnection con = new SqlConnection(strConnString))
            {
                using (SqlCommand cmd = con.CreateCommand())
                {
                    // WITH(NOLOCK) reads without taking shared locks, so results may include rows
                    // from uncommitted transactions. Both sides of each date test are cast to
                    // date, which makes the range whole days and inclusive: with From and To set
                    // to the same day, a row at 23:59 that day still matches.
                    cmd.CommandText = @"
                    SELECT TOP 5000
                        E.ServerGuid, EventLogSource, EventType, EventSource,
                        Message, ComputerName, TimeGenerated
                    FROM EventLogMonitoring E WITH(NOLOCK) INNER JOIN 
                    SelectedServers_ToMonitor_EventLog S WITH(NOLOCK) ON E.ServerGuid=S.ServerGuid
                    WHERE 1 = 1 AND S.IsActive = 1 
                        AND (@ServerGuid IS NULL OR S.ServerGuid LIKE @ServerGuidLike)
                        AND (@EventSource IS NULL OR EventSource LIKE @EventSourceLike)
                        AND (@Message IS NULL OR Message LIKE @MessageLike)
                        AND (@EventType IS NULL OR EventType = @EventType)
                        AND (@FromDate IS NULL OR Cast(TimeGenerated as date) >= Cast(@FromDate as date))
                        AND (@ToDate IS NULL OR Cast(TimeGenerated as date)<= Cast(@ToDate as date))
                    ORDER BY TimeGenerated DESC;";

                    // A list box's SelectedValue gives only the first selected item's value, so
                    // several selected servers still filter on one. The GUID is matched with LIKE
                    // and surrounding wildcards, not with equality.
                    string server = ListBox_Individual_Server_Select.SelectedValue;
                    string eventSource = txtEventSource.Text.Trim();
                    string eventType = ddlEventType.SelectedValue;
                    string message = TextBoxMessage.Text.Trim();

                    DateTime tempDate;

                    DateTime? fromDate = null;
                    DateTime? toDate = null;

                    // A box that does not parse as a date leaves its bound null and that side of
                    // the range open. An unparseable From box, for instance, admits every earlier
                    // day up to the To date, subject to the 5000-row cap.
                    if (DateTime.TryParse(txtFromDate.Text.Trim(), out tempDate))
                        fromDate = tempDate;

                    if (DateTime.TryParse(txtToDate.Text.Trim(), out tempDate))
                        toDate = tempDate;

                    // Server Guid
                    cmd.Parameters.AddWithValue("@ServerGuid",
                        string.IsNullOrEmpty(server) ? (object)DBNull.Value : server);
                    // The plain value only feeds the IS NULL test, while the wildcard copy,
                    // '%abc%' for input 'abc', does the matching. Both come from the same
                    // emptiness check, so each pair is always null together or set together.
                    cmd.Parameters.AddWithValue("@ServerGuidLike",
                        string.IsNullOrEmpty(server) ? (object)DBNull.Value : "%" + server + "%");

                    // Event Source
                    cmd.Parameters.AddWithValue("@EventSource",
                        string.IsNullOrEmpty(eventSource) ? (object)DBNull.Value : eventSource);
                    // Event source and message are substring matches, and characters such as % or
                    // _ in the typed text act as LIKE wildcards.
                    cmd.Parameters.AddWithValue("@EventSourceLike",
                        string.IsNullOrEmpty(eventSource) ? (object)DBNull.Value : "%" + eventSource + "%");

                    // Message
                    cmd.Parameters.AddWithValue("@Message",
                        string.IsNullOrEmpty(message) ? (object)DBNull.Value : message);
                    cmd.Parameters.AddWithValue("@MessageLike",
                        string.IsNullOrEmpty(message) ? (object)DBNull.Value : "%" + message + "%");

                    // Event Type
                    cmd.Parameters.AddWithValue("@EventType",
                        string.IsNullOrEmpty(eventType) ? (object)DBNull.Value : eventType);

                    // Casting to object lets ?? fall back to DBNull.Value; AddWithValue needs
                    // DBNull rather than a C# null to send SQL NULL.
                    cmd.Parameters.AddWithValue("@FromDate", (object)fromDate ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@ToDate", (object)toDate ?? DBNull.Value);
                    // 900 seconds, fifteen minutes, before the command gives up with an exception
                    // that BindData turns into an alert.
                    cmd.CommandTimeout = 900;

                    using (SqlDataAdapter da = new SqlDataAdapter(cmd))
                    {
                        da.Fill(dt);
                    }
                }
            }

            return dt;
        }

        /// <summary>
        /// Loads active servers for the list box. The display text joins ServerName, ' (',
        /// DNSHostName and ' )', so server 'web1' on host 'host1' shows as 'web1 (host1 )'. Under
        /// SQL Server's default null handling, a NULL in either column makes the whole text NULL.
        /// </summary>
        private DataTable GetServerName_data_tbl()
        {
            DataTable dt = new DataTable();
            string strConnString = ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString;

            using (SqlConnection con = new SqlConnection(strConnString))
            {
                using (SqlCommand cmd = con.CreateCommand())
                {
                    cmd.CommandText = @"SELECT ServerGuid,ServerName +' (' + DNSHostName +' )' ServerName FROM SelectedServers_ToMonitor_EventLog WITH(NOLOCK) 
                    WHERE IsActive = 1  ORDER BY ServerName ;";

                    cmd.CommandTimeout = 900;

                    using (SqlDataAdapter da = new SqlDataAdapter(cmd))
                    {
                        da.Fill(dt);
                    }
                }
            }

            return dt;
        }

        /// <summary>
        /// Counts events per clock hour and event type for BuildChartModel, using the same filter
        /// parameters as GetEventLogs. DATEADD(hour, DATEDIFF(hour, 0, t), 0) truncates a timestamp
        /// to its hour, so 14:37:12 and 14:05:00 share the 14:00:00 bucket. This query reads
        /// EventLogMonitoring alone, with no join to active servers and no row cap, so its counts
        /// can include rows the grid does not list.
        /// </summary>
        private DataTable GetErrorRecordsCount_ForChartJs()
        {
            DataTable dt = new DataTable();
            string strConnString = ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString;

            using (SqlConnection con = new SqlConnection(strConnString))
            {
                using (SqlCommand cmd = con.CreateCommand())
                {
                    cmd.CommandText = @"
                    SELECT DATEADD(hour, DATEDIFF(hour, 0, E.TimeGenerated), 0) AS TimeGenerated,  EventType, Count(*) _cnt
                    FROM EventLogMonitoring E WITH(NOLOCK)  
                    WHERE 1 = 1  AND (@ServerGuid IS NULL OR  ServerGuid LIKE @ServerGuidLike)
                        AND (@EventSource IS NULL OR EventSource LIKE @EventSourceLike)
                        AND (@Message IS NULL OR Message LIKE @MessageLike)
                        AND (@EventType IS NULL OR EventType = @EventType)
                        AND (@FromDate IS NULL OR Cast(TimeGenerated as date) >= Cast(@FromDate as date))
                        AND (@ToDate IS NULL OR Cast(TimeGenerated as date) <= Cast(@ToDate as date))
                    Group by DATEADD(hour, DATEDIFF(hour, 0, E.TimeGenerated), 0), Eventtype ";

                    // This parameter block is identical in all three query methods; a change to
                    // filter handling has to be made in each one, or the grid and the two charts
                    // will describe different row sets.
                    string server = ListBox_Individual_Server_Select.SelectedValue;
                    string eventSource = txtEventSource.Text.Trim();
                    string eventType = ddlEventType.SelectedValue;
                    string message = TextBoxMessage.Text.Trim();

                    DateTime tempDate;

                    DateTime? fromDate = null;
                    DateTime? toDate = null;

                    if (DateTime.TryParse(txtFromDate.Text.Trim(), out tempDate))
                        fromDate = tempDate;

                    if (DateTime.TryParse(txtToDate.Text.Trim(), out tempDate))
                        toDate = tempDate;

                    // Server Guid
                    cmd.Parameters.AddWithValue("@ServerGuid",
                        string.IsNullOrEmpty(server) ? (object)DBNull.Value : server);
                    cmd.Parameters.AddWithValue("@ServerGuidLike",
                        string.IsNullOrEmpty(server) ? (object)DBNull.Value : "%" + server + "%");

                    // Event Source
                    cmd.Parameters.AddWithValue("@EventSource",
                        string.IsNullOrEmpty(eventSource) ? (object)DBNull.Value : eventSource);
                    cmd.Parameters.AddWithValue("@EventSourceLike",
                        string.IsNullOrEmpty(eventSource) ? (object)DBNull.Value : "%" + eventSource + "%");

                    // Message
                    cmd.Parameters.AddWithValue("@Message",
                        string.IsNullOrEmpty(message) ? (object)DBNull.Value : message);
                    cmd.Parameters.AddWithValue("@MessageLike",
                        string.IsNullOrEmpty(message) ? (object)DBNull.Value : "%" + message + "%");

                    // Event Type
                    cmd.Parameters.AddWithValue("@EventType",
                        string.IsNullOrEmpty(eventType) ? (object)DBNull.Value : eventType);

                    cmd.Parameters.AddWithValue("@FromDate", (object)fromDate ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@ToDate", (object)toDate ?? DBNull.Value);
                    cmd.CommandTimeout = 900;

                    using (SqlDataAdapter da = new SqlDataAdapter(cmd))
                    {
                        da.Fill(dt);
                    }
                }
            }

            return dt;
        }

        /// <summary>
        /// Counts events per ComputerName and event type for BuildServerChartModel, using the same
        /// filters. Filtering still matches on ServerGuid, while grouping uses the ComputerName
        /// stored on each event row.
        /// </summary>
        private DataTable GetErrorRecordsCount_ServerLevel_ForChartJs()
        {
            DataTable dt = new DataTable();
            string strConnString = ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString;

            using (SqlConnection con = new SqlConnection(strConnString))
            {
                using (SqlCommand cmd = con.CreateCommand())
                {
                    // TOP 50 is taken after grouping and the descending sort on _cnt. It limits the
                    // number of server and event-type pairs returned, not the number of servers.
                    cmd.CommandText = @"
                    SELECT top 50 ComputerName,EventType, Count(*) _cnt
                    FROM EventLogMonitoring E WITH(NOLOCK)  
                    WHERE 1 = 1  AND (@ServerGuid IS NULL OR  ServerGuid LIKE @ServerGuidLike)
                        AND (@EventSource IS NULL OR EventSource LIKE @EventSourceLike)
                        AND (@Message IS NULL OR Message LIKE @MessageLike)
                        AND (@EventType IS NULL OR EventType = @EventType)
                        AND (@FromDate IS NULL OR Cast(TimeGenerated as date) >= Cast(@FromDate as date))
                        AND (@ToDate IS NULL OR Cast(TimeGenerated as date) <= Cast(@ToDate as date))
                    Group by ComputerName,EventType  Order by _cnt DESC
                     ";

                    string server = ListBox_Individual_Server_Select.SelectedValue;
                    string eventSource = txtEventSource.Text.Trim();
                    string eventType = ddlEventType.SelectedValue;
                    string message = TextBoxMessage.Text.Trim();

                    DateTime tempDate;

                    DateTime? fromDate = null;
                    DateTime? toDate = null;

                    if (DateTime.TryParse(txtFromDate.Text.Trim(), out tempDate))
                        fromDate = tempDate;

                    if (DateTime.TryParse(txtToDate.Text.Trim(), out tempDate))
                        toDate = tempDate;

                    // Server Guid
                    cmd.Parameters.AddWithValue("@ServerGuid",
                        string.IsNullOrEmpty(server) ? (object)DBNull.Value : server);
                    cmd.Parameters.AddWithValue("@ServerGuidLike",
                        string.IsNullOrEmpty(server) ? (object)DBNull.Value : "%" + server + "%");

                    // Event Source
                    cmd.Parameters.AddWithValue("@EventSource",
                        string.IsNullOrEmpty(eventSource) ? (object)DBNull.Value : eventSource);
                    cmd.Parameters.AddWithValue("@EventSourceLike",
                        string.IsNullOrEmpty(eventSource) ? (object)DBNull.Value : "%" + eventSource + "%");

                    // Message
                    cmd.Parameters.AddWithValue("@Message",
                        string.IsNullOrEmpty(message) ? (object)DBNull.Value : message);
                    cmd.Parameters.AddWithValue("@MessageLike",
                        string.IsNullOrEmpty(message) ? (object)DBNull.Value : "%" + message + "%");

                    // Event Type
                    cmd.Parameters.AddWithValue("@EventType",
                        string.IsNullOrEmpty(eventType) ? (object)DBNull.Value : eventType);

                    cmd.Parameters.AddWithValue("@FromDate", (object)fromDate ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@ToDate", (object)toDate ?? DBNull.Value);
                    cmd.CommandTimeout = 900;

                    using (SqlDataAdapter da = new SqlDataAdapter(cmd))
                    {
                        da.Fill(dt);
                    }
                }
            }

            return dt;
        }

        /// <summary>
        /// Turns the hourly counts into JSON with sorted hour labels and one dataset per known
        /// event type, and stores it in hdnChartJson. An empty or null table clears the field so
        /// that it does not keep the previous request's JSON.
        /// </summary>
        private void BuildChartModel(DataTable dt)
        {
            if (dt == null || dt.Rows.Count == 0)
            {
                hdnChartJson.Value = string.Empty;
                return;
            }

            // Ensure TimeGenerated is DateTime
            if (!dt.Columns["TimeGenerated"].DataType.Equals(typeof(DateTime)))
            {
                foreach (DataRow row in dt.Rows)
                {
                    string s = row["TimeGenerated"] as string;
                    DateTime parsed;
                    if (s != null && !string.IsNullOrEmpty(s) && DateTime.TryParse(s, out parsed))
                        row["TimeGenerated"] = parsed;
                }
            }

            var rows = dt.AsEnumerable();

            // Build grouped data depending on whether "_cnt" column exists
            List<object> grouped;
            // The table from GetErrorRecordsCount_ForChartJs has _cnt, so its rows go through the
            // first branch unchanged. The second branch counts one per raw row and sums per hour
            // and type, so three Error rows in the 09:00 hour become a single entry with Count 3.
            if (dt.Columns.Contains("_cnt"))
            {
                // Hour is formatted as 'yyyy-MM-dd HH:00', which sorts as text in time order. A
                // DBNull EventType becomes an empty string through DBNull's ToString, and a DBNull
                // count becomes 0.
                grouped = rows.Select(r => new
                {
                    Hour = r.Field<DateTime>("TimeGenerated").ToString("yyyy-MM-dd HH:00"),
                    EventType = (r["EventType"] ?? "").ToString(),
                    Count = r["_cnt"] == DBNull.Value ? 0 : Convert.ToInt32(r["_cnt"])
                })
                .Cast<object>()
                .ToList();
            }
            else
            {
                // Fallback: group rows and count occurrences
                grouped = rows.Select(r => new
                {
                    Hour = r.Field<DateTime>("TimeGenerated").ToString("yyyy-MM-dd HH:00"),
                    EventType = (r["EventType"] ?? "").ToString(),
                    Count = 1
                })
                .GroupBy(x => new { x.Hour, x.EventType })
                .Select(g => new
                {
                    Hour = g.Key.Hour,
                    EventType = g.Key.EventType,
                    Count = g.Sum(x => x.Count)
                })
                .Cast<object>()
                .ToList();
            }


            // Labels are the distinct hours that have at least one row, in ascending order. Hours
            // with no events get no label, so the time axis can jump over gaps.
            var labels = grouped
                          .Cast<dynamic>()
                          .Select(g => (string)g.Hour)
                          .Distinct()
                          .OrderBy(h => h)
                          .ToList();

            // Only these four types get a dataset, and in this order. Rows with any other
            // EventType, empty included, still add their hour to the labels but feed no series.
            string[] eventTypes = { "Error", "Warning", "Information", "Critical" };

            // Fills use the hue at 0.3 alpha and borders use the same hue at full opacity, so each
            // type's line and area match.
            Func<string, string> bgColor = t => t == "Error" ? "rgba(217, 83, 79, 0.3)" :
                                             t == "Warning" ? "rgba(240, 173, 78, 0.3)" :
                                             t == "Information" ? "rgba(91, 192, 222, 0.3)" :
                                             t == "Critical" ? "rgba(155, 89, 182, 0.3)" :
                                             "rgba(119, 119, 119, 0.2)";

            Func<string, string> borderColor = t => t == "Error" ? "rgba(217, 83, 79, 1)" :
                                                 t == "Warning" ? "rgba(240, 173, 78, 1)" :
                                                 t == "Information" ? "rgba(91, 192, 222, 1)" :
                                                 t == "Critical" ? "rgba(155, 89, 182, 1)" :
                                                 "rgba(119, 119, 119, 1)";

            // Each data array lines up index by index with labels, and an hour with no row for the
            // type gets 0 because Sum over nothing is 0. With labels [09:00, 10:00] and only an
            // Error count of 4 at 10:00, Error's data is [0, 4]. Datasets whose values are all 0
            // are dropped, so a type absent from the whole range does not appear.
            var datasets = eventTypes.Select(t => new
            {
                label = t,
                data = labels.Select(label =>
                              grouped.Where(g => (string)((dynamic)g).Hour == label && (string)((dynamic)g).EventType == t)
                                     .Sum(g => ((int)((dynamic)g).Count))
                          ).ToArray(),
                backgroundColor = bgColor(t),
                borderColor = borderColor(t),
                borderWidth = 2,
                fill = true,
                tension = 0.2,
                pointRadius = 2
            }).Where(ds => ds.data.Any(v => v > 0)).ToList();

            // The serialiser writes the anonymous types' property names exactly as spelled, so the
            // client sees labels, datasets and keys such as backgroundColor, tension and
            // pointRadius.
            var model = new { labels = labels, datasets = datasets };
            var jss = new JavaScriptSerializer();
            hdnChartJson.Value = jss.Serialize(model);
        }

        /// <summary>
        /// Builds the per-server JSON for hdnServerChartJson from ComputerName, EventType and _cnt
        /// rows: one label per computer and one dataset per event type present. As with the hourly
        /// chart, an empty table clears the field.
        /// </summary>
        private void BuildServerChartModel(DataTable dt)
        {
            if (dt == null || dt.Rows.Count == 0)
            {
                hdnServerChartJson.Value = string.Empty;
                return;
            }

            // Expect columns: ComputerName, EventType, _cnt
            var rows = dt.AsEnumerable();

            // Null columns become empty strings and a null count becomes 0. The query groups by
            // ComputerName and EventType, so each pair occurs at most once. Servers are then
            // labelled in order of their total across types, largest first: Error 10 plus Warning
            // 5 (15) comes before Error 12 alone.
            var grouped = rows.Select(r => new
            {
                ComputerName = (r["ComputerName"] ?? string.Empty).ToString(),
                EventType = (r["EventType"] ?? string.Empty).ToString(),
                Count = r["_cnt"] == DBNull.Value ? 0 : Convert.ToInt32(r["_cnt"])
            }).ToList();

            if (!grouped.Any())
            {
                hdnServerChartJson.Value = string.Empty;
                return;
            }

            // Labels = server names, ordered by total count descending
            var labels = grouped.GroupBy(x => x.ComputerName)
                                .Select(g => new { ComputerName = g.Key, TotalCount = g.Sum(x => x.Count) })
                                .OrderByDescending(x => x.TotalCount)
                                .Select(x => x.ComputerName)
                                .ToList();

            // Find distinct event types from data (maintain a common ordering)
            var eventTypes = grouped.Select(x => x.EventType)
                                    .Where(t => !string.IsNullOrWhiteSpace(t))
                                    .Distinct()
                                    .OrderBy(t => t)
                                    .ToList();

            // Event types are taken from the data, blanks left out, and sorted by name, Critical,
            // Error, Information, Warning, so dataset order follows the names. The colours reuse
            // the hourly chart's hues at 0.6 alpha, with grey for any other type.
            Func<string, string> bgColor = t => t == "Error" ? "rgba(217, 83, 79, 0.6)" :
                                               t == "Warning" ? "rgba(240, 173, 78, 0.6)" :
                                               t == "Information" ? "rgba(91, 192, 222, 0.6)" :
                                               t == "Critical" ? "rgba(155, 89, 182, 0.6)" : "rgba(149, 165, 166, 0.6)";

            Func<string, string> borderColor = t => t == "Error" ? "rgba(217, 83, 79, 1)" :
                                                 t == "Warning" ? "rgba(240, 173, 78, 1)" :
                                                 t == "Information" ? "rgba(91, 192, 222, 1)" :
                                                 t == "Critical" ? "rgba(155, 89, 182, 1)" : "rgba(149, 165, 166, 1)";

            // Each data array follows the server label order, with 0 where a server has no row for
            // that type. Because of the TOP 50 cut in the query, a pair outside the top 50 also
            // shows as 0. Datasets that are all zero are removed.
            var datasets = eventTypes.Select(t => new
            {
                label = t,
                data = labels.Select(server => grouped.Where(g => g.ComputerName == server && g.EventType == t)
                                                      .Sum(g => g.Count)).ToArray(),
                backgroundColor = bgColor(t),
                borderColor = borderColor(t),
                borderWidth = 1
            }).Where(ds => ds.data.Any(v => v > 0)).ToList();

            var model = new { labels = labels, datasets = datasets };
            var jss = new JavaScriptSerializer();
            hdnServerChartJson.Value = jss.Serialize(model);
        }
    }
}
