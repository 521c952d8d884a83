<%@ Page Language="C#" AutoEventWireup="true" Inherits="MySQLBackupWebApp.CreatePgAlert" MasterPageFile="~/SiteMaster.Master" Title="PostgreSQL Monitoring" %>
<asp:Content ID="Content1" ContentPlaceHolderID="MainContent" runat="server">
    <h2>PostgreSQL Server Monitoring and Alerts</h2>
    <table>
        <tr><td>Display name</td><td><asp:TextBox ID="txtDisplayName" runat="server" /></td></tr>
        <tr><td>Host</td><td><asp:TextBox ID="txtHostName" runat="server" /></td></tr>
        <tr><td>Port</td><td><asp:TextBox ID="txtPort" runat="server" Text="5432" /></td></tr>
        <tr><td>Database</td><td><asp:TextBox ID="txtDatabase" runat="server" Text="postgres" /></td></tr>
        <tr><td>User</td><td><asp:TextBox ID="txtUserName" runat="server" /></td></tr>
        <tr><td>Password</td><td><asp:TextBox ID="txtPassword" runat="server" TextMode="Password" /></td></tr>
        <tr><td>Use SSL</td><td><asp:CheckBox ID="chkUseSsl" runat="server" /></td></tr>
        <tr><td>Sample every</td><td>
            <asp:DropDownList ID="ddlFrequency" runat="server">
                <asp:ListItem Value="1" Text="1 minute" />
                <asp:ListItem Value="5" Text="5 minutes" />
                <asp:ListItem Value="10" Text="10 minutes" />
                <asp:ListItem Value="15" Text="15 minutes" />
                <asp:ListItem Value="30" Text="30 minutes" />
                <asp:ListItem Value="60" Text="60 minutes" />
            </asp:DropDownList></td></tr>
        <tr><td>CPU above (%)</td><td><asp:TextBox ID="txtCpuPercent" runat="server" Text="85" /> for <asp:TextBox ID="txtCpuMinutes" runat="server" Text="5" /> minutes</td></tr>
        <tr><td>Memory above (%)</td><td><asp:TextBox ID="txtMemPercent" runat="server" Text="85" /></td></tr>
        <tr><td>Disk above (%)</td><td><asp:TextBox ID="txtDiskPercent" runat="server" Text="90" /></td></tr>
        <tr><td>Replication lag (s)</td><td><asp:TextBox ID="txtReplLag" runat="server" Text="60" /></td></tr>
        <tr><td>Deadlocks per minute</td><td><asp:TextBox ID="txtDeadlocks" runat="server" Text="1" /></td></tr>
    </table>
    <asp:Button ID="btnTestConnection" runat="server" Text="Test connection" OnClick="btnTestConnection_Click" />
    <asp:Button ID="btnSave" runat="server" Text="Save" OnClick="btnSave_Click" />
    <br />
    <asp:Label ID="lblStatus" runat="server" />
</asp:Content>
