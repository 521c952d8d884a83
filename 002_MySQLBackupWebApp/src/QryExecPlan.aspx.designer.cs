namespace MySQLBackupWebApp
{


    public partial class QryExecPlan
    {

        protected global::System.Web.UI.HtmlControls.HtmlForm form1;

        protected global::System.Web.UI.WebControls.Label Label_DB;

        protected global::System.Web.UI.WebControls.Label Label_Plan_Handle;

        protected global::System.Web.UI.WebControls.Label lblInfo;
    }
}
