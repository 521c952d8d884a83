using System;
using System.Web;

namespace MySQLBackupWebApp
{
    public partial class SiteMaster : System.Web.UI.MasterPage
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            try
            {
                this.LabelLoggedInUserName.Text = String.IsNullOrEmpty(Session["User"].ToString())
                                                          ? ""
                                                          : Session["User"].ToString();
            }
            catch (Exception)
            {
                // This covers a missing User session key, where ToString on null throws.
                // Response.Redirect also ends the request.
                Response.Redirect("Login.aspx");
            }
        }

        protected void LinkButton1_Click(object sender, EventArgs e)
        {
            object user = Session["User"];
            object roles = Session["Roles"];

            // First, we will sign out to clear the authentication cookie and the Session.
            System.Web.Security.FormsAuthentication.SignOut();

            // Abandon the session state for sure.
            Session.Abandon();

            // Clear authentication cookie.
            HttpCookie rFormsCookie = new HttpCookie(System.Web.Security.FormsAuthentication.FormsCookieName, "");
            // A blank cookie with an expiry in the past tells the browser to delete its copy.
            // Session.Abandon alone leaves the session cookie in place.
            rFormsCookie.Expires = DateTime.Now.AddYears(-1);
            Response.Cookies.Add(rFormsCookie);

            // Clear ASP.NET Session cookie.
            HttpCookie rSessionCookie = new HttpCookie(((System.Web.Configuration.SessionStateSection)System.Web.Configuration.WebConfigurationManager.GetSection("system.web/sessionState")).CookieName, "");
            rSessionCookie.Expires = DateTime.Now.AddYears(-1);
            Response.Cookies.Add(rSessionCookie);

            // Finally redirect the user to the Login page.
            System.Web.Security.FormsAuthentication.RedirectToLoginPage();
        }
    }
}
