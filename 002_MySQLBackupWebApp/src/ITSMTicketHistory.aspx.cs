/*
 * Shows ITSM ticket history rows from SQL Server in a filterable, paged grid and sends single rows
 * out as incidents through ServiceNowClient. On the first request it runs a stored procedure
 * against the history data, fills the incident state list if the master table is empty, then binds
 * the status dropdown and the grid. The dropdown's selected description is the filter
 * BindGridAsync applies on every later rebind. Row commands either create an incident and write
 * its sys_id, state and number back to the row, or delete the row, and both rebind the grid
 * afterwards. The bulk refresh button reruns the procedure and copies current states for all
 * listed tickets, with errors shown as browser alerts or in the error label.
 */
using System;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Web.UI;
using System.Web.UI.WebControls;
using DomainServerMonitoringSQLiteWinRM_W;

namespace MySQLBackupWebApp
{
    /// <summary>
    /// Each method opens its own short-lived SqlConnection, so no connection state is shared
    /// between methods or requests.
    /// </summary>
    public class ITSMTicketHistory : Page
    {
        /// <summary>
        /// Read once when the type is first used; if the config entry is missing, the lookup
        /// returns null and the type initializer throws, so no page method can run.
        /// </summary>
        private static readonly string ConnectionString =
            ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString;

        /// <summary>
        /// Exact status text, compared without regard to case in gvTickets_RowDataBound, that
        /// enables a row's create button; any other status leaves it disabled.
        /// </summary>
        private const string YetToSubmitStatus = "Yet To Submit at ITSM";

        /// <summary>
        /// Protected fields that the page framework links to the markup controls with matching IDs.
        /// </summary>
        protected Label lblTicketStatusFilter;
        protected DropDownList ddlTicketStatusFilter;
        protected Button btnApplyFilter;
        protected Button btnBulkRefresh;
        protected Label lblInfo;
        protected Label lblError;
        protected GridView gvTickets;

        /// <summary>
        /// Convert.ToBoolean turns a missing Roles entry (null) into false, so such a session takes
        /// the read-only path, gets the notice and returns before anything is bound.
        /// </summary>
        protected async void Page_Load(object sender, EventArgs e)
        {
            if (!EnsureAuthenticated()) { return; }
            if (!Convert.ToBoolean(Session["Roles"]))
            {
                string script = "alert('Notice: You are logged in with Read-Only access. Viewing data is disabled on this page.');";
                ScriptManager.RegisterClientScriptBlock(this.Page, this.Page.GetType(), "", script, true);
                return;
            }

            // Data is loaded only on the first request; postbacks keep the dropdown and grid from
            // view state and rebind through the event handlers.
            if (!IsPostBack)
            {
                lblInfo.Text = string.Empty;
                lblError.Text = string.Empty;

                // That helper catches its own errors and shows them as an alert, so a failed
                // procedure run still lets loading go on to the status list and the grid.
                try { await GetLatestNewTicketsIntoSQLPlannerAsync(); }
                catch (Exception ex)
                {
                    // JavaScriptSerializer emits the message as a quoted string literal, so quotes
                    // or line breaks in it still form a valid alert(...) call.
                    var serializer = new JavaScriptSerializer();
                    var escapedMsg = serializer.Serialize(ex.Message.ToString());
                    var script = $"alert({escapedMsg});";
                    ScriptManager.RegisterClientScriptBlock(this.Page, this.Page.GetType(), "", script, true);
                }

                try
                {
                    // Runs before the dropdown bind so a first-ever load has states to list; it
                    // has no catch of its own, so a failure here skips both binds and reaches the
                    // alert below.
                    await EnsureStatusMasterPopulatedAsync();     // pull & store if empty

                    await BindTicketStatusFilterAsync();          // dropdown uses _Description
                    await BindGridAsync();
                    return;
                }
                catch (Exception ex)
                {
                    var serializer = new JavaScriptSerializer();
                    var escapedMsg = serializer.Serialize(ex.Message.ToString());
                    var script = $"alert({escapedMsg});";
                    ScriptManager.RegisterClientScriptBlock(this.Page, this.Page.GetType(), "", script, true);
                    return;
                }
            }
        }

