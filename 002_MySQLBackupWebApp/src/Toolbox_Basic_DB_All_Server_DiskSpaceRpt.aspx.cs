/*
 * Loads a database space report for all servers into a single grid. It does this by running
 * usp_get_all_db_space_rpt against the SQLPlanner_Compact_DB connection on the first request and
 * again on each page change. Errors are shown as a browser alert. The row-bound handler copies the
 * value of column 7, which is hidden after binding, into the tooltip of the first nine cells of
 * each row.
 */
using System;
using System.Data;
using System.Web.UI.WebControls;
using System.Data.SqlClient;
using System.Configuration;
using System.Web.UI;
using System.Web.Script.Serialization;

namespace MySQLBackupWebApp
{
  public partial class All_Server_DB_Space_Rpt : System.Web.UI.Page
  {

    protected void Page_Load(object sender, EventArgs e)
    {
      if (!(IsPostBack))
      {
        try
        {
          // The loader catches its own exceptions, so this outer catch only sees errors thrown
          // outside its try block.
          LoadAllSrvrDiskSpaceInGrid();
        }
        catch (Exception ex_Load)
        {
          var js_SerLoad = new JavaScriptSerializer().Serialize(ex_Load.Message.ToString());
          var someVarLoad = string.Format("alert({0});", js_SerLoad);

          ScriptManager.RegisterClientScriptBlock(this.Page, this.Page.GetType(), "", someVarLoad, true);
        }
      }
    }

    protected void LoadAllSrvrDiskSpaceInGrid()
    {
      
      string sql = " exec usp_get_all_db_space_rpt ";

      string connStr = ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString;

      try
      {
        using (SqlConnection conn = new SqlConnection(connStr))
        {
          if (conn.State == ConnectionState.Closed)
            conn.Open();
          using (SqlDataAdapter devCmd = new SqlDataAdapter(sql, conn))
          {
            // The procedure gets 200 seconds instead of the default command timeout.
            devCmd.SelectCommand.CommandTimeout = 200;
            DataSet ds = new DataSet();
            devCmd.Fill(ds);
            // An empty or missing result leaves the grid unbound, so it keeps whatever it showed
            // before.
            if (ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0)
            {
              GridViewDBSpaceAnalyze.DataSource = ds.Tables[0];
              GridViewDBSpaceAnalyze.DataBind();
              // Column 7 is hidden after binding; its text is still used for the row tooltips. The
              // grid must declare at least eight columns.
              GridViewDBSpaceAnalyze.Columns[7].Visible = false;
            }
          }
        }
      }
      catch (Exception ex)
      {
        var js_SerCatch = new JavaScriptSerializer().Serialize(ex.Message.ToString());
        var someVarCatch = string.Format("alert({0});", js_SerCatch);
        ScriptManager.RegisterClientScriptBlock(this.Page, this.Page.GetType(), "", someVarCatch, true);
      }
    }

    /// <summary>
    /// Sets the requested page and re-runs the procedure, because the grid keeps no data source
    /// across postbacks.
    /// </summary>
    protected void GridViewIndexAnalyze_PageIndexChanging(object sender, GridViewPageEventArgs e)
    {
      GridViewDBSpaceAnalyze.PageIndex = e.NewPageIndex;

      LoadAllSrvrDiskSpaceInGrid();

    }

    protected void GridViewDBSpaceAnalyze_RowDataBound(object sender, GridViewRowEventArgs e)
    {
      // Once the grid reports rows, its header is rendered inside a thead section with accessible
      // header cells.
      if (GridViewDBSpaceAnalyze.Rows.Count > 0)
      {        
        GridViewDBSpaceAnalyze.UseAccessibleHeader = true;
        GridViewDBSpaceAnalyze.HeaderRow.TableSection = TableRowSection.TableHeader;
      }

      if (e.Row.RowType == DataControlRowType.Pager)
        return;

      // Every non-pager row, including the header row, must have at least nine cells; otherwise
      // indexing throws ArgumentOutOfRangeException.
      for (int i = 0; i < 9; i++)
      {
        e.Row.Cells[i].ToolTip = e.Row.Cells[7].Text;
      }
    }

  }
}
