<%@ Page Language="C#" AutoEventWireup="true" ValidateRequest="false" Inherits="MySQLBackupWebApp.Handover_Notes_Create_Update" MasterPageFile="~/SiteMaster.Master" Title="Handover Note" %>
<%-- ValidateRequest is off: the editor posts the note as HTML. --%>
<asp:Content ID="Content1" ContentPlaceHolderID="MainContent" runat="server">
    <h2>Handover Note</h2>
    <asp:Label ID="lbltxt" runat="server" Text="Handover information" />
    <br />
    <FTB:FreeTextBox ID="FreeTextBox1" runat="server" />
    <br />
    <asp:Button ID="btnSubmit" runat="server" Text="Save" OnClick="btnSubmit_Click" />
    <asp:Button ID="ButtonCancel" runat="server" Text="Cancel" CausesValidation="false" OnClick="ButtonCancel_Click" />
</asp:Content>
