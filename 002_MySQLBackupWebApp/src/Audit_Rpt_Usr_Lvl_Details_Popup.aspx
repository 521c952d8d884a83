<%@ Page Language="C#" AutoEventWireup="true" Inherits="MySQLBackupWebApp.Audit_Rpt_Usr_Lvl_Details_Popup" EnableEventValidation="false" MasterPageFile="~/SiteMaster.Master" Title="User and Action Level Audit Details" %>
<%-- The class is in Log_AuditTrail_TransactivityInteractivePopup.aspx.cs; Audit_Report_Overall opens this URL after putting
     the period, job, server, user and action in Session (without them the page stays empty). The list boxes filter the
     detail rows (usp_get_Audit_reports DETAILED_AUDIT_DATA); Export renders the grid as an Excel file outside the page's
     Render, which needs EnableEventValidation="false". --%>
<asp:Content ID="Content1" ContentPlaceHolderID="MainContent" runat="server">
    <h3 id="SpecificAgentJobName" runat="server"></h3>
    Users <asp:ListBox ID="ListBoxUser" runat="server" SelectionMode="Multiple" />
    Databases <asp:ListBox ID="ListBoxListDatabase" runat="server" SelectionMode="Multiple" />
    Actions <asp:ListBox ID="ListBoxActions" runat="server" SelectionMode="Multiple" />
    <asp:Button ID="Button_ApplyFilter" runat="server" Text="Apply Filter" OnClick="Button_ApplyFilter_Click" />
    <asp:Button ID="ButtonExport_Excel" runat="server" Text="Export to Excel" OnClick="ButtonExport_Excel_Click" />
    <asp:GridView ID="GridView_UserLevelAudit_Txn_Granular_Details" runat="server" AutoGenerateColumns="true" />
</asp:Content>
