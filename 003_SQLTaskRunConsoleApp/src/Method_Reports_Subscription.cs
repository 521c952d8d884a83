/*
 * Exports subscription reports as Excel files. Each export method runs the
 * usp_subscription_dba_report procedure once or twice, each time with a different
 * @ReportName_SQLQry selector, and loads the rows into a fresh DataSetAlertReport. It then binds
 * those tables to a local RDLC template from
 * AlertMethods.Globals.Subscription_Report_Template_path, renders it to Excel and writes the bytes
 * under the Prerequisites folder as <Rpt_Name>.xls. The deadlock and blocking exports both run two
 * queries, and the backup export runs one. Each export opens its own connection and returns an
 * empty string, so the file on disk is the only output. del_row_sent_report separately removes the
 * Rpt_Path_Subscription rows for a job and report name.
 */
using Microsoft.Reporting.WebForms;
using System;
using System.Configuration;
using System.Linq;
using System.IO;
using System.Data.SqlClient;
using MySQLBackupWebApp;
using System.Data;
using Microsoft.SqlServer.Management;
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.Sdk.Sfc;
using Microsoft.SqlServer.Management.Smo;

namespace SQLTaskRunConsoleApp
{
    class Method_Reports_Subscription
    {
        #region function to extract Dead lock report to Excel into the respective folder
        /// <summary>
        /// Builds the deadlock workbook from two result sets: query details and per-database
        /// deadlock counts. Rpt_Name both filters the procedure and names the output file, so it
        /// must not be null, while a null JobID is sent as an empty string.
        /// </summary>
        public static string Subscription_based_Excel_DeadLckReport(string JobID, string Rpt_Name)
        {
            using (SqlConnection con = new SqlConnection(ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString))
            {
                if (con.State == ConnectionState.Closed)
                {
                    con.Open();
                }
                // The SQL text binds @JobID and @ReportName as parameters while the selector is a
                // literal, so cmd1 and cmd2 differ only in that literal.
                SqlCommand cmd1 = new SqlCommand("exec [usp_subscription_dba_report]  @JobID = @JobID , @ReportName_SQLQry = 'DEADLOCK_QRY_DETAILS', @ReportName = @ReportName ", con);
                cmd1.Parameters.AddWithValue("@JobID", JobID ?? string.Empty);
                cmd1.Parameters.AddWithValue("@ReportName", Rpt_Name.ToString());
                cmd1.CommandType = CommandType.Text;
                cmd1.CommandTimeout = 300;
                SqlCommand cmd2 = new SqlCommand("exec [usp_subscription_dba_report] @JobID = @JobID , @ReportName_SQLQry = 'DB_WISE_NO', @ReportName = @ReportName ", con);
                cmd2.Parameters.AddWithValue("@JobID", JobID ?? string.Empty);
                cmd2.Parameters.AddWithValue("@ReportName", Rpt_Name.ToString());
                cmd2.CommandType = CommandType.Text;
                cmd2.CommandTimeout = 300;

                SqlDataAdapter DA = new SqlDataAdapter(cmd1);
                DataSetAlertReport DS = new DataSetAlertReport();
                // This overload fills the table of that name inside DS, creating it if needed, so
                // tbl_DEADLOCK_QRY_DETAILS can be looked up by that name on the next lines.
                DA.Fill(DS, "tbl_DEADLOCK_QRY_DETAILS");
                // The adapter is reused by swapping its SelectCommand; the connection is already
                // open, so both fills run on it without reopening.
                DA.SelectCommand = cmd2;
                // This overload needs an existing table: DataSetAlertReport must define
                // tbl_deadlock_cnt_DB_WISE_NO, otherwise the indexer yields null and Fill throws.
                DA.Fill(DS.Tables["tbl_deadlock_cnt_DB_WISE_NO"]);
                // The first argument of each ReportDataSource must match a dataset name declared
                // in the RDLC template, or that dataset has no data when the report renders.
                Microsoft.Reporting.WebForms.ReportDataSource rptDataSource1 = new Microsoft.Reporting.WebForms.ReportDataSource("DataSetAlertReport", DS.Tables["tbl_DEADLOCK_QRY_DETAILS"]);
                Microsoft.Reporting.WebForms.ReportDataSource rptDataSource2 = new Microsoft.Reporting.WebForms.ReportDataSource("DS_DEADLOCK_DB_WISE_NO", DS.Tables["tbl_deadlock_cnt_DB_WISE_NO"]);
                string Tomail_Lst = string.Empty;
                string bcc_email_add = string.Empty;
                string cc_email_add = string.Empty;
                Microsoft.Reporting.WebForms.ReportViewer localReport = new Microsoft.Reporting.WebForms.ReportViewer();
                localReport.LocalReport.Refresh();
                localReport.ProcessingMode = Microsoft.Reporting.WebForms.ProcessingMode.Local;
                // The template path is a plain concatenation, so Subscription_Report_Template_path
                // has to end with a directory separator.
                localReport.LocalReport.ReportPath = AlertMethods.Globals.Subscription_Report_Template_path + "Rpt_Deadlock_Alert.rdlc";
                localReport.LocalReport.DataSources.Add(rptDataSource1);
                localReport.LocalReport.DataSources.Add(rptDataSource2);
                // The "Excel" format renders the binary .xls workbook, which is why the file name
                // below ends in .xls.
                byte[] bytes = localReport.LocalReport.Render("Excel");
                // FileMode.Create overwrites any existing file: for Rpt_Name "Daily" the target is
                // Daily.xls in the Prerequisites folder, replaced on every run.
                using (Stream stream = new FileStream("C:\\SQLMaintenancePlanner\\Prerequisites\\" + Rpt_Name.ToString() + ".xls", FileMode.Create))
                {
                    stream.Write(bytes, 0, bytes.Length);
                    stream.Close();

                }

            }
            // The empty string is the only possible return value; failures surface as exceptions
            // from the query, the render or the file write.
            return "";
        }
        #endregion function to extract report to Excel into the respective folder

