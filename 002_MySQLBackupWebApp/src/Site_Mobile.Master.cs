/*
 * Shows the signed-in user's name from Session and, when the link button is clicked, logs the user
 * out by ending forms authentication, abandoning the session, expiring the forms and session
 * cookies, and redirecting to the login page.
 */
using System;
using System.Configuration;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;

namespace MySQLBackupWebApp
{
    public partial class Site_Mobile : System.Web.UI.MasterPage
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            try
            {
                
                // A missing Session["User"] makes ToString throw, and the catch sends the browser
                // to Login.aspx; an empty value just leaves the label empty.
                this.LabelLoggedInUserName.Text = String.IsNullOrEmpty(Session["User"].ToString())
                                                          ? ""
                                                          : Session["User"].ToString();
            }
            catch (Exception)
            {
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
            // The empty cookie with an expiry a year in the past replaces the browser's copy and
            // makes the browser discard it.
            rFormsCookie.Expires = DateTime.Now.AddYears(-1);
            Response.Cookies.Add(rFormsCookie);

            // Clear ASP.NET Session cookie.
            HttpCookie rSessionCookie = new HttpCookie(((System.Web.Configuration.SessionStateSection)System.Web.Configuration.WebConfigurationManager.GetSection("system.web/sessionState")).CookieName, "");
            // The session cookie name is read from the sessionState configuration section, so a
            // configured custom name is expired too.
            rSessionCookie.Expires = DateTime.Now.AddYears(-1);
            Response.Cookies.Add(rSessionCookie);

            // Finally redirect the user to the Login page.
            System.Web.Security.FormsAuthentication.RedirectToLoginPage();
        }
    }
}
