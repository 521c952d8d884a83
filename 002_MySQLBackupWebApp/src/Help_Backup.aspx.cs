/*
 * Page class with an empty Page_Load; the page adds no server-side behaviour of its own.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace MySQLBackupWebApp
{
    public partial class Help_Backup : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {

        }
    }
}
