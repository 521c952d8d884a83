/*
 * Echoes the date and time typed into txtTime back into Label1 in a fixed format.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Data.SqlClient;
using Microsoft.Reporting.WebForms;
using System.Web.Script.Serialization;

namespace MySQLBackupWebApp
{
    public partial class SSRS_Report_Test : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            
        }

        protected void Button1_Click(object sender, EventArgs e)
        {
            // The 24-hour format with three fractional digits turns 9:30 PM into 21:30:00.000;
            // text that cannot be parsed throws a FormatException.
            string dt = Convert.ToDateTime(txtTime.Text).ToString("yyyy-MM-dd HH:mm:ss.fff");
            Label1.Text  = dt.ToString();
        }
    }
}
