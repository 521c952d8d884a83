/*
 * Handles the one-time-password step of activating a professional licence, using values an earlier
 * step stored in session. These are the e-mail label text, the expected OTP, the licence id, key
 * and e-mail, and a no-internet flag. Page_Load shows where the OTP was sent, adds a connection
 * warning when needed and seeds a try counter. The submit handler counts attempts and compares the
 * typed OTP with the stored one. On a match, it registers the licence and records the successful
 * OTP through ExecuteNow.
 */
using Newtonsoft.Json;
using System;
using System.Web.UI;

namespace MySQLBackupWebApp
{
    public partial class New_Lic_Validate : System.Web.UI.Page
    {

        protected void Page_Load(object sender, EventArgs e)
        {
            try
            {
                // This runs on every request, before the IsPostBack check; a missing session value
                // throws here, and the catch shows an alert about the entry process.
                Label_OTP_sent_EmailID.Text = Session["Label_OTP_sent_EmailID1"].ToString();
                
                if (!IsPostBack)
                {
                    if (Session["ValidateLicenceTry"] == null)
                    {
                        // The counter is seeded with 1, not 0, and the submit handler adds one
                        // before checking, so the first attempt is counted as 2.
                        Session["ValidateLicenceTry"] = "1";
                    }
                    if (Session["NO_NET_CONNECTION"].ToString() == "NO_INTERNET")
                    {
                        Label_OTP_sent_EmailID.Text = Label_OTP_sent_EmailID.Text + Environment.NewLine +"We were unable to can connect to SQL Planner License Server using your internet setting, Please ensure you can connect to internet or ask for Support with SQL Planner Team. ";
                    }
                }               
            }
            catch (Exception ex) { 
                var   msg = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize("You may have not followed correct process to enter License key ,"+ ex.Message.ToString()+", Contact support.");
            string script = string.Format("alert({0});", msg);
            ScriptManager.RegisterClientScriptBlock(Page, Page.GetType(), "", script, true);
        }

    }
        protected void Button_Submit_Licence_Validate_Click(object sender, EventArgs e)
        {
            string Stat = "";
            try
            {
                // With the counter seeded at 1, the first four submits are numbered 2 to 5, and
                // the fifth reaches 6, which clears the OTP and the counter so a new OTP must be
                // requested.
                int validateLicenceTry = Convert.ToInt32(Session["ValidateLicenceTry"]) + 1;
                if (validateLicenceTry > 5)
                {
                    // After this removal, a further submit finds no stored OTP; its ToString
                    // throws, and the catch shows the incorrect-OTP message.
                    Session.Remove("OTP_FROM_CLOUD_DB_RECEIVED");
                    Session.Remove("ValidateLicenceTry");
                    Label_Lic_confirm_msg.Text = "You have used all 5 tries for this OTP, Please request a new OTP." + System.Environment.NewLine;
                    return;
                }
                Session["ValidateLicenceTry"] = validateLicenceTry;
                // This is an exact, case-sensitive string comparison of the typed text with the
                // stored OTP.
                if (Session["OTP_FROM_CLOUD_DB_RECEIVED"].ToString()== TextBox_OTP.Text.ToString())
                {
                    // The counter is dropped on a match, so a later OTP starts counting from zero
                    // when the session key is missing.
                    Session.Remove("ValidateLicenceTry");

                    Stat=  ExecuteNow.licence_Professional_Validate_Register(Session["TextBox_Lic_ID"].ToString(), Session["TextBoxLicenceKey"].ToString(), Session["TextBox_LicEmail"].ToString());
                    ExecuteNow.upload_lic_OTP_Successfully_upd_in_cloud_database(Session["TextBox_Lic_ID"].ToString(), Session["TextBoxLicenceKey"].ToString(), Session["OTP_FROM_CLOUD_DB_RECEIVED"].ToString());
                    Label_Lic_confirm_msg.Text = (Stat.ToString()) + " , Your SQL Planner Professional edition is activated successfully.";
                    if (Stat == "INVALID KEY") {
                        Label_Lic_confirm_msg.Text = "You Entered incorrect OTP or Licence Keys, Please retry with valid OTP , Licence Key. Please contact to support@helpdesk.example if issue persist.";
                    }
                }
                else
                    {
                        if (validateLicenceTry <= 5)
                        {
                            Label_Lic_confirm_msg.Text = "You Entered incorrect OTP , Please enter valid OTP. You have attempted " + validateLicenceTry.ToString() + " times invalid licence, out of 5 try." + System.Environment.NewLine;                        
                        }
                           
                    }
                

            }
            catch(Exception ex)
            {
                Label_Lic_confirm_msg.Text = "You Entered incorrect OTP , Please enter valid OTP. Or Error found - "+ ex.Message.ToString();
                
                   
            }
        }
    }
}
