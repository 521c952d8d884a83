<%@ Page Language="C#" AutoEventWireup="true" Async="true" Inherits="MySQLBackupWebApp.ITSMTicketHistory" MasterPageFile="~/SiteMaster.Master" Title="ITSM Ticket History" %>
<asp:Content ID="Content1" ContentPlaceHolderID="MainContent" runat="server">
    <h2>ITSM Ticket History</h2>
    <asp:Label ID="lblTicketStatusFilter" runat="server" AssociatedControlID="ddlTicketStatusFilter" Text="Status" />
    <asp:DropDownList ID="ddlTicketStatusFilter" runat="server" />
    <asp:Button ID="btnApplyFilter" runat="server" Text="Apply" OnClick="btnApplyFilter_Click" />
    <asp:Button ID="btnBulkRefresh" runat="server" Text="Refresh status from ServiceNow" OnClick="btnBulkRefresh_Click" />
    <br />
    <asp:Label ID="lblInfo" runat="server" ForeColor="Green" />
    <asp:Label ID="lblError" runat="server" ForeColor="Red" />
    <asp:GridView ID="gvTickets" runat="server" AutoGenerateColumns="false" DataKeyNames="ID" AllowPaging="true" PageSize="25"
        OnPageIndexChanging="gvTickets_PageIndexChanging" OnRowDataBound="gvTickets_RowDataBound"
        OnRowCommand="gvTickets_RowCommand" OnRowDeleting="gvTickets_RowDeleting" EmptyDataText="No tickets found.">
        <Columns>
            <asp:BoundField DataField="ID" HeaderText="ID" />
            <asp:BoundField DataField="ServerName" HeaderText="Server" />
            <asp:BoundField DataField="ServerType_SQL_Win" HeaderText="Type" />
            <asp:BoundField DataField="Alert_Category_Name" HeaderText="Category" />
            <asp:BoundField DataField="Last_Tkt_Create_DateTime" HeaderText="Created" />
            <asp:TemplateField HeaderText="Message">
                <ItemTemplate><%# Server.HtmlEncode(GetEmailPreview(Eval("Email_Msg"))) %></ItemTemplate>
            </asp:TemplateField>
            <asp:TemplateField HeaderText="Status">
                <ItemTemplate><span class='<%# GetStatusCss(Eval("Ticket_Status")) %>'><%# Eval("Ticket_Status") %></span></ItemTemplate>
            </asp:TemplateField>
            <asp:BoundField DataField="IncidentID" HeaderText="Incident" />
            <asp:BoundField DataField="Ticket_Last_UpdatedOn" HeaderText="Updated" />
            <asp:TemplateField>
                <ItemTemplate>
                    <asp:Button ID="btnCreate" runat="server" Text="Create ticket" CommandName="CreateTicket" CommandArgument='<%# Eval("ID") %>' />
                    <asp:LinkButton ID="lnkDelete" runat="server" Text="Delete" CommandName="Delete" OnClientClick="return confirm('Delete this row?');" />
                </ItemTemplate>
            </asp:TemplateField>
        </Columns>
    </asp:GridView>
</asp:Content>
