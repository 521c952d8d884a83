<%@ Page Language="C#" AutoEventWireup="true" Inherits="MySQLBackupWebApp.SqlLoginSetup" MasterPageFile="~/SiteMaster.Master" Title="SQL Login Setup" %>
<%-- Least-privilege login for monitoring: Generate writes the script for a Windows login into txtScript; Execute runs the
     (edited) script on the target server's master with the SQL login typed here. The chkCore* boxes are read by no code:
     the core grants are always in the script. --%>
<asp:Content ID="Content1" ContentPlaceHolderID="MainContent" runat="server">
    <h2>SQL Login Setup</h2>
    <table>
        <tr><td>Windows login (DOMAIN\User)</td><td><asp:TextBox ID="txtWindowsUser" runat="server" /></td></tr>
        <tr>
            <td>Core permissions</td>
            <td>
                <asp:CheckBox ID="chkCoreCreateLogin" runat="server" Text="Create login" Checked="true" Enabled="false" /><br />
                <asp:CheckBox ID="chkCoreExtendedEvents" runat="server" Text="Extended Events" Checked="true" Enabled="false" /><br />
                <asp:CheckBox ID="chkCoreReadState" runat="server" Text="View server state" Checked="true" Enabled="false" /><br />
                <asp:CheckBox ID="chkCoreReadAgent" runat="server" Text="Read SQL Agent (msdb)" Checked="true" Enabled="false" /><br />
                <asp:CheckBox ID="chkCoreReadLog" runat="server" Text="Read error log" Checked="true" Enabled="false" /><br />
                <asp:CheckBox ID="chkCoreReadBackup" runat="server" Text="Read backup history" Checked="true" Enabled="false" /><br />
                <asp:CheckBox ID="chkCoreReadConfig" runat="server" Text="View definitions" Checked="true" Enabled="false" />
            </td>
        </tr>
        <tr>
            <td>Optional</td>
            <td>
                <asp:CheckBox ID="chkBackupPermission" runat="server" Text="Backup operator (msdb db_backupoperator)" /><br />
                <asp:CheckBox ID="chkAuditPermission" runat="server" Text="Audit (CONTROL SERVER)" />
            </td>
        </tr>
    </table>
    <asp:Button ID="btnGenerateScript" runat="server" Text="Generate Script" OnClick="btnGenerateScript_Click" />
    <asp:Button ID="btnClearScript" runat="server" Text="Clear" OnClick="btnClearScript_Click" />
    <br />
    <asp:TextBox ID="txtScript" runat="server" TextMode="MultiLine" Rows="20" Columns="100" />
    <h3>Run on SQL Server</h3>
    <table>
        <tr><td>SQL Server</td><td><asp:TextBox ID="txtServerName" runat="server" /></td></tr>
        <tr><td>User ID</td><td><asp:TextBox ID="txtUserId" runat="server" /></td></tr>
        <tr><td>Password</td><td><asp:TextBox ID="txtPassword" runat="server" TextMode="Password" /></td></tr>
    </table>
    <asp:Button ID="btnExecuteScript" runat="server" Text="Execute" OnClick="btnExecuteScript_Click" />
    <asp:Label ID="lblStatus" runat="server" />
</asp:Content>
