<%@ Page Language="C#" AutoEventWireup="true" Inherits="MySQLBackupWebApp.Analyse_SQL_Srvr_Audit_Dashboard" MasterPageFile="~/SiteMaster.Master" Title="SQL Server Audit" %>
<%-- No code runs here (empty Page_Load); TreeView1 is declared by the designer and not used by code: it links the audit pages. --%>
<asp:Content ID="Content1" ContentPlaceHolderID="MainContent" runat="server">
    <asp:TreeView ID="TreeView1" runat="server">
        <Nodes>
            <asp:TreeNode Text="SQL Server Audit" SelectAction="None">
                <asp:TreeNode Text="Create Server Level Audit Job" NavigateUrl="~/Create_Srvr_Lvl_Audit_Job.aspx" />
                <asp:TreeNode Text="Audit Report" NavigateUrl="~/Audit_Report_Overall.aspx" />
            </asp:TreeNode>
        </Nodes>
    </asp:TreeView>
</asp:Content>
