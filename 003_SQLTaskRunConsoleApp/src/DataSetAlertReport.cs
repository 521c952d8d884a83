using System.Data;

namespace SQLTaskRunConsoleApp
{
    /// <summary>
    /// The data set of the console program's subscription reports: one table for each result set of
    /// usp_subscription_dba_report that a report binds, named as the code fills and reads them.
    /// </summary>
    public class DataSetAlertReport : DataSet
    {
        public DataSetAlertReport()
        {
            DataSetName = "DataSetAlertReport";
            foreach (string table in new[] { "JobMaster", "tbl_DEADLOCK_QRY_DETAILS", "tbl_deadlock_cnt_DB_WISE_NO",
                "tbl_BLOCK_QRY_DETAILS", "tbl_block_cnt_DB_WISE_NO", "tbl_BackupRpt_Details" })
            {
                Tables.Add(table);
            }
        }
    }
}
