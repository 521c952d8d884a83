namespace MySQLBackupWebApp
{
    public partial class Handover_Notes_Listing
    {
        protected global::System.Web.UI.WebControls.Button Button_CreateNewHandover;

        protected global::System.Web.UI.WebControls.GridView gvdetails;
    }
}
