<%@ Page Language="C#" AutoEventWireup="true" Inherits="MySQLBackupWebApp.JobExecLog" MasterPageFile="~/SiteMaster.Master" Title="Job Execution Log" %>
<%-- Run log of the backup, scripting and index/shrink jobs (JobMaster + JobLog + DBCC_Result): pick a server to list its
     jobs, then dates, status, order and jobs ("All" first = every job), and Show Log. --%>
<asp:Content ID="Content1" ContentPlaceHolderID="MainContent" runat="server">
    <h2>Job Execution Log</h2>
    <table>
        <tr>
            <td>Server</td>
            <td><asp:ListBox ID="ListBoxListServerNames" runat="server" Rows="5" AutoPostBack="true" OnSelectedIndexChanged="ListBoxListServerNames_SelectedIndexChanged" /></td>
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
        <tr>
            <td>Status</td>
            <td>
                <asp:DropDownList ID="DropDownListExecStatus" runat="server">
                    <asp:ListItem Value="All" Text="All" />
                    <asp:ListItem Value="Success" Text="Success" />
                    <asp:ListItem Value="Fail" Text="Fail" />
                </asp:DropDownList>
            </td>
        </tr>
        <tr>
            <td>Order</td>
            <td>
                <asp:DropDownList ID="DropDownListOrderBy" runat="server">
                    <asp:ListItem Value="Latest first" Text="Latest first" />
                    <asp:ListItem Value="Oldest first" Text="Oldest first" />
                </asp:DropDownList>
            </td>
        </tr>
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
