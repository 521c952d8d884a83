<%@ Page Language="C#" AutoEventWireup="true" Inherits="MySQLBackupWebApp.CustomError" %>
<%-- A page of its own, without the master: the master sends users who are not logged in to Login.aspx,
     and errors raised before the login (on the login page itself) must show here too. --%>
<!DOCTYPE html>
<html>
<head>
    <meta charset="utf-8" />
    <title>Error - SQL Maintenance Planner</title>
</head>
<body>
    <h2>An error has occurred</h2>
    <p><asp:Label ID="LabelErr" runat="server" /></p>
    <p><a href="DashBoard.aspx">Back to the dashboard</a></p>
</body>
</html>
