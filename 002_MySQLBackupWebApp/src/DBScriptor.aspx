<%@ Page Language="C#" AutoEventWireup="true" Inherits="MySQLBackupWebApp.DBScriptor" MasterPageFile="~/SiteMaster.Master" Title="Database Scripting Job" %>
<%-- Database scripting job: Connect lists the server's online databases; ticking one (only one at a time, MutExChkList)
     lists its tables and shows the script options; Save (Button1, RunNowButton_Click) stores JobMaster (JobType 11) and
     DB_Scripter, then goes to the dashboard. --%>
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
    <h2>Database Scripting Job</h2>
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
                <asp:Button ID="CancelButton" runat="server" Text="Cancel" CausesValidation="false" OnClick="CancelButton_Click" />
            </td>
        </tr>
    </table>

    <asp:Label ID="Label1" runat="server" Text="Database" />
    <asp:CheckBoxList ID="DatabaseCheckBoxList" runat="server" AutoPostBack="true"
        OnSelectedIndexChanged="DatabaseCheckBoxList_SelectedIndexChanged" />

    <asp:Panel ID="PanelScriptProperties" runat="server">
        <asp:Label ID="Label5" runat="server" AssociatedControlID="ListBoxListTablesName" Text="Tables (none selected: all)" /><br />
        <asp:ListBox ID="ListBoxListTablesName" runat="server" SelectionMode="Multiple" Rows="10"
            OnSelectedIndexChanged="CheckBoxListTables_SelectedIndexChanged" /><br />
        <asp:CheckBox ID="CheckBoxVW" runat="server" Text="Views" />
        <asp:CheckBox ID="CheckBoxUDF" runat="server" Text="Functions" />
        <asp:CheckBox ID="CheckBoxSP" runat="server" Text="Stored Procedures" />
        <asp:CheckBox ID="CheckBoxUserPerm" runat="server" Text="Users &amp; Permissions" /><br />
        <asp:CheckBox ID="CheckBoxSchema" runat="server" Text="Table Schema" Checked="true" />
        <asp:CheckBox ID="CheckBoxData" runat="server" Text="Table Data" />
        <asp:CheckBox ID="CheckBoxIncludeIfNotExists" runat="server" Text="Include If Not Exists" />
        <asp:CheckBox ID="CheckBoxScriptDrops" runat="server" Text="Script Drops" />
        <asp:CheckBox ID="CheckBoxIndexes" runat="server" Text="Indexes" Checked="true" />
        <asp:CheckBox ID="CheckBoxWithDependencies" runat="server" Text="With Dependencies" /><br />
        <asp:Label ID="LabelScriptFileName" runat="server" AssociatedControlID="TextBoxFileName" Text="Script File Name" />
        <asp:TextBox ID="TextBoxFileName" runat="server" />
        <asp:Label ID="FileNamePostfix" runat="server" Text="_&lt;object type&gt;_&lt;date&gt;.sql" /><br />
        <asp:CheckBox ID="CheckBoxDelBackupAftrNday" runat="server" Text="Delete script files after N days" AutoPostBack="true"
            OnCheckedChanged="CheckBoxDelBackupAftrNday_CheckedChanged" />
        <asp:DropDownList ID="DropDownListNdaysToDelete" runat="server" Enabled="false" />

        <asp:Panel ID="PanelOtherSrvr" runat="server">
            <asp:CheckBox ID="CheckBoxExecute_Oth_Srvr" runat="server" Text="Execute the script on another server" /><br />
            <asp:Label ID="Label9" runat="server" AssociatedControlID="TextBoxOtherServer" Text="Server" />
            <asp:TextBox ID="TextBoxOtherServer" runat="server" />
            <asp:Label ID="Label6" runat="server" AssociatedControlID="TextBoxOtherServerUser" Text="User ID" />
            <asp:TextBox ID="TextBoxOtherServerUser" runat="server" />
            <asp:Label ID="Label7" runat="server" AssociatedControlID="TextBoxOtherServerPwd" Text="Password" />
            <asp:TextBox ID="TextBoxOtherServerPwd" runat="server" TextMode="Password" />
            <asp:Label ID="Label8" runat="server" AssociatedControlID="TextBoxOtherServerDB" Text="Database" />
            <asp:TextBox ID="TextBoxOtherServerDB" runat="server" />
        </asp:Panel>

        <asp:Label ID="Label4" runat="server" AssociatedControlID="TextBoxEmailAddress" Text="E-mail" />
        <asp:TextBox ID="TextBoxEmailAddress" runat="server" />
        <asp:DropDownList ID="DropDownList_SendEmailCondition" runat="server">
            <asp:ListItem Value="2" Text="Always" />
            <asp:ListItem Value="0" Text="On failure" />
            <asp:ListItem Value="1" Text="On success" />
            <asp:ListItem Value="9" Text="Never" />
        </asp:DropDownList><br />
        <asp:Button ID="Button2" runat="server" Text="Cancel" CausesValidation="false" OnClick="CancelButton_Click" />
        <asp:Button ID="Button1" runat="server" Text="Save" OnClick="RunNowButton_Click" />
    </asp:Panel>
</asp:Content>
