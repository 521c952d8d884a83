<%@ Page Language="C#" AutoEventWireup="true" Inherits="MySQLBackupWebApp.ServiceDetailsModal" %>
<!DOCTYPE html>
<html>
<head runat="server">
    <meta charset="utf-8" />
    <title>Windows Service Details</title>
    <style type="text/css">.service-group-details { display: none; }</style>
    <script type="text/javascript">
        // The group headers built by the code call this to open and close their details.
        function toggleGroup(header) {
            var d = header.nextElementSibling;
            d.style.display = d.style.display === 'block' ? 'none' : 'block';
        }
    </script>
</head>
<body>
    <form id="form1" runat="server">
        <h3>Windows Service Details</h3>
        <div id="divLoading" runat="server">Loading...</div>
        <asp:Label ID="lblErrorMessage" runat="server" ForeColor="Red" Visible="false" />
        <div id="divServerInfo" runat="server" visible="false">
            Server: <asp:Label ID="lblServerName" runat="server" /> (<asp:Label ID="lblServerGuid" runat="server" />)<br />
            Records: <asp:Label ID="lblTotalServices" runat="server" /> | Services: <asp:Label ID="lblUniqueServices" runat="server" /> | Updated: <asp:Label ID="lblLastUpdated" runat="server" />
        </div>
        <div id="divServiceDetails" runat="server" visible="false">
            Groups: <asp:Label ID="lblGroupCount" runat="server" /> | Rows: <asp:Label ID="lblRecordCount" runat="server" />
            <div id="serviceGroupsContainer" runat="server"></div>
        </div>
        <div id="divNoData" runat="server" visible="false">No service downtime found for this period.</div>
    </form>
</body>
</html>
