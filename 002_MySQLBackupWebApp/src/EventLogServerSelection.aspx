<%@ Page Language="C#" AutoEventWireup="true" Inherits="MySQLBackupWebApp.EventLogServerSelection" MasterPageFile="~/SiteMaster.Master" Title="Event Log Servers" %>
<asp:Content ID="Content1" ContentPlaceHolderID="MainContent" runat="server">
    <h2>Servers for Event Log Monitoring</h2>
    Levels collected:
    <asp:CheckBox ID="chkCritical" runat="server" Text="Critical" Checked="true" Enabled="false" />
    <asp:CheckBox ID="chkError" runat="server" Text="Error" Checked="true" Enabled="false" />
    <asp:CheckBox ID="chkWarning" runat="server" Text="Warning and Information" AutoPostBack="true" OnCheckedChanged="chkWarning_CheckedChanged" />
    <br />
    Server
    <asp:TextBox ID="txtSearchServer" runat="server" />
    <asp:Button ID="btnSearch" runat="server" Text="Search" OnClick="btnSearch_Click" />
    <asp:Button ID="btnReset" runat="server" Text="Reset" OnClick="btnReset_Click" />
    <asp:GridView ID="gvServers" runat="server" AutoGenerateColumns="false" AllowPaging="true" PageSize="25"
        DataKeyNames="ServerGuid,Name,DNSHostName,IPAddress"
        OnPageIndexChanging="gvServers_PageIndexChanging" OnRowDataBound="gvServers_RowDataBound" OnRowCommand="gvServers_RowCommand"
        EmptyDataText="No servers found.">
        <Columns>
            <asp:BoundField DataField="Name" HeaderText="Server" />
            <asp:BoundField DataField="DNSHostName" HeaderText="DNS Host Name" />
            <asp:BoundField DataField="IPAddress" HeaderText="IP Address" />
            <asp:TemplateField HeaderText="Status">
                <ItemTemplate><asp:Label ID="lblStatus" runat="server" /></ItemTemplate>
            </asp:TemplateField>
            <asp:TemplateField HeaderText="Action">
                <ItemTemplate>
                    <asp:LinkButton ID="lnkAdd" runat="server" Text="Add" CommandName="Add" CommandArgument='<%# Container.DisplayIndex %>' />
                    <asp:LinkButton ID="lnkRemove" runat="server" Text="Remove" CommandName="Remove" CommandArgument='<%# Container.DisplayIndex %>' />
                </ItemTemplate>
            </asp:TemplateField>
        </Columns>
    </asp:GridView>
</asp:Content>
