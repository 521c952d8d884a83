/*
 * Serves per-minute trend data for one process through a page method, while the page itself does
 * no server-side setup. GetTrendData queries the memory performance table for a process and time
 * window, optionally limited to one server, and groups the samples by minute. It returns parallel
 * lists of timestamps and CPU, memory and network values with Success true, or Success false with
 * a message.
 */
using System;
using System.Data.SqlClient;
using System.Collections.Generic;
using System.Configuration;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

public partial class ProcessTrendModal : System.Web.UI.Page
{
    protected void Page_Load(object sender, EventArgs e)
    {
        if (!IsPostBack)
        {
            // Page is loaded via popup, no additional setup needed
        }
    }

    /// <summary>
    /// As a static WebMethod on a page, this can be called from client script, and its anonymous
    /// return object is serialized to JSON.
    /// </summary>
    [System.Web.Services.WebMethod]
    public static object GetTrendData(string processName, string serverGuid, string startDate, string endDate)
    {
        try
        {
            List<string> timestamps = new List<string>();
            List<decimal> cpuValues = new List<decimal>();
            List<decimal> memoryValues = new List<decimal>();
            List<decimal> networkValues = new List<decimal>();

            // DateTime.Parse uses the current culture. A bad string throws, and the catch returns
            // it as an error result.
            DateTime start = DateTime.Parse(startDate);
            DateTime end = DateTime.Parse(endDate);

            // FORMAT to 'yyyy-MM-dd HH:mm' drops the seconds, so every sample in the same minute
            // falls into one group. CPU and memory are averaged and network is summed.
            string query = @"
                SELECT 
                    FORMAT(Timestamp, 'yyyy-MM-dd HH:mm') AS MinuteTimestamp,
                    AVG(CAST(CPU_Percent AS FLOAT)) AS AvgCPU,
                    AVG(CAST(Memory_Percent AS FLOAT)) AS AvgMemory,
                    SUM(CAST(Network_MB AS FLOAT)) AS TotalNetwork,
                    COUNT(*) AS SampleCount
                FROM Srvr_Process_by_Memory_Performance
                WHERE ProcessName = @ProcessName
                    AND Timestamp >= @StartDate
                    AND Timestamp <= @EndDate
                    AND (ISNULL(@ServerGuid, '') = '' OR ServerGuid = @ServerGuid)
                GROUP BY FORMAT(Timestamp, 'yyyy-MM-dd HH:mm')
                ORDER BY MinuteTimestamp ASC";

            using (SqlConnection conn = new SqlConnection(
                ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString))
            {
                using (SqlCommand cmd = new SqlCommand(query, conn))
                {
                    cmd.CommandTimeout = 300;
                    cmd.Parameters.AddWithValue("@ProcessName", processName);
                    cmd.Parameters.AddWithValue("@StartDate", start);
                    cmd.Parameters.AddWithValue("@EndDate", end);
                    // An empty GUID is sent as NULL, and ISNULL(@ServerGuid, '') = '' then turns
                    // off the server filter.
                    cmd.Parameters.AddWithValue("@ServerGuid", string.IsNullOrEmpty(serverGuid) ? DBNull.Value : (object)serverGuid);

                    conn.Open();
                    using (SqlDataReader reader = cmd.ExecuteReader())
                    {
                        int counter = 0;
                        // At most 1440 groups, one day of minutes, are read. Since rows come in
                        // ascending order, a longer window keeps only its earliest 1440 minutes
                        // that have data.
                        while (reader.Read() && counter < 1440)
                        {
                            string timestamp = reader["MinuteTimestamp"].ToString();
                            // NULL aggregates become 0, and all values are rounded to two
                            // decimals.
                            decimal avgCPU = reader["AvgCPU"] != DBNull.Value ? Convert.ToDecimal(reader["AvgCPU"]) : 0;
                            decimal avgMemory = reader["AvgMemory"] != DBNull.Value ? Convert.ToDecimal(reader["AvgMemory"]) : 0;
                            decimal totalNetwork = reader["TotalNetwork"] != DBNull.Value ? Convert.ToDecimal(reader["TotalNetwork"]) : 0;

                            timestamps.Add(timestamp);
                            cpuValues.Add(Math.Round(avgCPU, 2));
                            memoryValues.Add(Math.Round(avgMemory, 2));
                            networkValues.Add(Math.Round(totalNetwork, 2));

                            counter++;
                        }
                    }
                }
            }

            // An empty result is reported as Success false rather than as empty lists.
            if (timestamps.Count == 0)
            {
                return new { Success = false, Message = "No data found for this process" };
            }

            return new
            {
                Success = true,
                Timestamps = timestamps,
                CPU = cpuValues,
                Memory = memoryValues,
                Network = networkValues,
                DataPoints = timestamps.Count
            };
        }
        catch (Exception ex)
        {
            return new { Success = false, Message = "Error: " + ex.Message };
        }
    }
}
