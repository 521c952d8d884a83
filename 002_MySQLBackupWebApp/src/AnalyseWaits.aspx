<%@ Page Language="C#" AutoEventWireup="true" Inherits="MySQLBackupWebApp.AnalyseWaits" MasterPageFile="~/SiteMaster.Master" Title="I/O Statistics and Disk Latency" %>
<%-- I/O statistics and disk latency of one monitored server (usp_get_IO_Stats): Submit fills the I/O report and the
     per-file latency grid; the period is a plain form field (Request.Form). The three grids at the end carry the
     handlers of the code that no code binds (the wait drill-down to WaitDurationReportByWaitType.aspx, the alert
     popup), so they stay empty. --%>
<asp:Content ID="Content1" ContentPlaceHolderID="MainContent" runat="server">
    <h2>I/O Statistics and Disk Latency</h2>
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
            <td>Period</td>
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
    <asp:Panel ID="Panel1" runat="server">
        Databases<br />
        <asp:ListBox ID="ListBoxListDatabase" runat="server" SelectionMode="Multiple" Rows="6" />
    </asp:Panel>
    <asp:Panel ID="Panel2" runat="server">
        <asp:Label ID="Label7" runat="server" Text="Custom Date:" />
        <asp:TextBox ID="TextBoxStartDate" runat="server" placeholder="yyyy-MM-dd HH:mm" />
        <asp:Label ID="Label8" runat="server" Text="to" />
        <asp:TextBox ID="TextBoxEndDate" runat="server" placeholder="yyyy-MM-dd HH:mm" />
    </asp:Panel>
    <asp:Button ID="ButtonAlertReportSubmit" runat="server" Text="Submit" OnClick="ButtonAlertReportSubmit_Click" />
    <asp:Label ID="Label9" runat="server" />

    <ajaxToolkit:TabContainer ID="TabContainer_AnalyseWaits" runat="server" Visible="false">
        <ajaxToolkit:TabPanel ID="TabPanelDB_IO" runat="server" HeaderText="Database I/O">
            <ContentTemplate>
                <rsweb:ReportViewer ID="ReportViewerIO" runat="server" Width="100%" />
                Latency per database file (ms) <asp:Label ID="Label_ref_time" runat="server" />
                <asp:GridView ID="GridView_Lat_DB_FILE" runat="server" AutoGenerateColumns="false"
                    OnRowDataBound="GridView_Lat_DB_FILE_RowDataBound">
                    <Columns>
                        <asp:BoundField DataField="DB_Name" HeaderText="Database" />
                        <asp:BoundField DataField="File_ID" HeaderText="File" />
                        <asp:BoundField DataField="Num_Of_Reads" HeaderText="Reads" />
                        <asp:BoundField DataField="Read_Latency_ms" HeaderText="Read latency (ms)" />
                        <asp:BoundField DataField="Num_Of_Writes" HeaderText="Writes" />
                        <asp:BoundField DataField="Write_Latency_ms" HeaderText="Write latency (ms)" />
                        <asp:BoundField DataField="Overall_Latency_ms" HeaderText="Overall latency (ms)" />
                    </Columns>
                </asp:GridView>
            </ContentTemplate>
        </ajaxToolkit:TabPanel>
    </ajaxToolkit:TabContainer>

    <%-- Carriers of handlers that no code binds. --%>
    <asp:GridView ID="GridView_OVERALL_WAIT_DB_LVL" runat="server" AutoGenerateColumns="false">
        <Columns>
            <asp:BoundField DataField="DatabaseName" HeaderText="Database" />
            <asp:BoundField DataField="WaitType" HeaderText="Wait Type" />
            <asp:BoundField DataField="Total_Wait_Time_Ms" HeaderText="Wait (ms)" />
            <asp:TemplateField>
                <ItemTemplate>
                    <asp:Button ID="ButtonHourlyWaitRpt" runat="server" Text="Trend" OnClick="Openrpt_Hourly_wait_rpt" />
                </ItemTemplate>
            </asp:TemplateField>
        </Columns>
    </asp:GridView>
    <asp:GridView ID="GridView_WAIT_popup_details" runat="server" AutoGenerateColumns="true"
        OnRowDataBound="GridView_WAIT_popup_details_RowDataBound" />
    <asp:GridView ID="GridView_Alert_List" runat="server" AutoGenerateColumns="true">
        <Columns>
            <asp:TemplateField>
                <ItemTemplate>
                    <asp:Button ID="ButtonServerLevelAlert" runat="server" Text="Alerts" OnClick="Open_ServerLevelAlert_rpt" />
                </ItemTemplate>
            </asp:TemplateField>
        </Columns>
    </asp:GridView>
</asp:Content>
