public partial class ProcessTrendModal
{
    protected global::System.Web.UI.HtmlControls.HtmlForm form1;
}
