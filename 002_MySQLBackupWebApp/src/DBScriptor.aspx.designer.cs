namespace MySQLBackupWebApp
{
    public partial class DBScriptor
    {
        protected global::System.Web.UI.WebControls.Label Label2;
        protected global::System.Web.UI.WebControls.TextBox txtbx_JobName;
        protected global::System.Web.UI.WebControls.Label Label3;
        protected global::System.Web.UI.WebControls.TextBox txtbx_JobDescription;
        protected global::System.Web.UI.WebControls.TextBox ServerNametxtbox;
        protected global::System.Web.UI.WebControls.Label UserIDlbl;
        protected global::System.Web.UI.WebControls.TextBox UserIDTextBox;
        protected global::System.Web.UI.WebControls.Label Passwordlbl;
        protected global::System.Web.UI.WebControls.TextBox PasswordTextBox;
        protected global::System.Web.UI.WebControls.Label LabelDefDB;
        protected global::System.Web.UI.WebControls.TextBox TextBoxDefDB;
        protected global::System.Web.UI.WebControls.Button CancelButton;
        protected global::System.Web.UI.WebControls.Button ConnectButton;
        protected global::System.Web.UI.WebControls.Label Label1;
        protected global::System.Web.UI.WebControls.CheckBoxList DatabaseCheckBoxList;
        protected global::System.Web.UI.WebControls.Panel PanelScriptProperties;
        protected global::System.Web.UI.WebControls.Label Label5;
        protected global::System.Web.UI.WebControls.ListBox ListBoxListTablesName;
        protected global::System.Web.UI.WebControls.CheckBox CheckBoxVW;
        protected global::System.Web.UI.WebControls.CheckBox CheckBoxUDF;
        protected global::System.Web.UI.WebControls.CheckBox CheckBoxSP;
        protected global::System.Web.UI.WebControls.CheckBox CheckBoxUserPerm;
        protected global::System.Web.UI.WebControls.CheckBox CheckBoxSchema;
        protected global::System.Web.UI.WebControls.CheckBox CheckBoxData;
        protected global::System.Web.UI.WebControls.CheckBox CheckBoxIncludeIfNotExists;
        protected global::System.Web.UI.WebControls.CheckBox CheckBoxScriptDrops;
        protected global::System.Web.UI.WebControls.CheckBox CheckBoxIndexes;
        protected global::System.Web.UI.WebControls.CheckBox CheckBoxWithDependencies;
        protected global::System.Web.UI.WebControls.Label LabelScriptFileName;
        protected global::System.Web.UI.WebControls.TextBox TextBoxFileName;
        protected global::System.Web.UI.WebControls.Label FileNamePostfix;
        protected global::System.Web.UI.WebControls.CheckBox CheckBoxDelBackupAftrNday;
        protected global::System.Web.UI.WebControls.DropDownList DropDownListNdaysToDelete;
        protected global::System.Web.UI.WebControls.Panel PanelOtherSrvr;
        protected global::System.Web.UI.WebControls.CheckBox CheckBoxExecute_Oth_Srvr;
        protected global::System.Web.UI.WebControls.Label Label9;
        protected global::System.Web.UI.WebControls.TextBox TextBoxOtherServer;
        protected global::System.Web.UI.WebControls.Label Label6;
        protected global::System.Web.UI.WebControls.TextBox TextBoxOtherServerUser;
        protected global::System.Web.UI.WebControls.Label Label7;
        protected global::System.Web.UI.WebControls.TextBox TextBoxOtherServerPwd;
        protected global::System.Web.UI.WebControls.Label Label8;
        protected global::System.Web.UI.WebControls.TextBox TextBoxOtherServerDB;
        protected global::System.Web.UI.WebControls.Label Label4;
        protected global::System.Web.UI.WebControls.TextBox TextBoxEmailAddress;
        protected global::System.Web.UI.WebControls.DropDownList DropDownList_SendEmailCondition;
        protected global::System.Web.UI.WebControls.Button Button2;
        protected global::System.Web.UI.WebControls.Button Button1;
    }
}
