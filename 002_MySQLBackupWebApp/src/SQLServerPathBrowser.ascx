<%@ Control Language="C#" AutoEventWireup="true" Inherits="MySQLBackupWebApp.SQLServerPathBrowser" %>
<script type="text/javascript">
    // A click on a node's check box posts the page back, so that the tree's TreeNodeCheckChanged runs.
    function client_OnTreeNodeChecked(event) {
        var src = event.target || event.srcElement;
        if (src && src.tagName === "INPUT" && src.type === "checkbox") {
            __doPostBack("", "");
        }
    }
</script>
<asp:TextBox ID="TextBoxSelPath" runat="server" Width="400px" />
<asp:Button ID="Button1" runat="server" Text="Browse" CausesValidation="false" OnClick="Button1_Click" />
<asp:Label ID="Labelserver" runat="server" Visible="false" />
<asp:Label ID="LabelUID" runat="server" Visible="false" />
<asp:Label ID="LabelPWD" runat="server" Visible="false" />
<asp:UpdatePanel ID="updatePanel1" runat="server" UpdateMode="Conditional">
    <ContentTemplate>
        <asp:TreeView ID="tvwItems" runat="server" ShowCheckBoxes="All" ShowLines="true"
            OnSelectedNodeChanged="tvwItems_SelectedNodeChanged" OnTreeNodeCheckChanged="tvwItems_TreeNodeCheckChanged" />
    </ContentTemplate>
</asp:UpdatePanel>
<asp:Button ID="ButtonSavePath" runat="server" Text="Use this path" CausesValidation="false" OnClick="Button_SavePath" />
