/*
 * Page class with an empty load handler, adding no server-side behavior.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace MySQLBackupWebApp
{
    public class Menu : Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {

        }
    }
}
