/*
 * Shows one captured query for one server: its statement text; the findings, missing-index DDL and
 * plan hash from its newest stored plan; and its latest runtime counters. It also lets the user
 * download the plan XML. Every request first validates the server and hash query-string values
 * into _serverId and _hashHex, and if either fails, nothing is read from the database. LoadDetails
 * then runs three separate parameterised lookups, each on its own connection, and fills or reveals
 * the matching controls. The download button repeats the validation and streams the plan as an
 * attachment instead of rendering the page.
 */
using System;
using System.Data.SqlClient;
using System.Web;

namespace MySQLBackupWebApp
{
    public class QueryDetail : System.Web.UI.Page
    {
        /// <summary>
        /// Set only by TryReadParams. Both are passed to SQL as parameters and never joined into
        /// the command text.
        /// </summary>
        private long _serverId;
        private string _hashHex;

        protected System.Web.UI.HtmlControls.HtmlForm form1;
        protected System.Web.UI.WebControls.Literal litHash;
        protected System.Web.UI.WebControls.Literal litSql;
        protected System.Web.UI.WebControls.Literal litPlanHash;
        protected System.Web.UI.WebControls.Literal litFindings;
        protected System.Web.UI.WebControls.Label litNoPlan;
        protected System.Web.UI.WebControls.Button btnDownloadPlan;
        protected System.Web.UI.WebControls.Panel pnlMissingIndex;
        protected System.Web.UI.WebControls.Literal litDdl;
        protected System.Web.UI.WebControls.Panel pnlStats;
        protected System.Web.UI.WebControls.Literal litExecCount;
        protected System.Web.UI.WebControls.Literal litWorker;
        protected System.Web.UI.WebControls.Literal litElapsed;
        protected System.Web.UI.WebControls.Literal litReads;
        protected System.Web.UI.WebControls.Literal litAvgWorker;
        protected System.Web.UI.WebControls.Literal litAvgElapsed;
        protected System.Web.UI.WebControls.Literal litAvgReads;
        protected System.Web.UI.WebControls.Label litNoStats;

        /// <summary>
        /// Read again on every use from the SQLPlanner_Compact_DB entry; all four queries on this
        /// page use it through SqlClient.
        /// </summary>
        private static string RepositoryCs
        {
            get { return System.Configuration.ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString; }
        }

        /// <summary>
        /// Parameters are checked on every request, postbacks included. On failure the page shows
        /// the message and stops, leaving the other controls as the markup defines them.
        /// </summary>
        protected void Page_Load(object sender, EventArgs e)
        {
            if (!TryReadParams())
            {
                litHash.Text = "Invalid or missing parameters.";
                return;
            }
            litHash.Text = Server.HtmlEncode(_hashHex);

            // The three tables are queried only on the first request, not on postbacks such as the
            // download click.
            if (!IsPostBack)
            {
                LoadDetails();
            }
        }

        /// <summary>
        /// Returns false at the first value that fails, but any field set before that point stays
        /// set. A missing server value fails because long.TryParse returns false for null.
        /// </summary>
        private bool TryReadParams()
        {
            long sid;
            if (!long.TryParse(Request.QueryString["server"], out sid))
            {
                return false;
            }
            _serverId = sid;

            string h = Request.QueryString["hash"];
            if (string.IsNullOrEmpty(h))
            {
                return false;
            }
            // Surrounding spaces are trimmed first, so " 0x1A2B3C4D5E6F7081 " passes, while 0x1A2B
            // (too short) and 1A2B3C4D5E6F7081AB (no prefix) fail.
            h = h.Trim();
            // Only 0x + 16 hex digits (BINARY(8)) is accepted; anything else is rejected
            // before it ever reaches SQL.
            if (!h.StartsWith("0x", StringComparison.OrdinalIgnoreCase) || h.Length != 18)
            {
                return false;
            }
            // The prefix may be written 0x or 0X, but all 16 characters after it must be hex
            // digits, in either letter case.
            for (int i = 2; i < h.Length; i++)
            {
                if (!Uri.IsHexDigit(h[i]))
                {
                    return false;
                }
            }
            _hashHex = h;
            return true;
        }

