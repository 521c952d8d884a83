/*
 * Code-behind for a page holding one tree view; its load handler does nothing.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace MySQLBackupWebApp
{
    public partial class Analyse_SQL_Srvr_Audit_Dashboard : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {

        }
    }
}
