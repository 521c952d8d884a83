<%@ Page Language="C#" AutoEventWireup="true" Inherits="MySQLBackupWebApp.CreateSchedule" MasterPageFile="~/SiteMaster.Master" Title="Job Schedule" %>
<%@ Register Src="~/CalenderUserControl.ascx" TagPrefix="uc" TagName="CalenderUserControl" %>
<%-- Schedule of the job in Session["JobID"] (set by the job list's Schedule button): a job with a schedule shows it with
     Edit and Delete; Submit creates (or replaces) the Windows scheduled task that runs the console program with the
     JobID and stores it in ScheduleDetailMaster. The times are plain form fields (HH:MM) that the code reads from Request.Form. --%>
<asp:Content ID="Content1" ContentPlaceHolderID="MainContent" runat="server">
    <h2>Job Schedule</h2>
    <asp:Label ID="Label2" runat="server" AssociatedControlID="txtbx_JobName" Text="Job Name" />
    <asp:TextBox ID="txtbx_JobName" runat="server" ReadOnly="true" />
    <asp:Label ID="lblMessage" runat="server" Visible="false" />

    <asp:Panel ID="PanelJobExist" runat="server">
        <p>Current schedule: <asp:Label ID="LabelJobExist" runat="server" /></p>
        <asp:Button ID="ButtonEditSchedule" runat="server" Text="Edit Schedule" OnClick="ButtonEditSchedule_Click" />
        <asp:Button ID="Button1" runat="server" Text="Delete Schedule" OnClick="ButtonDeleteSchedule_Click" />
    </asp:Panel>

    <asp:Panel ID="PanelScheduleControl" runat="server">
        <asp:RadioButton ID="RadioButtonOneTime" runat="server" GroupName="ScheduleType" Text="One time" AutoPostBack="true" OnCheckedChanged="RadioButtonOneTime_CheckedChanged" />
        <asp:RadioButton ID="RadioButtonDaily" runat="server" GroupName="ScheduleType" Text="Daily" AutoPostBack="true" OnCheckedChanged="RadioButtonDaily_CheckedChanged" />
        <asp:RadioButton ID="RadioButtonWeekly" runat="server" GroupName="ScheduleType" Text="Weekly" AutoPostBack="true" OnCheckedChanged="RadioButtonWeekly_CheckedChanged" />

        <asp:Panel ID="PanelScheduleOneTime" runat="server">
            <asp:Label ID="Label1" runat="server" Text="Date" />
            <uc:CalenderUserControl ID="CalenderUserControlOnce" runat="server" />
            <asp:Label ID="Label5" runat="server" Text="Start time (HH:MM)" />
            <input type="text" name="timeformatExampleHHMM" />
        </asp:Panel>

        <asp:Panel ID="PanelScheduleDaily" runat="server">
            <asp:Label ID="Label3" runat="server" Text="Start date" />
            <uc:CalenderUserControl ID="CalenderUserControlDaily" runat="server" />
            <br />
            <asp:Label ID="Label7" runat="server" Text="Recur every N days" />
            <asp:DropDownList ID="DropDownListDailySch_recurdays" runat="server" />
            <br />
            <asp:RadioButton ID="RadioButtonSchDailyOccurOnceat" runat="server" GroupName="DailyOccur" Text="Occurs once at" AutoPostBack="true" OnCheckedChanged="RadioButtonSchDailyOccurOnceat_CheckedChanged" />
            <asp:Panel ID="PanelOccurOnceTime" runat="server" Visible="false">
                Time (HH:MM) <input type="text" name="timeformatExampleHHMMAMPMDaily" />
            </asp:Panel>
            <asp:RadioButton ID="RadioButtonSchDailyRepeatTaskAt" runat="server" GroupName="DailyOccur" Text="Repeat task every" AutoPostBack="true" OnCheckedChanged="RadioButtonSchDailyRepeatTaskAt_CheckedChanged" />
            <asp:Panel ID="PanelRepeatTask" runat="server" Visible="false">
                Interval (HH:MM) <input type="text" name="timeformatExampleHHMMDaily" />
            </asp:Panel>
        </asp:Panel>

        <asp:Panel ID="PanelScheduleWeekly" runat="server">
            <asp:Label ID="Label4" runat="server" Text="Start date" />
            <uc:CalenderUserControl ID="CalenderUserControlWeek" runat="server" />
            <br />
            <asp:Label ID="Label6" runat="server" Text="Recur every N weeks" />
            <asp:DropDownList ID="DropDownListRecurEveryNweek" runat="server" />
            <br />
            <asp:RadioButton ID="RadioButtonWeeklyOccurOnce" runat="server" GroupName="WeeklyOccur" Text="Occurs once at" AutoPostBack="true" OnCheckedChanged="RadioButtonWeeklyOccurOnce_CheckedChanged" />
            <asp:Panel ID="PanelWeekOccurOnce" runat="server" Visible="false">
                Time (HH:MM) <input type="text" name="timeformat24Hour_weekly" />
            </asp:Panel>
            <asp:RadioButton ID="RadioButtonWeeklyRepeatTaskAtEveryTime" runat="server" GroupName="WeeklyOccur" Text="Repeat task every" AutoPostBack="true" OnCheckedChanged="RadioButtonWeeklyRepeatTaskAtEveryTime_CheckedChanged" />
            <asp:Panel ID="PanelWeekEveryHHMM" runat="server" Visible="false">
                Interval (HH:MM) <input type="text" name="timeformatExampleHHMMWeekly" />
            </asp:Panel>
            <br />
            <asp:Label ID="Label8" runat="server" AssociatedControlID="WeekdaysList" Text="Days" />
            <asp:ListBox ID="WeekdaysList" runat="server" SelectionMode="Multiple" Rows="7">
                <asp:ListItem Value="MON" Text="Monday" />
                <asp:ListItem Value="TUE" Text="Tuesday" />
                <asp:ListItem Value="WED" Text="Wednesday" />
                <asp:ListItem Value="THU" Text="Thursday" />
                <asp:ListItem Value="FRI" Text="Friday" />
                <asp:ListItem Value="SAT" Text="Saturday" />
                <asp:ListItem Value="SUN" Text="Sunday" />
            </asp:ListBox>
        </asp:Panel>

        <asp:Panel ID="PanelSubmit" runat="server">
            <asp:Button ID="ButtonCancel" runat="server" Text="Cancel" CausesValidation="false" OnClick="ButtonCancel_Click" />
            <asp:Button ID="ButtonSubmit" runat="server" Text="Submit" OnClick="ButtonSubmit_Click" />
        </asp:Panel>
    </asp:Panel>
</asp:Content>
