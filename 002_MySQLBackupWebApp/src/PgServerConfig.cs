/*
 * Holds connection and sampling settings as plain get/set properties. Nothing is validated, and
 * unset values keep the language defaults of zero, null and false.
 */
using System.Collections.Concurrent;
using System.Data.SqlClient;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Security.Cryptography;
using System.Web.UI.DataVisualization.Charting;
using Npgsql;
namespace MySQLBackupWebApp
{
    public class PgServerConfig
    {
        public int PgServerId { get; set; }
        public string DisplayName { get; set; }
        public string HostName { get; set; }
        public int Port { get; set; }
        public string DatabaseName { get; set; }
        public string UserName { get; set; }
        public string DecryptedPassword { get; set; }
        public bool UseSsl { get; set; }
        public int SampleFrequencySec { get; set; }
    }
}
