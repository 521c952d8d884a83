<%@ Page Language="C#" AutoEventWireup="true" Inherits="MySQLBackupWebApp.EditJob" MasterPageFile="~/SiteMaster.Master" Title="Edit Job Schedule" %>
<%-- A stub page: it lists the jobs and shows one schedule panel per radio button; nothing is saved. --%>
<asp:Content ID="Content1" ContentPlaceHolderID="MainContent" runat="server">
    <table>
        <tr><td><asp:Label ID="LabelSelectJob" runat="server" Text="Job" /></td>
            <td><asp:DropDownList ID="DropDownListSelectJob" runat="server" AutoPostBack="true" OnSelectedIndexChanged="DropDownListSelectJob_SelectedIndexChanged" /></td></tr>
        <tr><td><asp:Label ID="LblJobName" runat="server" Text="Job Name" /></td><td><asp:TextBox ID="TxtBoxJobName" runat="server" /></td></tr>
        <tr><td><asp:Label ID="LblDesc" runat="server" Text="Description" /></td><td><asp:TextBox ID="TxtBoxJobDesc" runat="server" /></td></tr>
        <tr><td><asp:Label ID="LabelSchUserName" runat="server" Text="User Name" /></td><td><asp:TextBox ID="TextBoxSchUserName" runat="server" /></td></tr>
        <tr><td><asp:Label ID="LabelSchPassword" runat="server" Text="Password" /></td><td><asp:TextBox ID="TextBoxSchPassword" runat="server" TextMode="Password" /></td></tr>
    </table>
    <asp:RadioButton ID="RadioButtonOneTime" runat="server" GroupName="Schedule" Text="One time" AutoPostBack="true" OnCheckedChanged="RadioButtonOneTime_CheckedChanged" />
    <asp:RadioButton ID="RadioButtonDaily" runat="server" GroupName="Schedule" Text="Daily" AutoPostBack="true" OnCheckedChanged="RadioButtonDaily_CheckedChanged" />
    <asp:RadioButton ID="RadioButtonWeekly" runat="server" GroupName="Schedule" Text="Weekly" AutoPostBack="true" OnCheckedChanged="RadioButtonWeekly_CheckedChanged" />

    <asp:Panel ID="PanelScheduleOneTime" runat="server">
        <asp:Label ID="LabelOnetimeStDt" runat="server" Text="Start date" />
        <asp:Calendar ID="CalendarOneTime" runat="server" OnSelectionChanged="CalendarOneTime_SelectionChanged" />
        <asp:Label ID="Label2" runat="server" Text="Start" />
        <asp:TextBox ID="TextBoxOneTime" runat="server" />
        <asp:CheckBox ID="CheckBoxEnabledOneTime" runat="server" Text="Enabled" />
    </asp:Panel>

    <asp:Panel ID="PanelScheduleDaily" runat="server">
        <asp:Label ID="LabelStartDate" runat="server" Text="Start date" />
        <asp:Calendar ID="CalendarDaily" runat="server" />
        <asp:Label ID="LabelStartTime" runat="server" Text="Start time" />
        <asp:TextBox ID="TextBoxDaily" runat="server" />
        Every <asp:TextBox ID="TextBoxDays" runat="server" /> days<br />
        <asp:RadioButton ID="RadioButtonOccurOnce" runat="server" GroupName="DailyFreq" Text="Occurs once at" />
        <asp:DropDownList ID="DropDownListOccurOnceHH" runat="server" />
        <asp:DropDownList ID="DropDownListOccurOnceMinute" runat="server" />
        <asp:DropDownList ID="DropDownListOccurOnceSecond" runat="server" /><br />
        <asp:RadioButton ID="RadioButtonHourRepeat" runat="server" GroupName="DailyFreq" Text="Repeats every" />
        <asp:DropDownList ID="DropDownListHour" runat="server" />
        <asp:DropDownList ID="DropDownListMinute" runat="server" />
        <asp:DropDownList ID="DropDownListSecond" runat="server" /><br />
        <asp:CheckBox ID="CheckBoxDaily" runat="server" Text="Enabled" />
    </asp:Panel>

    <asp:Panel ID="PanelScheduleWeekly" runat="server">
        <asp:Label ID="LabelStDtWeekly" runat="server" Text="Start date" />
        <asp:Calendar ID="CalendarStDtDaily" runat="server" />
        <asp:Label ID="LabelSttimeweekly" runat="server" Text="Start time" />
        <asp:TextBox ID="TextBoxWeekly" runat="server" /><br />
        <asp:CheckBox ID="CheckBoxSunday" runat="server" Text="Sun" />
        <asp:CheckBox ID="CheckBoxMonday" runat="server" Text="Mon" />
        <asp:CheckBox ID="CheckBoxTuesday" runat="server" Text="Tue" />
        <asp:CheckBox ID="CheckBoxWednesday" runat="server" Text="Wed" />
        <asp:CheckBox ID="CheckBoxThursday" runat="server" Text="Thu" />
        <asp:CheckBox ID="CheckBoxFriday" runat="server" Text="Fri" />
        <asp:CheckBox ID="CheckBoxSaturday" runat="server" Text="Sat" /><br />
        <asp:RadioButton ID="RadioButton1" runat="server" GroupName="WeeklyFreq" Text="Occurs once at" />
        <asp:DropDownList ID="DropDownListWeeklyOnceHH" runat="server" />
        <asp:DropDownList ID="DropDownListWeeklyMMOnce" runat="server" />
        <asp:DropDownList ID="DropDownListWeeklySS1" runat="server" /><br />
        <asp:RadioButton ID="RadioButtonRepeatOccurWeekly" runat="server" GroupName="WeeklyFreq" Text="Repeats every" />
        <asp:DropDownList ID="DropDownListWeeklyHH" runat="server" />
        <asp:DropDownList ID="DropDownListWeeklyMM" runat="server" />
        <asp:DropDownList ID="DropDownListWeeklySS" runat="server" />
    </asp:Panel>
</asp:Content>
