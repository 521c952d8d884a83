/*
 * Shows a detailed audit report for one job and lets the user narrow it by user, database and
 * action. Every query is a T-SQL batch built as text. The batch declares a start and end datetime,
 * either a look-back of N days from Session["sinceLastHowManyDay"] or the Custom Date values StDt
 * and EdDt, and then runs usp_get_Audit_reports with a report type. On first load, Page_Load runs
 * four such batches: one fills the grid and three fill the filter list boxes. GetSomeData routes
 * each result set by name to the matching control. Button_ApplyFilter_Click rebuilds the grid
 * query from the list box selections, and the Excel export renders the bound grid into the
 * response.
 */
using System;
using System.Data;
using System.Web.UI.WebControls;
using System.Data.SqlClient;
using System.Web.UI;
using System.Web.Script.Serialization;
using System.IO;

namespace MySQLBackupWebApp
{
  public partial class Audit_Rpt_Usr_Lvl_Details_Popup : System.Web.UI.Page
  {

    protected void Page_Load(object sender, EventArgs e)
    {
      if (!(IsPostBack))
      {
        // With no Session["GridView_UserWise_Audit_Cnt"], the page renders without running any
        // query, so the grid and list boxes stay empty.
        if (Session["GridView_UserWise_Audit_Cnt"] == null)
        {
          return;
        }
        string sql;

        // Example: for a session value of "7", the start is today's midnight minus 7 days and the
        // end is today at 23:59:59.000. string.Format gets no arguments, so the text comes back
        // unchanged unless it contains braces, which would raise FormatException. The action and
        // user session values go into the batch exactly as stored, so they must already be valid
        // SQL literals.
        sql = string.Format("declare @startDate datetime= dateadd(day, -" + Session["sinceLastHowManyDay"].ToString() + ", cast(getdate() as date)), @EndDate datetime =cast(cast(cast(getdate() as date) as varchar)+ ' 23:59:59.000' as datetime) ;" +
        "exec usp_get_Audit_reports  @action_names =" + Session["Aud_ActionName"]?.ToString() + ", @class_type_desc ='', @user_names =" + Session["Aud_User"]?.ToString() + ",@db_names ='', @from_date =@startDate, @to_date =@EndDate, @Rpt_Type ='DETAILED_AUDIT_DATA',@jobID = " + Session["Aud_JobID"].ToString() + " , @N_records = 65500 ");

        // For Custom Date, the look-back string built above is replaced before it is executed.
        if (Session["sinceLastHowManyDay"].ToString() == "Custom Date")
        {
          // Doubling single quotes keeps a quote inside a date value from ending the string
          // literal early.
          sql = string.Format("declare @startDate datetime = '" + Session["StDt"]?.ToString().Replace("'", "''") + "', @EndDate datetime = '" + Session["EdDt"]?.ToString().Replace("'", "''") + "' ; " +
  "exec usp_get_Audit_reports  @action_names =" + Session["Aud_ActionName"]?.ToString() + ", @class_type_desc ='', @user_names =" + Session["Aud_User"]?.ToString() + ",@db_names ='', @from_date =@startDate, @to_date =@EndDate, @Rpt_Type ='DETAILED_AUDIT_DATA',@jobID = " + Session["Aud_JobID"].ToString() + " , @N_records = 65500 ");

        }

        // The detailed rows are bound first, followed by the three filter lists in turn.
        GetSomeData(sql, "GridView_UserLevelAudit_Txn_Granular_Details");

        SpecificAgentJobName.InnerText = "Server - " + Session["Aud_Server_Address"].ToString() + " - User and Action level Detailed Audit Report";

        // For Create Filter
        string sql_UserParam;
        // Each filter list query passes empty names, so it is not narrowed by the session's user
        // or action, only by the date window and job.
        sql_UserParam = string.Format("declare @startDate datetime= dateadd(day, -" + Session["sinceLastHowManyDay"].ToString() + ", cast(getdate() as date)), @EndDate datetime =cast(cast(cast(getdate() as date) as varchar)+ ' 23:59:59.000' as datetime) ;" +
        "exec usp_get_Audit_reports  @action_names ='', @class_type_desc ='', @user_names ='',@db_names ='', @from_date =@startDate, @to_date =@EndDate, @Rpt_Type ='GET_USERS_NAME_PARAM',@jobID = " + Session["Aud_JobID"].ToString() + " , @N_records = 65500 ");

        if (Session["sinceLastHowManyDay"].ToString() == "Custom Date")
        {
          sql_UserParam = string.Format("declare @startDate datetime = '" + Session["StDt"]?.ToString() + "', @EndDate datetime = '" + Session["EdDt"]?.ToString() + "' ; " +
  "exec usp_get_Audit_reports  @action_names ='', @class_type_desc ='', @user_names ='',@db_names ='', @from_date =@startDate, @to_date =@EndDate, @Rpt_Type ='GET_USERS_NAME_PARAM',@jobID = " + Session["Aud_JobID"].ToString() + " , @N_records = 65500 ");

        }

        // Fills the user list from the server_principal_name column.
        GetSomeData(sql_UserParam, "ListBoxUser");

        string sql_DBParam;
        sql_DBParam = string.Format("declare @startDate datetime= dateadd(day, -" + Session["sinceLastHowManyDay"].ToString() + ", cast(getdate() as date)), @EndDate datetime =cast(cast(cast(getdate() as date) as varchar)+ ' 23:59:59.000' as datetime) ;" +
      "exec usp_get_Audit_reports  @action_names ='', @class_type_desc ='', @user_names ='',@db_names ='', @from_date =@startDate, @to_date =@EndDate, @Rpt_Type ='GET_DB_NAME_PARAM',@jobID = " + Session["Aud_JobID"].ToString() + " , @N_records = 65500 ");

        if (Session["sinceLastHowManyDay"].ToString() == "Custom Date")
        {
          sql_DBParam = string.Format("declare @startDate datetime = '" + Session["StDt"]?.ToString() + "', @EndDate datetime = '" + Session["EdDt"]?.ToString() + "' ; " +
  "exec usp_get_Audit_reports  @action_names ='', @class_type_desc ='', @user_names ='',@db_names ='', @from_date =@startDate, @to_date =@EndDate, @Rpt_Type ='GET_DB_NAME_PARAM',@jobID = " + Session["Aud_JobID"].ToString() + " , @N_records = 65500 ");

        }

        // Fills the database list from the database_name column.
        GetSomeData(sql_DBParam, "ListBoxListDatabase");

        string sql_ActnParam;
        sql_ActnParam = string.Format("declare @startDate datetime= dateadd(day, -" + Session["sinceLastHowManyDay"].ToString() + ", cast(getdate() as date)), @EndDate datetime =cast(cast(cast(getdate() as date) as varchar)+ ' 23:59:59.000' as datetime) ;" +
      "exec usp_get_Audit_reports  @action_names ='', @class_type_desc ='', @user_names ='',@db_names ='', @from_date =@startDate, @to_date =@EndDate, @Rpt_Type ='GET_ACTION_NAME_PARAM',@jobID = " + Session["Aud_JobID"].ToString() + " , @N_records = 65500 ");

        if (Session["sinceLastHowManyDay"].ToString() == "Custom Date")
        {
          sql_ActnParam = string.Format("declare @startDate datetime = '" + Session["StDt"]?.ToString() + "', @EndDate datetime = '" + Session["EdDt"]?.ToString() + "' ; " +
  "exec usp_get_Audit_reports  @action_names ='', @class_type_desc ='', @user_names ='',@db_names ='', @from_date =@startDate, @to_date =@EndDate, @Rpt_Type ='GET_ACTION_NAME_PARAM',@jobID = " + Session["Aud_JobID"].ToString() + " , @N_records = 65500 ");

        }

        // Fills the action list from the action_name column.
        GetSomeData(sql_ActnParam, "ListBoxActions");
      }
    }

