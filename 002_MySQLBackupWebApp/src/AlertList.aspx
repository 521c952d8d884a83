<%@ Page Language="C#" AutoEventWireup="true" Inherits="MySQLBackupWebApp.AlertList" MasterPageFile="~/SiteMaster.Master" Title="Windows Server Alerts" %>
<asp:Content ID="Content1" ContentPlaceHolderID="MainContent" runat="server">
    <h2>Windows Server Alerts</h2>
    Last
    <asp:DropDownList ID="ddlDays" runat="server">
        <asp:ListItem Value="1" Text="1 day" Selected="True" />
        <asp:ListItem Value="7" Text="7 days" />
        <asp:ListItem Value="30" Text="30 days" />
        <asp:ListItem Value="90" Text="90 days" />
    </asp:DropDownList>
    Severity
    <asp:DropDownList ID="ddlSeverity" runat="server">
        <asp:ListItem Value="" Text="All" />
        <asp:ListItem Value="Warning" Text="Warning" />
        <asp:ListItem Value="Critical" Text="Critical" />
    </asp:DropDownList>
    Server
    <asp:TextBox ID="txtServer" runat="server" />
    <asp:Button ID="btnSearch" runat="server" Text="Search" OnClick="btnSearch_Click" />
    <br />
    <asp:Label ID="lblInfo" runat="server" />
    <asp:GridView ID="gvAlerts" runat="server" AutoGenerateColumns="false" AllowPaging="true" PageSize="50"
        OnPageIndexChanging="gvAlerts_PageIndexChanging" OnRowDataBound="gvAlerts_RowDataBound" EmptyDataText="No alerts found.">
        <Columns>
            <asp:BoundField DataField="ServerName" HeaderText="Server" />
            <asp:BoundField DataField="ThresholdCategoryName" HeaderText="Category" />
            <asp:BoundField DataField="Warning_Or_Critical" HeaderText="Severity" />
            <asp:BoundField DataField="Alert_Count" HeaderText="Alerts" />
            <asp:TemplateField HeaderText="">
                <ItemTemplate>
                    <asp:HyperLink ID="lnkDetail" runat="server" Text="Details" />
                </ItemTemplate>
            </asp:TemplateField>
        </Columns>
    </asp:GridView>
</asp:Content>
