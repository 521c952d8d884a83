<%@ Page Language="C#" AutoEventWireup="true" Inherits="MySQLBackupWebApp.ITSM_Ticket_Create_Freq" MasterPageFile="~/SiteMaster.Master" Title="ITSM Ticket Frequency" %>
<asp:Content ID="Content1" ContentPlaceHolderID="MainContent" runat="server">
    <h2>ITSM Ticket Creation Frequency</h2>
    <asp:GridView ID="GridViewITSM_NewTktFreq" runat="server" AutoGenerateColumns="false" EmptyDataText="No alert categories found.">
        <Columns>
            <asp:TemplateField>
                <HeaderTemplate><asp:CheckBox ID="CheckBox_Checkall" runat="server" AutoPostBack="true" OnCheckedChanged="chckchanged" /></HeaderTemplate>
                <ItemTemplate><asp:CheckBox ID="chkRow" runat="server" /></ItemTemplate>
            </asp:TemplateField>
            <asp:BoundField DataField="Alert_Category_Name" HeaderText="Alert Category" />
            <asp:TemplateField HeaderText="Every">
                <ItemTemplate><asp:TextBox ID="TextBox_Duration" runat="server" Text='<%# Eval("Interval_Amount") %>' /></ItemTemplate>
            </asp:TemplateField>
            <asp:TemplateField HeaderText="Unit">
                <ItemTemplate>
                    <asp:DropDownList ID="DropDownList_Freq" runat="server" SelectedValue='<%# Eval("Interval_Type_Minute_Hour_Day") %>'>
                        <asp:ListItem Value="" Text="" />
                        <asp:ListItem Value="Minute" Text="Minute" />
                        <asp:ListItem Value="Hour" Text="Hour" />
                        <asp:ListItem Value="Day" Text="Day" />
                    </asp:DropDownList>
                </ItemTemplate>
            </asp:TemplateField>
        </Columns>
    </asp:GridView>
    <asp:Button ID="ButtonSaveStatus" runat="server" Text="Save" OnClick="ButtonSaveStatus_Click" />
</asp:Content>
