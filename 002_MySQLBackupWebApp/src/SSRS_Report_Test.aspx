<%@ Page Language="C#" AutoEventWireup="true" Inherits="MySQLBackupWebApp.SSRS_Report_Test" %>
<%-- A test page with its own form1: Button1 parses txtTime and shows it as yyyy-MM-dd HH:mm:ss.fff in Label1. --%>
<!DOCTYPE html>
<html>
<head runat="server">
    <meta charset="utf-8" />
    <title>Date parse test</title>
</head>
<body>
    <form id="form1" runat="server">
        <asp:TextBox ID="txtTime" runat="server" />
        <asp:Button ID="Button1" runat="server" Text="Convert" OnClick="Button1_Click" />
        <asp:Label ID="Label1" runat="server" />
        <br />
        <asp:TextBox ID="TextBox1" runat="server" />
    </form>
</body>
</html>
