using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace MySQLBackupWebApp
{
    public partial class Help_NotificationSetting : System.Web.UI.Page
    {
    }
}
