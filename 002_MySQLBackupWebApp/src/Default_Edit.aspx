<%@ Page Language="C#" AutoEventWireup="true" Inherits="MySQLBackupWebApp.Default_Edit" MasterPageFile="~/SiteMaster.Master" Title="Edit Backup Job" %>
<%@ Register Src="~/SQLServerPathBrowser.ascx" TagPrefix="uc" TagName="SQLServerPathBrowser" %>
<%-- Edit a backup job (Session["JobID"], set by DashBoard_Monitored_JobList): Connect loads the server's databases and
     the job's saved settings, the views are those of Default.aspx, Save (Button1 -> RunNowButton_Click) updates the job. --%>
<asp:Content ID="Content1" ContentPlaceHolderID="MainContent" runat="server">
    <h2>Edit Backup Job</h2>
    <table>
        <tr><td><asp:Label ID="Label2" runat="server" Text="Job Name" /></td><td><asp:TextBox ID="txtbx_JobName" runat="server" /></td></tr>
        <tr><td><asp:Label ID="Label3" runat="server" Text="Job Description" /></td><td><asp:TextBox ID="txtbx_JobDescription" runat="server" /></td></tr>
        <tr><td>Server Name</td><td><asp:TextBox ID="ServerNametxtbox" runat="server" /></td></tr>
        <tr><td><asp:Label ID="UserIDlbl" runat="server" Text="User ID" /></td><td><asp:TextBox ID="UserIDTextBox" runat="server" /></td></tr>
        <tr><td><asp:Label ID="Passwordlbl" runat="server" Text="Password" /></td><td><asp:TextBox ID="PasswordTextBox" runat="server" TextMode="Password" /></td></tr>
        <tr><td><asp:Label ID="LabelDefDB" runat="server" Text="Default Database" /></td><td><asp:TextBox ID="TextBoxDefDB" runat="server" /></td></tr>
    </table>
    <asp:HiddenField ID="HiddenFieldAuthenticationType" runat="server" />
    <asp:HiddenField ID="HiddenFieldServerName" runat="server" />
    <asp:HiddenField ID="HiddenFieldUserID" runat="server" />
    <asp:HiddenField ID="HiddenFieldPassword" runat="server" Visible="false" />
    <asp:HiddenField ID="HiddenFieldJobName" runat="server" />
    <asp:HiddenField ID="HiddenFieldJobDescription" runat="server" />
    <asp:HiddenField ID="HiddenFieldSendEmailSelection" runat="server" />
    <asp:HiddenField ID="HiddenFieldRunJobAfterSave_Y_N" runat="server" />
    <asp:HiddenField ID="HiddenFieldJobNewID" runat="server" />
    <asp:HiddenField ID="HiddenField1" runat="server" OnValueChanged="HiddenField1_ValueChanged" />
    <asp:Button ID="CancelButton" runat="server" Text="Cancel" CausesValidation="false" OnClick="ButtonCancel_Click" />
    <asp:Button ID="ConnectButton" runat="server" Text="Connect" OnClick="ConnectButton_Click" />
    <br />
    <asp:Label ID="Label1" runat="server" Text="Databases" />
    <asp:CheckBoxList ID="DatabaseCheckBoxList" runat="server" AutoPostBack="true"
        OnSelectedIndexChanged="DatabaseCheckBoxList_SelectedIndexChanged" OnDataBinding="DatabaseCheckBoxList_DataBinding" />

    <asp:MultiView ID="MultiViewBackup_Restore" runat="server">
        <asp:View ID="ViewBackupSettings" runat="server">
            <h3>Backup settings</h3>
            <asp:RadioButton ID="RadioButton_Full" runat="server" GroupName="BackupType" Text="Full" AutoPostBack="true" OnCheckedChanged="RadioButton_Full_CheckedChanged" />
            <asp:RadioButton ID="RadioButton_Diff" runat="server" GroupName="BackupType" Text="Differential" AutoPostBack="true" OnCheckedChanged="RadioButton_Diff_CheckedChanged" />
            <asp:RadioButton ID="RadioButton_Txn" runat="server" GroupName="BackupType" Text="Transaction Log" AutoPostBack="true" OnCheckedChanged="RadioButton_Txn_CheckedChanged" />
            <br />
            <asp:RadioButton ID="RadioBtnServerDisk" runat="server" GroupName="StorageType" Text="Server Disk" AutoPostBack="true" OnCheckedChanged="RadioBtnServerDisk_CheckedChanged" />
            <asp:RadioButton ID="UNCRadioButton" runat="server" GroupName="StorageType" Text="UNC Path" AutoPostBack="true" OnCheckedChanged="UNCRadioButton_CheckedChanged" />
            <asp:RadioButton ID="RadioButtonURL" runat="server" GroupName="StorageType" Text="URL" AutoPostBack="true" OnCheckedChanged="RadioButtonURL_CheckedChanged" />
            <asp:Panel ID="PanelUrlStorage" runat="server" Visible="false">
                <asp:Label ID="Label18" runat="server" Text="Credential" />
                <asp:DropDownList ID="DropDownList_Cred_Name" runat="server" />
            </asp:Panel>
            <br />
            <asp:ImageButton ID="Image_Storage" runat="server" AlternateText="Storage" />
            <asp:LinkButton ID="LinkButtonPopupMultiDBFile" runat="server" Text="Specify Location for BackupFiles" OnClick="LinkButtonPopupMultiDBFile_Click" />
            <asp:HiddenField ID="SQLPreparedHiddenField" runat="server" />
            <asp:HiddenField ID="HiddenFieldDBName" runat="server" />
            <asp:HiddenField ID="HiddenFieldStorageTypeRadioBtnVal" runat="server" />
            <asp:HiddenField ID="HiddenFieldSrvrDiskPath" runat="server" />
            <asp:HiddenField ID="HiddenFieldUNCPath" runat="server" />
            <asp:HiddenField ID="HiddenFieldCompressOn" runat="server" />
            <asp:HiddenField ID="HiddenFieldCopyOnlyOn" runat="server" />
            <asp:HiddenField ID="HiddenFieldStorageLocationID" runat="server" />
            <asp:HiddenField ID="HiddenFieldBackupType_Ful_Dif_Txn" runat="server" />
            <asp:HiddenField ID="HiddenFieldBackupGUID" runat="server" />
            <br />
            <asp:CheckBox ID="CheckBoxCompress" runat="server" Text="Compress" AutoPostBack="true" OnCheckedChanged="CheckBoxCompress_CheckedChanged" />
            <asp:CheckBox ID="CheckBoxCopyOnly" runat="server" Text="Copy Only" AutoPostBack="true" OnCheckedChanged="CheckBoxCopyOnly_CheckedChanged" />
            <asp:CheckBox ID="CheckBoxContinueOnErr" runat="server" Text="Continue on error" />
            <asp:CheckBox ID="CheckBoxPErformCheckSum" runat="server" Text="Perform checksum" />
            <asp:CheckBox ID="CheckBoxVerify" runat="server" Text="Verify backup" />
            <br />
            <asp:CheckBox ID="CheckBoxDelBackupAftrNday" runat="server" Text="Delete backup files older than (days)" AutoPostBack="true" OnCheckedChanged="CheckBoxDelBackupAftrNday_CheckedChanged" />
            <asp:DropDownList ID="DropDownListNdaysToDelete" runat="server" Enabled="false" />
            <br />
            <asp:CheckBox ID="CheckBoxEncrypt" runat="server" Text="Encrypt backup" AutoPostBack="true" OnCheckedChanged="CheckBoxEncrypt_CheckedChanged" />
            <asp:Label ID="Label5" runat="server" Text="Algorithm" />
            <asp:DropDownList ID="DropDownListAlgorithm" runat="server" Enabled="false">
                <asp:ListItem Text="Select" Value="0" />
                <asp:ListItem Text="AES_128" Value="AES_128" />
                <asp:ListItem Text="AES_192" Value="AES_192" />
                <asp:ListItem Text="AES_256" Value="AES_256" />
                <asp:ListItem Text="TRIPLE_DES_3KEY" Value="TRIPLE_DES_3KEY" />
            </asp:DropDownList>
            <asp:Label ID="Label6" runat="server" Text="Certificate" />
            <asp:DropDownList ID="DropDownListCertificate" runat="server" Enabled="false" />
            <br />
            <asp:Button ID="ButtonGoToRestoreStep2" runat="server" Text="Next" OnClick="ButtonGoToRestoreStep2_Click" />
        </asp:View>

        <asp:View ID="ViewRestoreTestStep" runat="server">
            <h3>Test restore</h3>
            <asp:Label ID="Label8" runat="server" Text="Restore backup file to another server ?" />
            <asp:CheckBox ID="CheckBoxRestoreYesNo" runat="server" AutoPostBack="true" OnCheckedChanged="CheckBoxRestoreYesNo_CheckedChanged" />
            <asp:Panel ID="PanelShowRestoreOption" runat="server" Visible="false">
                <table>
                    <tr><td><asp:Label ID="Label7" runat="server" Text="Shared directory" /></td><td><asp:TextBox ID="TextBoxSharedDir" runat="server" /></td></tr>
                    <tr><td><asp:Label ID="LabelAnotherSrvrName" runat="server" Text="Test server" /></td><td><asp:TextBox ID="TextBoxAnotherSrvrName" runat="server" /></td></tr>
                    <tr><td><asp:Label ID="Label9" runat="server" Text="User ID" /></td><td><asp:TextBox ID="TextBoxAnotherUserID" runat="server" /></td></tr>
                    <tr><td><asp:Label ID="Label10" runat="server" Text="Password" /></td><td><asp:TextBox ID="TextBoxAnotherSrvrPwd" runat="server" /></td></tr>
                </table>
                <asp:Button ID="ButtonCancelRestore_TestSrvr" runat="server" Text="Cancel" />
                <asp:Button ID="ButtonConnectRestore_TestSrvr" runat="server" Text="Connect" OnClick="ButtonConnectRestore_TestSrvr_Click" />
                <asp:Panel ID="PanelRestoreProperty" runat="server" Visible="false">
                    <asp:Label ID="Label11" runat="server" Text="Restore as database" />
                    <asp:TextBox ID="TextBoxRestoreDBName" runat="server" />
                    <br />
                    <asp:Label ID="Label12" runat="server" Text="Drop database if it exists" />
                    <asp:CheckBox ID="CheckBoxDropDB" runat="server" />
                    <br />
                    <asp:Label ID="Label13" runat="server" Text="Restore directory on the test server" />
                    <asp:Panel ID="PanelRestoreSrvr_Dir" runat="server" Visible="false">
                        <uc:SQLServerPathBrowser ID="SQLServerPathBrowserRestoreTest" runat="server" />
                    </asp:Panel>
                    <asp:Label ID="Label15" runat="server" Text="Enable xp_cmdshell" />
                    <asp:CheckBox ID="CheckBox_EnableXP_CmdShell" runat="server" />
                    <br />
                    <asp:Label ID="Label14" runat="server" Text="Run DBCC CHECKDB" />
                    <asp:CheckBox ID="CheckBoxDoCheckDB" runat="server" />
                    <br />
                    <asp:Label ID="Label16" runat="server" Text="Restore" />
                    <asp:RadioButton ID="RadioButtonRestore_With_Recovery" runat="server" GroupName="Recovery" Text="With Recovery" Checked="true" />
                    <asp:RadioButton ID="RadioButtonRestore_With_NoRecovery" runat="server" GroupName="Recovery" Text="With No Recovery" />
                </asp:Panel>
            </asp:Panel>
            <br />
            <asp:Button ID="ButtonGoToBackupProperty" runat="server" Text="Back" OnClick="ButtonGoToBackupProperty_Click" />
            <asp:Button ID="ButtonGoToFinalProperty" runat="server" Text="Next" OnClick="ButtonGoToFinalPropertySaveStep3_Click" />
        </asp:View>

        <asp:View ID="ViewSendEmailProperty" runat="server">
            <h3>E-mail notification</h3>
            <asp:Label ID="Label4" runat="server" Text="E-mail address" />
            <asp:TextBox ID="TextBoxEmailAddress" runat="server" />
            <asp:DropDownList ID="DropDownList_SendEmailCondition" runat="server">
                <asp:ListItem Text="On failure" Value="0" />
                <asp:ListItem Text="On success" Value="1" />
                <asp:ListItem Text="Always" Value="2" />
            </asp:DropDownList>
            <br />
            <asp:Button ID="ButtonCancel" runat="server" Text="Cancel" OnClick="ButtonCancel_Click" />
            <asp:Button ID="Button_RestorePropertyVWPage" runat="server" Text="Back" OnClick="Button_RestorePropertyVWPage_Click" />
            <asp:Button ID="ScheduleButton" runat="server" Text="Schedule" OnClick="ScheduleButton_Click" />
            <asp:Button ID="Button1" runat="server" Text="Save Job" OnClick="RunNowButton_Click" />
            <br />
            <asp:TextBox ID="SQLPreparedTextBox" runat="server" TextMode="MultiLine" Rows="8" Columns="100" ReadOnly="true" Visible="false" />
        </asp:View>
    </asp:MultiView>
</asp:Content>
