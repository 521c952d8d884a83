<%@ Page Language="C#" AutoEventWireup="true" Inherits="MySQLBackupWebApp.User_Access_to_Srvr_PopUp" %>
<%-- A popup of its own (Settings opens it with window.open). --%>
<!DOCTYPE html>
<html>
<head runat="server">
    <meta charset="utf-8" />
    <title>User Access to Servers</title>
</head>
<body>
    <form id="form1" runat="server">
        <%-- The code reports through ScriptManager.RegisterClientScriptBlock, which needs a ScriptManager here. --%>
        <asp:ScriptManager ID="ScriptManager1" runat="server" />
        <asp:Label ID="Label_usernameAccess" runat="server" />
        <br />
        <asp:ListBox ID="ListBox_ServerAccess" runat="server" SelectionMode="Multiple" Rows="10" />
        <br />
        <asp:Button ID="ButtonSubmit" runat="server" Text="Submit" OnClick="ButtonSubmit_Click" />
    </form>
</body>
</html>
