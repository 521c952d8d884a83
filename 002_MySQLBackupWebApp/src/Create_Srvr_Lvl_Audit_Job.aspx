<%@ Page Language="C#" AutoEventWireup="true" Inherits="MySQLBackupWebApp.Create_Srvr_Lvl_Audit_Job" MasterPageFile="~/SiteMaster.Master" Title="Create Server Level Audit Job" %>
<%-- Connect reads the monitored server (existing audit specification, OS, drives) and lists the audit action groups of the
     ticked categories (usp_get_audit_setting_for_App; cell 0 the chkRow box, cell 1 the group name); Create makes the
     server audit and its specification on the monitored server, then the audit job (JobType 21) in the repository. --%>
<asp:Content ID="Content1" ContentPlaceHolderID="MainContent" runat="server">
    <table>
        <tr><td>Server</td><td><asp:TextBox ID="TextBoxServer" runat="server" /></td></tr>
        <tr><td>User</td><td><asp:TextBox ID="TextBoxUser" runat="server" /></td></tr>
        <tr><td>Password</td><td><asp:TextBox ID="TextBoxPwd" runat="server" TextMode="Password" /></td></tr>
    </table>
    <asp:CheckBox ID="CheckBox_DDL" runat="server" Text="DDL" Checked="true" />
    <asp:CheckBox ID="CheckBox_LOGIN" runat="server" Text="LOGIN" Checked="true" />
    <asp:CheckBox ID="CheckBox_OPERATION" runat="server" Text="OPERATION" Checked="true" />
    <asp:CheckBox ID="CheckBox_SECURITY" runat="server" Text="SECURITY" Checked="true" />
    <asp:Button ID="ButtonConnect" runat="server" Text="Connect" OnClick="ButtonConnect_Click" />
    <asp:Panel ID="Panel_Srvr_Audit" runat="server" Visible="false">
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
            <tr><td><asp:Label ID="Label53" runat="server" Text="Site/Customer" /></td>
                <td><asp:DropDownList ID="DropDownList_CustName" runat="server" />
                    <asp:ImageButton ID="ImageButton1" runat="server" AlternateText="Customers" /></td></tr>
            <tr><td><asp:Label ID="Label3" runat="server" Text="Server Category" /></td>
                <td><asp:DropDownList ID="Select_Srvr_Cat" runat="server">
                        <asp:ListItem Value="PRODUCTION" Text="Production" />
                        <asp:ListItem Value="UAT" Text="UAT" />
                        <asp:ListItem Value="DEVELOPMENT" Text="Development" />
                        <asp:ListItem Value="DR" Text="DR" />
                    </asp:DropDownList></td></tr>
        </table>
        <asp:Button ID="Button_CreateAudit_Job" runat="server" Text="Create Audit Job" OnClick="Button_CreateAudit_Job_Click" />
    </asp:Panel>
</asp:Content>