    protected void ButtonExport_Excel_Click(object sender, EventArgs e)
    {
      ExportWait_threadLvl_ToExcel();
    }

    /// <summary>
    /// The empty override stops ASP.NET from throwing when the grid is rendered into a writer
    /// outside the page's form during the Excel export.
    /// </summary>
    public override void VerifyRenderingInServerForm(Control control)
    {
    }


    /// <summary>
    /// Streams the grid as an HTML table with an Excel content type and an attachment file name
    /// that starts with the server address. Response.End stops page processing once the content is
    /// flushed.
    /// </summary>
    private void ExportWait_threadLvl_ToExcel()
    {
      Response.Clear();
      Response.Buffer = true;
      Response.AddHeader("content-disposition", "attachment;filename=" + Session["Aud_Server_Address"].ToString() + "Usr_Actn_Dtld_Audit_Rpt.xls");
      Response.Charset = "";
      Response.ContentType = "application/vnd.ms-excel";
      using (StringWriter sw = new StringWriter())
      {
        HtmlTextWriter hw = new HtmlTextWriter(sw);

        //To Export all pages
        this.GridView_UserLevelAudit_Txn_Granular_Details.AllowPaging = false;
        if (this.GridView_UserLevelAudit_Txn_Granular_Details.HeaderRow != null)
        {
          this.GridView_UserLevelAudit_Txn_Granular_Details.HeaderRow.BackColor = System.Drawing.Color.White;
          foreach (TableCell cell in this.GridView_UserLevelAudit_Txn_Granular_Details.HeaderRow.Cells)
          {
            cell.BackColor = GridView_UserLevelAudit_Txn_Granular_Details.HeaderStyle.BackColor;
          }
        }
        foreach (GridViewRow row in this.GridView_UserLevelAudit_Txn_Granular_Details.Rows)
        {
          row.BackColor = System.Drawing.Color.White;
          foreach (TableCell cell in row.Cells)
          {
            // Rows with an even index (0, 2, ...) take the AlternatingRowStyle color and odd rows
            // take the RowStyle color, so the colors survive outside the page's CSS.
            if (row.RowIndex % 2 == 0)
            {
              cell.BackColor = this.GridView_UserLevelAudit_Txn_Granular_Details.AlternatingRowStyle.BackColor;
            }
            else
            {
              cell.BackColor = this.GridView_UserLevelAudit_Txn_Granular_Details.RowStyle.BackColor;
            }
            // Every data cell gets the textmode class, which matches the style block written ahead
            // of the table.
            cell.CssClass = "textmode";
          }
        }

        GridView_UserLevelAudit_Txn_Granular_Details.RenderControl(hw);

        string style = @"<style> .textmode { } </style>";
        Response.Write(style);
        Response.Output.Write(sw.ToString());
        Response.Flush();
        Response.End();
      }
    }

