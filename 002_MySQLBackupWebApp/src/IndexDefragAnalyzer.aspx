<%@ Page Language="C#" AutoEventWireup="true" Inherits="MySQLBackupWebApp.IndexDefragAnalyzer" MasterPageFile="~/SiteMaster.Master" Title="Index Defragmentation" %>
<%-- Interactive index defragmentation on a monitored server: the filter button lists its databases, Analyse
     (ButtonConnect) fills the fragmentation grid from sys.dm_db_index_physical_stats, Defrag Now runs ALTER INDEX
     REBUILD/REORGANIZE for the ticked rows. The code reads the grid's cells by position: 0 the tick box (chkRow),
     1 FullName, 4 Index_name. --%>
<asp:Content ID="Content1" ContentPlaceHolderID="MainContent" runat="server">
    <h2>Index Defragmentation</h2>
    <table>
        <tr>
            <td>SQL Server</td>
            <td><asp:TextBox ID="TextBoxServer" runat="server" /></td>
        </tr>
        <tr>
            <td>User ID</td>
            <td><asp:TextBox ID="TextBoxUser" runat="server" /></td>
        </tr>
        <tr>
            <td>Password</td>
            <td><asp:TextBox ID="TextBoxPwd" runat="server" TextMode="Password" /></td>
        </tr>
        <tr>
            <td></td>
            <td><asp:ImageButton ID="ImageButtonIndexFilter" runat="server" AlternateText="Connect and filter indexes"
                    OnClick="ImageButtonIndexFilter_Click" /></td>
        </tr>
    </table>

    <asp:Panel ID="Panel_Index_Filter" runat="server">
        Databases<br />
        <asp:ListBox ID="ListBoxListDBName" runat="server" SelectionMode="Multiple" Rows="8" /><br />
        Index name like <asp:TextBox ID="TextBoxIndexNameLike" runat="server" />
        Min. index size (MB) <asp:TextBox ID="TextBoxMinIndexSize" runat="server" />
        Min. fragmentation (%) <asp:TextBox ID="TextBoxFragmentation" runat="server" /><br />
        <asp:RadioButton ID="RadioButton_top250" runat="server" GroupName="TopN" Text="Top 250" Checked="true" />
        <asp:RadioButton ID="RadioButton_top500" runat="server" GroupName="TopN" Text="Top 500" />
        <asp:RadioButton ID="RadioButton_top1000" runat="server" GroupName="TopN" Text="Top 1000" />
        <asp:Button ID="ButtonConnect" runat="server" Text="Analyse" OnClick="ButtonConnect_Click" />
    </asp:Panel>

    <asp:GridView ID="GridViewIndexAnalyze" runat="server" AutoGenerateColumns="false" AllowPaging="true" PageSize="50"
        OnPageIndexChanging="GridViewIndexAnalyze_PageIndexChanging">
        <Columns>
            <asp:TemplateField>
                <HeaderTemplate>
                    <asp:CheckBox ID="CheckBox_Checkall" runat="server" AutoPostBack="true" OnCheckedChanged="chckchanged" />
                </HeaderTemplate>
                <ItemTemplate>
                    <asp:CheckBox ID="chkRow" runat="server" />
                </ItemTemplate>
            </asp:TemplateField>
            <asp:BoundField DataField="FullName" HeaderText="Table" HtmlEncode="false" />
            <asp:BoundField DataField="schema_name" HeaderText="Schema" />
            <asp:BoundField DataField="Table_name" HeaderText="Table Name" />
            <asp:BoundField DataField="Index_name" HeaderText="Index" HtmlEncode="false" />
            <asp:BoundField DataField="type_desc" HeaderText="Type" />
            <asp:BoundField DataField="FragmentationPercent" HeaderText="Fragmentation %" />
            <asp:BoundField DataField="IndexSize_MB" HeaderText="Size (MB)" />
            <asp:BoundField DataField="page_count" HeaderText="Pages" />
            <asp:BoundField DataField="rows" HeaderText="Rows" />
        </Columns>
    </asp:GridView>

    <asp:Panel ID="PanelOperaion_Cmd" runat="server">
        <asp:Button ID="Button_Defrag_Cmd_Option" runat="server" Text="Defrag options" OnClick="Button_Defrag_Cmd_Option_Click" />
    </asp:Panel>

    <asp:Panel ID="Panel_Defrag_Cmd_Option" runat="server">
        <asp:Label ID="Label3" runat="server" Text="Operation" />
        <asp:RadioButton ID="RadioButton_ReBuild" runat="server" GroupName="DefragOp" Text="REBUILD" Checked="true" />
        <asp:RadioButton ID="RadioButton_ReOrganise" runat="server" GroupName="DefragOp" Text="REORGANIZE" /><br />
        <asp:Label ID="Label1" runat="server" AssociatedControlID="DropDownList_Fill_factor" Text="Fill factor" />
        <asp:DropDownList ID="DropDownList_Fill_factor" runat="server" /><br />
        <asp:Label ID="Label2" runat="server" Text="SORT_IN_TEMPDB" />
        <asp:RadioButton ID="RadioButton_sort_tempdb_on" runat="server" GroupName="SortTempdb" Text="ON" />
        <asp:RadioButton ID="RadioButton_sort_tempdb_off" runat="server" GroupName="SortTempdb" Text="OFF" Checked="true" /><br />
        <asp:Button ID="ButtonDefragNow" runat="server" Text="Defrag Now" OnClick="ButtonDefragNow_Click" />
    </asp:Panel>
</asp:Content>
