<%@ Page Language="C#" AutoEventWireup="true" Inherits="MySQLBackupWebApp.RegistrationForm" %>
<%-- Code-behind: RegistrationForm.cs; a popup opened by WaitAnalysis while the product is unregistered. --%>
<!DOCTYPE html>
<html>
<head runat="server">
    <meta charset="utf-8" />
    <title>Register SQL Planner</title>
</head>
<body>
    <form id="form1" runat="server">
        <h2>Register SQL Planner</h2>
        <table>
            <tr><td>Name</td><td><asp:TextBox ID="txtName" runat="server" /></td></tr>
            <tr><td>E-mail</td><td><asp:TextBox ID="txtEmail" runat="server" /></td></tr>
            <tr><td>Company</td><td><asp:TextBox ID="txtCompany" runat="server" /></td></tr>
            <tr><td>Phone</td><td><asp:TextBox ID="txtPhone" runat="server" /></td></tr>
            <tr><td>City</td><td><asp:TextBox ID="txtCity" runat="server" /></td></tr>
            <tr><td>Country</td><td><asp:TextBox ID="txtCountry" runat="server" /></td></tr>
            <tr><td></td><td><asp:CheckBox ID="chkEula" runat="server" Text="I accept the EULA" /></td></tr>
            <tr><td></td><td><asp:Button ID="btnRegister" runat="server" Text="Register" OnClick="btnRegister_Click" /></td></tr>
        </table>
    </form>
</body>
</html>
