/*
 * Keeps the list of storage locations for one backup job, taken from the Backup_MultiFile_Location
 * table, and lets the user add, edit and delete entries in GridView1. The job ID comes from
 * Session["Session_BackupJobID"], and each handler rebuilds the grid from the database after its
 * change, so the grid stays in step with the table. On the first request, server and login values
 * from the session are also copied into the SQLServerPathBrowser control. Insert takes its path
 * from that control and sets Session["BackupStorageAdded"] after the row is written.
 */
using System;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace MySQLBackupWebApp
{
  public partial class BackupMultiFilePopUp : System.Web.UI.Page
  {
    protected void Page_Load(object sender, EventArgs e)
    {
      if (!Page.IsPostBack)
      {
        // The session keys read here must already be set; if one is missing, calling ToString on
        // its null value throws NullReferenceException.
        BindGrid(Session["Session_BackupJobID"].ToString());

        SQLServerPathBrowser.Labelserver1 = Session["BrowseServer_ascx"].ToString();
        SQLServerPathBrowser.LabelUID1 = Session["UserID_ascx"].ToString();
        SQLServerPathBrowser.LabelPwd1 = Session["Pwd_ascx"].ToString();
      }
    }
    /// <summary>
    /// Reads the job's rows without taking shared locks, because of the nolock hint, fills a
    /// DataTable and binds it to GridView1; every handler calls this after changing paging, edit
    /// state or data.
    /// </summary>
    private void BindGrid(string JobID)
    {
      string constr = ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString;
      string query = "SELECT [LocPK_ID],[Storage Location] FROM Backup_MultiFile_Location with(nolock) where [JobID] = @JobID";
      using (SqlConnection con = new SqlConnection(constr))
      {
        using (SqlDataAdapter sda = new SqlDataAdapter(query, con))
        {
          // Callers pass a ToString result, so the DBNull branch is only reached if a null job ID
          // is passed directly.
          sda.SelectCommand.Parameters.AddWithValue("@JobID", (object)JobID ?? DBNull.Value);
          using (DataTable dt = new DataTable())
          {
            sda.Fill(dt);
            GridView1.DataSource = dt;
            GridView1.DataBind();
          }
        }
      }
    }

    /// <summary>
    /// Writes the path chosen in the browser control as a new location for the session's job, then
    /// rebinds the grid.
    /// </summary>
    protected void Insert(object sender, EventArgs e)
    {
      string srgLcn = SQLServerPathBrowser.TextBoxServerDiskSelectedPath.ToString();
      string query = "INSERT INTO [Backup_MultiFile_Location] ([JobID],[Storage Location]) VALUES(@JobID,@StorageLocation)";
      using (SqlConnection con = new SqlConnection(ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString))
      {
        using (SqlCommand cmd = new SqlCommand(query))
        {
          cmd.Parameters.AddWithValue("@JobID", Session["Session_BackupJobID"].ToString());
          cmd.Parameters.AddWithValue("@StorageLocation", srgLcn);
          cmd.Connection = con;
          con.Open();
          cmd.ExecuteNonQuery();
          con.Close();
        }
      }

      BindGrid(Session["Session_BackupJobID"].ToString());

      // This is set only after ExecuteNonQuery returns; if the insert throws, the flag is left as
      // it was.
      Session["BackupStorageAdded"] = "YES";
    }

    /// <summary>
    /// The page index must be set before rebinding so the grid renders the requested page from
    /// fresh data.
    /// </summary>
    protected void OnPaging(object sender, GridViewPageEventArgs e)
    {
      GridView1.PageIndex = e.NewPageIndex;
      BindGrid(Session["Session_BackupJobID"].ToString());
    }

    protected void OnRowDataBound(object sender, GridViewRowEventArgs e)
    {
    }


    protected void OnRowDeleting(object sender, GridViewDeleteEventArgs e)
    {
      // Takes the first data key of the clicked row, converts it to an int and sends it as
      // @LocPK_ID to delete that location.
      int customerId = Convert.ToInt32(GridView1.DataKeys[e.RowIndex].Values[0]);
      string query = "DELETE FROM Backup_MultiFile_Location WHERE [LocPK_ID]=@LocPK_ID";
      using (SqlConnection con = new SqlConnection(ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString))
      {
        using (SqlCommand cmd = new SqlCommand(query))
        {
          cmd.Parameters.AddWithValue("@LocPK_ID", customerId);
          cmd.Connection = con;
          con.Open();
          cmd.ExecuteNonQuery();
          con.Close();
        }
      }
      BindGrid(Session["Session_BackupJobID"].ToString());
    }

    protected void OnRowCancelingEdit(object sender, EventArgs e)
    {
      // An EditIndex of -1 puts every row back into read mode.
      GridView1.EditIndex = -1;
      BindGrid(Session["Session_BackupJobID"].ToString());
    }


    protected void OnRowUpdating(object sender, GridViewUpdateEventArgs e)
    {
      GridViewRow row = GridView1.Rows[e.RowIndex];
      int customerId = Convert.ToInt32(GridView1.DataKeys[e.RowIndex].Values[0]);
      // Reads the edited path from the row's txtName box; if the row has no such TextBox, the
      // as-cast yields null and the Text access throws.
      string name = (row.FindControl("txtName") as TextBox).Text;
      string query = "UPDATE [Backup_MultiFile_Location] SET [Storage Location]=@StorageLocation WHERE LocPK_ID=@LocPK_ID";
      using (SqlConnection con = new SqlConnection(ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString))
      {
        using (SqlCommand cmd = new SqlCommand(query))
        {
          cmd.Parameters.AddWithValue("@LocPK_ID", customerId);
          cmd.Parameters.AddWithValue("@StorageLocation", name);
          cmd.Connection = con;
          con.Open();
          cmd.ExecuteNonQuery();
          con.Close();
        }
      }
      // Leaves edit mode before rebinding, so the updated row is shown read-only.
      GridView1.EditIndex = -1;
      BindGrid(Session["Session_BackupJobID"].ToString());
    }

    protected void OnRowEditing(object sender, GridViewEditEventArgs e)
    {
      // Marks the row being edited, then rebinds so that row renders with its edit template.
      GridView1.EditIndex = e.NewEditIndex;
      BindGrid(Session["Session_BackupJobID"].ToString());
    }

  }
}
