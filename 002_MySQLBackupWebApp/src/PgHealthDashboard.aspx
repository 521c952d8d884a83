<%@ Page Language="C#" AutoEventWireup="true" Inherits="MySQLBackupWebApp.PgHealthDashboard" MasterPageFile="~/SiteMaster.Master" Title="PostgreSQL Health" %>
<asp:Content ID="Content1" ContentPlaceHolderID="MainContent" runat="server">
    <h2>PostgreSQL Health Dashboard</h2>
    <asp:UpdatePanel ID="upMain" runat="server">
        <ContentTemplate>
            Server <asp:DropDownList ID="ddlServer" runat="server" AutoPostBack="true" OnSelectedIndexChanged="ddlServer_SelectedIndexChanged" />
            Database <asp:DropDownList ID="ddlDatabase" runat="server" />
            From <asp:TextBox ID="txtFrom" runat="server" />
            To <asp:TextBox ID="txtTo" runat="server" />
            <asp:Button ID="btnApply" runat="server" Text="Apply" OnClick="btnApply_Click" />
            <p>
                Avg CPU %: <asp:Label ID="lblCpu" runat="server" Text="-" /> |
                Memory: <asp:Label ID="lblMem" runat="server" Text="-" /> |
                Active connections: <asp:Label ID="lblConns" runat="server" Text="-" /> |
                TPS: <asp:Label ID="lblTps" runat="server" Text="-" />
            </p>
            <asp:HiddenField ID="hfLabels" runat="server" />
            <asp:HiddenField ID="hfCpuData" runat="server" />
            <asp:HiddenField ID="hfConnData" runat="server" />
            <h3>Top queries</h3>
            <asp:GridView ID="gvQueries" runat="server" AutoGenerateColumns="false" EmptyDataText="No query samples in this period.">
                <Columns>
                    <asp:BoundField DataField="DatabaseName" HeaderText="Database" />
                    <asp:BoundField DataField="PeriodExecMs" HeaderText="Exec time in period (ms)" />
                </Columns>
            </asp:GridView>
        </ContentTemplate>
    </asp:UpdatePanel>
</asp:Content>
