public partial class ProcessAnalysisReport
{
    protected global::System.Web.UI.WebControls.DropDownList ddlDateRange;

    protected global::System.Web.UI.WebControls.TextBox txtStartDate;

    protected global::System.Web.UI.WebControls.TextBox txtEndDate;

    protected global::System.Web.UI.WebControls.DropDownList ddlTopServers;

    protected global::System.Web.UI.WebControls.DropDownList ddlTopProcesses;

    protected global::System.Web.UI.WebControls.DropDownList ddlServer;

    protected global::System.Web.UI.WebControls.Button btnApplyFilter;

    protected global::System.Web.UI.WebControls.GridView gvCPUAnalysis;

    protected global::System.Web.UI.WebControls.GridView gvNetworkAnalysis;

    protected global::System.Web.UI.WebControls.GridView gvMemoryAnalysis;
}
