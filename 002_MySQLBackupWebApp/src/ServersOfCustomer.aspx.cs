/*
 * Lets a user add, edit, delete and page through rows of Customer_Info_Holding_Server in
 * GridView1. BindGrid re-reads the whole table, newest CreateDate first, and every handler that
 * changes data, the edit index or the page index calls it afterwards, so the grid redraws from the
 * database. Writes use parameterized commands on the SQLPlanner_Compact_DB connection, and rows
 * are matched on Cust_ID using the first data key of the grid row. A failure shows a browser alert
 * and skips the rebind.
 */
using System;
using System.Configuration;
using System.Data.SqlClient;
using System.Web;
using System.Web.Script.Serialization;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Data;

namespace MySQLBackupWebApp
{
    public partial class ServersOfCustomer : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            // Only the first request binds here; on later requests each handler rebinds after its
            // own change.
            if (!this.IsPostBack)
            {
               BindGrid();
            }
        }

        private void BindGrid()
        {
            string sql = "SELECT * FROM Customer_Info_Holding_Server order by CreateDate desc";
            DataTable dt = new DataTable();
            dt = ExecuteNow.GetData(sql);
            GridView1.DataSource = dt;
            GridView1.DataBind();
        }

        protected void Insert(object sender, EventArgs e)
        {
            try
            { 
                string Name = txtName.Text;
                string city = TextCity.Text;
                string Country = txtCountry.Text;

                // The boxes are emptied before the insert runs, so they are blank afterwards even
                // when the insert fails and an alert is shown.
                txtName.Text = "";
                txtCountry.Text = "";
                TextCity.Text = "";


                // The database generates Cust_ID with newid() and CreateDate with getdate(), so
                // the new row sorts to the top once BindGrid runs.
                string sql = "insert into Customer_Info_Holding_Server (Cust_ID,Cust_Name,City,Country,CreateDate) values (newid(),@Cust_Name,@City,@Country,getdate())";

                using (SqlConnection con = new SqlConnection(ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString))
                {
                    using (SqlCommand cmd = new SqlCommand(sql))
                    {
                        cmd.Parameters.AddWithValue("@Cust_Name", Name);
                        cmd.Parameters.AddWithValue("@City", city);
                        cmd.Parameters.AddWithValue("@Country", Country);
                        cmd.Connection = con;
                        con.Open();
                        cmd.ExecuteNonQuery();
                        con.Close();
                    }
                }
                BindGrid();
            }
            catch (Exception ex)
            {
                var message = new JavaScriptSerializer().Serialize(ex.Message.ToString());
                string script = $"alert({message});";
                ScriptManager.RegisterClientScriptBlock(Page, Page.GetType(), "", script, true);
            }

        }

        protected void OnRowEditing(object sender, GridViewEditEventArgs e)
        {
            // Setting EditIndex alone does not redraw the grid; the rebind renders that row in
            // edit mode.
            GridView1.EditIndex = e.NewEditIndex;
            this.BindGrid();
        }

        protected void OnRowUpdating(object sender, GridViewUpdateEventArgs e)
        {
            try
            { 
                // e.RowIndex is the row's position on the current page, the same index used for
                // DataKeys. The edited values come from the row's txtName, txtCity and txtCountry
                // controls; if one is missing, the null reference ends in the alert.
                GridViewRow row = GridView1.Rows[e.RowIndex];
                string CustomerId = GridView1.DataKeys[e.RowIndex].Values[0].ToString();
                string Name = (row.FindControl("txtName") as TextBox).Text;
                string City = (row.FindControl("txtCity") as TextBox).Text;
                string Country = (row.FindControl("txtCountry") as TextBox).Text;
                string sql = "UPDATE Customer_Info_Holding_Server SET [Cust_Name]=@Name,City = @City, Country=@Country WHERE [Cust_ID]=@CustomerId";

                using (SqlConnection con = new SqlConnection(ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString))
                {
                    using (SqlCommand cmd = new SqlCommand(sql))
                    {
                        cmd.Parameters.AddWithValue("@CustomerId", CustomerId);
                        cmd.Parameters.AddWithValue("@Name", Name);
                        cmd.Parameters.AddWithValue("@City", City);
                        cmd.Parameters.AddWithValue("@Country", Country);                        
                        cmd.Connection = con;
                        con.Open();
                        cmd.ExecuteNonQuery();
                        con.Close();
                    }
                }
                // -1 leaves edit mode; it is set only after a successful update, so a failed
                // update leaves the row in edit mode.
                GridView1.EditIndex = -1;
                this.BindGrid();


            }
            catch (Exception ex)
            {
                var message = new JavaScriptSerializer().Serialize(ex.Message.ToString());
                string script = $"alert({message});";
                ScriptManager.RegisterClientScriptBlock(Page, Page.GetType(), "", script, true);
            }
        }

        protected void OnRowCancelingEdit(object sender, EventArgs e)
        {
            // Leaving edit mode and rebinding discards whatever was typed into the row.
            GridView1.EditIndex = -1;
            this.BindGrid();
        }

        protected void OnRowDeleting(object sender, GridViewDeleteEventArgs e)
        {
            try
            { 
                // The key comes from DataKeys, not from a visible cell, so the delete targets the
                // row's Cust_ID even if that column is not displayed.
                string CustomerId = GridView1.DataKeys[e.RowIndex].Values[0].ToString();
                string sql = "DELETE FROM [Customer_Info_Holding_Server] WHERE [Cust_ID]= @Cust_ID";

                using (SqlConnection con = new SqlConnection(ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString))
                {
                    using (SqlCommand cmd = new SqlCommand(sql))
                    {
                        cmd.Parameters.AddWithValue("@Cust_ID", CustomerId);
                        cmd.Connection = con;
                        con.Open();
                        cmd.ExecuteNonQuery();
                        con.Close();
                    }
                }
                BindGrid();
            }
            catch (Exception ex)
            {
                var message = new JavaScriptSerializer().Serialize(ex.Message.ToString());
                string script = $"alert({message});";
                ScriptManager.RegisterClientScriptBlock(Page, Page.GetType(), "", script, true);
            }
        }

        protected void OnRowDataBound(object sender, GridViewRowEventArgs e)
        {
        }


        protected void OnPaging(object sender, GridViewPageEventArgs e)
        {
            try
            { 
                // The grid is bound by hand, so the new page index takes effect only through the
                // rebind.
                GridView1.PageIndex = e.NewPageIndex;
                this.BindGrid();
            }
            catch (Exception ex)
            {
                var message = new JavaScriptSerializer().Serialize(ex.Message.ToString());
                string script = $"alert({message});";
                ScriptManager.RegisterClientScriptBlock(Page, Page.GetType(), "", script, true);
            }
        }
    }
}
