using System;
using System.Configuration;
using System.Data.SqlClient;
using System.Web.Configuration;
using System.Web.Security;

namespace MySQLBackupWebApp
{
    /// <summary>
    /// The login page: checks the user against Application_User as the Settings page stores users
    /// (Pwd = CryptoEngine.Encrypt(password, CryptoEngine.CredentialKey), Is_Deleted = 0), then sets
    /// the session keys the pages read and goes on to the requested page or DashBoard.aspx.
    /// </summary>
    public partial class Login : System.Web.UI.Page
    {
        public const string LoginFailedMessage = "Invalid User Name or Password.";

        protected void Page_Load(object sender, EventArgs e)
        {
            if (!IsPostBack)
            {
                LabelMessage.Text = "";
            }
        }

        protected void ButtonLogin_Click(object sender, EventArgs e)
        {
            string userName = TextBoxUserName.Text;
            bool found = false;
            try
            {
                // The same call and key as Settings.aspx.cs (ButtonCreateUser_Click, ResetUserPassword).
                string pwd = CryptoEngine.Encrypt(TextBoxPassword.Text, CryptoEngine.CredentialKey);
                using (SqlConnection conn = new SqlConnection(ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString))
                using (SqlCommand cmd = new SqlCommand("select [UserID], [UserName], [Is_AdminGroup] from [Application_User] where [UserName] = @UserName and [Pwd] = @Pwd and Is_Deleted = 0", conn))
                {
                    cmd.Parameters.AddWithValue("@UserName", userName);
                    cmd.Parameters.AddWithValue("@Pwd", pwd);
                    conn.Open();
                    using (SqlDataReader dr = cmd.ExecuteReader())
                    {
                        if (dr.Read())
                        {
                            Session["User"] = dr["UserName"].ToString();
                            // Is_AdminGroup: true for Admin, false for Read only (Settings' radio buttons).
                            Session["Roles"] = dr["Is_AdminGroup"] != DBNull.Value && Convert.ToBoolean(dr["Is_AdminGroup"]);
                            Session["_APP_User_ID"] = dr["UserID"].ToString();
                            found = true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogWriter.LogWrite(DateTime.Now + " Login of user " + userName + " failed: " + ex.Message, WebConfigurationManager.AppSettings["LogFilePath"] + "Log_Login.txt");
            }
            if (found)
            {
                // The forms cookie, then the page asked for (ReturnUrl) or DashBoard.aspx (Mono's
                // RedirectFromLoginPage goes to index.aspx whatever defaultUrl says).
                FormsAuthentication.SetAuthCookie(Session["User"].ToString(), false);
                Response.Redirect(Request.QueryString["ReturnUrl"] ?? "DashBoard.aspx");
                return;
            }
            LabelMessage.Text = LoginFailedMessage;
        }
    }
}
