using System.Data;

namespace MySQLBackupWebApp
{
    /// <summary>
    /// The data set of the web application's reports: one table for each report data source, named
    /// as the pages fill and read them. A fill gives its table the columns of the query's result.
    /// </summary>
    public class DataSetAlertReports : DataSet
    {
        public DataSetAlertReports()
        {
            DataSetName = "DataSetAlertReports";
            foreach (string table in new[] {
                "TBL_SPC_DATEWISE_TREND", "tbl_All_DBSize", "tbl_Aud_Srvr_Action_Cnt", "tbl_Aud_Usr_Action_Cnt", "tbl_CPU_Log",
                "tbl_DB_SPACE_OVERALL", "tbl_DISK_LATENCY_HOURLY_BASIS", "tbl_Drive_Size", "tbl_Drive_Size_Log",
                "tbl_EXP_SP_OVERALL_BY_ELAPSETIME", "tbl_IO_OVERALL", "tbl_IO_READ_WRITE_BY_LOGICALFILE", "tbl_LIVE_RAM_USED",
                "tbl_Overall_Latest_Database_Size", "tbl_Overall_TopSrvr_CPU", "tbl_Overall_TopSrvr_LOW_DB_WISE_SPC",
                "tbl_Overall_TopSrvr_LOW_DISK_SPC", "tbl_Process_Individual_Resource_usage", "tbl_RAM_Log", "tbl_READ_TREND_BY_DBNAME",
                "tbl_SINGLE_DB_WAITTYPE_BY_APPLICATION", "tbl_SINGLE_DB_WAITTYPE_TREND_POPUP_HOURLY", "tbl_SQL_Error_Log",
                "tbl_ServerConnection_Log", "tbl_srvr_perf_cntr", "tbl_srvr_perf_cntr_Srvr", "tbl_win_disk_io_speed",
                "tbl_win_networkIO_Speed", "tbl_win_srvr_TOP3ServerWithHighCPU_Mem_Last24Hour" })
            {
                Tables.Add(table);
            }
        }
    }
}
