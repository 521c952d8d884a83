/*
 * Keeps one SqlConnection built from the given connection string and exposes two getters that open
 * it when closed or close and dispose it when open, each returning true.
 */
using System.Data;
using System.Data.SqlClient;

namespace MySQLBackupWebApp
{
    public class SQLHelperClass
    {
        private SqlConnection cn;

        public SQLHelperClass(string connectionString)
        {
            cn = new SqlConnection(connectionString);
        }

        public bool IsConnection
        {
            get
            {
                // Only the Closed state triggers Open; an already open connection is left as is.
                if (cn.State == ConnectionState.Closed)
                {
                    cn.Open();
                }
                return true;
            }
        }

        public bool CloseConnection
        {
            get
            {
                if (cn.State == ConnectionState.Open)
                {
                    cn.Close();
                    cn.Dispose();
                }
                return true;
            }
        }
    }
}
