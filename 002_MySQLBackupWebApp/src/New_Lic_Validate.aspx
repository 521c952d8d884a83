<%@ Page Language="C#" AutoEventWireup="true" Inherits="MySQLBackupWebApp.New_Lic_Validate" MasterPageFile="~/SiteMaster.Master" Title="Validate Licence" %>
<%-- Code-behind: New_Lic.aspx.cs (class New_Lic_Validate); Settings' Register tab redirects here. --%>
<asp:Content ID="Content1" ContentPlaceHolderID="MainContent" runat="server">
    <h2>Validate Licence</h2>
    <asp:Label ID="Label_OTP_sent_EmailID" runat="server" />
    <br />
    <asp:Label ID="Label1" runat="server" AssociatedControlID="TextBox_OTP" Text="Enter OTP" />
    <asp:TextBox ID="TextBox_OTP" runat="server" />
    <asp:Button ID="Button_Submit_Licence_Validate" runat="server" Text="Validate" OnClick="Button_Submit_Licence_Validate_Click" />
    <br />
    <asp:Label ID="Label_Lic_confirm_msg" runat="server" />
</asp:Content>
