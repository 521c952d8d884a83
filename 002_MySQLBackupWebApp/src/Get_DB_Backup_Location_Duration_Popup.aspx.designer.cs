namespace MySQLBackupWebApp
{
    public partial class Get_DB_Backup_Location_Duration_Popup
    {
        protected global::System.Web.UI.HtmlControls.HtmlGenericControl SpecificWaitTypeName;

        protected global::System.Web.UI.HtmlControls.HtmlForm form1;

        protected global::System.Web.UI.WebControls.Label Label1;

        protected global::System.Web.UI.WebControls.DropDownList DropDownList_Choose_Server;

        protected global::System.Web.UI.WebControls.Button ButtonExport_Excel;

        protected global::System.Web.UI.WebControls.GridView GridView_BackupLocationDuration;
    }
}
