/*
 * Page class for a form with login fields, a database checklist and a T-SQL box; its load, connect
 * and selection handlers run no code.
 */
using System;
using System.Data.SqlClient;




namespace MySQLBackupWebApp
{
    public partial class ExecTSQL : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {

        }

        protected void ConnectButton_Click(object sender, EventArgs e)
        {
        }

        protected void DatabaseCheckBoxList_SelectedIndexChanged(object sender, EventArgs e)
        {
           
        }


    }//class
}
