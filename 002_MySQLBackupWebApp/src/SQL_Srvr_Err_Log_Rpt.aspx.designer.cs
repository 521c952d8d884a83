namespace MySQLBackupWebApp
{
    public partial class SQL_Srvr_Err_Log_Rpt
    {
        protected global::System.Web.UI.WebControls.Panel Panel_OnPremise_ErrLog;

        protected global::System.Web.UI.WebControls.GridView gvSQLErrGRP;

        protected global::System.Web.UI.WebControls.Panel Panel_Azure_ErrLog;

        protected global::System.Web.UI.WebControls.GridView GridView_Azure_gvSQLErrGRP;
    }
}
