<%@ Page Language="C#" AutoEventWireup="true" Inherits="MySQLBackupWebApp.Edit_Srvr_Lvl_Audit_Job" MasterPageFile="~/SiteMaster.Master" Title="Edit Server Level Audit Job" %>
<%-- Opened from the audit job list with Session["Aud_JobID"] (the job's GUID), whose server, user, name and e-mail load on
     first request. Connect lists every audit action group and ticks those of the server's SQLPlanner_ServerAudit_Specification;
     Alter re-creates the specification on the monitored server and updates the job. --%>
<asp:Content ID="Content1" ContentPlaceHolderID="MainContent" runat="server">
    <table>
        <tr><td>Server</td><td><asp:TextBox ID="TextBoxServer" runat="server" /></td></tr>
        <tr><td>User</td><td><asp:TextBox ID="TextBoxUser" runat="server" /></td></tr>
        <tr><td>Password</td><td><asp:TextBox ID="TextBoxPwd" runat="server" TextMode="Password" /></td></tr>
    </table>
    <asp:Button ID="ButtonConnect" runat="server" Text="Connect" OnClick="ButtonConnect_Click" />
    <asp:Panel ID="Panel_Srvr_Audit" runat="server" Visible="false">
        <asp:CheckBox ID="CheckBox_DDL" runat="server" Text="DDL" />
        <asp:CheckBox ID="CheckBox_LOGIN" runat="server" Text="LOGIN" />
        <asp:CheckBox ID="CheckBox_OPERATION" runat="server" Text="OPERATION" />
        <asp:CheckBox ID="CheckBox_SECURITY" runat="server" Text="SECURITY" />
        <asp:Button ID="Button_Filter_AudGroup" runat="server" Text="Filter Audit Groups" OnClick="Button_Filter_AudGroup_Click" />
        <asp:GridView ID="GridViewAudit_Setting_Srvr_Lvl" runat="server" AutoGenerateColumns="false">
            <Columns>
                <asp:TemplateField>
                    <ItemTemplate><asp:CheckBox ID="chkRow" runat="server" /></ItemTemplate>
                </asp:TemplateField>
                <asp:BoundField DataField="Audit_Action_Group_Name" HeaderText="Audit Action Group" />
                <asp:BoundField DataField="Category" HeaderText="Category" />
                <asp:BoundField DataField="Description" HeaderText="Description" />
            </Columns>
        </asp:GridView>
        <table>
            <tr><td><asp:Label ID="Label1" runat="server" Text="Audit file location" /></td>
                <td><asp:ListBox ID="ListBox_Drive_Location" runat="server" />
                    <asp:TextBox ID="TextBox_ExtendedData_Location_Non_Windows_OS" runat="server" Visible="false" /></td></tr>
            <tr><td>Job name</td><td><asp:TextBox ID="txtbx_JobName" runat="server" /></td></tr>
            <tr><td>E-mail</td><td><asp:TextBox ID="TextBoxEmailAddress" runat="server" /></td></tr>
        </table>
        <asp:Button ID="Button_AlterAudit_Job" runat="server" Text="Alter Audit Job" OnClick="Button_AlterAudit_Job_Click" />
    </asp:Panel>
</asp:Content>
