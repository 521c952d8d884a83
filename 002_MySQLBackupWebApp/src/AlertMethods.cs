/*
 * Copies every row of a DataTable into a database table inside one transaction, and exposes
 * pass-through helpers for a scalar lookup and for shared program state. CopyDataTableToTable
 * builds one parameterised INSERT from the table's columns and runs it once per row. It commits
 * only after every row has gone in; any failure rolls all rows back and rethrows to the caller.
 * Globals holds no values of its own except one field. Each of its properties reads and writes the
 * matching static on ExecuteNow.Globals or DomainServerMonitoringSQLiteWinRM_W.Globals, so both
 * names always show the same value.
 */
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
    public partial class AlertMethods
    {
        /// <summary>
        /// Rows go, column for column by DataTable column name, into the table named by tableName.
        /// An empty DataTable still opens a transaction and commits it with nothing inserted.
        /// </summary>
        public static void CopyDataTableToTable(DataTable dataTable, string tableName, bool deleteTable)
        {
            // The connection string named SQLPlanner_Compact_DB must exist in configuration.
            // Otherwise the indexer returns null and reading ConnectionString throws before any
            // connection is opened.
            using (SqlConnection SqlConn = new SqlConnection(ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString))
            {
                if (SqlConn.State == ConnectionState.Closed)
                {
                    SqlConn.Open();
                }

                // Every per-row command is enlisted in this one transaction, so a row that fails
                // late undoes the rows already inserted.
                SqlTransaction tran = SqlConn.BeginTransaction();

                try
                {
                    StringBuilder sb = new StringBuilder();
                    // Closing brackets in the table name are doubled so the name stays a single
                    // bracketed identifier; a null name becomes an empty pair of brackets.
                    sb.Append("insert into [" + (tableName ?? string.Empty).Replace("]", "]]") + "] ( ");

                    StringBuilder sb_param1 = new StringBuilder();
                    StringBuilder sb_param2 = new StringBuilder();
                    // Each column adds a bracketed name to one list and an @-prefixed lower-case
                    // parameter to the other, with a comma after every column but the last.
                    // Example: table T with columns Id and Name gives insert into [T] ( [Id],
                    // [Name]) values(@id, @name) .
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
                            // A fresh command per row keeps each row's parameters apart. The names
                            // added below are lower-cased the same way as in the statement text,
                            // which they must match exactly.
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
                    // Rolling back before the exception returns to the caller means a failed copy
                    // leaves the target table as it was.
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

        /// <summary>
        /// Behaves exactly like CopyDataTableToTable, with all three arguments handed over
        /// unchanged.
        /// </summary>
        public static void CopyDataTableToTable_Insert_Cmd(DataTable dataTable, string tableName, bool deleteTable)
        {
            CopyDataTableToTable(dataTable, tableName, deleteTable);
        }

        /// <summary>
        /// Passes the three arguments to CommonMethods.get_scalar_value_for_application and returns
        /// its result as is.
        /// </summary>
        public static string get_scalar_value_for_application(string ID, string KEY, string EXTRA)
        {
            return CommonMethods.get_scalar_value_for_application(ID, KEY, EXTRA);
        }

        /// <summary>
        /// The values the console program shares between its steps: the licence values that
        /// ExecuteNow.licence_Professional_Key_Retrieve_DB loads into ExecuteNow.Globals, and the
        /// job and e-mail values kept in part 001's Globals.
        /// </summary>
        public static class Globals
        {
            public static DateTime expiry_date { get => ExecuteNow.Globals.expiry_date; set => ExecuteNow.Globals.expiry_date = value; }
            public static string LIC_ID { get => ExecuteNow.Globals.LIC_ID; set => ExecuteNow.Globals.LIC_ID = value; }
            public static string LIC_GUID { get => ExecuteNow.Globals.LIC_GUID; set => ExecuteNow.Globals.LIC_GUID = value; }
            public static int LIC_QTY { get => ExecuteNow.Globals.LIC_QTY; set => ExecuteNow.Globals.LIC_QTY = value; }
            public static string InstallDate { get => ExecuteNow.Globals.InstallDate; set => ExecuteNow.Globals.InstallDate = value; }
            public static string TRAIL_OR_PROF { get => ExecuteNow.Globals.TRAIL_OR_PROF; set => ExecuteNow.Globals.TRAIL_OR_PROF = value; }
            public static string MSG_TO_USER { get => ExecuteNow.Globals.MSG_TO_USER; set => ExecuteNow.Globals.MSG_TO_USER = value; }
            public static int SQLPLanner_Usage_Total_Unique_Server_Found { get => ExecuteNow.Globals.SQLPLanner_Usage_Total_Unique_Server_Found; set => ExecuteNow.Globals.SQLPLanner_Usage_Total_Unique_Server_Found = value; }
            public static string SRVR_TODAY_DATE { get => ExecuteNow.Globals.SRVR_TODAY_DATE; set => ExecuteNow.Globals.SRVR_TODAY_DATE = value; }
            public static string LIC_Type_Subscription_Server { get => ExecuteNow.Globals.LIC_Type_Subscription_Server; set => ExecuteNow.Globals.LIC_Type_Subscription_Server = value; }

            /// <summary>
            /// These properties forward reads and writes to
            /// DomainServerMonitoringSQLiteWinRM_W.Globals, the same way the licence values above
            /// forward to ExecuteNow.Globals.
            /// </summary>
            public static string SQL_Server_Not_Reachable { get => DomainServerMonitoringSQLiteWinRM_W.Globals.SQL_Server_Not_Reachable; set => DomainServerMonitoringSQLiteWinRM_W.Globals.SQL_Server_Not_Reachable = value; }
            public static string Email_File_NameToAttached { get => DomainServerMonitoringSQLiteWinRM_W.Globals.Email_File_NameToAttached; set => DomainServerMonitoringSQLiteWinRM_W.Globals.Email_File_NameToAttached = value; }
            public static string logFileName { get => DomainServerMonitoringSQLiteWinRM_W.Globals.logFileName; set => DomainServerMonitoringSQLiteWinRM_W.Globals.logFileName = value; }
            public static string file_path { get => DomainServerMonitoringSQLiteWinRM_W.Globals.file_path; set => DomainServerMonitoringSQLiteWinRM_W.Globals.file_path = value; }
            public static string JobName { get => DomainServerMonitoringSQLiteWinRM_W.Globals.JobName; set => DomainServerMonitoringSQLiteWinRM_W.Globals.JobName = value; }
            public static string Subscription_Report_Template_path { get => DomainServerMonitoringSQLiteWinRM_W.Globals.Subscription_Report_Template_path; set => DomainServerMonitoringSQLiteWinRM_W.Globals.Subscription_Report_Template_path = value; }

            /// <summary>
            /// Unlike the properties, this is a plain field stored only in this class, and it
            /// starts as an empty string.
            /// </summary>
            public static string Get_SQLManagedAzureDB_DB_Name = "";
        }
    }
}
