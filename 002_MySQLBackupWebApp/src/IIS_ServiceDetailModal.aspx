<%@ Page Language="C#" AutoEventWireup="true" Inherits="MySQLBackupWebApp.IIS_ServiceDetailModal" MasterPageFile="~/SiteMaster.Master" Title="IIS Service Details" %>
<asp:Content ID="Content1" ContentPlaceHolderID="MainContent" runat="server">
    <style type="text/css">.service-group-details { display: none; }</style>
    <script type="text/javascript">
        // The group headers built by the code call this to open and close their details.
        function toggleGroup(header) {
            var d = header.nextElementSibling;
            d.style.display = d.style.display === 'block' ? 'none' : 'block';
        }
    </script>
    <h3>IIS Application Pool / Site Details</h3>
    <div id="divLoading" runat="server">Loading...</div>
    <div id="divError" runat="server" visible="false" style="color:red"><span id="lblErrorMessage" runat="server"></span></div>
    <div id="divServerInfo" runat="server" visible="false">
        Server: <span id="lblServerName" runat="server"></span> | Records: <span id="lblRecordCount" runat="server"></span> | Groups: <span id="lblUniqueServices" runat="server"></span>
    </div>
    <div id="divServiceDetails" runat="server" visible="false">
        <div id="serviceGroupsContainer" runat="server"></div>
    </div>
    <div id="divNoData" runat="server" visible="false">No IIS downtime found for this period.</div>
</asp:Content>
