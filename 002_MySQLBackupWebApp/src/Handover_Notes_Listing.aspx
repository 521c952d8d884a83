<%@ Page Language="C#" AutoEventWireup="true" Inherits="MySQLBackupWebApp.Handover_Notes_Listing" MasterPageFile="~/SiteMaster.Master" Title="Handover Notes" %>
<asp:Content ID="Content1" ContentPlaceHolderID="MainContent" runat="server">
    <h2>Handover Notes (last 7 days)</h2>
    <asp:Button ID="Button_CreateNewHandover" runat="server" Text="Create New Handover Note" OnClick="Button_CreateNewHandover_Click" />
    <asp:GridView ID="gvdetails" runat="server" AutoGenerateColumns="false" DataKeyNames="id" OnRowDataBound="gvdetails_RowDataBound">
        <Columns>
            <asp:BoundField DataField="Msg" HeaderText="Note" HtmlEncode="false" />
            <asp:BoundField DataField="CreateDate" HeaderText="Created On" />
            <asp:BoundField DataField="CreatedBy" HeaderText="Created By" />
            <asp:BoundField DataField="ModifyOn" HeaderText="Modified On" />
            <asp:BoundField DataField="ModifyBy" HeaderText="Modified By" />
            <asp:TemplateField>
                <ItemTemplate>
                    <asp:Button ID="btnEdit" runat="server" Text="Edit" OnClick="btnEdit_Click" />
                </ItemTemplate>
            </asp:TemplateField>
        </Columns>
    </asp:GridView>
</asp:Content>
