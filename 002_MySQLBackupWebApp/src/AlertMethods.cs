using System;
using System.Data;
using System.Configuration;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.Data.SqlClient;

using System.Windows.Forms;
using System.Xml.XPath;
using System.Xml.Xsl;
using System.Net.Mail;
using System.Text;
using System.Data.Sql;
using ldt = System.Data.SqlDbType;
using System.IO.Compression;



namespace MySQLBackupWebApp
{
    /// <summary>
    /// Summary description for AlertMethods.
    /// </summary>
    public class AlertMethods
    {
        public static void CopyDataTableToTable(DataTable dataTable, string tableName, bool deleteTable)
        {
            using (SqlConnection SqlConn = new SqlConnection(ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString))
            {
                if (SqlConn.State == ConnectionState.Closed)
                {
                    SqlConn.Open();
                }

                SqlTransaction tran = SqlConn.BeginTransaction();

                try
                {
                    StringBuilder sb = new StringBuilder();
                    sb.Append("insert into [" + (tableName ?? string.Empty).Replace("]", "]]") + "] ( ");

                    StringBuilder sb_param1 = new StringBuilder();
                    StringBuilder sb_param2 = new StringBuilder();
                    foreach (DataColumn col in dataTable.Columns)
                    {
                        sb_param1.Append("[" + col.ColumnName.Replace("]", "]]") + "]");
                        sb_param2.Append("@" + col.ColumnName.ToLower());
                        if (col.ColumnName != dataTable.Columns[dataTable.Columns.Count - 1].ColumnName)
                        {
                            sb_param1.Append(", "); sb_param2.Append(", ");
                        }
                    }
                    sb.Append(sb_param1.ToString() + ") "); sb.Append("values(");
                    sb.Append(sb_param2.ToString() + ") ");
                    /* INSERT INTO A (c1, c2, c3) values (@c1, @c2, @c3) */

                    int rowsAffected = 0;
                    if (dataTable.Rows.Count > 0)
                    {
                        foreach (DataRow dr in dataTable.Rows)
                        {
                            SqlCommand cmd = new SqlCommand(sb.ToString(), SqlConn, tran);
                            foreach (DataColumn col in dataTable.Columns)
                            {
                                cmd.Parameters.AddWithValue("@" + col.ColumnName.ToLower(), dr[col.ColumnName]);
                            }
                            rowsAffected += 1;
                            cmd.ExecuteNonQuery();
                        }
                    }
                    tran.Commit();
                }
                catch (Exception ex)
                {
                    tran.Rollback();
                    throw ex;
                }
                finally
                {
                    if (SqlConn.State == ConnectionState.Open)
                    {
                        SqlConn.Close();
                    }
                    SqlConn.Dispose();
                }

            }
        }
    }
}
