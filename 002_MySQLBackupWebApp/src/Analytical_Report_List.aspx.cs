/*
 * Backs a page whose load event does nothing on the server.
 */
using System;

namespace MySQLBackupWebApp
{
    public partial class Analytical_Report_List : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {

        }
    }
}
