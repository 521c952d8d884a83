/*
 * Shows the error text stored in Session["error"] and appends it to Log_GlobalError.txt under the
 * LogFilePath setting; without that session value the page shows and logs nothing.
 */
using System;
using System.Data.SqlClient;
using System.Web.UI;
using System.Web;
using System.Xml.Serialization;
using System.Web.Configuration;

namespace MySQLBackupWebApp
{
    public partial class CustomError : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            if (Session["error"] != null)
            {
                LabelErr.Text = Session["error"].ToString();

                LogWriter.LogWrite("Global app Level Error has Occured " + Session["error"].ToString(), WebConfigurationManager.AppSettings["LogFilePath"] + "Log_GlobalError.txt");
            }

        }
    }
}
