<%@ Page Language="C#" AutoEventWireup="true" Inherits="MySQLBackupWebApp.DBRestore" MasterPageFile="~/SiteMaster.Master" Title="Restore Database" ViewStateEncryptionMode="Always" %>
<%@ Register Src="~/Controls/Restore_BrowseBackupfile.ascx" TagPrefix="uc" TagName="Restore_BrowseBackupfile" %>
<%@ Register Src="~/Controls/RestoreSQLServerDataFileLocation.ascx" TagPrefix="uc" TagName="RestoreSQLServerDataFileLocation" %>
<%@ Register Src="~/Controls/RestoreSQLServerLogFileLocation.ascx" TagPrefix="uc" TagName="RestoreSQLServerLogFileLocation" %>
<%-- Restore wizard on a SQL Server (SQL authentication): 0 connect, 1 the backup file (browse the server's disk; the
     msdb backup-history option is hidden by the code) and the new database name, 2 data and log folders, 3 options,
     4 summary and Restore (RESTORE FILELISTONLY + RESTORE DATABASE ... WITH MOVE on master). --%>
<asp:Content ID="Content1" ContentPlaceHolderID="MainContent" runat="server">
    <h2>Restore Database</h2>
    <asp:MultiView ID="MultiView1" runat="server" ActiveViewIndex="0">
        <asp:View ID="ViewRestoreStep01WhereIsSourceServer" runat="server">
            <h3>Step 1: SQL Server to restore on</h3>
            <table>
                <tr><td>SQL Server</td><td><asp:TextBox ID="ServerNametxtbox" runat="server" /></td></tr>
                <tr><td><asp:Label ID="UserIDlbl" runat="server" AssociatedControlID="UserIDTextBox" Text="User ID" /></td><td><asp:TextBox ID="UserIDTextBox" runat="server" /></td></tr>
                <tr><td><asp:Label ID="Passwordlbl" runat="server" AssociatedControlID="PasswordTextBox" Text="Password" /></td><td><asp:TextBox ID="PasswordTextBox" runat="server" TextMode="Password" /></td></tr>
            </table>
            <asp:Button ID="ButtonClear" runat="server" Text="Clear" CausesValidation="false" OnClick="ButtonClear_Click" />
            <asp:Button ID="ConnectButton" runat="server" Text="Connect" OnClick="ConnectButton_Click" />
        </asp:View>

        <asp:View ID="ViewRestoreStep1" runat="server">
            <h3>Step 2: Backup file</h3>
            <asp:RadioButton ID="RadioButton_BackupSetFamily" runat="server" GroupName="BackupSource" Text="From backup history (msdb)" AutoPostBack="true" OnCheckedChanged="RadioButton_BackupSetFamily_CheckedChanged" />
            <asp:RadioButton ID="RadioButton_Browse" runat="server" GroupName="BackupSource" Text="Browse for a backup file" AutoPostBack="true" OnCheckedChanged="RadioButton_Browse_CheckedChanged" />

            <asp:Panel ID="Panel_BackupSet_Options" runat="server">
                <asp:Label ID="Label1" runat="server" AssociatedControlID="DropDownListDB" Text="Database" />
                <asp:DropDownList ID="DropDownListDB" runat="server" AutoPostBack="true" OnSelectedIndexChanged="DropDownListDB_SelectedIndexChanged" />
                <asp:MultiView ID="MultiView_SelectBackupSet_fromMSDB_History" runat="server" ActiveViewIndex="0">
                    <asp:View ID="ViewFullBackupSet" runat="server">
                        <asp:GridView ID="GridView_BackupSet" runat="server" AutoGenerateColumns="true" OnRowCommand="GridView_BackupSet_OnRowCommand">
                            <Columns>
                                <asp:TemplateField>
                                    <ItemTemplate><asp:LinkButton ID="LinkButtonSelect" runat="server" Text="Select" CommandName="SelectDBFile" CommandArgument='<%# Eval("BackupFileLocation") %>' /></ItemTemplate>
                                </asp:TemplateField>
                            </Columns>
                        </asp:GridView>
                        <asp:Button ID="ButtonCancel" runat="server" Text="Cancel" OnClick="ButtonCancel_Click" />
                        <asp:Button ID="Button_SelectDiffBackup" runat="server" Text="Differential backups" OnClick="Button_SelectDiffBackup_Click" />
                    </asp:View>
                    <asp:View ID="View_DiffBackupSet" runat="server">
                        <asp:Label ID="Label_diffBackupCount" runat="server" />
                        <asp:GridView ID="GridViewDiff_backup" runat="server" AutoGenerateColumns="true" OnRowCommand="GridView_Diff_BackupSet_OnRowCommand">
                            <Columns>
                                <asp:TemplateField>
                                    <ItemTemplate><asp:LinkButton ID="LinkButtonSelectDiff" runat="server" Text="Select" CommandName="SelectDiffDBFile" CommandArgument='<%# Eval("BackupFileLocation") %>' /></ItemTemplate>
                                </asp:TemplateField>
                            </Columns>
                        </asp:GridView>
                        <asp:Button ID="Button_GotoFullBackupList" runat="server" Text="Full backups" OnClick="Button_GotoFullBackupList_Click" />
                        <asp:Button ID="Button_GoToLogBackupList" runat="server" Text="Log backups" OnClick="Button_GoToLogBackupList_Click" />
                    </asp:View>
                    <asp:View ID="view_LogBackupSet" runat="server">
                        <asp:GridView ID="GridViewLogBackupSet" runat="server" AutoGenerateColumns="true" OnRowCommand="GridView_Log_BackupSet_OnRowCommand">
                            <Columns>
                                <asp:TemplateField>
                                    <ItemTemplate><asp:LinkButton ID="LinkButtonSelectLog" runat="server" Text="Select" CommandName="SelectLogDBFile" CommandArgument='<%# Eval("BackupFileLocation") %>' /></ItemTemplate>
                                </asp:TemplateField>
                            </Columns>
                        </asp:GridView>
                    </asp:View>
                </asp:MultiView>
                <asp:Label ID="Lbl_SelDBName" runat="server" />
            </asp:Panel>

            <asp:Panel ID="Panel_Browse_Options" runat="server">
                <asp:Label ID="Label2" runat="server" AssociatedControlID="TextBoxDBName" Text="New database name" />
                <asp:TextBox ID="TextBoxDBName" runat="server" />
                <br />
                <asp:Label ID="Label3" runat="server" Text="Backup file" />
                <uc:Restore_BrowseBackupfile ID="Restore_BrowseBackupfile" runat="server" />
                <br />
                <asp:Button ID="ButtonGoToStep2" runat="server" Text="Next" OnClick="ButtonGoToStep2_Click" />
            </asp:Panel>
        </asp:View>

        <asp:View ID="ViewRestoreStep2" runat="server">
            <h3>Step 3: Data and log file folders</h3>
            <uc:RestoreSQLServerDataFileLocation ID="RestoreSQLServerDataFileLocation" runat="server" />
            <br />
            <uc:RestoreSQLServerLogFileLocation ID="RestoreSQLServerLogFileLocation" runat="server" />
            <br />
            <asp:Button ID="ButtonGoToStep1" runat="server" Text="Back" OnClick="ButtonGoToStep1_Click" />
            <asp:Button ID="ButtonGoToStep3" runat="server" Text="Next" OnClick="ButtonGoToStep3_Click" />
        </asp:View>

        <asp:View ID="ViewRestoreStep3" runat="server">
            <h3>Step 4: Options</h3>
            <asp:CheckBox ID="CheckBoxWithReplace" runat="server" Text="Overwrite the existing database (WITH REPLACE)" /><br />
            <asp:CheckBox ID="CheckBoxReplication" runat="server" Text="Preserve the replication settings (KEEP_REPLICATION)" /><br />
            <asp:RadioButton ID="RadioButtonRecovery" runat="server" GroupName="Recovery" Text="RESTORE WITH RECOVERY" Checked="true" /><br />
            <asp:RadioButton ID="RadioButtonNoRecovery" runat="server" GroupName="Recovery" Text="RESTORE WITH NORECOVERY" /><br />
            <asp:Button ID="ButtonGoToStep2_" runat="server" Text="Back" OnClick="ButtonGoToStep2_Click1" />
            <asp:Button ID="ButtonGoToStep4" runat="server" Text="Next" OnClick="ButtonGoToStep4_Click" />
        </asp:View>

        <asp:View ID="ViewRestoreStep4" runat="server">
            <h3>Step 5: Summary</h3>
            <asp:Label ID="LabelView1" runat="server" />
            <br />
            <asp:Label ID="LabelView2_3" runat="server" />
            <br />
            <asp:Button ID="ButtonCancelRestore" runat="server" Text="Cancel" OnClick="ButtonCancelRestore_Click" />
            <asp:Button ID="ButtonRestore" runat="server" Text="Restore" OnClick="ButtonRestore_Click" />
        </asp:View>
    </asp:MultiView>
</asp:Content>
