namespace MySQLBackupWebApp
{
    public partial class DBRestore
    {
        protected global::System.Web.UI.WebControls.MultiView MultiView1;
        protected global::System.Web.UI.WebControls.View ViewRestoreStep01WhereIsSourceServer;
        protected global::System.Web.UI.WebControls.TextBox ServerNametxtbox;
        protected global::System.Web.UI.WebControls.Label UserIDlbl;
        protected global::System.Web.UI.WebControls.TextBox UserIDTextBox;
        protected global::System.Web.UI.WebControls.Label Passwordlbl;
        protected global::System.Web.UI.WebControls.TextBox PasswordTextBox;
        protected global::System.Web.UI.WebControls.Button ButtonClear;
        protected global::System.Web.UI.WebControls.Button ConnectButton;
        protected global::System.Web.UI.WebControls.View ViewRestoreStep1;
        protected global::System.Web.UI.WebControls.RadioButton RadioButton_BackupSetFamily;
        protected global::System.Web.UI.WebControls.RadioButton RadioButton_Browse;
        protected global::System.Web.UI.WebControls.Panel Panel_BackupSet_Options;
        protected global::System.Web.UI.WebControls.Label Label1;
        protected global::System.Web.UI.WebControls.DropDownList DropDownListDB;
        protected global::System.Web.UI.WebControls.MultiView MultiView_SelectBackupSet_fromMSDB_History;
        protected global::System.Web.UI.WebControls.View ViewFullBackupSet;
        protected global::System.Web.UI.WebControls.GridView GridView_BackupSet;
        protected global::System.Web.UI.WebControls.Button ButtonCancel;
        protected global::System.Web.UI.WebControls.Button Button_SelectDiffBackup;
        protected global::System.Web.UI.WebControls.View View_DiffBackupSet;
        protected global::System.Web.UI.WebControls.Label Label_diffBackupCount;
        protected global::System.Web.UI.WebControls.GridView GridViewDiff_backup;
        protected global::System.Web.UI.WebControls.Button Button_GotoFullBackupList;
        protected global::System.Web.UI.WebControls.Button Button_GoToLogBackupList;
        protected global::System.Web.UI.WebControls.View view_LogBackupSet;
        protected global::System.Web.UI.WebControls.GridView GridViewLogBackupSet;
        protected global::System.Web.UI.WebControls.Label Lbl_SelDBName;
        protected global::System.Web.UI.WebControls.Panel Panel_Browse_Options;
        protected global::System.Web.UI.WebControls.Label Label2;
        protected global::System.Web.UI.WebControls.TextBox TextBoxDBName;
        protected global::System.Web.UI.WebControls.Label Label3;
        protected global::MySQLBackupWebApp.Controls.Restore_BrowseBackupfile Restore_BrowseBackupfile;
        protected global::System.Web.UI.WebControls.Button ButtonGoToStep2;
        protected global::System.Web.UI.WebControls.View ViewRestoreStep2;
        protected global::MySQLBackupWebApp.Controls.RestoreSQLServerDataFileLocation RestoreSQLServerDataFileLocation;
        protected global::MySQLBackupWebApp.Controls.RestoreSQLServerLogFileLocation RestoreSQLServerLogFileLocation;
        protected global::System.Web.UI.WebControls.Button ButtonGoToStep1;
        protected global::System.Web.UI.WebControls.Button ButtonGoToStep3;
        protected global::System.Web.UI.WebControls.View ViewRestoreStep3;
        protected global::System.Web.UI.WebControls.CheckBox CheckBoxWithReplace;
        protected global::System.Web.UI.WebControls.CheckBox CheckBoxReplication;
        protected global::System.Web.UI.WebControls.RadioButton RadioButtonRecovery;
        protected global::System.Web.UI.WebControls.RadioButton RadioButtonNoRecovery;
        protected global::System.Web.UI.WebControls.Button ButtonGoToStep2_;
        protected global::System.Web.UI.WebControls.Button ButtonGoToStep4;
        protected global::System.Web.UI.WebControls.View ViewRestoreStep4;
        protected global::System.Web.UI.WebControls.Label LabelView1;
        protected global::System.Web.UI.WebControls.Label LabelView2_3;
        protected global::System.Web.UI.WebControls.Button ButtonCancelRestore;
        protected global::System.Web.UI.WebControls.Button ButtonRestore;
    }
}
