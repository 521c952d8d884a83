<%@ Page Language="C#" AutoEventWireup="true" Inherits="MySQLBackupWebApp.BackupMultiFilePopUp" MasterPageFile="~/SiteMaster.Master" Title="Backup File Locations" %>
<%@ Register Src="~/SQLServerPathBrowser.ascx" TagPrefix="uc" TagName="SQLServerPathBrowser" %>
<%-- Popup of the backup job pages (Default, Default_Edit): the extra folders of a striped backup (Backup_MultiFile_Location
     of Session["Session_BackupJobID"]). A folder picked on the server's disk is added with Add; rows are edited and deleted in the grid. --%>
<asp:Content ID="Content1" ContentPlaceHolderID="MainContent" runat="server">
    <h2>Backup File Locations</h2>
    <uc:SQLServerPathBrowser ID="SQLServerPathBrowser" runat="server" />
    <asp:Button ID="ButtonAdd" runat="server" Text="Add" OnClick="Insert" />
    <asp:GridView ID="GridView1" runat="server" AutoGenerateColumns="false" DataKeyNames="LocPK_ID" AllowPaging="true" PageSize="10"
        OnPageIndexChanging="OnPaging" OnRowDataBound="OnRowDataBound" OnRowEditing="OnRowEditing" OnRowUpdating="OnRowUpdating"
        OnRowCancelingEdit="OnRowCancelingEdit" OnRowDeleting="OnRowDeleting" EmptyDataText="No backup locations added.">
        <Columns>
            <asp:TemplateField HeaderText="Storage Location">
                <ItemTemplate><asp:Label ID="lblName" runat="server" Text='<%# Eval("Storage Location") %>' /></ItemTemplate>
                <EditItemTemplate><asp:TextBox ID="txtName" runat="server" Text='<%# Eval("Storage Location") %>'/></EditItemTemplate>
            </asp:TemplateField>
            <asp:CommandField ShowEditButton="true" ShowDeleteButton="true" />
        </Columns>
    </asp:GridView>
</asp:Content>
