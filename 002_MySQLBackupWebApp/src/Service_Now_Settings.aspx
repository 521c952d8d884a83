<%@ Page Language="C#" AutoEventWireup="true" Async="true" Inherits="MySQLBackupWebApp.ITSMServiceNowSettings" MasterPageFile="~/SiteMaster.Master" Title="ServiceNow Settings" %>
<asp:Content ID="Content1" ContentPlaceHolderID="MainContent" runat="server">
    <h2>ServiceNow Settings</h2>
    <asp:Label ID="lblInfo" runat="server" ForeColor="Green" />
    <asp:Label ID="lblError" runat="server" ForeColor="Red" />
    <table>
        <tr>
            <td>ServiceNow User</td>
            <td><asp:TextBox ID="txtServiceNowUser" runat="server" /></td>
        </tr>
        <tr>
            <td>ServiceNow Password</td>
            <td><asp:TextBox ID="txtServiceNowPwd" runat="server" /></td>
        </tr>
        <tr>
            <td>ServiceNow URL</td>
            <td><asp:TextBox ID="txtServiceNowUrl" runat="server" /></td>
        </tr>
        <tr>
            <td>Ticket Creation</td>
            <td><asp:RadioButtonList ID="rblTicketCreationMode" runat="server" RepeatDirection="Horizontal" /></td>
        </tr>
        <tr>
            <td></td>
            <td><asp:Button ID="btnSave" runat="server" Text="Save" OnClick="btnSave_Click" /></td>
        </tr>
    </table>
</asp:Content>