        private void LoadDetails()
        {
            // --- Statement text (the query itself) --------------------------------
            string sqlText = null;
            // CONVERT with style 1 turns the 0x-prefixed text into the 8-byte value compared with
            // SqlHash; the same conversion appears in every query on this page.
            using (var conn = new SqlConnection(RepositoryCs))
            using (var cmd = new SqlCommand(
                "SELECT SqlText, IsAdHoc " +
                "FROM dbo.sqlp_wta_SqlText " +
                "WHERE ServerId = @sid AND SqlHash = CONVERT(BINARY(8), @h, 1);", conn))
            {
                cmd.Parameters.AddWithValue("@sid", _serverId);
                cmd.Parameters.AddWithValue("@h", _hashHex);
                conn.Open();
                using (var r = cmd.ExecuteReader())
                {
                    if (r.Read())
                    {
                        // The as cast yields null for a NULL column, which then falls through to
                        // the placeholder text.
                        sqlText = r["SqlText"] as string;
                    }
                }
            }
            litSql.Text = string.IsNullOrEmpty(sqlText)
                ? "(statement text not captured)"
                : Server.HtmlEncode(sqlText);

            // --- Latest captured plan for this hash -------------------------------
            string findings = null;
            string ddl = null;
            bool hasXml = false;
            // TOP 1 with ORDER BY LastSeenUtc DESC picks the most recently seen plan for this
            // hash. HasXml is worked out in SQL, so the plan XML itself is not fetched here;
            // PlanHashHex comes back as 0x followed by 16 hex digits.
            using (var conn = new SqlConnection(RepositoryCs))
            using (var cmd = new SqlCommand(
                "SELECT TOP 1 Findings, MissingIndexDdl, MissingIndexImpact, " +
                "       CONVERT(VARCHAR(18), PlanHash, 1) AS PlanHashHex, " +
                "       CASE WHEN PlanXml IS NULL THEN 0 ELSE 1 END AS HasXml " +
                "FROM dbo.sqlp_wta_QueryPlans " +
                "WHERE ServerId = @sid AND SqlHash = CONVERT(BINARY(8), @h, 1) " +
                "ORDER BY LastSeenUtc DESC;", conn))
            {
                cmd.Parameters.AddWithValue("@sid", _serverId);
                cmd.Parameters.AddWithValue("@h", _hashHex);
                conn.Open();
                using (var r = cmd.ExecuteReader())
                {
                    // With no plan row, findings and ddl stay null and hasXml stays false. The
                    // page then shows the no-findings text, hides the download button and shows
                    // the no-plan label, and litPlanHash keeps its markup value.
                    if (r.Read())
                    {
                        findings = r["Findings"] as string;
                        ddl = r["MissingIndexDdl"] as string;
                        litPlanHash.Text = Server.HtmlEncode(Convert.ToString(r["PlanHashHex"]));
                        hasXml = Convert.ToInt32(r["HasXml"]) == 1;
                    }
                }
            }

            litFindings.Text = RenderBadges(findings);

            if (!string.IsNullOrEmpty(ddl))
            {
                pnlMissingIndex.Visible = true;
                litDdl.Text = Server.HtmlEncode(ddl);
            }

            btnDownloadPlan.Visible = hasXml;
            if (!hasXml)
            {
                litNoPlan.Visible = true;
            }

            // --- Runtime stats ----------------------------------------------------
            using (var conn = new SqlConnection(RepositoryCs))
            using (var cmd = new SqlCommand(
                "SELECT TOP 1 ExecutionCount, TotalWorkerTimeMs, TotalElapsedTimeMs, TotalLogicalReads, IntervalUtc " +
                "FROM dbo.sqlp_wta_QueryStats " +
                "WHERE ServerId = @sid AND SqlHash = CONVERT(BINARY(8), @h, 1) " +
                "ORDER BY IntervalUtc DESC;", conn))
            {
                // Only the row with the newest IntervalUtc is read, so every figure shown comes
                // from that single row.
                cmd.Parameters.AddWithValue("@sid", _serverId);
                cmd.Parameters.AddWithValue("@h", _hashHex);
                conn.Open();
                using (var r = cmd.ExecuteReader())
                {
                    if (r.Read())
                    {
                        // Convert.ToInt64 throws on a NULL column, so all four counters must be
                        // non-null for a stats row to render.
                        long execCount = Convert.ToInt64(r["ExecutionCount"]);
                        long worker = Convert.ToInt64(r["TotalWorkerTimeMs"]);
                        long elapsed = Convert.ToInt64(r["TotalElapsedTimeMs"]);
                        long reads = Convert.ToInt64(r["TotalLogicalReads"]);

                        // Invariant culture uses comma group separators whatever the server's
                        // locale; for example, 1234567 becomes 1,234,567.
                        litExecCount.Text = execCount.ToString("N0", System.Globalization.CultureInfo.InvariantCulture);
                        litWorker.Text = worker.ToString("N0", System.Globalization.CultureInfo.InvariantCulture);
                        litElapsed.Text = elapsed.ToString("N0", System.Globalization.CultureInfo.InvariantCulture);
                        litReads.Text = reads.ToString("N0", System.Globalization.CultureInfo.InvariantCulture);
                        // Each average is a total divided by ExecutionCount in floating point, and
                        // a dash replaces the division when there were no executions. Example:
                        // 1000 ms of worker time over 3 executions gives 333.33, and 1000 reads
                        // over 3 gives 333 with N0.
                        litAvgWorker.Text = execCount > 0
                            ? ((double)worker / execCount).ToString("N2", System.Globalization.CultureInfo.InvariantCulture)
                            : "-";
                        litAvgElapsed.Text = execCount > 0
                            ? ((double)elapsed / execCount).ToString("N2", System.Globalization.CultureInfo.InvariantCulture)
                            : "-";
                        litAvgReads.Text = execCount > 0
                            ? ((double)reads / execCount).ToString("N0", System.Globalization.CultureInfo.InvariantCulture)
                            : "-";
                        pnlStats.Visible = true;
                    }
                    else
                    {
                        litNoStats.Visible = true;
                    }
                }
            }
        }

