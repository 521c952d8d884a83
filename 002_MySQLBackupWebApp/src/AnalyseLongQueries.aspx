<%@ Page Language="C#" AutoEventWireup="true" Inherits="MySQLBackupWebApp.AnalyseLongQueries" MasterPageFile="~/SiteMaster.Master" Title="Expensive Queries" %>
<%-- Expensive / long-running query analysis (usp_get_long_running_qry_exEv) for one monitored server. The period, the
     order and the report level are plain form fields (Request.Form). Each row links to QryExecPlan.aspx, which
     downloads the stored plan of that row (Session Srvr_JobID is the server picked at Submit). --%>
<asp:Content ID="Content1" ContentPlaceHolderID="MainContent" runat="server">
    <h2>Expensive Queries</h2>
    <table>
        <tr>
            <td>Site/Customer</td>
            <td><asp:DropDownList ID="DropDownList_CustName" runat="server" AutoPostBack="true"
                    OnSelectedIndexChanged="DropDownList_CustName_SelectedIndexChanged" /></td>
        </tr>
        <tr>
            <td>Server</td>
            <td><asp:DropDownList ID="DropDownListAlertServer" runat="server" AutoPostBack="true"
                    OnSelectedIndexChanged="DropDownListAlertServer_SelectedIndexChanged" /></td>
        </tr>
        <tr>
            <td><asp:Label ID="Label8" runat="server" Text="Period" /></td>
            <td>
                <select name="DropDownListDashboardSinceLastNDay">
                    <option value="1">Since yesterday</option>
                    <option value="7">Last 7 days</option>
                    <option value="15">Last 15 days</option>
                    <option value="30">Last 30 days</option>
                    <option value="Custom Date">Custom Date</option>
                </select>
            </td>
        </tr>
    </table>
    <asp:Panel ID="PanelCustomDateFilter" runat="server">
        Custom Date (all filters below apply):
        <asp:Label ID="Label4" runat="server" AssociatedControlID="TextBoxStartDate" Text="From" />
        <asp:TextBox ID="TextBoxStartDate" runat="server" placeholder="yyyy-MM-dd HH:mm" />
        <asp:Label ID="Label5" runat="server" AssociatedControlID="TextBoxEndDate" Text="To" />
        <asp:TextBox ID="TextBoxEndDate" runat="server" placeholder="yyyy-MM-dd HH:mm" />
    </asp:Panel>
    <table>
        <tr>
            <td><asp:Label ID="Label6" runat="server" Text="Event" /><br />
                <asp:ListBox ID="ListBoxEventName" runat="server" SelectionMode="Multiple" Rows="5" /></td>
            <td><asp:Label ID="Label7" runat="server" Text="Client Application" /><br />
                <asp:ListBox ID="ListBoxClientAppName" runat="server" SelectionMode="Multiple" Rows="5" /></td>
            <td><asp:Label ID="Label3" runat="server" Text="Database" /><br />
                <asp:ListBox ID="ListBoxListDBName" runat="server" SelectionMode="Multiple" Rows="5" /></td>
            <td><asp:Label ID="Label9" runat="server" Text="SQL User" /><br />
                <asp:ListBox ID="ListBoxSqlUser" runat="server" SelectionMode="Multiple" Rows="5" /></td>
            <td><asp:Label ID="Label13" runat="server" Text="Plan findings" /><br />
                <asp:ListBox ID="ListBox_QryMining_Option" runat="server" SelectionMode="Multiple" Rows="5">
                    <asp:ListItem Text="SHOW_ALL" Value="SHOW_ALL" Selected="true" />
                    <asp:ListItem Text="IMPLICIT_CONVERSIONS" Value="IMPLICIT_CONVERSIONS" />
                    <asp:ListItem Text="INDEX_SCAN" Value="INDEX_SCAN" />
                    <asp:ListItem Text="MISSING_INDEX" Value="MISSING_INDEX" />
                </asp:ListBox></td>
        </tr>
    </table>
    <asp:Label ID="Label10" runat="server" AssociatedControlID="TextBoxQryDuration" Text="Duration at least (sec)" />
    <asp:TextBox ID="TextBoxQryDuration" runat="server" Text="0" />
    <asp:Label ID="Label11" runat="server" AssociatedControlID="TextBoxCPUDuration" Text="CPU time at least (sec)" />
    <asp:TextBox ID="TextBoxCPUDuration" runat="server" Text="0" /><br />
    <asp:Label ID="Label12" runat="server" Text="Order by" />
    <select name="DropDownListOrderByColumn">
        <option value="CPU_Time_Sec">CPU time</option>
        <option value="duration">Duration</option>
        <option value="logical_reads">Logical reads</option>
        <option value="physical_reads">Physical reads</option>
        <option value="writes">Writes</option>
        <option value="row_count">Rows</option>
        <option value="Execution_Count">Executions</option>
    </select>
    <select name="DropDownListASC_DESC">
        <option value=" DESC">Descending</option>
        <option value=" ASC">Ascending</option>
    </select>
    <select name="DropDownListStatement_AggregateLevelRPT">
        <option value="AGGREGATE_DATA_DAYLEVEL">Aggregated per day</option>
        <option value="STATEMENT_LEVEL">Each execution</option>
    </select>
    <asp:Button ID="ButtonAlertReportSubmit" runat="server" Text="Submit" OnClick="ButtonSubmit_Click" />

    <asp:Panel ID="Panel_ExpQry" runat="server" Visible="false">
        <asp:Button ID="ButtonExport_Excel" runat="server" Text="Export to Excel" OnClick="ButtonExport_Excel_Click" />
        <asp:GridView ID="GridView_Exp_Qry" runat="server" AutoGenerateColumns="true">
            <Columns>
                <asp:HyperLinkField Text="Plan" Target="_blank"
                    DataNavigateUrlFields="_database_name,plan_handle,IMPLICIT_CONVERSIONS_Found,INDEX_SCAN_Found,Missing_INDEX_Found"
                    DataNavigateUrlFormatString="QryExecPlan.aspx?_database_name={0}&plan_handle={1}&IMPLICIT_CONVERSIONS_Found={2}&INDEX_SCAN_Found={3}&Missing_INDEX_Found={4}" />
            </Columns>
        </asp:GridView>
    </asp:Panel>
</asp:Content>
