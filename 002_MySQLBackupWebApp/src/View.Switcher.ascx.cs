/*
 * Works out whether the request is served in the mobile or desktop view and exposes the current
 * view's name, the other view's name and a URL that switches to it, for the control's markup to
 * use. When the FriendlyUrls switch-view route is not registered, the control hides itself and
 * leaves SwitchUrl unset.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

using Microsoft.AspNet.FriendlyUrls;
using Microsoft.AspNet.FriendlyUrls.Resolvers;

namespace MySQLBackupWebApp
{
    public partial class ViewSwitcher : System.Web.UI.UserControl
    {
        protected string CurrentView { get; private set; }
        protected string AlternateView { get; private set; }
        protected string SwitchUrl { get; private set; }

        protected void Page_Load(object sender, EventArgs e)
        {
            var isMobileView = WebFormsFriendlyUrlResolver.IsMobileView(new HttpContextWrapper(Context));
            
            CurrentView = isMobileView ? "Mobile" : "Desktop";
            AlternateView = isMobileView ? "Desktop" : "Mobile";
            var switchViewRouteName = "AspNet.FriendlyUrls.SwitchView";
            if (System.Web.Routing.RouteTable.Routes[switchViewRouteName] == null)
            {
                Visible = false;
                return;
            }

            var switchUrl = GetRouteUrl(switchViewRouteName, new { newView = AlternateView, enableClientRedirect = true });
            // Appends the current raw URL as ReturnUrl, encoded so that its own query string
            // survives inside this one.
            switchUrl = switchUrl + "?ReturnUrl=" + HttpUtility.UrlEncode(Request.RawUrl);
            SwitchUrl = switchUrl;
        }
    }
}
