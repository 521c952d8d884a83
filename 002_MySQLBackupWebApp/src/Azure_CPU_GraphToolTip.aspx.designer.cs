namespace MySQLBackupWebApp
{
    public partial class Azure_CPU_GraphToolTip
    {
        protected global::System.Web.UI.HtmlControls.HtmlHead Head1;

        protected global::System.Web.UI.HtmlControls.HtmlForm form2;
    }
}
