<%@ Page Language="C#" AutoEventWireup="true" Inherits="MySQLBackupWebApp.Settings" MasterPageFile="~/SiteMaster.Master" Title="Settings" %>
<asp:Content ID="Content1" ContentPlaceHolderID="MainContent" runat="server">
    <h2>Settings</h2>
    <ajaxToolkit:TabContainer ID="TabContainer1" runat="server">

        <ajaxToolkit:TabPanel ID="TabPanelRegister" runat="server" HeaderText="Register">
            <ContentTemplate>
                <asp:Label ID="Label_ActivationStatus" runat="server" />
                <asp:Label ID="Label21" runat="server" Text="Activate SQL Planner Professional edition" />
                <table>
                    <tr>
                        <td><asp:Label ID="Label22" runat="server" AssociatedControlID="TextBox_Lic_ID" Text="Registration Number" /></td>
                        <td><asp:TextBox ID="TextBox_Lic_ID" runat="server" /></td>
                    </tr>
                    <tr>
                        <td><asp:Label ID="Label19" runat="server" AssociatedControlID="TextBoxLicenceKey" Text="Licence Key" /></td>
                        <td><asp:TextBox ID="TextBoxLicenceKey" runat="server" /></td>
                    </tr>
                    <tr>
                        <td><asp:Label ID="Label23" runat="server" AssociatedControlID="TextBox_LicEmail" Text="Licence E-mail" /></td>
                        <td><asp:TextBox ID="TextBox_LicEmail" runat="server" /></td>
                    </tr>
                    <tr>
                        <td><asp:Label ID="Label11" runat="server" Text="Licence Type" /></td>
                        <td>
                            <%-- Read as Request.Form["DropDownListLicType"] --%>
                            <select name="DropDownListLicType">
                                <option value="SUBSCRIPTION">SUBSCRIPTION</option>
                                <option value="PERPETUAL">PERPETUAL</option>
                            </select>
                        </td>
                    </tr>
                    <tr>
                        <td></td>
                        <td><asp:Button ID="Button_UpdateLicence" runat="server" Text="Activate" OnClick="Button_UpdateLicence_Click" /></td>
                    </tr>
                </table>
            </ContentTemplate>
        </ajaxToolkit:TabPanel>

        <ajaxToolkit:TabPanel ID="TabPanelConfig" runat="server" HeaderText="Configuration">
            <ContentTemplate>
                <table>
                    <tr>
                        <td><asp:Label ID="Label16" runat="server" AssociatedControlID="DropDownListQryHigherthanSec" Text="Track queries longer than (seconds)" /></td>
                        <td>
                            <asp:DropDownList ID="DropDownListQryHigherthanSec" runat="server">
                                <asp:ListItem>1</asp:ListItem><asp:ListItem>2</asp:ListItem><asp:ListItem>3</asp:ListItem>
                                <asp:ListItem>5</asp:ListItem><asp:ListItem>10</asp:ListItem><asp:ListItem>15</asp:ListItem>
                                <asp:ListItem>20</asp:ListItem><asp:ListItem>30</asp:ListItem><asp:ListItem>60</asp:ListItem>
                            </asp:DropDownList>
                        </td>
                    </tr>
                    <tr>
                        <td><asp:Label ID="Label17" runat="server" AssociatedControlID="DropDownListNQryToDisplay" Text="Top N queries to display" /></td>
                        <td>
                            <asp:DropDownList ID="DropDownListNQryToDisplay" runat="server">
                                <asp:ListItem>5</asp:ListItem><asp:ListItem>10</asp:ListItem><asp:ListItem>20</asp:ListItem>
                                <asp:ListItem>25</asp:ListItem><asp:ListItem>50</asp:ListItem><asp:ListItem>100</asp:ListItem>
                            </asp:DropDownList>
                        </td>
                    </tr>
                    <tr>
                        <td><asp:Label ID="Label18" runat="server" AssociatedControlID="TextBoxScriptPath" Text="Directory to save script files" /></td>
                        <td><asp:TextBox ID="TextBoxScriptPath" runat="server" /></td>
                    </tr>
                    <tr>
                        <td><asp:Label ID="Label33" runat="server" AssociatedControlID="DropDownList_Enable_XP_CmdShell" Text="Enable xp_cmdshell (if disabled) to delete old extended event files" /></td>
                        <td>
                            <asp:DropDownList ID="DropDownList_Enable_XP_CmdShell" runat="server">
                                <asp:ListItem>NO</asp:ListItem><asp:ListItem>YES</asp:ListItem>
                            </asp:DropDownList>
                        </td>
                    </tr>
                    <tr>
                        <td><asp:Label ID="Label36" runat="server" AssociatedControlID="TextBoxAlwayOnSecondaryLagSeconds" Text="AlwaysOn secondary lag threshold (seconds)" /></td>
                        <td><asp:TextBox ID="TextBoxAlwayOnSecondaryLagSeconds" runat="server" /></td>
                    </tr>
                    <tr>
                        <td></td>
                        <td>
                            <asp:Button ID="ButtonSaveAppConfig" runat="server" Text="Save" OnClick="ButtonSaveAppConfig_Click" />
                            <asp:Label ID="LabelSaveStatus" runat="server" />
                        </td>
                    </tr>
                </table>
                <h4>Extended events of a monitored server</h4>
                <table>
                    <tr>
                        <td><asp:Label ID="Label35" runat="server" AssociatedControlID="DropDownList_SelectServer_ExEv_Modify" Text="Server" /></td>
                        <td><asp:DropDownList ID="DropDownList_SelectServer_ExEv_Modify" runat="server" AutoPostBack="true" OnSelectedIndexChanged="DropDownList_SelectServer_ExEv_Modify_SelectedIndexChanged" /></td>
                    </tr>
                    <tr>
                        <td><asp:Label ID="LabelAZ_DB" runat="server" AssociatedControlID="DropDownListAz_DB" Text="Azure SQL database" Visible="false" /></td>
                        <td><asp:DropDownList ID="DropDownListAz_DB" runat="server" Visible="false" /></td>
                    </tr>
                    <tr>
                        <td></td>
                        <td><asp:Button ID="ButtonGetExEvStatus" runat="server" Text="Get Status" OnClick="ButtonGetExEvStatus_Click" /></td>
                    </tr>
                    <tr>
                        <td><asp:Label ID="Label37" runat="server" Text="Action" /></td>
                        <td>
                            <asp:RadioButton ID="RadioButtonStop" runat="server" GroupName="ExEvAction" Text="Stop" Checked="true" />
                            <asp:RadioButton ID="RadioButtonStart" runat="server" GroupName="ExEvAction" Text="Start" />
                            <asp:RadioButton ID="RadioButtonDrpCreate" runat="server" GroupName="ExEvAction" Text="Drop and Create" />
                        </td>
                    </tr>
                    <tr>
                        <td><asp:Label ID="Label38" runat="server" Text="Deadlock / blocked process" /></td>
                        <td>
                            <asp:Label ID="Label_Deadlock_EXEV" runat="server" />
                            <asp:Button ID="ButtonDDLKExEv" runat="server" Text="Apply" OnClick="ButtonDDLK_StopStartExEv_Click" />
                        </td>
                    </tr>
                    <tr>
                        <td><asp:Label ID="Label41" runat="server" Text="Long running queries" /></td>
                        <td>
                            <asp:Label ID="Label_LongQRY_EXEV" runat="server" />
                            <asp:Panel ID="Panel_LongQry_Sec" runat="server">
                                <asp:Label ID="Label43" runat="server" AssociatedControlID="DropDownList_LongRunningQrySec" Text="Capture queries longer than" />
                                <asp:DropDownList ID="DropDownList_LongRunningQrySec" runat="server">
                                    <asp:ListItem>1</asp:ListItem><asp:ListItem>2</asp:ListItem><asp:ListItem>3</asp:ListItem>
                                    <asp:ListItem Selected="True">5</asp:ListItem><asp:ListItem>10</asp:ListItem><asp:ListItem>15</asp:ListItem>
                                    <asp:ListItem>20</asp:ListItem><asp:ListItem>30</asp:ListItem><asp:ListItem>60</asp:ListItem>
                                </asp:DropDownList>
                                <asp:Label ID="Label44" runat="server" Text="seconds" />
                            </asp:Panel>
                            <asp:Button ID="ButtonLongQry" runat="server" Text="Apply" OnClick="ButtonLongQRY_StopStartExEv_Click" />
                        </td>
                    </tr>
                </table>
            </ContentTemplate>
        </ajaxToolkit:TabPanel>

        <ajaxToolkit:TabPanel ID="TabPanelsmtp" runat="server" HeaderText="E-mail">
            <ContentTemplate>
                <asp:Label ID="LabelCurrentSMTPSetting" runat="server" Text="Send e-mail through:" />
                <br />
                <%-- Default is checked in markup so that the group always posts a value (Mono validates a radio group's
                     posted value even when none is set); Page_Load checks the stored route, which comes later in the form. --%>
                <asp:RadioButton ID="RadioButtonElasticEmail" runat="server" GroupName="MailRoute" Text="Default" Checked="true" AutoPostBack="true" OnCheckedChanged="RadioButtonElasticEmail_CheckedChanged" />
                <asp:RadioButton ID="RadioButtonPublicEmailServer" runat="server" GroupName="MailRoute" Text="SMTP server" AutoPostBack="true" OnCheckedChanged="RadioButtonPublicEmailServer_CheckedChanged" />
                <asp:RadioButton ID="RadioButtonDBProfile" runat="server" GroupName="MailRoute" Text="Database Mail" AutoPostBack="true" OnCheckedChanged="RadioButtonDBProfile_CheckedChanged" />
                <asp:Panel ID="PanelDBProfile" runat="server" Visible="false">
                    <table>
                        <tr>
                            <td><asp:Label ID="Label9" runat="server" AssociatedControlID="TextBoxMailServerName" Text="SQL Server" /></td>
                            <td><asp:TextBox ID="TextBoxMailServerName" runat="server" /></td>
                        </tr>
                        <tr>
                            <td><asp:Label ID="DBMAILUserIDlbl" runat="server" AssociatedControlID="DBMAILUserIDTextBox" Text="User ID" /></td>
                            <td><asp:TextBox ID="DBMAILUserIDTextBox" runat="server" /></td>
                        </tr>
                        <tr>
                            <td><asp:Label ID="Passwordlbl" runat="server" AssociatedControlID="DBMAILPasswordTextBox" Text="Password" /></td>
                            <td><asp:TextBox ID="DBMAILPasswordTextBox" runat="server" TextMode="Password" /></td>
                        </tr>
                        <tr>
                            <td><asp:Label ID="Label15" runat="server" AssociatedControlID="TextBoxDBProfileName" Text="DB Mail profile" /></td>
                            <td><asp:TextBox ID="TextBoxDBProfileName" runat="server" /></td>
                        </tr>
                        <tr>
                            <td><asp:Label ID="Label31" runat="server" AssociatedControlID="TextBox_SendTestEmail" Text="Send test e-mail to" /></td>
                            <td><asp:TextBox ID="TextBox_SendTestEmail" runat="server" /></td>
                        </tr>
                    </table>
                </asp:Panel>
                <asp:Panel ID="Panelpublicsmtp" runat="server" Visible="false">
                    <table>
                        <tr>
                            <td><asp:Label ID="Label2" runat="server" AssociatedControlID="TextBoxSMTP" Text="SMTP server" /></td>
                            <td><asp:TextBox ID="TextBoxSMTP" runat="server" /></td>
                        </tr>
                        <tr>
                            <td><asp:Label ID="Label3" runat="server" AssociatedControlID="TextBoxPort" Text="Port" /></td>
                            <td><asp:TextBox ID="TextBoxPort" runat="server" /></td>
                        </tr>
                        <tr>
                            <td><asp:Label ID="Label1" runat="server" AssociatedControlID="TextBoxUserName" Text="User name" /></td>
                            <td><asp:TextBox ID="TextBoxUserName" runat="server" /></td>
                        </tr>
                        <tr>
                            <td><asp:Label ID="Label4" runat="server" AssociatedControlID="TextBoxPassword" Text="Password" /></td>
                            <td><asp:TextBox ID="TextBoxPassword" runat="server" TextMode="Password" /></td>
                        </tr>
                        <tr>
                            <td><asp:Label ID="Label14" runat="server" AssociatedControlID="CheckBoxEnableSSL" Text="Enable SSL" /></td>
                            <td><asp:CheckBox ID="CheckBoxEnableSSL" runat="server" /></td>
                        </tr>
                    </table>
                </asp:Panel>
                <asp:Button ID="Buttonsmtpcancel" runat="server" Text="Cancel" CausesValidation="false" />
                <asp:Button ID="Buttonsmtp_save" runat="server" Text="Save" OnClick="Buttonsmtp_save_Click" />
            </ContentTemplate>
        </ajaxToolkit:TabPanel>

        <ajaxToolkit:TabPanel ID="TabPanelNewUSer" runat="server" HeaderText="Users">
            <ContentTemplate>
                <table>
                    <tr>
                        <td><asp:Label ID="Label6" runat="server" AssociatedControlID="TextBoxUserID" Text="User Name" /></td>
                        <td><asp:TextBox ID="TextBoxUserID" runat="server" /></td>
                    </tr>
                    <tr>
                        <td><asp:Label ID="Label10" runat="server" AssociatedControlID="TextBoxPwd" Text="Password" /></td>
                        <td><asp:TextBox ID="TextBoxPwd" runat="server" TextMode="Password" /></td>
                    </tr>
                    <tr>
                        <td><asp:Label ID="Label5" runat="server" AssociatedControlID="TextBoxEmail" Text="E-mail" /></td>
                        <td><asp:TextBox ID="TextBoxEmail" runat="server" /></td>
                    </tr>
                    <tr>
                        <td></td>
                        <td>
                            <asp:RadioButton ID="RadioButtonAdmin" runat="server" GroupName="UserRole" Text="Admin" AutoPostBack="true" OnCheckedChanged="RadioButtonAdmin_CheckedChanged" />
                            <asp:RadioButton ID="RadioButtonReadOnly" runat="server" GroupName="UserRole" Text="Read only" Checked="true" AutoPostBack="true" OnCheckedChanged="RadioButtonReadOnly_CheckedChanged" />
                        </td>
                    </tr>
                </table>
                <asp:Panel ID="Panel_Srvr_Access_List" runat="server">
                    <asp:Label ID="Label40" runat="server" AssociatedControlID="ListBox_ServerAccess" Text="Servers the user may access" />
                    <br />
                    <asp:ListBox ID="ListBox_ServerAccess" runat="server" SelectionMode="Multiple" Rows="8" />
                </asp:Panel>
                <asp:Button ID="ButtonCreateUser" runat="server" Text="Create User" OnClick="ButtonCreateUser_Click" />
                <asp:GridView ID="GridView1" runat="server" AutoGenerateColumns="false" DataKeyNames="UserID" AllowPaging="true" PageSize="20"
                    OnRowCommand="GridView1_OnRowCommand" OnPageIndexChanging="GridView1_PageIndexChanging" OnSelectedIndexChanged="GridView1_SelectedIndexChanged">
                    <Columns>
                        <asp:BoundField DataField="UserID" HeaderText="ID" />
                        <asp:BoundField DataField="UserName" HeaderText="User Name" />
                        <asp:BoundField DataField="Email" HeaderText="E-mail" />
                        <asp:BoundField DataField="Is_AdminGroup" HeaderText="Admin" />
                        <asp:BoundField DataField="CreatedDate" HeaderText="Created" />
                        <asp:TemplateField>
                            <ItemTemplate>
                                <asp:LinkButton ID="LinkButtonDeleteUser" runat="server" Text="Delete" CommandName="DeleteUser" CommandArgument='<%# Eval("UserID") %>' />
                                <asp:LinkButton ID="LinkButtonResetPassword" runat="server" Text="Reset Password" CommandName="ResetPassword" CommandArgument='<%# Eval("UserID") %>' />
                                <asp:LinkButton ID="LinkButtonServerAccess" runat="server" Text="Server Access" CommandName="USER_SERVER_ACCESS_PERMISSION" CommandArgument='<%# Eval("UserName") %>' />
                            </ItemTemplate>
                        </asp:TemplateField>
                    </Columns>
                </asp:GridView>
            </ContentTemplate>
        </ajaxToolkit:TabPanel>

        <ajaxToolkit:TabPanel ID="TabPanelMyProfile" runat="server" HeaderText="My Profile">
            <ContentTemplate>
                <table>
                    <tr>
                        <td><asp:Label ID="Label8" runat="server" AssociatedControlID="TextBoxEnterPassword" Text="New Password" /></td>
                        <td><asp:TextBox ID="TextBoxEnterPassword" runat="server" TextMode="Password" /></td>
                    </tr>
                    <tr>
                        <td><asp:Label ID="Label7" runat="server" AssociatedControlID="TextBoxNewPassword" Text="Confirm Password" /></td>
                        <td><asp:TextBox ID="TextBoxNewPassword" runat="server" TextMode="Password" /></td>
                    </tr>
                    <tr>
                        <td></td>
                        <td>
                            <asp:Button ID="ButtonCancel" runat="server" Text="Cancel" CausesValidation="false" />
                            <asp:Button ID="ButtonChangePwd" runat="server" Text="Change Password" OnClick="ButtonChangePwd_Click" />
                        </td>
                    </tr>
                </table>
                <asp:Label ID="LabelpwdReset_Status" runat="server" />
            </ContentTemplate>
        </ajaxToolkit:TabPanel>

        <ajaxToolkit:TabPanel ID="TabPanelBackupCleanup" runat="server" HeaderText="Housekeeping">
            <ContentTemplate>
                <asp:Label ID="Label32" runat="server" Text="Index defragmentation / shrink job:" />
                <asp:LinkButton ID="LinkButton_CreateIndexDefragJob" runat="server" Text="Create job" OnClick="ButtonCreateIndexDefragJob_Click" />
                <br />
                <asp:Label ID="Label12" runat="server" AssociatedControlID="DropDownListNDays" Text="Delete monitoring data older than (days)" />
                <asp:DropDownList ID="DropDownListNDays" runat="server">
                    <asp:ListItem>7</asp:ListItem><asp:ListItem>15</asp:ListItem><asp:ListItem Selected="True">30</asp:ListItem>
                    <asp:ListItem>60</asp:ListItem><asp:ListItem>90</asp:ListItem><asp:ListItem>180</asp:ListItem><asp:ListItem>365</asp:ListItem>
                </asp:DropDownList>
                <asp:LinkButton ID="LinkButton_DeleteAppOldData" runat="server" Text="Delete" OnClick="ButtonDeleteAppOldData_Click" />
                <asp:Label ID="LabelDeleteStats" runat="server" />
                <br />
                <asp:Label ID="Label34" runat="server" Text="Filter criteria cache:" />
                <asp:LinkButton ID="LinkButton_RefreshParamCache" runat="server" Text="Refresh" OnClick="ButtonRefreshParamCache_Click" />
                <asp:Label ID="LabelRefreshStatus" runat="server" />
            </ContentTemplate>
        </ajaxToolkit:TabPanel>

        <ajaxToolkit:TabPanel ID="TabPanelMonitor_status" runat="server" HeaderText="Monitoring Status">
            <ContentTemplate>
                <h4>SQL Server monitoring</h4>
                <asp:GridView ID="GridViewMonitoringStatus" runat="server" AutoGenerateColumns="false">
                    <Columns>
                        <asp:TemplateField>
                            <HeaderTemplate><asp:CheckBox ID="CheckBox_Checkall" runat="server" AutoPostBack="true" OnCheckedChanged="chckchanged" /></HeaderTemplate>
                            <ItemTemplate><asp:CheckBox ID="chkRow" runat="server" /></ItemTemplate>
                        </asp:TemplateField>
                        <asp:BoundField DataField="ServerAddress" HeaderText="Server" />
                        <asp:BoundField DataField="Is_Monitoring" HeaderText="Status" />
                        <asp:BoundField DataField="JobID" HeaderText="Job ID" />
                        <asp:BoundField DataField="UserID" HeaderText="User" />
                        <asp:BoundField DataField="Pwd" HeaderText="Password (encrypted)" />
                        <asp:BoundField DataField="ScheduleName" HeaderText="Schedule" />
                        <asp:BoundField DataField="Login_Authentication_Type" HeaderText="Authentication" />
                    </Columns>
                </asp:GridView>
                <asp:RadioButton ID="RadioButtonMonitoringStop" runat="server" GroupName="MonitoringAction" Text="Stop" Checked="true" />
                <asp:RadioButton ID="RadioButtonMonitoringResume" runat="server" GroupName="MonitoringAction" Text="Resume" />
                <asp:Button ID="ButtonMonitoringStatus" runat="server" Text="Save" OnClick="ButtonSaveServerMonitoringStatus_Click" />
                <asp:Label ID="LabelMonitoringSavedStatus" runat="server" />
                <h4>Server audit jobs</h4>
                <asp:GridView ID="GridView_AuditJob" runat="server" AutoGenerateColumns="false">
                    <Columns>
                        <asp:TemplateField>
                            <HeaderTemplate><asp:CheckBox ID="CheckBox_Checkall" runat="server" AutoPostBack="true" OnCheckedChanged="chckchanged_aud" /></HeaderTemplate>
                            <ItemTemplate><asp:CheckBox ID="chkRow" runat="server" /></ItemTemplate>
                        </asp:TemplateField>
                        <asp:BoundField DataField="ServerAddress" HeaderText="Server" />
                        <asp:BoundField DataField="Is_Monitoring" HeaderText="Status" />
                        <asp:BoundField DataField="JobID" HeaderText="Job ID" />
                        <asp:BoundField DataField="UserID" HeaderText="User" />
                        <asp:BoundField DataField="Pwd" HeaderText="Password (encrypted)" />
                        <asp:BoundField DataField="ScheduleName" HeaderText="Schedule" />
                    </Columns>
                </asp:GridView>
                <asp:RadioButton ID="RadioButton_Audit_Stop" runat="server" GroupName="AuditAction" Text="Stop" Checked="true" />
                <asp:RadioButton ID="RadioButton_Audit_Resume" runat="server" GroupName="AuditAction" Text="Resume" />
                <asp:Button ID="Button_Save_Audit_Job_Mntr_Status" runat="server" Text="Save" OnClick="Button_Save_Audit_Job_Mntr_Status_Click" />
                <asp:Label ID="Label20" runat="server" />
            </ContentTemplate>
        </ajaxToolkit:TabPanel>

        <ajaxToolkit:TabPanel ID="TabPanel_win_srvr_setting" runat="server" HeaderText="Windows Server Monitoring">
            <ContentTemplate>
                <asp:Label ID="Label_server_mon_start_stop_cmd_exec_status" runat="server" />
                <br />
                <asp:LinkButton ID="btnShowInstructions" runat="server" Text="Show instructions" OnClick="btnOpenDomainMonitorApp_Click" />
                <asp:Panel ID="pnlInstructions" runat="server" Visible="false">
                    Choose how often server data is pulled, then create the monitoring jobs. Stop disables them; Resume enables them again.
                </asp:Panel>
                <br />
                Pull data every
                <asp:DropDownList ID="DropDownList_os_srvr_sch" runat="server">
                    <asp:ListItem>1</asp:ListItem><asp:ListItem>2</asp:ListItem><asp:ListItem Selected="True">5</asp:ListItem>
                    <asp:ListItem>10</asp:ListItem><asp:ListItem>15</asp:ListItem><asp:ListItem>30</asp:ListItem><asp:ListItem>60</asp:ListItem>
                </asp:DropDownList>
                minutes
                <asp:LinkButton ID="LinkButton_OS_srvr_monitor_create" runat="server" Text="Create" OnClick="Button_OS_srvr_monitor_create_Click" />
                <asp:LinkButton ID="LinkButton_stop_native" runat="server" Text="Stop" OnClick="Button_stop_os_Monitor_job_Click" />
                <asp:LinkButton ID="LinkButton_Resume_ServerMon" runat="server" Text="Resume" OnClick="Button_Resume_ServerMon_Click" />
                <h4>Alert e-mail escalation (separate addresses with ;)</h4>
                <asp:Label ID="Label_email_escalation_status" runat="server" />
                <table>
                    <tr>
                        <td>First level</td>
                        <td><asp:TextBox ID="TextBox_FirstLevelEmail" runat="server" /></td>
                    </tr>
                    <tr>
                        <td>Second level</td>
                        <td><asp:TextBox ID="TextBox_SecondLevelEmail" runat="server" /></td>
                    </tr>
                </table>
                <asp:LinkButton ID="LinkButton_SaveEmailEscalation" runat="server" Text="Save" OnClick="LinkButton_SaveEmailEscalation_Click" />
                <asp:LinkButton ID="LinkButton_LoadEmailEscalation" runat="server" Text="Load" OnClick="LinkButton_LoadEmailEscalation_Click" />
            </ContentTemplate>
        </ajaxToolkit:TabPanel>

        <ajaxToolkit:TabPanel ID="TabPanel_AI_Settings" runat="server" HeaderText="AI Settings">
            <ContentTemplate>
                <asp:Label ID="Label_AI_Settings_Status" runat="server" />
                <table>
                    <tr>
                        <td>API provider</td>
                        <td>
                            <asp:DropDownList ID="DropDownList_APIProvider" runat="server">
                                <asp:ListItem Value="">(choose)</asp:ListItem>
                                <asp:ListItem>OpenAI</asp:ListItem>
                                <asp:ListItem>Anthropic</asp:ListItem>
                                <asp:ListItem>Google</asp:ListItem>
                                <asp:ListItem>Azure OpenAI</asp:ListItem>
                            </asp:DropDownList>
                        </td>
                    </tr>
                    <tr>
                        <td>API URL</td>
                        <td><asp:TextBox ID="TextBox_AiApiHitUrl" runat="server" /></td>
                    </tr>
                    <tr>
                        <td>API key</td>
                        <td><asp:TextBox ID="TextBox_ApiKey" runat="server" TextMode="Password" /></td>
                    </tr>
                    <tr>
                        <td>Model</td>
                        <td><asp:TextBox ID="TextBox_Model" runat="server" /></td>
                    </tr>
                    <tr>
                        <td>Max tokens</td>
                        <td><asp:TextBox ID="TextBox_MaxTokens" runat="server" /></td>
                    </tr>
                    <tr>
                        <td>System prompt</td>
                        <td><asp:TextBox ID="TextBox_SystemPrompt" runat="server" TextMode="MultiLine" Rows="4" /></td>
                    </tr>
                    <tr>
                        <td></td>
                        <td><asp:CheckBox ID="CheckBox_AgreeTerms" runat="server" Text="I agree with the API provider's terms" /></td>
                    </tr>
                </table>
                <asp:LinkButton ID="LinkButton_SaveAISettings" runat="server" Text="Save" OnClick="LinkButton_SaveAISettings_Click" />
            </ContentTemplate>
        </ajaxToolkit:TabPanel>

        <ajaxToolkit:TabPanel ID="TabPanel_UploadToSatellite" runat="server" HeaderText="Upload to Satellite">
            <ContentTemplate>
                <table>
                    <tr>
                        <td><asp:Label ID="Label24" runat="server" AssociatedControlID="TextBoxSatelliteServer" Text="Satellite server" /></td>
                        <td><asp:TextBox ID="TextBoxSatelliteServer" runat="server" /></td>
                    </tr>
                    <tr>
                        <td><asp:Label ID="Label25" runat="server" AssociatedControlID="TextBoxSatelliteUser" Text="User" /></td>
                        <td><asp:TextBox ID="TextBoxSatelliteUser" runat="server" /></td>
                    </tr>
                    <tr>
                        <td><asp:Label ID="Label26" runat="server" AssociatedControlID="TextBoxSatellitePassword" Text="Password" /></td>
                        <td><asp:TextBox ID="TextBoxSatellitePassword" runat="server" TextMode="Password" /></td>
                    </tr>
                    <tr>
                        <td><asp:Label ID="Label27" runat="server" AssociatedControlID="TextBoxSatelliteDBName" Text="Database" /></td>
                        <td><asp:TextBox ID="TextBoxSatelliteDBName" runat="server" /></td>
                    </tr>
                    <tr>
                        <td><asp:Label ID="Label28" runat="server" AssociatedControlID="DropDownList_Sch_Freq_Min" Text="Upload every (minutes)" /></td>
                        <td>
                            <asp:DropDownList ID="DropDownList_Sch_Freq_Min" runat="server">
                                <asp:ListItem>5</asp:ListItem><asp:ListItem>10</asp:ListItem><asp:ListItem Selected="True">15</asp:ListItem>
                                <asp:ListItem>30</asp:ListItem><asp:ListItem>60</asp:ListItem>
                            </asp:DropDownList>
                        </td>
                    </tr>
                    <tr>
                        <td><asp:Label ID="Label29" runat="server" AssociatedControlID="TextBoxLocalClientSiteName" Text="Local site name" /></td>
                        <td><asp:TextBox ID="TextBoxLocalClientSiteName" runat="server" /></td>
                    </tr>
                    <tr>
                        <td><asp:Label ID="Label30" runat="server" AssociatedControlID="TextBoxEmail_SyncErr" Text="E-mail on sync error" /></td>
                        <td><asp:TextBox ID="TextBoxEmail_SyncErr" runat="server" /></td>
                    </tr>
                    <tr>
                        <td></td>
                        <td><asp:Button ID="Button_Add_Sat_Server" runat="server" Text="Add Satellite Server" OnClick="Button_Add_Sat_Server_Click" /></td>
                    </tr>
                </table>
                <asp:Label ID="Label_Sate_Info_AddedOrNot" runat="server" />
            </ContentTemplate>
        </ajaxToolkit:TabPanel>

    </ajaxToolkit:TabContainer>
</asp:Content>
