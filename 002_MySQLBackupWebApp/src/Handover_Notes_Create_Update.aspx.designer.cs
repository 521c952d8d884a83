namespace MySQLBackupWebApp
{
    public partial class Handover_Notes_Create_Update
    {
        protected global::FreeTextBoxControls.FreeTextBox FreeTextBox1;

        protected global::System.Web.UI.WebControls.Label lbltxt;

        protected global::System.Web.UI.WebControls.Button ButtonCancel;

        protected global::System.Web.UI.WebControls.Button btnSubmit;
    }
}
