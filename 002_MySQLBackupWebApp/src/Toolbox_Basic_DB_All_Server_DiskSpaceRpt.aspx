<%@ Page Language="C#" AutoEventWireup="true" Inherits="MySQLBackupWebApp.All_Server_DB_Space_Rpt" MasterPageFile="~/SiteMaster.Master" Title="All Server Database Space" %>
<%-- The code-behind class is All_Server_DB_Space_Rpt (Toolbox_Basic_DB_All_Server_DiskSpaceRpt.aspx.cs:11).
     Nine columns: the code hides Columns[7] and gives every cell (0-8) of every row the text of cell 7 as tooltip. No
     AllowPaging (GridViewIndexAnalyze_PageIndexChanging stays unwired); the loop skips a pager row, which has one cell. --%>
<asp:Content ID="Content1" ContentPlaceHolderID="MainContent" runat="server">
    <h3>Database space of all servers</h3>
    <asp:GridView ID="GridViewDBSpaceAnalyze" runat="server" AutoGenerateColumns="false"
        OnRowDataBound="GridViewDBSpaceAnalyze_RowDataBound">
        <Columns>
            <asp:BoundField DataField="ServerAddress" HeaderText="Server" />
            <asp:BoundField DataField="DB_Name" HeaderText="Database" />
            <asp:BoundField DataField="Data_Size_MB" HeaderText="Data (MB)" />
            <asp:BoundField DataField="Log_Size_MB" HeaderText="Log (MB)" />
            <asp:BoundField DataField="Total_Size_MB" HeaderText="Total (MB)" />
            <asp:BoundField DataField="Data_Files" HeaderText="Data files" />
            <asp:BoundField DataField="Log_Files" HeaderText="Log files" />
            <asp:BoundField DataField="Details" HeaderText="Details" />
            <asp:BoundField DataField="CreateDateTime" HeaderText="Collected at" />
        </Columns>
    </asp:GridView>
</asp:Content>
