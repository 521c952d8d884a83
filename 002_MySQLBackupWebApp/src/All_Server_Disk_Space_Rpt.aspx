<%@ Page Language="C#" AutoEventWireup="true" Inherits="MySQLBackupWebApp.All_Server_Disk_Space_Rpt" MasterPageFile="~/SiteMaster.Master" Title="All Server Disk Space" %>
<asp:Content ID="Content1" ContentPlaceHolderID="MainContent" runat="server">
    <h3>Disk space of all servers</h3>
    <asp:Button ID="ButtonConnect" runat="server" Text="Reload" OnClick="ButtonConnect_Click" />
    <asp:GridView ID="GridViewDiskSpaceAnalyze" runat="server" AutoGenerateColumns="true" AllowPaging="true" PageSize="50"
        OnPageIndexChanging="GridViewIndexAnalyze_PageIndexChanging" OnRowDataBound="GridViewDiskSpaceAnalyze_RowDataBound">
        <Columns>
            <asp:TemplateField>
                <HeaderTemplate>
                    <asp:CheckBox ID="CheckBox_Checkall" runat="server" AutoPostBack="true" OnCheckedChanged="chckchanged" />
                </HeaderTemplate>
                <ItemTemplate>
                    <asp:CheckBox ID="chkRow" runat="server" />
                </ItemTemplate>
            </asp:TemplateField>
        </Columns>
    </asp:GridView>
</asp:Content>
