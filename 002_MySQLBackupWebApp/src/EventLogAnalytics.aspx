<%@ Page Language="C#" AutoEventWireup="true" Inherits="MySQLBackupWebApp.EventLogAnalytics" MasterPageFile="~/SiteMaster.Master" Title="Event Log Analytics" %>
<asp:Content ID="Content1" ContentPlaceHolderID="MainContent" runat="server">
    <h2>Windows Event Log Analytics</h2>
    <table>
        <tr>
            <td>Server</td>
            <td><asp:ListBox ID="ListBox_Individual_Server_Select" runat="server" Rows="5" /></td>
        </tr>
        <tr>
            <td>From / To</td>
            <td><asp:TextBox ID="txtFromDate" runat="server" /> <asp:TextBox ID="txtToDate" runat="server" /></td>
        </tr>
        <tr>
            <td>Event type</td>
            <td>
                <asp:DropDownList ID="ddlEventType" runat="server">
                    <asp:ListItem Value="" Text="All" />
                    <asp:ListItem Value="Critical" Text="Critical" />
                    <asp:ListItem Value="Error" Text="Error" />
                    <asp:ListItem Value="Warning" Text="Warning" />
                    <asp:ListItem Value="Information" Text="Information" />
                </asp:DropDownList>
            </td>
        </tr>
        <tr>
            <td>Source</td>
            <td><asp:TextBox ID="txtEventSource" runat="server" /></td>
        </tr>
        <tr>
            <td>Message</td>
            <td><asp:TextBox ID="TextBoxMessage" runat="server" /></td>
        </tr>
    </table>
    <asp:Button ID="btnSearch" runat="server" Text="Search" OnClick="btnSearch_Click" />
    <asp:Button ID="btnReset" runat="server" Text="Reset" OnClick="btnReset_Click" />
    <asp:HiddenField ID="hdnChartJson" runat="server" />
    <asp:HiddenField ID="hdnServerChartJson" runat="server" />
    <asp:GridView ID="gvEventLogs" runat="server" AutoGenerateColumns="false" AllowPaging="true" PageSize="50"
        OnPageIndexChanging="gvEventLogs_PageIndexChanging" EmptyDataText="No event log entries found.">
        <Columns>
            <asp:BoundField DataField="TimeGenerated" HeaderText="Time" />
            <asp:BoundField DataField="ComputerName" HeaderText="Computer" />
            <asp:BoundField DataField="EventLogSource" HeaderText="Log" />
            <asp:BoundField DataField="EventType" HeaderText="Type" />
            <asp:BoundField DataField="EventSource" HeaderText="Source" />
            <asp:BoundField DataField="Message" HeaderText="Message" />
        </Columns>
    </asp:GridView>
</asp:Content>
