/*
 * Fills an ASP.NET Chart control with seven days of hourly CPU or RAM averages read through a SQL
 * Server Compact connection. Both methods follow the same path: open the connection, run one
 * grouped query and load its rows into a DataSet. Only when rows come back do they style the chart
 * and add one chart area, one legend and two spline series, whose X values are each hour's latest
 * timestamp. A query or binding error is written to the trace log and shown as a chart title
 * instead of failing the page. An empty result leaves the chart untouched.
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
using System.Data.SqlServerCe;
using System.Drawing;
using Windows = System.Windows;
using System.Web.UI.DataVisualization.Charting;

using System.Data;
using System.Windows.Forms;
using System.Xml.XPath;
using System.Xml.Xsl;
using System.Net.Mail;

namespace MySQLBackupWebApp
{
    /// <summary>
    /// Summary description for ChartMethods.
    /// </summary>
    public class ChartMethods
    {

        /// <summary>
        /// Expects a chart with no chart areas, series or legends yet. The ones added below are
        /// reached by index 0 and 1, so any already present would receive these settings instead.
        /// </summary>
        public static void GetCPUChartData(Chart ch)
        {
            //connection declaration
            using (SqlCeConnection SqlConn = new SqlCeConnection(ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString))
            {
                // Opening happens outside the try block, so a failure to connect reaches the
                // caller rather than becoming a chart title.
                if (SqlConn.State == ConnectionState.Closed)
                {
                    SqlConn.Open();
                }

                // The query keeps rows from the last seven days and groups them by calendar hour
                // (dividing the hour by 1 leaves it unchanged), averaging both CPU columns.
                // EndDateTime and StartDateTime are the latest and earliest event in each hour.
                // Example: events at 10:05 and 10:50 on the same day form one row whose
                // EndDateTime is 10:50.
                try
                {

                    //declare command
                    SqlCeCommand Sqlcmd = new SqlCeCommand(" " +
                        "select avg(SQLCPU_Usage) SQLProcess, avg(Idle_CPU_Percent) OtherProcess, " +
                        "max(Cast([EventDateTime] as datetime)) EndDateTime,min(cast([EventDateTime] as datetime)) StartDateTime " +
                        "from[Alert_CPU_Usage] " +
                        "where[EventDateTime] >= dateadd(day, -7, getdate()) " +
                        "group by DATEPART(YEAR, [EventDateTime]), " +
                        "DATEPART(MONTH, [EventDateTime]), " +
                        "DATEPART(DAY, [EventDateTime]), " +
                        "(DATEPART(HOUR, [EventDateTime]) / 1) " +
                        "        ", SqlConn);

                    // declare reader
                    SqlCeDataReader dtreader = Sqlcmd.ExecuteReader(CommandBehavior.CloseConnection);

                    //dataset definition
                    using (DataSet ds = new DataSet())
                    {
                        // Load fills the listed tables in order, one per result set from the
                        // reader. This query returns a single set, so only the first table
                        // receives rows.
                        DataTable dt = new DataTable();
                        DataTable _dt = new DataTable();
                        ds.Tables.Add(dt);
                        ds.Tables.Add(_dt);

                        //loading dataset from sqlcommand
                        ds.Load(dtreader, LoadOption.OverwriteChanges, dt, _dt);

                        //if dataset contains rows
                        if (ds.Tables[0].Rows.Count > 0)
                        {
                            ch.BorderSkin.SkinStyle = BorderSkinStyle.Emboss;
                            ch.BorderlineColor = Color.FromArgb(51, 183, 122);
                            ch.BorderlineWidth = 3;
                            ch.BackColor = Color.FromArgb(51, 122, 183);

                            // The area name is only a label; every setting below reaches the area,
                            // series and legend by position.
                            ch.ChartAreas.Add("chtArea");
                            ch.ChartAreas[0].AxisX.Title = "Date Time";
                            ch.ChartAreas[0].AxisY.Title = "CPU Usage Percent";
                            ch.ChartAreas[0].AxisX.TitleFont = new Font("Verdana", 11, FontStyle.Bold);
                            ch.ChartAreas[0].AxisY.TitleFont = new Font("Verdana", 11, FontStyle.Bold);
                            ch.ChartAreas[0].BorderDashStyle = ChartDashStyle.Solid;
                            ch.ChartAreas[0].BorderWidth = 2;

                            ch.Legends.Add("Percent");


                            // The Other Process series plots OtherProcess, which the query takes
                            // from the Idle_CPU_Percent average, against EndDateTime.
                            ch.Series.Add("Other Process");
                            ch.Series[0].ChartType = SeriesChartType.Spline;
                            ch.Series[0].Points.DataBindXY(ds.Tables[0].DefaultView, "EndDateTime", ds.Tables[0].DefaultView, "OtherProcess");
                            // The format puts the date and the time on two lines and always shows
                            // the seconds as 00.
                            ch.ChartAreas[0].AxisX.LabelStyle.Format = "yyyy-MM-dd \n HH:mm:00";
                            ch.Series[0].IsVisibleInLegend = true;
                            ch.Series[0].IsValueShownAsLabel = true;
                            // The chart control replaces #VALY and #VALX with each point's Y and X
                            // values when it shows the tooltip.
                            ch.Series[0].ToolTip = "Other Process CPU usage % :[#VALY] at #VALX ";
                            ch.Series[0].Color = Color.Red;
                            ch.Series[0].BorderWidth = 2;

                            // Series 1 draws the SQL Server CPU average on the same X values, so
                            // both lines have one point per hour.
                            ch.Series.Add("SQL Server Process");
                            ch.Series[1].ChartType = SeriesChartType.Spline;
                            ch.Series[1].Points.DataBindXY(ds.Tables[0].DefaultView, "EndDateTime", ds.Tables[0].DefaultView, "SQLProcess");
                            ch.Series[1].IsVisibleInLegend = true;
                            ch.Series[1].IsValueShownAsLabel = true;
                            ch.Series[1].ToolTip = "SQL Server Process CPU usage %:[#VALY] at #VALX ";
                            ch.Series[1].BorderWidth = 2;
                            ch.Series[1].Color = Color.Green;

                            ch.Legends[0].LegendStyle = LegendStyle.Table;
                            ch.Legends[0].TableStyle = LegendTableStyle.Wide;
                            ch.Legends[0].Docking = Docking.Bottom;

                        }
                    }

                    //closing the reader after the all the data transfer from it has been done
                    dtreader.Dispose();
                }
                catch (Exception ex)
                {
                    // The full exception goes to the trace listeners, while the chart shows only a
                    // short title. A failure after styling has begun leaves that partial styling
                    // in place.
                    System.Diagnostics.Trace.TraceError("Could not generate SQL CPU Chart graph , " +
                        "the command had error : " + ex);
                    ch.Titles.Add("Could not generate SQL CPU Chart graph");
                }
                finally
                {
                    //close connection
                    if (SqlConn.State == ConnectionState.Open)
                    {
                        // The reader was opened with CommandBehavior.CloseConnection, so disposing
                        // it after a successful load has already closed the connection and this
                        // branch is skipped. The enclosing using block still disposes the
                        // connection.
                        SqlConn.Close();
                        SqlConn.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Follows the same flow as GetCPUChartData, but reads Alert_RAM_Usage, groups on
        /// CreateDateTime and keeps only rows for one fixed JobID, so data from other jobs never
        /// appears.
        /// </summary>
        public static void GetRAMChartData(Chart ch)
        {
            //connection declaration
            using (SqlCeConnection SqlConn = new SqlCeConnection(ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString))
            {
                if (SqlConn.State == ConnectionState.Closed)
                {
                    SqlConn.Open();
                }

                // Both averages are cast to decimal(5,2), which holds at most three digits before
                // the decimal point and two after, up to 999.99.
                try
                {

                    //declare command
                    SqlCeCommand Sqlcmd = new SqlCeCommand(@" " +
                        "select cast(avg([Total_Memory_Used_GB]) as decimal(5,2)) TotalRamUsed, " +
                        "cast(avg([Total_SQL_Server_instance_Memory_used_GB]) as decimal(5,2)) RAMUsedBySQL, " +
                        "max(Cast([CreateDateTime] as datetime)) EndDateTime,min(cast([CreateDateTime] as datetime)) StartDateTime " +
                        "from[Alert_RAM_Usage] " +
                        "where[CreateDateTime] >= dateadd(day, -7, getdate()) " +
                        "and JobID = '8a64c94b-2d83-481b-bcd2-3155f5858968' " +
                        "group by DATEPART(YEAR,[CreateDateTime]), " +
                        "DATEPART(MONTH,[CreateDateTime]), " +
                        "DATEPART(DAY, [CreateDateTime]), " +
                        "(DATEPART(HOUR,[CreateDateTime]) / 1)  ", SqlConn);

                    // declare reader
                    SqlCeDataReader dtreader = Sqlcmd.ExecuteReader(CommandBehavior.CloseConnection);

                    //dataset definition
                    using (DataSet ds = new DataSet())
                    {
                        // As in the CPU chart, the reader's single result set lands in the first
                        // table and the second stays empty.
                        DataTable dt = new DataTable();
                        DataTable _dt = new DataTable();
                        ds.Tables.Add(dt);
                        ds.Tables.Add(_dt);

                        //loading dataset from sqlcommand
                        ds.Load(dtreader, LoadOption.OverwriteChanges, dt, _dt);

                        //if dataset contains rows
                        if (ds.Tables[0].Rows.Count > 0)
                        {
                            ch.BorderSkin.SkinStyle = BorderSkinStyle.Emboss;
                            ch.BorderlineColor = Color.FromArgb(93, 123, 157);
                            ch.BorderlineWidth = 3;
                            ch.BackColor = Color.FromArgb(93, 123, 157);

                            ch.ChartAreas.Add("chtArea");
                            ch.ChartAreas[0].AxisX.Title = "Date Time";
                            ch.ChartAreas[0].AxisY.Title = "RAM Usage Percent";
                            ch.ChartAreas[0].AxisX.TitleFont = new Font("Verdana", 11, FontStyle.Bold);
                            ch.ChartAreas[0].AxisY.TitleFont = new Font("Verdana", 11, FontStyle.Bold);
                            ch.ChartAreas[0].BorderDashStyle = ChartDashStyle.Solid;
                            ch.ChartAreas[0].BorderWidth = 2;

                            ch.Legends.Add("Percent");


                            // Series 0 is labelled Other Process but plots TotalRamUsed, the
                            // overall memory average. Series 1 plots RAMUsedBySQL, the SQL Server
                            // instance's share.
                            ch.Series.Add("Other Process");
                            ch.Series[0].ChartType = SeriesChartType.Spline;
                            ch.Series[0].Points.DataBindXY(ds.Tables[0].DefaultView, "EndDateTime", ds.Tables[0].DefaultView, "TotalRamUsed");
                            ch.ChartAreas[0].AxisX.LabelStyle.Format = "yyyy-MM-dd \n HH:mm:00";
                            ch.Series[0].IsVisibleInLegend = true;
                            ch.Series[0].IsValueShownAsLabel = true;
                            ch.Series[0].ToolTip = "Total RAM usage % :[#VALY] at #VALX ";
                            ch.Series[0].Color = Color.Red;
                            ch.Series[0].BorderWidth = 2;

                            ch.Series.Add("SQL Server Process");
                            ch.Series[1].ChartType = SeriesChartType.Spline;
                            ch.Series[1].Points.DataBindXY(ds.Tables[0].DefaultView, "EndDateTime", ds.Tables[0].DefaultView, "RAMUsedBySQL");
                            ch.Series[1].IsVisibleInLegend = true;
                            ch.Series[1].IsValueShownAsLabel = true;
                            ch.Series[1].ToolTip = "SQL Server RAM usage %:[#VALY] at #VALX ";
                            ch.Series[1].BorderWidth = 2;
                            ch.Series[1].Color = Color.Green;

                            ch.Legends[0].LegendStyle = LegendStyle.Table;
                            ch.Legends[0].TableStyle = LegendTableStyle.Wide;
                            ch.Legends[0].Docking = Docking.Bottom;

                        }
                    }

                    //closing the reader after the all the data transfer from it has been done
                    dtreader.Dispose();
                }
                catch (Exception ex)
                {
                    // Any failure in the query, the load or the binding is logged with its full
                    // details, and the chart shows only this title.
                    System.Diagnostics.Trace.TraceError("Could not generate SQL Server RAM Chart graph , " +
                        "the command had error : " + ex);
                    ch.Titles.Add("Could not generate SQL Server RAM Chart graph");
                }
                finally
                {
                    //close connection
                    if (SqlConn.State == ConnectionState.Open)
                    {
                        // On success the reader's CloseConnection behaviour has already closed the
                        // connection, so this runs only when a failure leaves it open.
                        SqlConn.Close();
                        SqlConn.Dispose();
                    }
                }
            }
        }
    }
}
