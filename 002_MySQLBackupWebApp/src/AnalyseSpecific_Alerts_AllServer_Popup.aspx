<%@ Page Language="C#" AutoEventWireup="true" Inherits="MySQLBackupWebApp.AnalyseSpecific_Alerts_AllServer_Popup" %>
<%-- Popup opened from DashBoard's alert list (and AnalyseWaits, HighAvailabilityMonitoring, HighAvailability_AO_Hstry_Err). --%>
<!DOCTYPE html>
<html>
<head runat="server">
    <meta charset="utf-8" />
    <title>Alert Details</title>
</head>
<body>
    <form id="form1" runat="server">
        <h3 id="SpecificWaitTypeName" runat="server">Alert Details</h3>
        <asp:Label ID="Label1" runat="server" Text="Server" AssociatedControlID="DropDownList_Choose_Server" />
        <asp:DropDownList ID="DropDownList_Choose_Server" runat="server" AutoPostBack="true" OnSelectedIndexChanged="DropDownList_Choose_Server_SelectedIndexChanged" />
        <asp:Button ID="ButtonExport_Excel" runat="server" Text="Export to Excel" OnClick="ButtonExport_Excel_Click" />
        <h4 id="H1" runat="server">Root cause</h4>
        <asp:TextBox ID="TextBoxRootCause" runat="server" TextMode="MultiLine" Rows="3" Columns="100" ReadOnly="true" />
        <h4 id="H2" runat="server">Remedy</h4>
        <asp:TextBox ID="TextBoxRemedy" runat="server" TextMode="MultiLine" Rows="3" Columns="100" ReadOnly="true" />
        <asp:GridView ID="GridView_Specific_Server_Alert_List" runat="server" AutoGenerateColumns="true"
            OnRowDataBound="GridView_Specific_Server_Alert_List_RowDataBound" EmptyDataText="No alerts found." />
    </form>
</body>
</html>
