<%@ Page Language="C#" AutoEventWireup="true" Inherits="MySQLBackupWebApp.Login" %>
<%-- A page of its own: both masters send users without a session here. --%>
<!DOCTYPE html>
<html>
<head runat="server">
    <meta charset="utf-8" />
    <title>Login - SQL Maintenance Planner</title>
</head>
<body>
    <form id="form1" runat="server" defaultbutton="ButtonLogin">
        <h2>SQL Maintenance Planner</h2>
        <table>
            <tr>
                <td><asp:Label ID="LabelUserName" runat="server" AssociatedControlID="TextBoxUserName" Text="User Name" /></td>
                <td><asp:TextBox ID="TextBoxUserName" runat="server" /></td>
            </tr>
            <tr>
                <td><asp:Label ID="LabelPassword" runat="server" AssociatedControlID="TextBoxPassword" Text="Password" /></td>
                <td><asp:TextBox ID="TextBoxPassword" runat="server" TextMode="Password" /></td>
            </tr>
            <tr>
                <td></td>
                <td><asp:Button ID="ButtonLogin" runat="server" Text="Login" OnClick="ButtonLogin_Click" /></td>
            </tr>
        </table>
        <asp:Label ID="LabelMessage" runat="server" ForeColor="Red" />
    </form>
</body>
</html>
