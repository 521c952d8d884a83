namespace MySQLBackupWebApp
{
    public partial class IndexDefragAnalyzer
    {
        protected global::System.Web.UI.WebControls.Panel Panel_Index_Filter;
        protected global::System.Web.UI.WebControls.ListBox ListBoxListDBName;
        protected global::System.Web.UI.WebControls.TextBox TextBoxIndexNameLike;
        protected global::System.Web.UI.WebControls.TextBox TextBoxMinIndexSize;
        protected global::System.Web.UI.WebControls.TextBox TextBoxFragmentation;
        protected global::System.Web.UI.WebControls.RadioButton RadioButton_top250;
        protected global::System.Web.UI.WebControls.RadioButton RadioButton_top500;
        protected global::System.Web.UI.WebControls.RadioButton RadioButton_top1000;
        protected global::System.Web.UI.WebControls.Button ButtonConnect;
        protected global::System.Web.UI.WebControls.TextBox TextBoxServer;
        protected global::System.Web.UI.WebControls.TextBox TextBoxUser;
        protected global::System.Web.UI.WebControls.TextBox TextBoxPwd;
        protected global::System.Web.UI.WebControls.ImageButton ImageButtonIndexFilter;
        protected global::System.Web.UI.WebControls.GridView GridViewIndexAnalyze;
        protected global::System.Web.UI.WebControls.Panel Panel_Defrag_Cmd_Option;
        protected global::System.Web.UI.WebControls.Label Label3;
        protected global::System.Web.UI.WebControls.RadioButton RadioButton_ReBuild;
        protected global::System.Web.UI.WebControls.RadioButton RadioButton_ReOrganise;
        protected global::System.Web.UI.WebControls.Label Label1;
        protected global::System.Web.UI.WebControls.DropDownList DropDownList_Fill_factor;
        protected global::System.Web.UI.WebControls.Label Label2;
        protected global::System.Web.UI.WebControls.RadioButton RadioButton_sort_tempdb_on;
        protected global::System.Web.UI.WebControls.RadioButton RadioButton_sort_tempdb_off;
        protected global::System.Web.UI.WebControls.Panel PanelOperaion_Cmd;
        protected global::System.Web.UI.WebControls.Button Button_Defrag_Cmd_Option;
        protected global::System.Web.UI.WebControls.Button ButtonDefragNow;
    }
}
