namespace MySQLBackupWebApp
{
    public partial class EventLogServerSelection
    {
        protected global::System.Web.UI.WebControls.CheckBox chkCritical;

        protected global::System.Web.UI.WebControls.CheckBox chkError;

        protected global::System.Web.UI.WebControls.CheckBox chkWarning;

        protected global::System.Web.UI.WebControls.TextBox txtSearchServer;

        protected global::System.Web.UI.WebControls.Button btnSearch;

        protected global::System.Web.UI.WebControls.Button btnReset;

        protected global::System.Web.UI.WebControls.GridView gvServers;
    }
}
