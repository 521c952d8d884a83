// Stand-in for Microsoft.AspNet.FriendlyUrls (the Friendly URLs library is not served here). A plain
// stand-in with no mobile detection and no routes: IsMobileView is always false, and nothing
// registers the "AspNet.FriendlyUrls.SwitchView" route, so View.Switcher hides itself as its own
// code does when that route is absent. Only what the project's code uses is here.
using System.Web;

namespace Microsoft.AspNet.FriendlyUrls
{
    /// <summary>
    /// Present so that <c>using Microsoft.AspNet.FriendlyUrls;</c> (View.Switcher.ascx.cs,
    /// Default_Edit.aspx.cs) resolves; the code uses none of its members, so it has none.
    /// </summary>
    public static class FriendlyUrl
    {
    }
}

namespace Microsoft.AspNet.FriendlyUrls.Resolvers
{
    public class WebFormsFriendlyUrlResolver
    {
        /// <summary>No device detection here: every request gets the desktop view.</summary>
        public static bool IsMobileView(HttpContextBase httpContext)
        {
            return false;
        }
    }
}