        /// <summary>
        /// Redirect with endResponse false plus CompleteRequest skips the rest of the pipeline
        /// without aborting the thread, but page events still run, so each caller must return when
        /// this yields false.
        /// </summary>
        protected bool EnsureAuthenticated()
        {
            if (Session["_APP_User_ID"] == null)
            {
                Response.Redirect("~/Login.aspx", false);
                Context.ApplicationInstance.CompleteRequest();
                return false;
            }

            return true; // Continue page load
        }
        /// <summary>
        /// Runs the parameterless stored procedure with a 300-second timeout; exceptions become a
        /// browser alert here and never reach the caller, so callers cannot tell success from
        /// failure.
        /// </summary>
        private async Task GetLatestNewTicketsIntoSQLPlannerAsync()
        {
            try
            {
                using (var conn = new SqlConnection(ConnectionString))
                using (var cmd = new SqlCommand("usp_detect_frm_all_server_create_ITSM_New_tkt", conn))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.CommandTimeout = 300;

                    await conn.OpenAsync();
                    await cmd.ExecuteNonQueryAsync();
                }
            }
            catch (Exception ex)
            {
                var serializer = new JavaScriptSerializer();
                var escapedMsg = serializer.Serialize(ex.Message.ToString());
                var script = $"alert({escapedMsg});";
                ScriptManager.RegisterClientScriptBlock(this.Page, this.Page.GetType(), "", script, true);
                return;
            }
        }

        /// <summary>
        /// Rebinds with the dropdown's current value and keeps the grid's current PageIndex.
        /// </summary>
        protected async void btnApplyFilter_Click(object sender, EventArgs e)
        {
            await BindGridAsync();
        }
        /// <summary>
        /// Uses the description as both text and value, so the grid filter matches Ticket_Status
        /// against description text, not against Ticket_Status_ID.
        /// </summary>
        private async Task BindTicketStatusFilterAsync()
        {
            try
            {
                using (var conn = new SqlConnection(ConnectionString))
                using (var cmd = new SqlCommand(
                    " SELECT _Description FROM vw_get_all_SNOW_Status_master_record ORDER BY Ticket_Status_ID;",
                    conn))
                {
                    await conn.OpenAsync();

                    using (var r = await cmd.ExecuteReaderAsync())
                    {
                        // DataBind replaces the item list, so the All item is inserted only after
                        // it; that item's empty value is what BindGridAsync treats as no filter.
                        ddlTicketStatusFilter.DataSource = r;
                        ddlTicketStatusFilter.DataTextField = "_Description";
                        ddlTicketStatusFilter.DataValueField = "_Description";
                        ddlTicketStatusFilter.DataBind();
                    }
                }

                // Prepend “All” option
                ddlTicketStatusFilter.Items.Insert(
                    0,
                    new ListItem("-- All Status --", "")
                );
            }
            catch(Exception ex)
            {
                var serializer = new JavaScriptSerializer();
                var escapedMsg = serializer.Serialize(ex.Message.ToString());
                var script = $"alert({escapedMsg});";
                ScriptManager.RegisterClientScriptBlock(this.Page, this.Page.GetType(), "", script, true);
                return;
            }
        }

        /// <summary>
        /// PageIndex must be set before rebinding because DataBind renders the page it points to;
        /// the full result is queried again each time.
        /// </summary>
        protected async void gvTickets_PageIndexChanging(object sender, GridViewPageEventArgs e)
        {
            gvTickets.PageIndex = e.NewPageIndex;
            await BindGridAsync();
        }

        private async Task BindGridAsync()
        {
            try
            {
                var dt = new DataTable();
                string selectedStatus = ddlTicketStatusFilter.SelectedValue.Trim();

                using (var conn = new SqlConnection(ConnectionString))
                using (var cmd = new SqlCommand())
                {
                    cmd.Connection = conn;
                    cmd.CommandTimeout = 300;
                    cmd.CommandText = @"
                SELECT ID, ServerName, Alert_Category_Name, Last_Tkt_Create_DateTime, Email_Msg, Ticket_Status,
                       Ticket_ITSM_SysID, Ticket_Last_UpdatedOn, ServerType_SQL_Win, [IncidentID]
                FROM vw_get_ITSM_Tkt_Details_ForUI
                WHERE 1 = 1 ";

                    if (!string.IsNullOrWhiteSpace(selectedStatus))
                    {
                        cmd.CommandText += " AND Ticket_Status = @Ticket_Status ";
                        cmd.Parameters.AddWithValue("@Ticket_Status", selectedStatus);
                    }

                    cmd.CommandText += " ORDER BY Last_Tkt_Create_DateTime DESC;";

                    using (var da = new SqlDataAdapter(cmd))
                    {
                        await conn.OpenAsync();
                        // Fill loads the whole result into memory, and the GridView's built-in
                        // paging shows one page of it.
                        da.Fill(dt);
                    }
                }

                gvTickets.DataSource = dt;
                gvTickets.DataBind();
            }
            catch (Exception ex)
            {
                var serializer = new JavaScriptSerializer();
                var escapedMsg = serializer.Serialize(ex.Message.ToString());
                var script = $"alert({escapedMsg});";
                ScriptManager.RegisterClientScriptBlock(this.Page, this.Page.GetType(), "", script, true);
                return;
            }
        }

