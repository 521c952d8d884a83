<%@ Page Language="C#" AutoEventWireup="true" Inherits="MySQLBackupWebApp.ITSM_Tkt_Create_Condition_List_Setting" MasterPageFile="~/SiteMaster.Master" Title="ITSM Ticket Conditions" %>
<asp:Content ID="Content1" ContentPlaceHolderID="MainContent" runat="server">
    <h2>Alerts that Raise an ITSM Ticket</h2>
    <asp:Label ID="lblInfo" runat="server" ForeColor="Green" />
    <asp:Label ID="lblError" runat="server" ForeColor="Red" />
    <asp:GridView ID="gvAlertList" runat="server" AutoGenerateColumns="false" DataKeyNames="ID" EmptyDataText="No alert categories found.">
        <Columns>
            <asp:TemplateField HeaderText="Raise ticket">
                <ItemTemplate><asp:CheckBox ID="chkIsRequired" runat="server" Checked='<%# Eval("Is_Required") != DBNull.Value && Convert.ToBoolean(Eval("Is_Required")) %>' /></ItemTemplate>
            </asp:TemplateField>
            <asp:BoundField DataField="Source_SQL_Win" HeaderText="Source" />
            <asp:BoundField DataField="Alert_Category_Name" HeaderText="Alert Category" />
            <asp:BoundField DataField="_Description" HeaderText="Description" />
        </Columns>
    </asp:GridView>
    <asp:Button ID="btnSave" runat="server" Text="Save" OnClick="btnSave_Click" />
</asp:Content>