    /// <summary>
    /// Runs a batch through ExecuteNow.GetData and binds the resulting table to the control named
    /// by grd_vw_name. Each list box shows one column as both text and value, and a name that
    /// matches no branch binds nothing. Any exception becomes a browser alert.
    /// </summary>
    private void GetSomeData(string sql, string grd_vw_name)
    {

      try
      {
        DataTable dtInstance_GetNewData = new DataTable();
        dtInstance_GetNewData = ExecuteNow.GetData(sql);

        DataSet ds = new DataSet();
        ds.Tables.Add(dtInstance_GetNewData);

        if (ds.Tables.Count > 0)
        {
          if (grd_vw_name.ToString() == "GridView_UserLevelAudit_Txn_Granular_Details")
          {
            GridView_UserLevelAudit_Txn_Granular_Details.DataSource = null;
            GridView_UserLevelAudit_Txn_Granular_Details.DataSource = ds.Tables[0];
            GridView_UserLevelAudit_Txn_Granular_Details.DataBind();
          }
          else if (grd_vw_name.ToString() == "ListBoxUser")
          {
            ListBoxUser.DataSource = ds.Tables[0];
            ListBoxUser.DataTextField = "server_principal_name";
            ListBoxUser.DataValueField = "server_principal_name";
            ListBoxUser.DataBind();
          }
          else if (grd_vw_name.ToString() == "ListBoxListDatabase")
          {
            ListBoxListDatabase.DataSource = ds.Tables[0];
            ListBoxListDatabase.DataTextField = "database_name";
            ListBoxListDatabase.DataValueField = "database_name";
            ListBoxListDatabase.DataBind();
          }
          else if (grd_vw_name.ToString() == "ListBoxActions")
          {
            ListBoxActions.DataSource = ds.Tables[0];
            ListBoxActions.DataTextField = "action_name";
            ListBoxActions.DataValueField = "action_name";
            ListBoxActions.DataBind();
          }
        }
        ds.Dispose();
        dtInstance_GetNewData.Dispose();
      }
      catch (Exception ex)
      {
        // JavaScriptSerializer turns the message into a quoted JavaScript string, so quotes or
        // line breaks in it cannot break the alert call.
        var js_SerCatch = new JavaScriptSerializer().Serialize(ex.Message.ToString());
        var someVarCatch = string.Format("alert({0});", js_SerCatch);
        // Every alert here is registered with the same type and an empty key, and ScriptManager
        // keeps only the first block for a given type and key. If several of the four load queries
        // fail, only the first error is shown.
        ScriptManager.RegisterClientScriptBlock(this.Page, this.Page.GetType(), "", someVarCatch, true);
      }
    }