        #region function to extract Blocking report to Excel into the respective folder
        /// <summary>
        /// Same flow as the deadlock export, using the blocking selectors, the tables
        /// tbl_BLOCK_QRY_DETAILS and tbl_block_cnt_DB_WISE_NO and the Rpt_Block_Alert.rdlc
        /// template.
        /// </summary>
        public static string Subscription_based_Excel_BLockReport(string JobID, string Rpt_Name)
        {
            using (SqlConnection con = new SqlConnection(ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString))
            {
                if (con.State == ConnectionState.Closed)
                {
                    con.Open();
                }
                SqlCommand cmd1 = new SqlCommand("exec [usp_subscription_dba_report] @JobID = @JobID , @ReportName_SQLQry = 'BLOCKING_QRY_DETAILS', @ReportName = @ReportName ", con);
                cmd1.Parameters.AddWithValue("@JobID", JobID ?? string.Empty);
                cmd1.Parameters.AddWithValue("@ReportName", Rpt_Name.ToString());
                cmd1.CommandType = CommandType.Text;
                cmd1.CommandTimeout = 300;

                SqlCommand cmd2 = new SqlCommand("exec [usp_subscription_dba_report] @JobID = @JobID , @ReportName_SQLQry = 'TOTAL_BLOCK_CNT_DB_LEVEL', @ReportName =  @ReportName ", con);
                cmd2.Parameters.AddWithValue("@JobID", JobID ?? string.Empty);
                cmd2.Parameters.AddWithValue("@ReportName", Rpt_Name.ToString());
                cmd2.CommandType = CommandType.Text;
                cmd2.CommandTimeout = 300;

                SqlDataAdapter DA = new SqlDataAdapter(cmd1);
                DataSetAlertReport DS = new DataSetAlertReport();
                DA.Fill(DS, "tbl_BLOCK_QRY_DETAILS");
                DA.SelectCommand = cmd2;
                // As in the deadlock export, tbl_block_cnt_DB_WISE_NO must already exist in the
                // typed dataset for this Fill overload to work.
                DA.Fill(DS.Tables["tbl_block_cnt_DB_WISE_NO"]);
                Microsoft.Reporting.WebForms.ReportDataSource rptDataSource1 = new Microsoft.Reporting.WebForms.ReportDataSource("DataSetAlertReport", DS.Tables["tbl_BLOCK_QRY_DETAILS"]);
                // DS_BLOCK_DB_WISE_NO is the dataset name the blocking template must declare for
                // the per-database counts.
                Microsoft.Reporting.WebForms.ReportDataSource rptDataSource2 = new Microsoft.Reporting.WebForms.ReportDataSource("DS_BLOCK_DB_WISE_NO", DS.Tables["tbl_block_cnt_DB_WISE_NO"]);
                string Tomail_Lst = string.Empty;
                string bcc_email_add = string.Empty;
                string cc_email_add = string.Empty;
                Microsoft.Reporting.WebForms.ReportViewer localReport = new Microsoft.Reporting.WebForms.ReportViewer();
                localReport.LocalReport.Refresh();
                localReport.ProcessingMode = Microsoft.Reporting.WebForms.ProcessingMode.Local;
                localReport.LocalReport.ReportPath = AlertMethods.Globals.Subscription_Report_Template_path + "Rpt_Block_Alert.rdlc";
                localReport.LocalReport.DataSources.Add(rptDataSource1);
                localReport.LocalReport.DataSources.Add(rptDataSource2);
                byte[] bytes = localReport.LocalReport.Render("Excel");
                using (Stream stream = new FileStream("C:\\SQLMaintenancePlanner\\Prerequisites\\" + Rpt_Name.ToString()+ ".xls", FileMode.Create))
                {
                    stream.Write(bytes, 0, bytes.Length);
                    stream.Close();

                }

            }
            return "";
        }
        #endregion function to extract Blocking report to Excel into the respective folder

