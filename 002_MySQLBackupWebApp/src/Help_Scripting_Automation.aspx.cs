/*
 * A page class with an empty load handler, so every request renders just its declared markup and
 * the one panel its designer half declares.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.Services;
using System.Web.Script.Serialization;

namespace MySQLBackupWebApp
{
    public partial class Help_Scripting_Automation : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
        }
    }
}