        /// <summary>
        /// Validation runs again because this handler depends on _serverId and _hashHex. An invalid
        /// parameter, or no stored XML, ends the handler silently and the page renders normally.
        /// </summary>
        protected void btnDownloadPlan_Click(object sender, EventArgs e)
        {
            if (!TryReadParams())
            {
                return;
            }

            string planXml = null;
            using (var conn = new SqlConnection(RepositoryCs))
            using (var cmd = new SqlCommand(
                "SELECT TOP 1 PlanXml " +
                "FROM dbo.sqlp_wta_QueryPlans " +
                "WHERE ServerId = @sid AND SqlHash = CONVERT(BINARY(8), @h, 1) AND PlanXml IS NOT NULL " +
                "ORDER BY LastSeenUtc DESC;", conn))
            {
                // The extra PlanXml IS NOT NULL filter means the file can come from an older plan
                // row than the one summarised on the page, when the newest row has no XML.
                cmd.Parameters.AddWithValue("@sid", _serverId);
                cmd.Parameters.AddWithValue("@h", _hashHex);
                conn.Open();
                object o = cmd.ExecuteScalar();
                // ExecuteScalar gives null when no row matches and DBNull when the value is NULL;
                // both leave planXml null.
                if (o != null && o != DBNull.Value)
                {
                    planXml = Convert.ToString(o);
                }
            }
            if (string.IsNullOrEmpty(planXml))
            {
                return;
            }

            // Example: hash 0x1A2B3C4D5E6F7081 gives plan_1A2B3C4D5E6F7081.sqlplan. Replace is
            // case-sensitive, so an upper-case 0X prefix stays in the name.
            string fileName = "plan_" + _hashHex.Replace("0x", string.Empty) + ".sqlplan";
            // Clear discards any page output already buffered, so the response holds only the XML.
            Response.Clear();
            Response.ContentType = "application/xml";
            Response.AddHeader("Content-Disposition", "attachment; filename=" + fileName);
            Response.ContentEncoding = System.Text.Encoding.UTF8;
            Response.Write(planXml);
            Response.Flush();
            // SuppressContent keeps the page's own markup from being appended after the XML.
            // CompleteRequest then skips the remaining pipeline steps without the thread abort
            // that Response.End raises.
            Response.SuppressContent = true;
            HttpContext.Current.ApplicationInstance.CompleteRequest();
        }

        /// <summary>
        /// Turns a semicolon-separated token list into one label span per token. Blank tokens are
        /// skipped, and unknown tokens are shown as written with label-default. Example:
        /// "MissingIndex:85; Scan;;KeyLookup" gives Missing index (85%) as label-danger, Scan as
        /// label-warning and Key lookup as label-info.
        /// </summary>
        private static string RenderBadges(string tokens)
        {
            if (string.IsNullOrEmpty(tokens))
            {
                return "<span class=\"text-muted\">No findings extracted from the captured plan.</span>";
            }
            var sb = new System.Text.StringBuilder();
            foreach (string raw in tokens.Split(';'))
            {
                string t = raw.Trim();
                if (t.Length == 0) continue;
                string css = "label-default";
                string text = t;
                if (t.StartsWith("MissingIndex", StringComparison.OrdinalIgnoreCase))
                {
                    css = "label-danger";
                    // Token is "MissingIndex:NN" (impact %) or bare "MissingIndex".
                    int colon = t.IndexOf(':');
                    // Everything after the first colon is copied verbatim, so "MissingIndex:"
                    // renders as Missing index (%).
                    text = colon > 0 ? "Missing index (" + t.Substring(colon + 1) + "%)" : "Missing index";
                }
                else if (t.Equals("ImplicitConversion", StringComparison.OrdinalIgnoreCase))
                {
                    css = "label-warning";
                    text = "Implicit conversion";
                }
                else if (t.Equals("KeyLookup", StringComparison.OrdinalIgnoreCase))
                {
                    css = "label-info";
                    text = "Key lookup";
                }
                else if (t.Equals("Scan", StringComparison.OrdinalIgnoreCase))
                {
                    css = "label-warning";
                    text = "Scan";
                }
                else if (t.Equals("Spill", StringComparison.OrdinalIgnoreCase))
                {
                    css = "label-danger";
                    text = "tempdb spill";
                }
                // Only the display text is HTML-encoded; the CSS class always comes from the fixed
                // set of literals chosen above.
                sb.Append("<span class=\"label ").Append(css).Append("\" style=\"margin-right:6px;font-size:90%;\">")
                  .Append(HttpUtility.HtmlEncode(text))
                  .Append("</span>");
            }
            return sb.ToString();
        }
    }
}
