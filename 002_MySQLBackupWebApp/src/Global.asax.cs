using System;
using System.Web;

namespace MySQLBackupWebApp
{
    /// <summary>
    /// The application: an error that a page does not handle goes into Session["error"], which
    /// CustomError.aspx shows, and the user is sent there.
    /// </summary>
    public class Global : HttpApplication
    {
        protected void Application_Error(object sender, EventArgs e)
        {
            Exception ex = Server.GetLastError();
            if (ex == null)
            {
                return;
            }
            // The page's own exception, not the HttpUnhandledException that wraps it.
            if (ex is HttpUnhandledException && ex.InnerException != null)
            {
                ex = ex.InnerException;
            }
            // Without a session (e.g. a request for a missing file) customErrors sends the user on; an
            // error on the error page itself is left to customErrors too, so that it cannot loop.
            if (Context.Session == null || Request.Path.EndsWith("/CustomError.aspx", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            // CustomError.aspx puts the text into a Label, which does not encode it, and the message can
            // carry what the user typed (request validation), so it is HTML-encoded here.
            Context.Session["error"] = HttpUtility.HtmlEncode(ex.Message);
            Server.ClearError();
            Response.Redirect("~/CustomError.aspx", false);
            Context.ApplicationInstance.CompleteRequest();
        }
    }
}