    /// <summary>
    /// Turns each list box's selected items into one quoted, comma-separated literal, checks that
    /// all three lists have a selection, and then re-runs the detailed query with those literals.
    /// </summary>
    protected void Button_ApplyFilter_Click(object sender, EventArgs e)
    {
      try
      {
        string ListDatabase;
        ListDatabase = "'";
        foreach (ListItem LpBxItem_db in ListBoxListDatabase.Items)
        {
          if (LpBxItem_db.Selected)
          {
            // ListItem.ToString returns the item's Text. Doubling single quotes keeps a name such
            // as O'Neil inside the literal as O''Neil.
            ListDatabase = ListDatabase + LpBxItem_db.ToString().Replace("'", "''") + ",";
          }
        }
        // Trims the trailing comma. With nothing selected, only the opening quote remains and is
        // removed, so the final value is a lone quote.
        ListDatabase = ListDatabase.Remove(ListDatabase.Length - 1, 1);
        ListDatabase += "'";

        string ListActions;
        ListActions = "'";
        foreach (ListItem LpBxItem_actn in ListBoxActions.Items)
        {
          if (LpBxItem_actn.Selected)
          {
            ListActions = ListActions + LpBxItem_actn.ToString().Replace("'", "''") + ",";
          }
        }
        ListActions = ListActions.Remove(ListActions.Length - 1, 1);
        ListActions += "'";

        string Users;
        Users = "'";
        foreach(ListItem LpBxItem in ListBoxUser.Items)
        {
          if (LpBxItem.Selected)
          {
            Users = Users + LpBxItem.ToString().Replace("'", "''") + ",";
          }
        }
        Users = Users.Remove(Users.Length - 1, 1);
        Users += "'";

        var js_Ser = new JavaScriptSerializer().Serialize("");

        // Example: selecting a and b gives 'a,b' (5 characters), a single item x gives 'x' (3),
        // and no selection gives ' (1), so a length below 3 means that list has no selection.
        if(Users.Length < 3 || ListDatabase.Length < 3 || ListActions.Length < 3)
        {
          js_Ser = new JavaScriptSerializer().Serialize("Please choose one or more Users, Action Name and  Database Names.");
          var someVarBlank = string.Format("alert({0});", js_Ser);
          ScriptManager.RegisterClientScriptBlock(this.Page, this.Page.GetType(), "", someVarBlank, true);
          return;
        }
        
        
        
        string sql;

        // The date window is built the same way as in Page_Load, but the three selection literals
        // replace the session filter values.
        sql = string.Format("declare @startDate datetime= dateadd(day, -" + Session["sinceLastHowManyDay"].ToString() + ", cast(getdate() as date)), @EndDate datetime =cast(cast(cast(getdate() as date) as varchar)+ ' 23:59:59.000' as datetime) ;" +
        "exec usp_get_Audit_reports  @action_names =" + ListActions.ToString() + ", @class_type_desc ='', @user_names =" + Users.ToString() + ",@db_names = " + ListDatabase.ToString() + ", @from_date =@startDate, @to_date =@EndDate, @Rpt_Type ='DETAILED_AUDIT_DATA',@jobID = " + Session["Aud_JobID"].ToString() + " , @N_records = 65500 ");

        if(Session["sinceLastHowManyDay"].ToString() == "Custom Date")
        {
          sql = string.Format("declare @startDate datetime = '" + Session["StDt"]?.ToString() + "', @EndDate datetime = '" + Session["EdDt"]?.ToString() + "' ; " +
          "exec usp_get_Audit_reports  @action_names =" + ListActions.ToString() + ", @class_type_desc ='', @user_names =" + Users.ToString() + ",@db_names =" + ListDatabase.ToString() + ", @from_date =@startDate, @to_date =@EndDate, @Rpt_Type ='DETAILED_AUDIT_DATA',@jobID = " + Session["Aud_JobID"].ToString() + " , @N_records = 65500 ");
        }

        GetSomeData(sql, "GridView_UserLevelAudit_Txn_Granular_Details");

        SpecificAgentJobName.InnerText = "Server - " + Session["Aud_Server_Address"].ToString() + " - User and Action level Audit Report";
      }
      catch (Exception ex_B)
      {
        var js_Ser = new JavaScriptSerializer().Serialize(ex_B.Message.ToString());
        var someVar = string.Format("alert({0});", js_Ser);
        ScriptManager.RegisterClientScriptBlock(this.Page, this.Page.GetType(), "", someVar, true);
      }

    }
  }

}
