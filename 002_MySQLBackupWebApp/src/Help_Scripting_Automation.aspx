<%@ Page Language="C#" AutoEventWireup="true" Inherits="MySQLBackupWebApp.Help_Scripting_Automation" MasterPageFile="~/SiteMaster.Master" Title="Help - Scripting Automation" %>
<asp:Content ID="Content1" ContentPlaceHolderID="MainContent" runat="server">
    <h2>Help: scripting automation</h2>
    <asp:Panel ID="PanelUnderstanding_DB_Scripting" runat="server">
        <p>A scripting job writes the schema (and optionally the data) of the chosen tables, views, functions,
            procedures and permissions of a database to script files, in one file or one file per object, and can run
            the script on another server.</p>
        <p><a href="DBScriptor.aspx">Create a scripting job</a> | <a href="Help_Backup.aspx">Back to help</a></p>
    </asp:Panel>
</asp:Content>
