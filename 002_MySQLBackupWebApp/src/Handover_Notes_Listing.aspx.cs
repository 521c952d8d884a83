/*
 * Lists the handover notes created in the last seven days in the gvdetails grid and sends the user
 * to Handover_Notes_Create_Update.aspx to add or edit one. The grid is bound only on the first
 * request. The two button handlers tell that page what to do through Session: they set
 * Edit_HandOverNote to "NO" or "YES", and edit also sets HandOverNote_id, each just before
 * redirecting.
 */
using System;
using System.Configuration;
using System.Data;
using System.Linq;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Data.SqlClient;

namespace MySQLBackupWebApp
{
    public partial class Handover_Notes_Listing : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            if (!IsPostBack)
            {
                BindGridview();
            }
        }

        protected void BindGridview()
        {
            // The query returns text that is ready to show, with a label in front of each date and
            // author column. A note that was never modified shows "Modified on - Never". When
            // ModifyBy is NULL the concatenation is NULL, so ISNULL turns it into ''. The rows
            // come newest first, from seven days before the current time.
            string sqllast = "select [id],[Msg],'Created on - ' + [dbo].[fn_format_date_time]('DD_MON_YYYY',[CreateDate]) [CreateDate],'Created By - ' + [CreatedBy] [CreatedBy], 'Modified on - '+isnull([dbo].[fn_format_date_time]('DD_MON_YYYY',[ModifyOn]),'Never') [ModifyOn] ,isnull('Modified by - '+[ModifyBy],'') ModifyBy   from HandoverNotes with(nolock) where CreateDate >= (getdate() - 7) order by cast(CreateDate as datetime) Desc ";
            string connecionString = ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"].ConnectionString;

            using (SqlConnection connection = new SqlConnection(connecionString))
            {
                if (connection.State == ConnectionState.Closed)
                {
                    connection.Open();
                }

                try
                {
                    // The adapter receives the connection string, not the connection opened above,
                    // so Fill opens and closes a connection of its own.
                    using (SqlDataAdapter sda = new SqlDataAdapter(sqllast, connecionString))
                    {
                        DataSet ds = new DataSet();
                        sda.Fill(ds);
                        // With no rows the grid is not bound at all, so it keeps whatever it
                        // rendered before.
                        if (ds.Tables[0].Rows.Count > 0)
                        {
                            gvdetails.DataSource = ds;
                            gvdetails.DataBind();
                            connection.Dispose();
                            connection.Close();
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Serialize turns the message into a quoted JavaScript string literal with
                    // quotes and line breaks escaped, so it can sit directly inside alert(...).
                    var js = new System.Web.Script.Serialization.JavaScriptSerializer();
                    string x_msg = js.Serialize(ex.Message.ToString());
                    string cstext3 = string.Format("alert({0});", x_msg);
                    ScriptManager.RegisterClientScriptBlock(this.Page, Page.GetType(), "", cstext3, true);
                }
            }
        }


        protected void Button_CreateNewHandover_Click(object sender, EventArgs e)
        {
            Session["Edit_HandOverNote"] = "NO";
            Response.Redirect("Handover_Notes_Create_Update.aspx");

        }

        protected void btnEdit_Click(object sender, EventArgs e)
        {
            try
            {
                Session["Edit_HandOverNote"] = "YES";
                // The button sits in a row template, so its NamingContainer is the GridViewRow,
                // and that row's RowIndex selects the matching DataKeys entry.
                GridViewRow gridRow = (GridViewRow)(sender as Button).NamingContainer;
                // Convert.ToInt32 throws OverflowException for ids outside the int range; that
                // error is shown as an alert, not as a redirect.
                Session["HandOverNote_id"] = Convert.ToInt32(gvdetails.DataKeys[gridRow.RowIndex].Value);
                Response.Redirect("Handover_Notes_Create_Update.aspx");
            }
            catch (Exception ex2)
            {
                var js = new System.Web.Script.Serialization.JavaScriptSerializer();
                string x_msg = js.Serialize(ex2.Message.ToString());
                string cstext3 = string.Format("alert({0});", x_msg);
                ScriptManager.RegisterClientScriptBlock(this.Page, Page.GetType(), "", cstext3, true);
            }

        }
        protected void gvdetails_RowDataBound(object sender, GridViewRowEventArgs e)
        {
            // Only data rows get the bottomBorder class; header, footer and pager rows keep their
            // own styling.
            if (e.Row.RowType == DataControlRowType.DataRow)
            {
                e.Row.CssClass = "bottomBorder";
            }
        }
    }
}
