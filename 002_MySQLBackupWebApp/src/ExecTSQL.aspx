<%@ Page Language="C#" AutoEventWireup="true" Inherits="MySQLBackupWebApp.ExecTSQL" MasterPageFile="~/SiteMaster.Master" Title="Execute T-SQL" %>
<%-- A stub page: its handlers are empty. --%>
<asp:Content ID="Content1" ContentPlaceHolderID="MainContent" runat="server">
    <table>
        <tr><td><asp:Label ID="Label2" runat="server" Text="Job Name" /></td><td><asp:TextBox ID="txtbx_JobName" runat="server" /></td></tr>
        <tr><td><asp:Label ID="Label3" runat="server" Text="Job Description" /></td><td><asp:TextBox ID="txtbx_JobDescription" runat="server" /></td></tr>
        <tr><td><asp:Label ID="UserIDlbl" runat="server" Text="User ID" /></td><td><asp:TextBox ID="UserIDTextBox" runat="server" /></td></tr>
        <tr><td><asp:Label ID="Passwordlbl" runat="server" Text="Password" /></td><td><asp:TextBox ID="PasswordTextBox" runat="server" TextMode="Password" /></td></tr>
    </table>
    <asp:Button ID="CancelButton" runat="server" Text="Cancel" />
    <asp:Button ID="ConnectButton" runat="server" Text="Connect" OnClick="ConnectButton_Click" />
    <br />
    <asp:Label ID="Label1" runat="server" Text="Databases" />
    <asp:CheckBoxList ID="DatabaseCheckBoxList" runat="server" AutoPostBack="true" OnSelectedIndexChanged="DatabaseCheckBoxList_SelectedIndexChanged" />
    <asp:TextBox ID="TextBoxTSQL" runat="server" TextMode="MultiLine" Rows="8" Columns="80" />
    <br />
    <asp:CheckBox ID="CheckBoxAnyOutput" runat="server" Text="Any output" />
    <asp:Button ID="ButtonBrowse" runat="server" Text="Browse" />
</asp:Content>
