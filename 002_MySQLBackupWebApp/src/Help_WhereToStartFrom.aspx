<%@ Page Language="C#" AutoEventWireup="true" Inherits="System.Web.UI.Page" MasterPageFile="~/SiteMaster.Master" Title="Where to start from" %>
<asp:Content ID="Content1" ContentPlaceHolderID="MainContent" runat="server">
    <h2>Where to start from</h2>
    <p>No job has been created yet. Start with one of these:</p>
    <ul>
        <li><asp:HyperLink ID="HyperLinkSettings" runat="server" NavigateUrl="~/Settings.aspx" Text="Settings: add a user or a server, set up e-mail" /></li>
        <li><asp:HyperLink ID="HyperLinkBackup" runat="server" NavigateUrl="~/Default.aspx" Text="Create a backup job" /></li>
        <li><asp:HyperLink ID="HyperLinkMonitoring" runat="server" NavigateUrl="~/CreateAlert.aspx" Text="Monitor a SQL Server (alerts)" /></li>
    </ul>
</asp:Content>
