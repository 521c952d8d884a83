<%@ Page Language="C#" AutoEventWireup="true" Inherits="MySQLBackupWebApp.SQL_Srvr_Err_Log_Rpt" MasterPageFile="~/SiteMaster.Master" Title="SQL Server Error Log" %>
<%-- Opened with the job, period and hosting type in Session (Srvr_JobID, Srvr_sinceLastHowManyDay, SQL_Hosted_OSType,
     StDt, EdDt, _db_name_Err_Rpt). Both grids use gvSQLErrGRP_RowDataBound, which fills the nested grid of each row. --%>
<asp:Content ID="Content1" ContentPlaceHolderID="MainContent" runat="server">
    <asp:Panel ID="Panel_OnPremise_ErrLog" runat="server">
        <asp:GridView ID="gvSQLErrGRP" runat="server" AutoGenerateColumns="false" DataKeyNames="Descriptions" OnRowDataBound="gvSQLErrGRP_RowDataBound">
            <Columns>
                <asp:BoundField DataField="Descriptions" HeaderText="Error" />
                <asp:BoundField DataField="Counts" HeaderText="Count" />
                <asp:TemplateField HeaderText="Occurrences">
                    <ItemTemplate>
                        <asp:GridView ID="GridViewSQLServerFilteredErrorLog" runat="server" AutoGenerateColumns="true" />
                    </ItemTemplate>
                </asp:TemplateField>
            </Columns>
        </asp:GridView>
    </asp:Panel>
    <asp:Panel ID="Panel_Azure_ErrLog" runat="server">
        <asp:GridView ID="GridView_Azure_gvSQLErrGRP" runat="server" AutoGenerateColumns="false" DataKeyNames="Database_Name,Event_Subtype_Desc" OnRowDataBound="gvSQLErrGRP_RowDataBound">
            <Columns>
                <asp:BoundField DataField="Database_Name" HeaderText="Database" />
                <asp:BoundField DataField="Event_Subtype_Desc" HeaderText="Event" />
                <asp:BoundField DataField="Event_Category" HeaderText="Category" />
                <asp:BoundField DataField="Event_Count" HeaderText="Count" />
                <asp:TemplateField HeaderText="Occurrences">
                    <ItemTemplate>
                        <asp:GridView ID="GridView_AZ_SQLServerFilteredErrorLog" runat="server" AutoGenerateColumns="true" />
                    </ItemTemplate>
                </asp:TemplateField>
            </Columns>
        </asp:GridView>
    </asp:Panel>
</asp:Content>