        /// <summary>
        /// Caps email text at 500 characters: an 800-character message becomes its first 500
        /// characters plus ' [...]', 506 in all, and null gives an empty string.
        /// </summary>
        protected string GetEmailPreview(object emailObj)
        {
            var txt = (emailObj ?? string.Empty).ToString();
            return txt.Length > 500
                ? txt.Substring(0, 500) + " [...]"
                : txt;
        }

        protected void gvTickets_RowDataBound(object sender, GridViewRowEventArgs e)
        {
            // Runs once per row during DataBind; header, footer and pager rows are skipped because
            // only data rows carry a DataItem.
            if (e.Row.RowType != DataControlRowType.DataRow) return;

            var status = (DataBinder.Eval(e.Row.DataItem, "Ticket_Status") ?? string.Empty)
                         .ToString();

            var btnCreate = e.Row.FindControl("btnCreate") as Button;
            if (btnCreate != null)
            {
                // Because case is ignored, 'yet to submit at itsm' also enables the button; a
                // missing status becomes an empty string and disables it.
                bool isYetToSubmit = string.Equals(
                    status,
                    YetToSubmitStatus,
                    StringComparison.OrdinalIgnoreCase);

                btnCreate.Enabled = isYetToSubmit;      // enable only for correct status
                if (!isYetToSubmit)
                    btnCreate.CssClass += " disabled-btn"; // optional CSS for greyed-out look
            }
        }

        /// <summary>
        /// Session and role are checked again here because returning early from Page_Load does not
        /// stop postback event handlers from running.
        /// </summary>
        protected async void gvTickets_RowCommand(object sender, GridViewCommandEventArgs e)
        {
            if (!EnsureAuthenticated() || !Convert.ToBoolean(Session["Roles"])) { return; }
            try
            {
                // Only the CreateTicket command with a numeric argument does anything; for
                // example, argument '42' creates an incident for history row 42, and any other
                // command is ignored.
                if (e.CommandName == "CreateTicket" &&
                    int.TryParse(e.CommandArgument.ToString(), out int id))
                {
                    // HandleCreateTicketAsync writes its own errors to lblError without
                    // rethrowing, so the grid is rebound either way and shows the row's current
                    // status.
                    await HandleCreateTicketAsync(id);
                    await BindGridAsync();
                }
            }
            catch (Exception ex)
            {
                var serializer = new JavaScriptSerializer();
                var escapedMsg = serializer.Serialize(ex.Message.ToString());
                var script = $"alert({escapedMsg});";
                ScriptManager.RegisterClientScriptBlock(this.Page, this.Page.GetType(), "", script, true);
                return;
            }
        }

        protected async void gvTickets_RowDeleting(object sender, GridViewDeleteEventArgs e)
        {
            if (!EnsureAuthenticated()) { return; }
            // Reads the key from DataKeys at the deleted row's index, which needs ID among the
            // grid's key names, then deletes and rebinds in that order.
            int id = Convert.ToInt32(gvTickets.DataKeys[e.RowIndex].Values["ID"]);

            await DeleteRowAsync(id);
            await BindGridAsync();
        }

