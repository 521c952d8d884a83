<%@ Page Language="C#" AutoEventWireup="true" Inherits="MySQLBackupWebApp.DBLogMngmt" MasterPageFile="~/SiteMaster.Master" Title="Job Log Management" %>
<%-- Run log of the backup, scripting and index/shrink jobs with DBCC output and backup media (JobMaster + JobLog +
     DBCC_Result + BackupMedia): dates (last 30 days preset) and jobs ("All" first = every job), then Show Log. The server
     list holds one fixed placeholder that no code reads. --%>
<asp:Content ID="Content1" ContentPlaceHolderID="MainContent" runat="server">
    <h2>Job Log Management</h2>
    <table>
        <tr>
            <td>Server</td>
            <td><asp:ListBox ID="ListBoxListServerNames" runat="server" Rows="3" OnSelectedIndexChanged="ListBoxListServerNames_SelectedIndexChanged" /></td>
        </tr>
        <tr>
            <td>Jobs</td>
            <td>
                <asp:ListBox ID="ListBoxListJobName" runat="server" Rows="6" SelectionMode="Multiple" AppendDataBoundItems="true">
                    <asp:ListItem Value="All" Text="All" />
                </asp:ListBox>
            </td>
        </tr>
        <tr><td>From</td><td><asp:TextBox ID="TextBoxStartDate" runat="server" /></td></tr>
        <tr><td>To</td><td><asp:TextBox ID="TextBoxEndDate" runat="server" /></td></tr>
    </table>
    <asp:Button ID="ButtonShowLog" runat="server" Text="Show Log" OnClick="ButtonShowLog_Click" />
    <asp:GridView ID="GridView1" runat="server" AutoGenerateColumns="true" AllowPaging="true" PageSize="20"
        OnPageIndexChanging="GridView1_PageIndexChanging" OnRowCommand="GridView1_OnRowCommand" OnSelectedIndexChanged="GridView1_SelectedIndexChanged">
        <Columns>
            <asp:TemplateField HeaderText="Log file">
                <ItemTemplate>
                    <asp:ImageButton ID="Image1" runat="server" AlternateText="Log file" ToolTip='<%# Eval("LogFilePath") %>' OnClick="DisplayLogFile_Image1Click" />
                </ItemTemplate>
            </asp:TemplateField>
        </Columns>
    </asp:GridView>
</asp:Content>
