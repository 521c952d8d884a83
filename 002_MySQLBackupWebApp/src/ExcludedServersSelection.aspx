<%@ Page Language="C#" AutoEventWireup="true" Inherits="MySQLBackupWebApp.ExcludedServersSelection" MasterPageFile="~/SiteMaster.Master" Title="Excluded Servers" %>
<asp:Content ID="Content1" ContentPlaceHolderID="MainContent" runat="server">
    <h2>Exclude Windows Servers from Monitoring</h2>
    <asp:Label ID="lblSearch" runat="server" AssociatedControlID="txtSearchServer" Text="Server" />
    <asp:TextBox ID="txtSearchServer" runat="server" />
    <asp:Button ID="btnSearch" runat="server" Text="Search" OnClick="btnSearch_Click" />
    <asp:Button ID="btnReset" runat="server" Text="Reset" OnClick="btnReset_Click" />
    <asp:GridView ID="gvServers" runat="server" AutoGenerateColumns="false" AllowPaging="true" PageSize="25"
        DataKeyNames="ServerGuid,Name,DNSHostName"
        OnPageIndexChanging="gvServers_PageIndexChanging" OnRowDataBound="gvServers_RowDataBound" OnRowCommand="gvServers_RowCommand"
        EmptyDataText="No servers found.">
        <Columns>
            <asp:BoundField DataField="Name" HeaderText="Server" />
            <asp:BoundField DataField="DNSHostName" HeaderText="DNS Host Name" />
            <asp:TemplateField HeaderText="Status">
                <ItemTemplate><asp:Label ID="lblStatus" runat="server" /></ItemTemplate>
            </asp:TemplateField>
            <asp:TemplateField HeaderText="Action">
                <ItemTemplate>
                    <asp:LinkButton ID="lnkExclude" runat="server" Text="Exclude" CommandName="Exclude" CommandArgument='<%# Container.DisplayIndex %>' />
                    <asp:LinkButton ID="lnkInclude" runat="server" Text="Include" CommandName="Include" CommandArgument='<%# Container.DisplayIndex %>' />
                </ItemTemplate>
            </asp:TemplateField>
        </Columns>
    </asp:GridView>
</asp:Content>
