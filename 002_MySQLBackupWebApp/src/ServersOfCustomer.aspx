<%@ Page Language="C#" AutoEventWireup="true" Inherits="MySQLBackupWebApp.ServersOfCustomer" MasterPageFile="~/SiteMaster.Master" Title="Customers" %>
<asp:Content ID="Content1" ContentPlaceHolderID="MainContent" runat="server">
    <h2>Customers Holding Servers</h2>
    <asp:UpdatePanel ID="UpdatePanel1" runat="server">
        <ContentTemplate>
            <asp:GridView ID="GridView1" runat="server" AutoGenerateColumns="false" DataKeyNames="Cust_ID"
                AllowPaging="true" PageSize="10" EmptyDataText="No customers."
                OnRowDataBound="OnRowDataBound" OnRowEditing="OnRowEditing" OnRowCancelingEdit="OnRowCancelingEdit"
                OnRowUpdating="OnRowUpdating" OnRowDeleting="OnRowDeleting" OnPageIndexChanging="OnPaging">
                <Columns>
                    <asp:TemplateField HeaderText="Name">
                        <ItemTemplate><asp:Label ID="lblName" runat="server" Text='<%# Eval("Cust_Name") %>' /></ItemTemplate>
                        <EditItemTemplate><asp:TextBox ID="txtName" runat="server" Text='<%# Eval("Cust_Name") %>' /></EditItemTemplate>
                    </asp:TemplateField>
                    <asp:TemplateField HeaderText="City">
                        <ItemTemplate><asp:Label ID="lblCity" runat="server" Text='<%# Eval("City") %>' /></ItemTemplate>
                        <EditItemTemplate><asp:TextBox ID="txtCity" runat="server" Text='<%# Eval("City") %>' /></EditItemTemplate>
                    </asp:TemplateField>
                    <asp:TemplateField HeaderText="Country">
                        <ItemTemplate><asp:Label ID="lblCountry" runat="server" Text='<%# Eval("Country") %>' /></ItemTemplate>
                        <EditItemTemplate><asp:TextBox ID="txtCountry" runat="server" Text='<%# Eval("Country") %>' /></EditItemTemplate>
                    </asp:TemplateField>
                    <asp:BoundField DataField="CreateDate" HeaderText="Created" ReadOnly="true" />
                    <asp:CommandField ShowEditButton="true" ShowDeleteButton="true" />
                </Columns>
            </asp:GridView>
            <table>
                <tr>
                    <td>Name: <asp:TextBox ID="txtName" runat="server" /></td>
                    <td>City: <asp:TextBox ID="TextCity" runat="server" /></td>
                    <td>Country: <asp:TextBox ID="txtCountry" runat="server" /></td>
                    <td><asp:Button ID="btnAdd" runat="server" Text="Add" OnClick="Insert" /></td>
                </tr>
            </table>
        </ContentTemplate>
    </asp:UpdatePanel>
</asp:Content>
