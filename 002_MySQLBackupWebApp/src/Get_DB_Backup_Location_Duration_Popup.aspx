<%@ Page Language="C#" AutoEventWireup="true" Inherits="MySQLBackupWebApp.Get_DB_Backup_Location_Duration_Popup" %>
<%-- Popup: the backup runs (location, duration) of the job and database of the row that its opener keeps in
     Session["GridView_BackupHistoryDetails"] (cells 0 server, 1 database, 10 JobID); usp_get_DB_Backup_Set_Location_Duration.
     The list filters by backup type; Export writes the grid as an Excel file. --%>
<!DOCTYPE html>
<html>
<head>
    <meta charset="utf-8" />
    <title>Backup Location and Duration</title>
</head>
<body>
    <form id="form1" runat="server">
        <h3 id="SpecificWaitTypeName" runat="server"></h3>
        <asp:Label ID="Label1" runat="server" AssociatedControlID="DropDownList_Choose_Server" Text="Backup type" />
        <asp:DropDownList ID="DropDownList_Choose_Server" runat="server" AutoPostBack="true" OnSelectedIndexChanged="DropDownList_Choose_Server_SelectedIndexChanged">
            <asp:ListItem Value="ALL" Text="All" Selected="True" />
            <asp:ListItem Value="FULL" Text="Full" />
            <asp:ListItem Value="DIFFERENTIAL" Text="Differential" />
            <asp:ListItem Value="TRANSACTION LOG" Text="Transaction log" />
        </asp:DropDownList>
        <asp:Button ID="ButtonExport_Excel" runat="server" Text="Export to Excel" OnClick="ButtonExport_Excel_Click" />
        <asp:GridView ID="GridView_BackupLocationDuration" runat="server" AutoGenerateColumns="true"
            OnRowDataBound="GridView_BackupLocationDuration_RowDataBound" EmptyDataText="No backup runs found." />
    </form>
</body>
</html>
