<%@ Page Language="C#" AutoEventWireup="true" Inherits="MySQLBackupWebApp.EditAlert" MasterPageFile="~/SiteMaster.Master" Title="Edit SQL Server Monitoring" %>
<%-- Edit the SQL Server monitoring plan of Session["JobID"] (set by DashBoard_Monitored_JobList): Connect lists the
     server's databases and marks the stored thresholds; Save (Button1, RunNowButton_Click) updates AlertMe, the thresholds
     and the data-pull task. --%>
<asp:Content ID="Content1" ContentPlaceHolderID="MainContent" runat="server">
    <h2>Edit SQL Server Monitoring &amp; Alert Plan</h2>
    <table>
        <tr>
            <td><asp:Label ID="Label2" runat="server" AssociatedControlID="txtbx_JobName" Text="Job Name" /></td>
            <td><asp:TextBox ID="txtbx_JobName" runat="server" ReadOnly="true" /></td>
        </tr>
        <tr>
            <td><asp:Label ID="Label3" runat="server" AssociatedControlID="txtbx_JobDescription" Text="Description" /></td>
            <td><asp:TextBox ID="txtbx_JobDescription" runat="server" ReadOnly="true" /></td>
        </tr>
        <tr>
            <td>SQL Server</td>
            <td><asp:TextBox ID="ServerNametxtbox" runat="server" /></td>
        </tr>
        <tr>
            <td>Authentication</td>
            <td>
                <asp:DropDownList ID="DropDownList_AuthType" runat="server">
                    <asp:ListItem Value="SQL Server Authentication" Text="SQL Server Authentication" />
                    <asp:ListItem Value="Windows Authentication" Text="Windows Authentication" />
                    <asp:ListItem Value="Azure Active Directory - Password" Text="Azure Active Directory - Password" />
                    <asp:ListItem Value="Azure Active Directory - Integrated" Text="Azure Active Directory - Integrated" />
                </asp:DropDownList>
            </td>
        </tr>
        <tr>
            <td><asp:Label ID="UserIDlbl" runat="server" AssociatedControlID="UserIDTextBox" Text="User" /></td>
            <td><asp:TextBox ID="UserIDTextBox" runat="server" /></td>
        </tr>
        <tr>
            <td><asp:Label ID="Passwordlbl" runat="server" AssociatedControlID="PasswordTextBox" Text="Password" /></td>
            <td><asp:TextBox ID="PasswordTextBox" runat="server" TextMode="Password" /></td>
        </tr>
        <tr>
            <td><asp:Label ID="LabelDefDB" runat="server" AssociatedControlID="TextBoxDefDB" Text="Default Database" /></td>
            <td><asp:TextBox ID="TextBoxDefDB" runat="server" /></td>
        </tr>
        <tr>
            <td></td>
            <td>
                <asp:Button ID="CancelButton" runat="server" Text="Cancel" CausesValidation="false" OnClick="CancelButton_Click" />
                <asp:Button ID="ConnectButton" runat="server" Text="Connect" OnClick="ConnectButton_Click" />
            </td>
        </tr>
    </table>
    <asp:Panel ID="PanelAuthMsg" runat="server">
        <p>Enter the password and connect to load the alert settings of this server.</p>
    </asp:Panel>

    <asp:Panel ID="PanelCheckDataPullAvailable" runat="server">
        <p>
            <asp:Label ID="Label8" runat="server" AssociatedControlID="DropDownListFrequency" Text="Pull data every" />
            <asp:DropDownList ID="DropDownListFrequency" runat="server" />
            <asp:Label ID="Label10" runat="server" Text="minute(s)" />
        </p>
        <asp:Panel ID="Panel_AzureSQLDBList" runat="server" Visible="false">
            <asp:Label ID="Label39" runat="server" AssociatedControlID="ListBox_AzureSQLDBList" Text="Azure SQL databases to monitor" /><br />
            <asp:ListBox ID="ListBox_AzureSQLDBList" runat="server" SelectionMode="Multiple" Rows="6" />
        </asp:Panel>
        <asp:Panel ID="PanelAlertSetting" runat="server">
        <table>
            <tr>
                <td><asp:CheckBox ID="CheckBoxCPUCheck" runat="server" Text="CPU" Checked="true" /></td>
                <td>
                    <asp:Label ID="LabelCPU" runat="server" Text=" when Average CPU usage % is >= " />
                    <asp:DropDownList ID="DropDownListCPUUsagePercent" runat="server" />
                    <asp:Label ID="Label5" runat="server" Text=" for the last " />
                    <asp:DropDownList ID="DropDownListCPUUsageMinute" runat="server" />
                    <asp:Label ID="Label6" runat="server" Text=" minute(s)" />
                </td>
            </tr>
            <tr>
                <td><asp:CheckBox ID="CheckBoxDiskDriveCheck" runat="server" Text="Disk drive" Checked="true" /></td>
                <td>
                    <asp:Label ID="Label7" runat="server" Text=" when free space % is below " />
                    <asp:DropDownList ID="DropDownListDriveSpace" runat="server" />
                </td>
            </tr>
            <tr>
                <td><asp:CheckBox ID="CheckBoxRAMCheck" runat="server" Text="Memory" Checked="true" /></td>
                <td>
                    <asp:Label ID="Label_Memory" runat="server" Text=" when memory usage % is >= " />
                    <asp:DropDownList ID="DropDownListRAMUsesPercent" runat="server" />
                    <asp:Label ID="Label100" runat="server" Text=" for the last " />
                    <asp:Label ID="Label118" runat="server" Text="" />
                    <asp:DropDownList ID="DropDownListRAMHr" runat="server" />
                    <asp:Label ID="Label11" runat="server" Text=" hour(s)" />
                </td>
            </tr>
            <tr>
                <td><asp:CheckBox ID="CheckBoxSQLLogCheck" runat="server" Text="SQL Server error log" Checked="true" /></td>
                <td>
                    <asp:Label ID="Label12" runat="server" Text=" errors of the last " />
                    <asp:Label ID="LabelLog" runat="server" Text="" />
                    <asp:DropDownList ID="DropDownListSQLLogMinute" runat="server" />
                    <asp:Label ID="Label13" runat="server" Text=" minute(s)" />
                </td>
            </tr>
            <tr>
                <td><asp:CheckBox ID="CheckBoxDBMdfSizeCheck" runat="server" Text="Data file size" Checked="true" /></td>
                <td>
                    <asp:Label ID="Label14" runat="server" Text="Databases" /><br />
                    <asp:ListBox ID="ListBoxListDB_MdfSizeCheck" runat="server" SelectionMode="Multiple" Rows="5" /><br />
                    <asp:Label ID="Label16" runat="server" Text=" when the data files are >= (MB) " />
                    <asp:TextBox ID="TxtMDFSIZE" runat="server" Text="10240" />
                    <asp:Label ID="Label15" runat="server" Text="" />
                </td>
            </tr>
            <tr>
                <td><asp:CheckBox ID="CheckBoxLogFileSizeCheck" runat="server" Text="Log file size" Checked="true" /></td>
                <td>
                    <asp:Label ID="Label17" runat="server" Text="Databases" /><br />
                    <asp:ListBox ID="ListBoxListDB_LdfCheck" runat="server" SelectionMode="Multiple" Rows="5" /><br />
                    <asp:Label ID="Label18" runat="server" Text=" when the log files are >= (MB) " />
                    <asp:TextBox ID="TxtLDFSize" runat="server" Text="5120" />
                    <asp:Label ID="Label19" runat="server" Text="" />
                </td>
            </tr>
            <tr>
                <td><asp:CheckBox ID="CheckBox_Deadlock" runat="server" Text="Deadlock &amp; blocking" Checked="true" /></td>
                <td>
                    <asp:Label ID="Label24" runat="server" Text=" blocking longer than (seconds) " />
                    <asp:TextBox ID="TextBox_BlockThreshold" runat="server" Text="30" />
                    <asp:Label ID="Label26" runat="server" Text="" />
                                    </td>
            </tr>
            <tr>
                <td><asp:CheckBox ID="CheckBoxConnection" runat="server" Text="Connectivity" Checked="true" /></td>
                <td>
                    <asp:Label ID="Label20" runat="server" Text="" />
                    <asp:DropDownList ID="DropDownListDB_ConectionCheck" runat="server" />
                    <asp:Label ID="Label21" runat="server" Text="" />
                </td>
            </tr>
            <tr>
                <td><asp:CheckBox ID="CheckBoxExcldAlertForAgentJob" runat="server" Text="SQL Agent job failures" Checked="true" /></td>
                <td>
                    <asp:Label ID="Label25" runat="server" Text="Agent jobs" /><br />
                    <asp:ListBox ID="ListBoxExcldAlertForAgentJob" runat="server" SelectionMode="Multiple" Rows="5" />
                </td>
            </tr>
            <tr>
                <td><asp:CheckBox ID="CheckBoxFullBakup" runat="server" Text="Full backup missing" Checked="true" /></td>
                <td>
                    <asp:Label ID="Label29" runat="server" Text="Databases" /><br />
                    <asp:ListBox ID="ListBox_FullBak_DB" runat="server" SelectionMode="Multiple" Rows="5" /><br />
                    <asp:Label ID="Label30" runat="server" Text=" older than " />
                    <asp:DropDownList ID="DropDownList_FullBakNdays" runat="server" />
                    <asp:Label ID="Label31" runat="server" Text=" day(s)" />
                </td>
            </tr>
            <tr>
                <td><asp:CheckBox ID="CheckBoxDiffBakup" runat="server" Text="Differential backup missing" Checked="true" /></td>
                <td>
                    <asp:Label ID="Label32" runat="server" Text="Databases" /><br />
                    <asp:ListBox ID="ListBox_Diff_Back_DB" runat="server" SelectionMode="Multiple" Rows="5" /><br />
                    <asp:Label ID="Label33" runat="server" Text=" older than " />
                    <asp:DropDownList ID="DropDownList_DiffBakNhour" runat="server" />
                    <asp:Label ID="Label34" runat="server" Text=" hour(s), not on " />
                    <asp:ListBox ID="DropDownListExcludeDiffDay" runat="server" SelectionMode="Multiple" Rows="7">
                        <asp:ListItem Value="Sunday" Text="Sunday" />
                        <asp:ListItem Value="Monday" Text="Monday" />
                        <asp:ListItem Value="Tuesday" Text="Tuesday" />
                        <asp:ListItem Value="Wednesday" Text="Wednesday" />
                        <asp:ListItem Value="Thursday" Text="Thursday" />
                        <asp:ListItem Value="Friday" Text="Friday" />
                        <asp:ListItem Value="Saturday" Text="Saturday" />
                    </asp:ListBox>
                </td>
            </tr>
            <tr>
                <td><asp:CheckBox ID="CheckBoxLogBakup" runat="server" Text="Log backup missing" Checked="true" /></td>
                <td>
                    <asp:Label ID="Label35" runat="server" Text="Databases" /><br />
                    <asp:ListBox ID="ListBox_Log_Back_DB" runat="server" SelectionMode="Multiple" Rows="5" /><br />
                    <asp:Label ID="Label36" runat="server" Text=" older than " />
                    <asp:DropDownList ID="DropDownList_Log_BakNhour" runat="server" />
                    <asp:Label ID="Label37" runat="server" Text=" minute(s)" />
                </td>
            </tr>
            <tr>
                <td><asp:CheckBox ID="ChkBxExcludeAlertForOfflineDB" runat="server" Text="Offline database" Checked="true" /></td>
                <td>
                    <asp:Label ID="Label27" runat="server" Text="Databases" /><br />
                    <asp:ListBox ID="ListBoxExcldForOfflineDB" runat="server" SelectionMode="Multiple" Rows="5" />
                </td>
            </tr>
            <tr>
                <td><asp:CheckBox ID="CheckBox_DATABASE_IO_LATENCY" runat="server" Text="Database I/O latency" Checked="true" /></td>
                <td><asp:Label ID="Label9" runat="server" Text="" /></td>
            </tr>
            <tr>
                <td><asp:CheckBox ID="CheckBox_IO_TAKING_LONGER_THAN_15_SEC" runat="server" Text="I/O taking longer than 15 seconds" Checked="true" /></td>
                <td><asp:Label ID="Label41" runat="server" Text="" /></td>
            </tr>
            <tr>
                <td><asp:CheckBox ID="CheckBox_CORRUPTION_ERROR" runat="server" Text="Corruption error" Checked="true" /></td>
                <td><asp:Label ID="Label42" runat="server" Text="" /></td>
            </tr>
            <tr>
                <td><asp:CheckBox ID="CheckBox_Os_err" runat="server" Text="Operating system error" Checked="true" /></td>
                <td><asp:Label ID="Label43" runat="server" Text="" /></td>
            </tr>
            <tr>
                <td><asp:CheckBox ID="CheckBox_Fatal_Err" runat="server" Text="Fatal error" Checked="true" /></td>
                <td><asp:Label ID="Label44" runat="server" Text="" /></td>
            </tr>
            <tr>
                <td><asp:CheckBox ID="CheckBox_Severe_Err" runat="server" Text="Severe error" Checked="true" /></td>
                <td><asp:Label ID="Label45" runat="server" Text="" /></td>
            </tr>
            <tr>
                <td><asp:CheckBox ID="CheckBox_MEMORY_PRESSURE" runat="server" Text="Memory pressure" Checked="true" /></td>
                <td><asp:Label ID="Label46" runat="server" Text="" /></td>
            </tr>
            <tr>
                <td><asp:CheckBox ID="CheckBox_INVALID_LOGIN" runat="server" Text="Invalid login" Checked="true" /></td>
                <td><asp:Label ID="Label47" runat="server" Text="" /></td>
            </tr>
            <tr>
                <td><asp:CheckBox ID="CheckBox_SERVER_REBOOTED" runat="server" Text="Server rebooted" Checked="true" /></td>
                <td><asp:Label ID="Label48" runat="server" Text="" /></td>
            </tr>
            <tr>
                <td><asp:CheckBox ID="CheckBox_AO_SEC_LAG_DELAY" runat="server" Text="Always On secondary lag" Checked="true" /></td>
                <td><asp:Label ID="Label40" runat="server" Text="" /></td>
            </tr>
            <tr>
                <td><asp:CheckBox ID="CheckBox_SQL_SERVER_FAILOVER" runat="server" Text="SQL Server failover" Checked="true" /></td>
                <td><asp:Label ID="Label49" runat="server" Text="" /></td>
            </tr>
            <tr>
                <td><asp:CheckBox ID="CheckBox_Missing_Log_Block_AO" runat="server" Text="Missing log block in Always On database" Checked="true" /></td>
                <td><asp:Label ID="Label51" runat="server" Text="" /></td>
            </tr>
            <tr>
                <td><asp:CheckBox ID="CheckBox_AO_Suspended_DueTo_Reasons" runat="server" Text="Always On data movement suspended" Checked="true" /></td>
                <td><asp:Label ID="Label50" runat="server" Text="" /></td>
            </tr>
            <tr>
                <td><asp:CheckBox ID="CheckBoxStorageAnalysis" runat="server" Text="Database storage analysis" Checked="true" /></td>
                <td>
                    <asp:Label ID="Label4" runat="server" Text="Databases" /><br />
                    <asp:ListBox ID="ListBoxDBTocheckForStorageDetails" runat="server" SelectionMode="Multiple" Rows="5" />
                    <asp:Label ID="Label23" runat="server" Text="" />
                </td>
            </tr>
            <tr>
                <td><asp:CheckBox ID="CheckBox_Pull_ExecPlan" runat="server" Text="Pull query execution plans" /></td>
                <td>
                    <asp:Label ID="Label1" runat="server" Text="" />
                    <asp:DropDownList ID="DropDownList_Pull_ExecPlan" runat="server">
                        <asp:ListItem Value="1" Text="Yes" />
                        <asp:ListItem Value="0" Text="No" Selected="True" />
                    </asp:DropDownList>
                </td>
            </tr>
            <tr>
                <td><asp:Label ID="Label22" runat="server" AssociatedControlID="TextBoxEmailAddress" Text="E-mail alerts to" /></td>
                <td>
                    <asp:TextBox ID="TextBoxEmailAddress" runat="server" />
                    <asp:DropDownList ID="DropDownList_SendEmailCondition" runat="server">
                        <asp:ListItem Value="2" Text="Always" />
                        <asp:ListItem Value="0" Text="On failure" />
                        <asp:ListItem Value="1" Text="On success" />
                        <asp:ListItem Value="9" Text="Never" />
                    </asp:DropDownList>
                </td>
            </tr>
        </table>
        </asp:Panel>
        <asp:Button ID="Button1" runat="server" Text="Save" OnClick="RunNowButton_Click" />
    </asp:Panel>
</asp:Content>
