<%@ Page Language="C#" AutoEventWireup="true" Inherits="MySQLBackupWebApp.ServerDiskStorage" MasterPageFile="~/SiteMaster.Master" Title="Server Disk Storage" %>
<asp:Content ID="Content1" ContentPlaceHolderID="MainContent" runat="server">
    <h2>Windows Server Disk Storage</h2>
    Sort by:
    <asp:LinkButton ID="lbtnSortByServer" runat="server" Text="Server" OnClick="SortByServer_Click" /> |
    <asp:LinkButton ID="lbtnSortByFreeSpace" runat="server" Text="Free space" OnClick="SortByFreeSpace_Click" /> |
    <asp:LinkButton ID="lbtnSortByTotalSize" runat="server" Text="Total size" OnClick="SortByTotalSize_Click" /> |
    <asp:LinkButton ID="lbtnRefresh" runat="server" Text="Refresh" OnClick="Refresh_Click" />
    <asp:GridView ID="GridView_DiskStorage" runat="server" AutoGenerateColumns="false" EmptyDataText="No disk storage data found.">
        <Columns>
            <asp:BoundField DataField="ServerName" HeaderText="Server" />
            <asp:BoundField DataField="DiskDriveName" HeaderText="Drive" />
            <asp:BoundField DataField="FullSizeGB" HeaderText="Total (GB)" DataFormatString="{0:N2}" />
            <asp:BoundField DataField="UsedSpaceGB" HeaderText="Used (GB)" DataFormatString="{0:N2}" />
            <asp:BoundField DataField="FreeSpaceGB" HeaderText="Free (GB)" DataFormatString="{0:N2}" />
            <asp:TemplateField HeaderText="Free %">
                <ItemTemplate>
                    <span class='<%# GetProgressBarClass(Convert.ToDouble(Eval("FreeSpaceGB")), Convert.ToDouble(Eval("FullSizeGB"))) %>'><%# GetFreeSpacePercentage(Convert.ToDouble(Eval("FreeSpaceGB")), Convert.ToDouble(Eval("FullSizeGB"))) %>%</span>
                </ItemTemplate>
            </asp:TemplateField>
            <asp:BoundField DataField="Timestamp" HeaderText="Sampled" />
        </Columns>
    </asp:GridView>
</asp:Content>