        /// <summary>
        /// Checks keywords in order on the trimmed, lower-cased text. For example, 'Closed -
        /// Pending' gives status-closed because closed is tested first, 'Awaiting Info' gives
        /// status-pending because it contains 'waiting', and null gives status-open.
        /// </summary>
        protected string GetStatusCss(object statusObj)
        {
            var status = (statusObj ?? string.Empty).ToString()
                         .Trim()
                         .ToLowerInvariant();

            if (status.Contains("closed") || status.Contains("resolved") || status.Contains("completed"))
                return "status-closed";
            else if (status.Contains("pending") || status.Contains("waiting"))
                return "status-pending";
            else
                return "status-open";        // default / open
        }
        /// <summary>
        /// Reads the row, creates the incident, reads back its state, then stores sys_id, state and
        /// number on the row; a missing row or a blank sys_id stops it early with a message in
        /// lblError.
        /// </summary>
        private async Task HandleCreateTicketAsync(int id)
        {
            try
            {
                string serverName = null;
                string alertCategory = null;
                string emailMsg = null;

                using (var conn = new SqlConnection(ConnectionString))
                using (var cmd = new SqlCommand(@"
                    SELECT TOP 1
                        ServerName,
                        Alert_Category_Name,
                        Email_Msg
                    FROM ITSM_Ticket_Created_History
                    WHERE ID = @ID;", conn))
                {
                    cmd.Parameters.AddWithValue("@ID", id);
                    await conn.OpenAsync();

                    using (SqlDataReader reader = await cmd.ExecuteReaderAsync())
                    {
                        if (await reader.ReadAsync())
                        {
                            serverName = reader["ServerName"].ToString();
                            alertCategory = reader["Alert_Category_Name"].ToString();
                            emailMsg = reader["Email_Msg"].ToString();
                        }
                    }
                }

                // serverName stays null only when no row matched, since a NULL column in a found
                // row yields an empty string from DBNull.ToString() and that row still goes on to
                // create an incident.
                if (serverName == null)
                {
                    lblError.Text = "Row not found for ID=" + id;
                    return;
                }

                using (var snClient = new ServiceNowClient())
                {
                    // For example, category 'Disk Space' and server 'SRV01' give the short
                    // description 'Disk Space - SRV01', and the stored email text becomes the full
                    // description.
                    string shortDesc = $"{alertCategory} - {serverName}";
                    string description = emailMsg;

                    // 1) Create incident with impact "2"
                    string sysId = await snClient.CreateIncidentAsync(shortDesc, description, impact: "2");

                    // A blank sys_id ends the method before the history row is touched, so the row
                    // keeps its previous status and button state.
                    if (string.IsNullOrWhiteSpace(sysId))
                    {
                        lblError.Text = "ServiceNow did not return a sys_id.";
                        return;
                    }

                    // 2) Query its latest State
                    IncidentStatus status = await snClient.GetIncidentStatusAsync(sysId);

                    // 3) Update the history row with both sys_id **and** real state
                    using (var conn = new SqlConnection(ConnectionString))
                    using (var cmd = new SqlCommand(@"
                        UPDATE ITSM_Ticket_Created_History
                        SET Ticket_ITSM_SysID      = @SysId,
                            Ticket_Status          = @Status,
                            Ticket_Last_UpdatedOn  = GETDATE(),
                            IncidentID = @statusNumber
                        WHERE ID = @ID;", conn))
                    {
                        cmd.Parameters.AddWithValue("@SysId", sysId);
                        // A plain null parameter value is not sent to the server, so a missing
                        // state is passed as DBNull and stored as SQL NULL.
                        cmd.Parameters.AddWithValue("@Status", (object)status.State ?? DBNull.Value);
                        cmd.Parameters.AddWithValue("@ID", id);
                        cmd.Parameters.AddWithValue("@statusNumber", status.Number);

                        await conn.OpenAsync();
                        await cmd.ExecuteNonQueryAsync();
                    }

                    lblInfo.Text =
                        $"ServiceNow ticket created. Number: {status.Number}, State: {status.State}";
                    return;
                }
            }
            catch (Exception ex)
            {
                // Database and client errors from any step end up here as text in lblError, and
                // nothing is rethrown to gvTickets_RowCommand.
                lblError.Text = "Error creating ServiceNow ticket: " + ex.Message;
            }
        }

        /// <summary>
        /// Deletes by ID; the affected-row count is not checked, so the success text shows even
        /// when no row had that ID.
        /// </summary>
        private async Task DeleteRowAsync(int id)
        {
            try
            {
                using (var conn = new SqlConnection(ConnectionString))
                using (var cmd = new SqlCommand(@"
                    DELETE FROM ITSM_Ticket_Created_History
                    WHERE ID = @ID;", conn))
                {
                    cmd.Parameters.AddWithValue("@ID", id);

                    await conn.OpenAsync();
                    await cmd.ExecuteNonQueryAsync();
                }

                lblInfo.Text = "Row deleted (ID=" + id + ").";
                return;
            }
            catch (Exception ex)
            {
                lblError.Text = "Error deleting row: " + ex.Message;
                return;
            }
        }
        /// <summary>
        /// Reruns the stored procedure, reads every ID and sys_id pair from the listing view, asks
        /// the client for all states in one call, then updates each matching row's status and
        /// timestamp.
        /// </summary>
        protected async void btnBulkRefresh_Click(object sender, EventArgs e)
        {
            if (!EnsureAuthenticated() || !Convert.ToBoolean(Session["Roles"])) { return; }
            try
            {
                await GetLatestNewTicketsIntoSQLPlannerAsync();
                // The pairs are read fully into memory, so the reader's connection is closed
                // before the remote call starts.
                var rowsToUpdate = new System.Collections.Generic.List<Tuple<int, string>>();
                using (var conn = new SqlConnection(ConnectionString))
                using (var cmd = new SqlCommand(@"
                    SELECT ID, Ticket_ITSM_SysID
                    FROM vw_get_ITSM_tkt_list_with_Status;", conn))
                {
                    await conn.OpenAsync();
                    using (var reader = await cmd.ExecuteReaderAsync())
                    {
                        while (await reader.ReadAsync())
                        {
                            int id = reader.GetInt32(0);
                            string sysId = reader.GetString(1);
                            rowsToUpdate.Add(Tuple.Create(id, sysId));
                        }
                    }
                }
                // With no rows it returns before any remote call and without rebinding the grid.
                if (rowsToUpdate.Count == 0)
                {
                    lblInfo.Text = "No tickets found for bulk status refresh.";
                    return;
                }
                using (var snClient = new ServiceNowClient())
                {
                    var sysIds = new System.Collections.Generic.List<string>();
                    foreach (var row in rowsToUpdate)
                    {
                        // Blank sys_ids are left out of the bulk request; their rows find no entry
                        // in the result and keep their status.
                        if (!string.IsNullOrWhiteSpace(row.Item2))
                            sysIds.Add(row.Item2);
                    }

                    var statusDict = await snClient.GetBulkIncidentStatusAsync(sysIds);

                    using (var conn = new SqlConnection(ConnectionString))
                    {
                        await conn.OpenAsync();
                        // Rows whose sys_id is not in the returned dictionary are skipped. Each
                        // UPDATE commits on its own, so rows updated before an exception keep
                        // their new status.
                        foreach (var row in rowsToUpdate)
                        {
                            if (statusDict.TryGetValue(row.Item2, out var status))
                            {
                                using (var cmd = new SqlCommand(@"
                                UPDATE ITSM_Ticket_Created_History
                                SET Ticket_Status         = @Status,
                                    Ticket_Last_UpdatedOn = GETDATE()
                                WHERE ID = @ID;", conn))
                                {
                                    cmd.Parameters.AddWithValue("@Status", (object)status.State ?? DBNull.Value);
                                    cmd.Parameters.AddWithValue("@ID", row.Item1);
                                    await cmd.ExecuteNonQueryAsync();
                                }
                            }
                        }
                    }
                }
                lblInfo.Text = "ITSM Ticket status refresh completed.";
                await BindGridAsync();
                return;
            }
            catch (Exception ex)
            {
                lblError.Text = "Error during bulk status refresh: " + ex.Message;
                return;
            }
        }
        /// <summary>
        /// Fills ITSM_Status_Master from the client's state definitions only while the table is
        /// empty, so later loads skip the remote call; it has no catch, so failures go to the
        /// caller.
        /// </summary>
        private async Task EnsureStatusMasterPopulatedAsync()
        {
            using (var conn = new SqlConnection(ConnectionString))
            using (var cmd = new SqlCommand(
                "SELECT COUNT(*) FROM ITSM_Status_Master;", conn))
            {
                await conn.OpenAsync();

                // COUNT(*) comes back from SQL Server as int, which is what makes the direct cast
                // work.
                int rows = (int)await cmd.ExecuteScalarAsync();
                if (rows > 0)
                    return;                                // already cached

                // ---------- Fetch from ServiceNow ----------
                using (var snClient = new ServiceNowClient())
                {
                    var states =
                        await snClient.GetIncidentStateDefinitionsAsync();

                    // A null or empty result inserts nothing, so the next first load tries the
                    // fetch again.
                    if (states == null || states.Count == 0)
                        return;                            // nothing to store

                    // ---------- Bulk insert ----------
                    using (var conn2 = new SqlConnection(ConnectionString))
                    {
                        // A second connection is opened while the first is still open. Each
                        // definition's Value becomes Ticket_Status_ID and its Label the
                        // description, with a null label stored as SQL NULL. Inserts run one at a
                        // time, so a failure part-way leaves the table non-empty and later loads
                        // will not fetch again.
                        await conn2.OpenAsync();
                        foreach (var s in states)
                        {
                            using (var cmdInsert = new SqlCommand(@"
                    INSERT INTO ITSM_Status_Master (Ticket_Status_ID, _Description, CreatedDate)
                    VALUES (@Id, @Desc, GETDATE());", conn2))
                            {
                                cmdInsert.Parameters.AddWithValue("@Id", s.Value);
                                cmdInsert.Parameters.AddWithValue("@Desc", (object)s.Label ?? DBNull.Value);
                                await cmdInsert.ExecuteNonQueryAsync();
                            }
                        }
                    }
                }
            }
        }
    }
}
