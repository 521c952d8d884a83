<%@ Page Language="C#" AutoEventWireup="true" Inherits="MySQLBackupWebApp.Servers_Create_Alert" MasterPageFile="~/SiteMaster.Master" Title="Windows Server Alert Settings" %>
<asp:Content ID="Content1" ContentPlaceHolderID="MainContent" runat="server">
    <h2>Windows Server Alert Settings</h2>
    Server<br />
    <asp:ListBox ID="ListBox_Individual_Server_Alerts" runat="server" Rows="10" AutoPostBack="true"
        OnSelectedIndexChanged="ListBox_Individual_Server_Alerts_SelectedIndexChanged" />
    <asp:Panel ID="Pane_alert_setting" runat="server">
        <table>
            <tr>
                <td><asp:CheckBox ID="CheckBoxCPUCheck" runat="server" /> <asp:Label ID="LabelCPU" runat="server" Text="CPU usage above" /></td>
                <td><asp:ListBox ID="ListBox_CPUUsagePercent" runat="server" Rows="1" /> <asp:Label ID="Label5" runat="server" Text="% for" /></td>
                <td><asp:ListBox ID="ListBox_CPUUsageMinute" runat="server" Rows="1" /> <asp:Label ID="Label6" runat="server" Text="minutes" /></td>
            </tr>
            <tr>
                <td><asp:CheckBox ID="CheckBoxMemoryCheck" runat="server" /> <asp:Label ID="Label1" runat="server" Text="Memory usage above" /></td>
                <td><asp:ListBox ID="ListBox_MemoryUsagePercent" runat="server" Rows="1" /> <asp:Label ID="Label4" runat="server" Text="% for" /></td>
                <td><asp:ListBox ID="ListBox_Memory_UsageMinutes" runat="server" Rows="1" /> <asp:Label ID="Label2" runat="server" Text="minutes" /></td>
            </tr>
            <tr>
                <td><asp:CheckBox ID="CheckBoxStorageCheck" runat="server" /> <asp:Label ID="Label3" runat="server" Text="Disk free below" /></td>
                <td><asp:ListBox ID="ListBox_FreeStorage" runat="server" Rows="1" /> <asp:Label ID="Label7" runat="server" Text="% or" /></td>
                <td><asp:ListBox ID="ListBox_DiskFreeByGB" runat="server" Rows="1" /> <asp:Label ID="Label8" runat="server" Text="GB" /></td>
            </tr>
            <tr>
                <td colspan="3"><asp:CheckBox ID="CheckBox_ServerDown" runat="server" /> <asp:Label ID="Label9" runat="server" Text="Server down" /></td>
            </tr>
            <tr>
                <td colspan="3"><asp:CheckBox ID="CheckBox_ServiceNotRunning" runat="server" /> <asp:Label ID="Label10" runat="server" Text="Windows service not running" />
                    <asp:Button ID="ButtonOpenServiceConfig" runat="server" Text="Configure services" OnClick="ButtonOpenServiceConfig_Click" /></td>
            </tr>
            <tr>
                <td colspan="3"><asp:CheckBox ID="CheckBox_IIS_Req" runat="server" /> <asp:Label ID="Label11" runat="server" Text="IIS application pool / site down" />
                    <asp:Button ID="ButtonOpenIISConfig" runat="server" Text="Configure IIS" OnClick="ButtonOpenIISConfig_Click" /></td>
            </tr>
        </table>
        <asp:Button ID="ButtonSaveAlerts" runat="server" Text="Save" OnClick="ButtonSaveAlerts_Click" />
    </asp:Panel>
</asp:Content>
