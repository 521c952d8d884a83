<%@ Page Language="C#" AutoEventWireup="true" Inherits="MySQLBackupWebApp.AnalyzeDB_Drive_Storage" MasterPageFile="~/SiteMaster.Master" Title="Database and Drive Storage" %>
<%-- GridView_OVERALL_DBSIZE: cell 0 is the database name AnalyzeDBHealth reads from the row in Session; the code hides
     Columns[4] and uses its text as the tooltip of cells 0-3. The UpdatePanels are Conditional because the code calls Update(). --%>
<asp:Content ID="Content1" ContentPlaceHolderID="MainContent" runat="server">
    <asp:DropDownList ID="DropDownList_CustName" runat="server" AutoPostBack="true" OnSelectedIndexChanged="DropDownList_CustName_SelectedIndexChanged" />
    <asp:DropDownList ID="DropDownListAlertServer" runat="server" />
    <select name="DropDownListDashboardSinceLastNDay">
        <option value="1">Last 1 day</option>
        <option value="7">Last 7 days</option>
        <option value="30">Last 30 days</option>
        <option value="Custom Date">Custom Date</option>
    </select>
    <asp:Panel ID="PanelCustomDateFilter" runat="server">
        <asp:Label ID="Label4" runat="server" Text="Start date" />
        <asp:TextBox ID="TextBoxStartDate" runat="server" />
        <asp:Label ID="Label5" runat="server" Text="End date" />
        <asp:TextBox ID="TextBoxEndDate" runat="server" />
    </asp:Panel>
    <asp:Button ID="ButtonAlertReportSubmit" runat="server" Text="Submit" OnClick="ButtonAlertReportSubmit_Click" />

    <asp:Panel ID="Panel_Show_Storage_AnalyticReport" runat="server" Visible="false">
        <asp:GridView ID="GridView_OVERALL_DBSIZE" runat="server" AutoGenerateColumns="false" OnRowDataBound="GridView_ALL_DB_SIZE_RowDataBound">
            <Columns>
                <asp:BoundField DataField="DB_Name" HeaderText="Database" />
                <asp:BoundField DataField="Data_Size_MB" HeaderText="Data (MB)" />
                <asp:BoundField DataField="Log_Size_MB" HeaderText="Log (MB)" />
                <asp:BoundField DataField="Total_Size_MB" HeaderText="Total (MB)" />
                <asp:BoundField DataField="Details" HeaderText="Details" />
                <asp:TemplateField>
                    <ItemTemplate>
                        <asp:Button ID="Button_Tbl_SPC_DATEWise" runat="server" Text="Tables" OnClick="Openrpt_Tbl_SPC_DATEWise" />
                    </ItemTemplate>
                </asp:TemplateField>
            </Columns>
        </asp:GridView>
        <rsweb:ReportViewer ID="ReportViewer_Overall_DB_Size" runat="server" />

        <asp:UpdatePanel ID="UpdatePanelDBStorage" runat="server" UpdateMode="Conditional">
            <ContentTemplate>
                <asp:Label ID="Label3" runat="server" Text="Databases" />
                <asp:ListBox ID="ListBoxListDatabase" runat="server" SelectionMode="Multiple" />
                <asp:Button ID="Button_DBStorage_Reload" runat="server" Text="Reload" OnClick="Button_DBStorage_Reload_Click" />
                <rsweb:ReportViewer ID="ReportViewerAllDBTotalSize" runat="server" />
            </ContentTemplate>
        </asp:UpdatePanel>

        <asp:UpdatePanel ID="UpdatePanelDisk" runat="server" UpdateMode="Conditional">
            <ContentTemplate>
                <asp:Label ID="Label6" runat="server" Text="Drive" />
                <asp:ListBox ID="ListBoxDiskDrive" runat="server" />
                <asp:Button ID="Button_DiskStorage" runat="server" Text="Reload" OnClick="Button_DiskStorage_Reload_Click" />
                <rsweb:ReportViewer ID="ReportViewerRpt_DriveSize" runat="server" />
                <rsweb:ReportViewer ID="ReportViewerRpt_DriveSizeMinuteLog" runat="server" />
            </ContentTemplate>
        </asp:UpdatePanel>
    </asp:Panel>
</asp:Content>
