<%@ Page Language="C#" AutoEventWireup="true" Inherits="MySQLBackupWebApp.Menu" MasterPageFile="~/SiteMaster.Master" Title="Menu" %>
<asp:Content ID="Content1" ContentPlaceHolderID="MainContent" runat="server">
</asp:Content>
