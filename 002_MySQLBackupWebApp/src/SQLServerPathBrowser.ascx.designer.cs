namespace MySQLBackupWebApp
{
    public partial class SQLServerPathBrowser
    {
        protected global::System.Web.UI.WebControls.TextBox TextBoxSelPath;
        protected global::System.Web.UI.WebControls.Button Button1;
        protected global::System.Web.UI.WebControls.Label Labelserver;
        protected global::System.Web.UI.WebControls.Label LabelUID;
        protected global::System.Web.UI.WebControls.Label LabelPWD;
        protected global::System.Web.UI.UpdatePanel updatePanel1;
        protected global::System.Web.UI.WebControls.TreeView tvwItems;
        protected global::System.Web.UI.WebControls.Button ButtonSavePath;
    }
}
