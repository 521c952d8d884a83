/*
 * Lets a user create or edit a handover note in the HandoverNotes table and can email a notice
 * when one is saved. On the first request, if Session["Edit_HandOverNote"] is "YES", the stored
 * message for Session["HandOverNote_id"] is loaded into FreeTextBox1. Submit reads the same edit
 * flag again to choose between an update and an insert, runs it in a transaction, and then may
 * send an email, depending on two application settings. Results and errors reach the browser as
 * JavaScript alerts, and Cancel goes back to the listing page.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Net.Http;
using System.Net.Http.Headers;
using Newtonsoft.Json;
using System.Web.UI;
using Newtonsoft.Json.Linq;
using System.Configuration;

namespace MySQLBackupWebApp
{
    public partial class Handover_Notes_Create_Update : System.Web.UI.Page
    {
        /// <summary>
        /// The edit flag is read from Session; a missing key is treated as not editing.
        /// </summary>
        protected void Page_Load(object sender, EventArgs e)
        {

            // Loading only when the request is not a postback keeps a Submit postback from
            // replacing the user's edits with the stored text.
            if (!IsPostBack)
            {
                if (Convert.ToString(Session["Edit_HandOverNote"]) == "YES")
                {
                    // In edit mode Session["HandOverNote_id"] must be set, because ToString on a
                    // missing key throws here, outside BindGridview's try block.
                    BindGridview(Session["HandOverNote_id"].ToString());

                }
            }
        }

        /// <summary>
        /// Despite the grid name, this puts the Msg of one note into FreeTextBox1. If no row
        /// matches, ExecuteScalar returns null and ToString throws; like any other error, that is
        /// caught and shown as an alert.
        /// </summary>
        protected void BindGridview(string id)
        {
            string query = "select Msg from HandoverNotes with(nolock) where id = @id";

            #region REGION - Query' command and adapter
            string strconn = System.Configuration.ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString;

            using (SqlConnection conn = new SqlConnection(strconn))
            {
                if (conn.State == ConnectionState.Closed)
                    conn.Open();

                try
                {
                    // The command must be given the open transaction, because SqlClient rejects a
                    // command on a connection that has a pending transaction unless the command is
                    // enlisted in it.
                    SqlTransaction tran = conn.BeginTransaction();
                    SqlCommand comm2 = new SqlCommand(query, conn, tran);
                    comm2.Parameters.AddWithValue("@id", id);
                    comm2.CommandTimeout = 60;
                    FreeTextBox1.Text = comm2.ExecuteScalar().ToString();
                    tran.Commit();
                }
                catch (Exception ex)
                {
                    // Serializing the message produces a quoted, escaped JavaScript string
                    // literal, so quotes or line breaks in the error text cannot break the alert
                    // call.
                    string script = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(ex.Message.ToString());
                    string str = string.Format("alert({0});", script);
                    ScriptManager.RegisterClientScriptBlock(Page, this.Page.GetType(), "", str, true);
                }

            }
            #endregion
        }


        /// <summary>
        /// Validates the editor text, saves it in a transaction, optionally emails a notice after
        /// the commit, and shows the outcome in a finally block, so exactly one outcome alert is
        /// registered per submit that passes validation.
        /// </summary>
        protected void btnSubmit_Click(object sender, EventArgs e)
        {
            string script = "";
            string str = "";

            // The HTML email body is this opening markup, then the raw note text, then
            // strsendEmail_2's closing div.
            string strsendEmail = "<div class=\"header\"></div> <div class=\"content\"> <hr>  ";
            string strsendEmail_2 = " </div>  ";

            string emailBody = "";

            bool bln_R = false;

            string strSendAlerts_, strMailTo_   = ""; 

            // Both settings are read before validation. The email is sent only when the first is
            // exactly "YES" and the recipient value is longer than 2 characters.
            strSendAlerts_ =  CommonMethods.get_scalar_value_for_application("", "HANDOVER_NOTES_IF_SEND_ALERT_NOTIFICATION", "");
            strMailTo_ = CommonMethods.get_scalar_value_for_application("", "HANDOVER_NOTES_TO_EMAILID", "");

            // The length counts every character of the editor text. For example, "abcd" (4) is
            // rejected and "abcde" (5) is accepted.
            if (FreeTextBox1.Text.ToString().Length <= 4)
            {
                script = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize("Please enter Handover information.");
                str = string.Format("alert({0});", script);

                ScriptManager.RegisterClientScriptBlock(this.Page, this.Page.GetType(), "", str, true);
                // Returning here skips all database work, so no transaction is opened for rejected
                // input.
                return;
            }
            #region REGION - Query' command and adapter
            using (SqlConnection objConn = new SqlConnection(System.Configuration.ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString))
            {
                // objTran is declared outside the try so the catch can roll it back. It stays null
                // if Open or BeginTransaction fails, which the null check in the catch relies on.
                SqlTransaction objTran = null;
                try
                {
                    objConn.Open();
                    objTran = objConn.BeginTransaction();

                    SqlCommand obj_command = null;
                    if (Convert.ToString(Session["Edit_HandOverNote"]) == "YES")
                    {
                        obj_command = new SqlCommand(" update HandoverNotes set Msg =@Msg, ModifyBy=@ModifyBy, ModifyOn= getdate() where id= @id", objConn, objTran);
                        // Session["User"] must be present. Otherwise ToString throws, the catch
                        // rolls back, and an error alert appears instead of the success alert.
                        obj_command.Parameters.AddWithValue("@ModifyBy", Session["User"].ToString());
                        obj_command.Parameters.AddWithValue("@Msg", FreeTextBox1.Text);
                        obj_command.Parameters.AddWithValue("@id", Session["HandOverNote_id"].ToString());
                    }
                    else
                    {
                        obj_command = new SqlCommand("insert into HandoverNotes (Msg,CreatedBy,CreateDate) values(@Msg,@CreatedBy, getdate())", objConn, objTran);
                        obj_command.Parameters.AddWithValue("@Msg", FreeTextBox1.Text);
                        obj_command.Parameters.AddWithValue("@CreatedBy", Session["User"].ToString());
                    }
                   
                    obj_command.CommandTimeout = 60;
                    obj_command.ExecuteNonQuery();
                    // The commit comes before the email step, and bln_R is set only after it, so
                    // the success alert depends on the data being saved and not on the email.
                    objTran.Commit();
                    bln_R = true;


                    strsendEmail = strsendEmail + FreeTextBox1.Text + strsendEmail_2;

                    if (Convert.ToString(Session["Edit_HandOverNote"]) == "YES")
                    {
                        emailBody = "User - " + Session["User"].ToString() + " modified Handover Notes.";
                    }
                    else
                    {
                        emailBody = "User - " + Session["User"].ToString() + " Created Handover Notes.";
                    }

                    //Call the notification method from here. 
                    if (strSendAlerts_ == "YES" && strMailTo_.ToString().Length > 2)
                    {
                        // Email failures are swallowed, so a saved note still gets the success
                        // alert even if the notification fails.
                        try 
                        {
                            SendEmailToClient.SendEmail(strMailTo_.ToString(), emailBody.ToString(), strsendEmail.ToString(), "NO");
                        }
                        catch (Exception errEmail)
                        {
                            
                        }
                    }
                }

                catch (Exception ex)
                {
                    // Clearing bln_R stops the finally block from showing the success alert.
                    // Errors from the rollback itself are ignored so that the original error
                    // message is the one shown.
                    bln_R = false;
                    if (objTran != null)
                    {
                        try
                        {
                            objTran.Rollback();
                        }
                        catch (Exception ex2)
                        {

                        }
                    }

                    script = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize("Error: " + ex.Message);
                    str = string.Format("alert({0});", script);

                    ScriptManager.RegisterClientScriptBlock(this.Page, this.Page.GetType(), "", str, true);

                }
                finally
                {
                    // The finally block runs on both paths. It adds the success alert only when
                    // the commit was reached, then closes the connection, which the using block
                    // would also dispose.
                    if (bln_R == true)
                    {
                        script = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize("Information Saved Successfully.");
                        str = string.Format("alert({0});", script);

                        ScriptManager.RegisterClientScriptBlock(this.Page, this.Page.GetType(), "", str, true);
                    }

                    if (objConn.State == ConnectionState.Open)
                        objConn.Close();
                }

            }
            #endregion
        }

        protected void ButtonCancel_Click(object sender, EventArgs e)
        {
            // Response.Redirect leaves the session edit flag as it is.
            Response.Redirect("Handover_Notes_Listing.aspx");
        }
    }
}