        #region function to extract Backup report to Excel into the respective folder
        /// <summary>
        /// Single-query export of backup history, in which only Rpt_Name comes from the caller.
        /// </summary>
        public static string Subscription_based_Excel_BackupHistoryReport( string Rpt_Name) 
        {
            using (SqlConnection con = new SqlConnection(ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString))
            {
                if (con.State == ConnectionState.Closed)
                {
                    con.Open();
                }

                // @JobID is a fixed literal in the SQL text, so no JobID parameter is added and
                // only @ReportName varies between calls.
                SqlCommand cmd2 = new SqlCommand("exec [usp_subscription_dba_report] @JobID = 'D9F7FB3F-F529-4F21-AAB3-2E7885799F3F' , @ReportName_SQLQry = 'BACKUP_HISTORY', @ReportName = @ReportName ", con);
                cmd2.Parameters.AddWithValue("@ReportName", Rpt_Name.ToString());
                cmd2.CommandType = CommandType.Text;
                // 9500 seconds, against the 300 used by the other exports, lets the backup history
                // query run for over two and a half hours before it times out.
                cmd2.CommandTimeout = 9500;

                SqlDataAdapter DA = new SqlDataAdapter(cmd2);
                DataSetAlertReport DS = new DataSetAlertReport();
                // Fills tbl_BackupRpt_Details, which must be defined in DataSetAlertReport; it is
                // the only data source bound to Rpt_BackUp_History.rdlc.
                DA.Fill(DS.Tables["tbl_BackupRpt_Details"]);
                Microsoft.Reporting.WebForms.ReportDataSource rptDataSource2 = new Microsoft.Reporting.WebForms.ReportDataSource("DS_BACKUP_HISTORY_DETAILS", DS.Tables["tbl_BackupRpt_Details"]);

                string Tomail_Lst = string.Empty;
                string bcc_email_add = string.Empty;
                string cc_email_add = string.Empty;
                Microsoft.Reporting.WebForms.ReportViewer localReport = new Microsoft.Reporting.WebForms.ReportViewer();
                localReport.LocalReport.Refresh();
                localReport.ProcessingMode = Microsoft.Reporting.WebForms.ProcessingMode.Local;

                localReport.LocalReport.ReportPath = AlertMethods.Globals.Subscription_Report_Template_path + "Rpt_BackUp_History.rdlc";
                localReport.LocalReport.DataSources.Add(rptDataSource2);
                byte[] bytes = localReport.LocalReport.Render("Excel");
                using (Stream stream = new FileStream("C:\\SQLMaintenancePlanner\\Prerequisites\\" + Rpt_Name.ToString()+ ".xls", FileMode.Create))
                {
                    stream.Write(bytes, 0, bytes.Length);
                    stream.Close();

                   
                }
            }
            return "";

        }
        #endregion function to extract Backup report to Excel into the respective folder

        #region record deletion from the subscription table
        /// <summary>
        /// Deletes every Rpt_Path_Subscription row whose JobId and Rpt_Name both match, which may
        /// be zero, one or several rows.
        /// </summary>
        public static void del_row_sent_report(string JobId, string Rpt_Name)
        {
            string con_str = ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ToString();
            string sqlstmt = "delete from Rpt_Path_Subscription where JobId = @JobId and Rpt_Name = @Rpt_Name";
            try
            {
                using (SqlConnection con = new SqlConnection(con_str))
                {
                    using (SqlCommand updateCmd = new SqlCommand(sqlstmt, con))
                    {
                        if (con.State == ConnectionState.Closed)
                        {
                            con.Open();
                        }
                        
                        updateCmd.CommandType = CommandType.Text;
                        // A null JobId or Rpt_Name throws here through ToString, and that
                        // exception, like any database error, ends in the empty catch below.
                        updateCmd.Parameters.AddWithValue("@JobId", JobId.ToString());
                        updateCmd.Parameters.AddWithValue("@Rpt_Name", Rpt_Name.ToString());

                        // The affected-row count is not kept, so the caller cannot tell whether
                        // anything was deleted.
                        updateCmd.ExecuteNonQuery();
                        updateCmd.Dispose();
                        if (con.State == System.Data.ConnectionState.Open)
                        {
                            con.Close();
                            con.Dispose();
                        }


                    }

                }
            }
            catch (Exception)
            {
            }
        }
        #endregion record deletion from the subscription table
    }
}
