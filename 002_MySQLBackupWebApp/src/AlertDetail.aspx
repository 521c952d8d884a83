<%@ Page Language="C#" AutoEventWireup="true" Inherits="MySQLBackupWebApp.AlertDetail" MasterPageFile="~/SiteMaster.Master" Title="Alert Detail" %>
<asp:Content ID="Content1" ContentPlaceHolderID="MainContent" runat="server">
    <h2>Alert Detail</h2>
    <asp:Label ID="lblContext" runat="server" /> -
    <asp:Label ID="lblRecordCount" runat="server" />
    <br />
    <asp:GridView ID="gvDetail" runat="server" AutoGenerateColumns="false" OnRowDataBound="gvDetail_RowDataBound" EmptyDataText="No alert occurrences found.">
        <Columns>
            <asp:BoundField DataField="ServerName" HeaderText="Server" />
            <asp:BoundField DataField="ThresholdCategoryName" HeaderText="Category" />
            <asp:BoundField DataField="EventDateServer_EndTime" HeaderText="Event Time" />
            <asp:TemplateField HeaderText="Severity">
                <ItemTemplate>
                    <asp:Label ID="lblSeverity" runat="server" Text='<%# Eval("Warning_Or_Critical") %>' />
                </ItemTemplate>
            </asp:TemplateField>
            <asp:BoundField DataField="CurrentUsageValue" HeaderText="Value" />
        </Columns>
    </asp:GridView>
    <a href="AlertList.aspx">Back to alert list</a>
</asp:Content>
