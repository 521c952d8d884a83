/*
 * A Web Forms page that registers a user. When the register button is clicked and the EULA box is
 * ticked, the form's text fields go to a stored procedure on a licence database, and then a row in
 * the local configuration database is flagged as registered. Both steps run inside one try block,
 * so an error in either is shown in the browser as an alert and the success alert is not written.
 * Page_Load is empty, so all the work happens in the button handler.
 */
using System;
using System.Data.SqlClient;
using Microsoft.SqlServer.Management.Smo;
using System.Security.Cryptography;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Web;
using System.Web.Script.Serialization;
using System.Configuration;
using System.Data;
using System.Web.UI;

namespace MySQLBackupWebApp
{
    public class RegistrationForm : System.Web.UI.Page
    {
        protected System.Web.UI.HtmlControls.HtmlForm form1;
        protected System.Web.UI.WebControls.TextBox txtName;
        protected System.Web.UI.WebControls.TextBox txtEmail;
        protected System.Web.UI.WebControls.TextBox txtCompany;
        protected System.Web.UI.WebControls.TextBox txtPhone;
        protected System.Web.UI.WebControls.TextBox txtCity;
        protected System.Web.UI.WebControls.TextBox txtCountry;
        protected System.Web.UI.WebControls.CheckBox chkEula;
        protected System.Web.UI.WebControls.Button btnRegister;

        protected void Page_Load(object sender, EventArgs e) { }

        protected void btnRegister_Click(object sender, EventArgs e)
        {
            // Nothing reaches either database unless the EULA box is ticked. The alert script is
            // written into the response and the handler returns early.
            if (!chkEula.Checked)
            {
                Response.Write("<script>alert('You must accept the EULA.');</script>");
                return;
            }

            // The licence database connection string is built from the server address held by
            // ExecuteNow plus a fixed catalog, login and password, not from the configuration
            // file.
            string connStr = string.Format("Data Source={0};Initial Catalog={1};User ID={2};Password={3};",
                ExecuteNow.LicenceServerAddress, "db_SQLPlanner_Lic", "lic_user", "<LICENSE_DB_PASSWORD>");

            try
            {
                using (SqlConnection conn = new SqlConnection(connStr))
                {
                    SqlCommand cmd = new SqlCommand("[lic_user].[usp_register_sqlplanner_free]", conn);
                    cmd.CommandType = CommandType.StoredProcedure;

                    // Text box values are passed untrimmed as parameters, so an empty box sends an
                    // empty string rather than DBNull.
                    cmd.Parameters.AddWithValue("@FirstName", txtName.Text);
                    cmd.Parameters.AddWithValue("@City", txtCity.Text);
                    cmd.Parameters.AddWithValue("@EmailID", txtEmail.Text);
                    cmd.Parameters.AddWithValue("@ContactNo", txtPhone.Text);
                    cmd.Parameters.AddWithValue("@CompanyName", txtCompany.Text);
                    cmd.Parameters.AddWithValue("@Country", txtCountry.Text);
                    // Machine name, state and machine ID are fixed values, not form input.
                    cmd.Parameters.AddWithValue("@machinename", "DB_Health_Pro");
                    cmd.Parameters.AddWithValue("@State", "");
                    cmd.Parameters.AddWithValue("@machineID", "");

                    conn.Open();
                    // This runs before UpdateRegistrationStatus, so the local flag is set only
                    // after the procedure returns without an exception. If the local update then
                    // throws, the licence row already exists but the page shows the failure alert.
                    cmd.ExecuteNonQuery();
                   
                    // Update registration flag
                    UpdateRegistrationStatus();

                    Response.Write("<script>alert('Registered successfully!'); window.close();</script>");
                }
            }
            catch (Exception ex)
            {
                // The message is JavaScript-string-encoded so that a quote in it cannot end the
                // alert's string literal.
                Response.Write("<script>alert('Registration failed: " + HttpUtility.JavaScriptStringEncode(ex.Message) + "');</script>");
            }
        }

        /// <summary>
        /// Uses a named connection string from the configuration file. If no row has that parameter
        /// name, the update changes zero rows and nothing reports it.
        /// </summary>
        private void UpdateRegistrationStatus()
        {
            string connStr = ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString;

            using (SqlConnection conn = new SqlConnection(connStr))
            {
                string query = "UPDATE ApplicationConfiguration SET val = 'YES' WHERE ParameterDetails = 'IS_SQLPLANNER_REGISTERED'";

                using (SqlCommand cmd = new SqlCommand(query, conn))
                {
                    conn.Open();
                    cmd.ExecuteNonQuery();
                }
            }
        }
    }
}
