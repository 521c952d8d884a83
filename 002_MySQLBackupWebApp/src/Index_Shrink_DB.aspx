<%@ Page Language="C#" AutoEventWireup="true" Inherits="MySQLBackupWebApp.Index_Shrink_DB" MasterPageFile="~/SiteMaster.Master" Title="Index, Shrink and Statistics Job" %>
<%-- Index/shrink/statistics maintenance job: Connect lists the server's online databases (one may be ticked,
     MutExChkList); Show SQL previews the generated T-SQL in an alert; Save stores Index_Shrink_Stats and JobMaster
     (JobType 3) and goes to the monitored job list. --%>
<asp:Content ID="Content1" ContentPlaceHolderID="MainContent" runat="server">
    <script type="text/javascript">
        // The code puts onclick="MutExChkList(this)" on every database item: ticking one unticks the others.
        function MutExChkList(item) {
            var chk = item.tagName === 'INPUT' ? item : item.getElementsByTagName('input')[0];
            if (!chk || !chk.checked) return;
            var all = document.getElementById('<%= DatabaseCheckBoxList.ClientID %>').getElementsByTagName('input');
            for (var i = 0; i < all.length; i++) { if (all[i] !== chk) all[i].checked = false; }
        }
    </script>
    <h2>Index, Shrink and Statistics Job</h2>
    <asp:HiddenField ID="HiddenFieldAuthenticationType" runat="server" />
    <asp:HiddenField ID="HiddenFieldServerName" runat="server" />
    <asp:HiddenField ID="HiddenFieldUserID" runat="server" />
    <asp:HiddenField ID="HiddenFieldPassword" runat="server" Visible="false" />
    <asp:HiddenField ID="HiddenFieldJobName" runat="server" />
    <asp:HiddenField ID="HiddenFieldJobDescription" runat="server" />
    <asp:HiddenField ID="HiddenFieldSendEmailSelection" runat="server" />
    <asp:HiddenField ID="HiddenFieldRunJobAfterSave_Y_N" runat="server" />
    <asp:HiddenField ID="HiddenFieldJobNewID" runat="server" />
    <table>
        <tr>
            <td><asp:Label ID="Label2" runat="server" AssociatedControlID="txtbx_JobName" Text="Job Name" /></td>
            <td><asp:TextBox ID="txtbx_JobName" runat="server" /></td>
        </tr>
        <tr>
            <td><asp:Label ID="Label3" runat="server" AssociatedControlID="txtbx_JobDescription" Text="Job Description" /></td>
            <td><asp:TextBox ID="txtbx_JobDescription" runat="server" /></td>
        </tr>
        <tr>
            <td>SQL Server</td>
            <td><asp:TextBox ID="ServerNametxtbox" runat="server" /></td>
        </tr>
        <tr>
            <td><asp:Label ID="UserIDlbl" runat="server" AssociatedControlID="UserIDTextBox" Text="User ID" /></td>
            <td><asp:TextBox ID="UserIDTextBox" runat="server" /></td>
        </tr>
        <tr>
            <td><asp:Label ID="Passwordlbl" runat="server" AssociatedControlID="PasswordTextBox" Text="Password" /></td>
            <td><asp:TextBox ID="PasswordTextBox" runat="server" TextMode="Password" /></td>
        </tr>
        <tr>
            <td><asp:Label ID="LabelDefDB" runat="server" AssociatedControlID="TextBoxDefDB" Text="Default Database" /></td>
            <td><asp:TextBox ID="TextBoxDefDB" runat="server" Text="master" /></td>
        </tr>
        <tr>
            <td></td>
            <td>
                <asp:Button ID="ConnectButton" runat="server" Text="Connect" OnClick="ConnectButton_Click" />
                <asp:Button ID="CancelButton" runat="server" Text="Cancel" CausesValidation="false" OnClick="ButtonCancel_Click" />
            </td>
        </tr>
    </table>

    <asp:Label ID="Label1" runat="server" Text="Database" />
    <asp:CheckBoxList ID="DatabaseCheckBoxList" runat="server" AutoPostBack="true"
        OnSelectedIndexChanged="DatabaseCheckBoxList_SelectedIndexChanged" OnDataBinding="DatabaseCheckBoxList_DataBinding" />

    <asp:CheckBox ID="CheckBox_Shrink" runat="server" Text="Shrink" AutoPostBack="true" OnCheckedChanged="RadioButton_Shrink_CheckedChanged" />
    <asp:Panel ID="Panel_Shrink" runat="server" Visible="false">
        <asp:RadioButton ID="RadioButtonFullDB" runat="server" GroupName="ShrinkLevel" Text="Full database" Checked="true" />
        <asp:RadioButton ID="RadioButtonDataFile" runat="server" GroupName="ShrinkLevel" Text="Data files" />
        <asp:RadioButton ID="RadioButtonLogFile" runat="server" GroupName="ShrinkLevel" Text="Log file" />
    </asp:Panel><br />
    <asp:CheckBox ID="CheckBoxRebuild" runat="server" Text="Rebuild all indexes" AutoPostBack="true" OnCheckedChanged="CheckBoxRebuild_CheckedChanged" />
    <asp:Panel ID="PanelRebuild" runat="server" Visible="false">
        <asp:Label ID="Label5" runat="server" AssociatedControlID="DropDownListFillFactor" Text="Fill factor" />
        <asp:DropDownList ID="DropDownListFillFactor" runat="server" />
        <asp:CheckBox ID="CheckBoxWithOnline" runat="server" Text="ONLINE = ON" />
    </asp:Panel><br />
    <asp:CheckBox ID="CheckBoxReorganize" runat="server" Text="Reorganize all indexes" /><br />
    <asp:CheckBox ID="CheckBoxStats" runat="server" Text="Update statistics (FULLSCAN)" /><br />
    <asp:CheckBox ID="CheckBoxSQLPlanner_Purge" runat="server" Text="Purge SQL Planner monitoring data older than (days)" />
    <asp:TextBox ID="TextBoxSQLPlanner_Purge_Days" runat="server" Text="30" /><br />
    <asp:CheckBox ID="CheckBox_RefreshAppParamCache" runat="server" Text="Refresh application parameter cache" /><br />

    <asp:Label ID="Label4" runat="server" AssociatedControlID="TextBoxEmailAddress" Text="E-mail" />
    <asp:TextBox ID="TextBoxEmailAddress" runat="server" />
    <asp:DropDownList ID="DropDownList_SendEmailCondition" runat="server">
        <asp:ListItem Value="2" Text="Always" />
        <asp:ListItem Value="0" Text="On failure" />
        <asp:ListItem Value="1" Text="On success" />
        <asp:ListItem Value="9" Text="Never" />
    </asp:DropDownList><br />
    <asp:Button ID="ButtonCancel" runat="server" Text="Cancel" CausesValidation="false" OnClick="ButtonCancel_Click" />
    <asp:Button ID="PreparedSQLCmdShowButton" runat="server" Text="Show SQL" OnClick="PreparedSQLCmdShowButton_Click" />
    <asp:Button ID="ButtonSaveJob" runat="server" Text="Save" OnClick="ButtonSaveJob_Click" />
</asp:Content>
