/*
 * Loads every alert category row with its Is_Required flag into gvAlertList. On Save, each row's
 * checkbox state is written back in a single transaction and the grid is reloaded. Page_Load locks
 * the grid and Save button for sessions without the role flag. Data is bound only on the first
 * request, so postbacks keep the user's checkbox edits for btnSave_Click to read.
 */
using System;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace MySQLBackupWebApp
{
    /// <summary>
    /// Lets admins toggle Is_Required for each
    /// Alert_Category_Name and save the changes back to
    /// ITSM_AlertList_Tkt_Creation_Required.
    /// </summary>
    public class ITSM_Tkt_Create_Condition_List_Setting : Page
    {
        // ─────────────── CONFIG ───────────────
        private static readonly string ConnectionString =
            ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString;

        // ─────────────── CONTROLS ─────────────
        protected Label lblInfo;
        protected Label lblError;
        protected GridView gvAlertList;
        protected Button btnSave;

        // ─────────────── PAGE LIFECYCLE ──────────

        protected void Page_Load(object sender, EventArgs e)
        {
            // Runs before the IsPostBack check, so the read-only lock applies on postbacks as well
            // as on the first request.
            DisableActionControlsForNonAdmin();
            if (!IsPostBack)
            {
                BindGrid();
            }
        }
        protected void DisableActionControlsForNonAdmin()
        {
            // A missing Roles entry converts to false, so such a session is treated as read-only.
            if (!Convert.ToBoolean(Session["Roles"]))
            {
                // Disable all controls that modify data or perform actions
                btnSave.Enabled = false;                                                                 // The Save button
                btnSave.ToolTip = "Read-Only Access: You do not have permission to perform this action.";
                // Disabling the grid also renders the checkboxes inside it as disabled.
                gvAlertList.Enabled = false;                                                             // The Grid to Save
                gvAlertList.ToolTip = "Read-Only Access: You do not have permission to perform this action.";
            }
        }
        // ─────────────── GRID BINDING ────────────
        private void BindGrid()
        {
            lblInfo.Text = string.Empty;
            lblError.Text = string.Empty;

            var dt = new DataTable();

            try
            {
                using (var conn = new SqlConnection(ConnectionString))
                using (var cmd = new SqlCommand(@"
                    SELECT
                        ID,
                        Is_Required,
                        Source_SQL_Win,
                        Alert_Category_Name,
                        _Description
                    FROM ITSM_AlertList_Tkt_Creation_Required
                    ORDER BY Source_SQL_Win, Alert_Category_Name;", conn))
                using (var da = new SqlDataAdapter(cmd))
                {
                    conn.Open();
                    da.Fill(dt);
                }

                gvAlertList.DataSource = dt;
                gvAlertList.DataBind();
            }
            catch (Exception ex)
            {
                lblError.Text = "Error while loading alert list: " + ex.Message;
            }
        }

        // ─────────────── SAVE BUTTON CLICK ───────
        protected void btnSave_Click(object sender, EventArgs e)
        {
            lblInfo.Text = string.Empty;
            lblError.Text = string.Empty;

            // With no rows, nothing is opened or written.
            if (gvAlertList.Rows.Count == 0)
            {
                lblInfo.Text = "No rows to update.";
                return;
            }

            try
            {
                using (var conn = new SqlConnection(ConnectionString))
                {
                    conn.Open();

                    // Use one transaction for all updates
                    using (SqlTransaction tran = conn.BeginTransaction())
                    using (SqlCommand cmd = new SqlCommand(@"
                        UPDATE ITSM_AlertList_Tkt_Creation_Required
                        SET Is_Required = @IsRequired
                        WHERE ID = @ID;", conn, tran))
                    {
                        // The parameters are typed and created once; each row only changes their
                        // values and reruns the same command inside the transaction.
                        SqlParameter pIsRequired = cmd.Parameters.Add("@IsRequired", SqlDbType.Bit);
                        SqlParameter pId = cmd.Parameters.Add("@ID", SqlDbType.Int);

                        // Iterate over grid rows and update checkbox-based Is_Required values
                        foreach (GridViewRow row in gvAlertList.Rows)
                        {
                            if (row.RowType == DataControlRowType.DataRow)
                            {
                                // The row's ID comes from DataKeys by the row's index, not from a
                                // visible cell.
                                int id = Convert.ToInt32(gvAlertList.DataKeys[row.RowIndex].Value);
                                CheckBox chkIsRequired = row.FindControl("chkIsRequired") as CheckBox;

                                // Rows without the checkbox control are skipped, not set to false.
                                if (chkIsRequired != null)
                                {
                                    pIsRequired.Value = chkIsRequired.Checked;
                                    pId.Value = id;
                                    cmd.ExecuteNonQuery();
                                }
                            }
                        }

                        // Commit runs only after every row is written. An exception before it
                        // leaves the transaction uncommitted, and disposing it rolls back, so none
                        // of the changes are saved.
                        tran.Commit();
                    }
                }

                lblInfo.Text = "Alert configuration saved successfully.";
                BindGrid(); // refresh grid after save
            }
            catch (Exception ex)
            {
                lblError.Text = "Error while saving changes: " + ex.Message;
            }
        }
    }
}
