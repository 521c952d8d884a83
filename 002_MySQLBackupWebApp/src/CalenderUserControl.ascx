<%@ Control Language="C#" AutoEventWireup="true" Inherits="MySQLBackupWebApp.CalenderUserControl" %>
<asp:TextBox ID="TextBoxCalndarValue" runat="server" />
<asp:ImageButton ID="ImageButton1" runat="server" AlternateText="Calendar" ToolTip="Pick a date" CausesValidation="false"
    ImageUrl="data:image/svg+xml,%3Csvg xmlns='http://www.w3.org/2000/svg' width='16' height='16'%3E%3Crect x='1' y='3' width='14' height='12' fill='white' stroke='black'/%3E%3Crect x='1' y='3' width='14' height='3'/%3E%3C/svg%3E"
    OnClick="ImageButtonCalender_Click" />
<asp:Calendar ID="Calendar1" runat="server" OnSelectionChanged="Calendar1_SelectionChanged" />
