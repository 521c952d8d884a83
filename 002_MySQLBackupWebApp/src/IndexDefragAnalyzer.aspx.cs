/*
 * A web page that signs in to a SQL Server instance with a typed server, user and password,
 * reports index fragmentation for chosen online multi-user databases, and runs REBUILD or
 * REORGANIZE on the rows the user ticks. The filter image button loads the database list and
 * preselects every entry. The connect button turns the list selection and filter boxes into SQL
 * fragments and parameter values kept in ViewState, keeps the password in Session, and then
 * LoadIndexStatGrid runs one T-SQL batch and binds the grid. Paging and the post-defrag refresh
 * rerun that same query from the saved ViewState. The defrag button checks that a row is ticked,
 * builds ALTER INDEX statements from the grid cells, runs them as one command, and reports the
 * elapsed time. Errors reach the user as browser alert boxes.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Data;
using System.Data.SqlClient;
using System.Web.Security;
using System.Web.Script.Serialization;


namespace MySQLBackupWebApp
{
    public partial class IndexDefragAnalyzer : System.Web.UI.Page
    {
        /// <summary>
        /// Setup runs on the first request only. It clears the stored password, hides the filter,
        /// operation and option panels, and fills the fill-factor list. Postbacks keep control
        /// state through ViewState instead.
        /// </summary>
        protected void Page_Load(object sender, EventArgs e)
        {
            if (!IsPostBack)
            {
                // The later Session["IndexAnalyserSrvrPwd"].ToString() calls, and the emptiness
                // test in ImageButtonIndexFilter_Click, need a string here before any password has
                // been typed.
                Session["IndexAnalyserSrvrPwd"] = "";
                Panel_Index_Filter.Visible = false;
                PanelOperaion_Cmd.Visible = false;
                Panel_Defrag_Cmd_Option.Visible = false;

                DropDownList_Fill_factor.Items.Clear();
                // Steps of 5 with the bound i < 101 give seven choices: 70, 75, 80, 85, 90, 95 and
                // 100.
                for (int i = 70; i < 101; i = i + 5)
                {
                    ListItem item = new ListItem
                    {
                        Text = i.ToString(),
                        Value = i.ToString()
                    };
                    DropDownList_Fill_factor.Items.Add(item);
                }
            }
        }




        /// <summary>
        /// Builds and runs one T-SQL batch. It recreates a temp table, loops a cursor over the
        /// selected databases, inserts each one's leaf-level index statistics through dynamic SQL,
        /// and then selects the capped and filtered rows in descending order of fragmentation.
        /// ViewState "SelectedDBname" and "WhereConditionForFilterOverDB" must already be set,
        /// which ButtonConnect_Click does. The string is built outside the try block, so a missing
        /// key throws to the caller.
        /// </summary>
        protected void LoadIndexStatGrid()
        {
           // aggregate index analyzer 

            string TopRowCount = "250";
            // Maps the radio buttons to a row cap: top500 gives 500, top1000 gives 1000, and
            // anything else gives 250, including when no button is checked.
            if (RadioButton_top500.Checked == true)
            {
                TopRowCount = "500";
            }
            else
            {
                if (RadioButton_top1000.Checked == true)
                {
                    TopRowCount = "1000";
                }
                else
                {
                    TopRowCount = "250"; 
                }
            }
            // Any leftover temp table is dropped before CREATE TABLE. The cursor's WHERE gains the
            // ViewState fragment, for example " and upper(name) in ('Sales') " or " and 1=1".
            // Inside the dynamic string, doubled quotes become single ones, so FullName comes out
            // as [db].[schema].[table]. Only clustered and nonclustered indexes (type 1, 2) are
            // kept, and only if not disabled or hypothetical, at leaf level, IN_ROW_DATA, on
            // tables or views. IndexSize_MB uses integer maths: 1000 pages gives 8000/1024 = 7.
            string strSql_Analyze = " if (select object_id('tempdb..#SQLPlanner_index_defragmentor_01012021')) is not null begin " +
                                       " drop table tempdb..#SQLPlanner_index_defragmentor_01012021 end " +
                                       " CREATE TABLE #SQLPlanner_index_defragmentor_01012021 " +
                                        " ([DBNAME][nvarchar](128) NULL, " +
                                        "    [schema_name] [nvarchar] (128) NULL," +
                                        "[Table_name] [sysname] NULL," +
                                        "[parent_type] [nvarchar] (2)   NULL," +
                                        "[Index_name] [sysname] NULL," +
                                        "[type_desc] [nvarchar] (60) NULL," +
                                        "[FragmentationPercent] [decimal](5, 1) NULL," +
                                        "[page_count] [bigint] NULL," +
                                        "[IndexSize_MB] [bigint] NULL," +
                                        "[rows] [bigint] NULL, FullName nvarchar(1000) ) " +

                                         "  DECLARE @finalSQL   NVARCHAR(4000)  " +
                                        "   DECLARE @dbname     NVARCHAR(128)" +
                                     "DECLARE database_cursor CURSOR LOCAL FOR " +
                                    "SELECT  name " +
                                    "FROM    sys.databases with(nolock) where upper(state_Desc) = 'ONLINE' AND upper(user_Access_desc) = 'MULTI_USER' "
                                    + this.ViewState["SelectedDBname"].ToString() +

                            " OPEN database_cursor " +
                        "FETCH NEXT FROM database_cursor INTO @dbname " +
                    "WHILE @@FETCH_STATUS = 0 " +
                    "BEGIN " +

                        " set @finalSQL = " +
                        "' use [' + @dbname + ']" +
                        " insert into #SQLPlanner_index_defragmentor_01012021 " +
                        "SELECT " +
                              "db_name(database_id) DBNAME, " +
                           "SCHEMA_NAME(o.[schema_id]) AS [schema_name] " +
                            ", o.name AS Table_name" +
                            ", o.[type] AS parent_type" +
                            ", i.name" +
                            ", i.type_desc" +
                            ", cast(s.avg_fragmentation_in_percent as decimal(5,2)) FragmentationPercent," +
                            "s.page_count" +
                            ", (s.page_count* 8)/1024 IndexSize_MB " +
                            ", p.[rows],QUOTENAME(db_name(database_id))+''.''+QUOTENAME(SCHEMA_NAME(o.[schema_id]))+''.''+QUOTENAME(o.name) " +
                        "FROM  sys.dm_db_index_physical_stats(DB_ID(), NULL, NULL, NULL, NULL) s " +
                        "JOIN sys.partitions p ON s.[object_id] = p.[object_id] " +
                                      "AND s.index_id = p.index_id " +
                                      " AND s.partition_number = p.partition_number " +
                        "JOIN sys.indexes i " +
                         " ON i.[object_id] = s.[object_id]" +
                                     "AND i.index_id = s.index_id " +
                        "LEFT JOIN " +
                            "( " +
                            "  SELECT c.[object_id]  " +
                            ", index_id = ISNULL(i.index_id, 1)  " +
                            ", is_lob_legacy = MAX(CASE WHEN c.system_type_id IN(34, 35, 99) THEN 1 END) , " +
                            " is_lob = MAX(CASE WHEN c.max_length = -1 THEN 1 END) " +
                            "  FROM sys.columns c  " +
                            "  LEFT JOIN sys.index_columns i ON c.[object_id] = i.[object_id] " +
                                    "  AND c.column_id = i.column_id AND i.index_id > 0 " +
                            " WHERE c.system_type_id IN (34, 35, 99) " +
                                    "  OR c.max_length = -1  " +
                            "  GROUP BY c.[object_id], i.index_id" +
                        ") lob ON lob.[object_id] = i.[object_id] " +
                    "    AND lob.index_id = i.index_id " +
                    "JOIN sys.objects o ON o.[object_id] = i.[object_id]" +
                    "JOIN sys.data_spaces ds ON i.data_space_id = ds.data_space_id " +
                    "WHERE i.[type] IN (1, 2) " +
                    "   AND i.is_disabled = 0  " +
                    "   AND i.is_hypothetical = 0   " +
                    "   AND s.index_level = 0  " +
                    "   AND s.alloc_unit_type_desc = ''IN_ROW_DATA''   " +
                    "   AND o.[type] IN (''U'', ''V'') " +
                    "OPTION(RECOMPILE); ' " +
                            "	exec(@finalSQL)" +

                    "FETCH NEXT FROM database_cursor INTO @dbname " +
                    "END " +
                    "CLOSE database_cursor " +
                    "DEALLOCATE database_cursor " +

                    "select top(" + TopRowCount.ToString() + ") * from #SQLPlanner_index_defragmentor_01012021 " 
                    +  this.ViewState["WhereConditionForFilterOverDB"].ToString()
                    + " order by FragmentationPercent desc";



            // Connects to master as the typed user with the password held in Session. The
            // 300-second connect timeout applies only to this query's connection.
            string connString = new SqlConnectionStringBuilder
            {
                DataSource = TextBoxServer.Text.ToString(),
                InitialCatalog = "master",
                UserID = TextBoxUser.Text.ToString(),
                Password = Session["IndexAnalyserSrvrPwd"].ToString(),
                ConnectTimeout = 300
            }.ConnectionString;

            try
            {
                using (SqlConnection connection = new SqlConnection(connString))
                {
                    if (connection.State == System.Data.ConnectionState.Closed) { connection.Open(); }


                    using (SqlDataAdapter adapter = new SqlDataAdapter(strSql_Analyze, connection))
                    {
                        // Gives the cross-database scan up to 20000 seconds, about five and a half
                        // hours, before the client stops waiting.
                        adapter.SelectCommand.CommandTimeout = 20000;
                        // Each parameter is added only when its ViewState value is non-null. This
                        // matches ButtonConnect_Click, which adds the matching @-placeholder to
                        // the WHERE fragment only for a filled box, so the two must stay in step.
                        // Values go in as strings, and the SQL casts size and fragmentation to
                        // decimal, so non-numeric input comes back as a conversion error alert.
                        if (this.ViewState["IndexNameLike"] != null)
                        {
                            adapter.SelectCommand.Parameters.AddWithValue("@IndexNameLike", this.ViewState["IndexNameLike"].ToString());
                        }
                        if (this.ViewState["MinIndexSize"] != null)
                        {
                            adapter.SelectCommand.Parameters.AddWithValue("@MinIndexSize", this.ViewState["MinIndexSize"].ToString());
                        }
                        if (this.ViewState["MinFragmentation"] != null)
                        {
                            adapter.SelectCommand.Parameters.AddWithValue("@MinFragmentation", this.ViewState["MinFragmentation"].ToString());
                        }
                        DataSet dataSet = new DataSet();
                        // In the batch, only the final SELECT returns a result set; the CREATE,
                        // cursor and INSERT steps return none. That makes Tables[0] the filtered
                        // index list.
                        adapter.Fill(dataSet);
                        // When no rows match, the grid is not rebound and keeps its previous data.
                        // ButtonConnect_Click clears it beforehand; paging and the defrag refresh
                        // do not.
                        if ((dataSet.Tables.Count > 0 && dataSet.Tables[0].Rows.Count > 0))
                        {
                              GridViewIndexAnalyze.DataSource = dataSet.Tables[0];
                              GridViewIndexAnalyze.DataBind();
                        }
                    }
                }
            }
            catch (Exception Ex)
            {
                // Serializing the message produces a quoted, escaped JavaScript string literal.
                // Quotes or line breaks in a SQL error message therefore stay inside the alert
                // argument.
                var message = new JavaScriptSerializer().Serialize(Ex.Message.ToString());
                var script = String.Format("alert({0});", message);
                System.Web.UI.ScriptManager.RegisterClientScriptBlock(
                                                          this.Page, this.Page.GetType(), "", script, true);
            }
        }



        /// <summary>
        /// Fills ListBoxListDBName with the names of online multi-user databases, sorted by name,
        /// using the same server, user and stored password. The connection opens before the try
        /// block, so a login failure propagates to the caller; ImageButtonIndexFilter_Click catches
        /// it.
        /// </summary>
        protected void LoadAllDBInDropDownList()
        {
            string strSql_getDBList = "SELECT  name " +
                                 "FROM    sys.databases with(nolock) where upper(state_Desc) = 'ONLINE' AND upper(user_Access_desc) = 'MULTI_USER' order by name ";

            string connString = new SqlConnectionStringBuilder
            {
                DataSource = TextBoxServer.Text.ToString(),
                InitialCatalog = "master",
                UserID = TextBoxUser.Text.ToString(),
                Password = Session["IndexAnalyserSrvrPwd"].ToString()
            }.ConnectionString;

            using (SqlConnection connection = new SqlConnection(connString))
            {
                if (connection.State == System.Data.ConnectionState.Closed) { connection.Open(); }
                try
                {
                    using (SqlDataAdapter adapter = new SqlDataAdapter(strSql_getDBList, connection))
                    {
                        DataSet dataSet = new DataSet();
                        adapter.Fill(dataSet);
                        // When the query returns zero rows, the list box is not rebound and keeps
                        // whatever items it already had.
                        if (dataSet.Tables[0].Rows.Count!=0)
                        {
                            ListBoxListDBName.DataSource = dataSet;
                            ListBoxListDBName.DataTextField = "name";
                            ListBoxListDBName.DataValueField = "name";

                            ListBoxListDBName.DataBind();
                            connection.Dispose();
                            connection.Close();
                        }
                        dataSet.Dispose();
                        adapter.Dispose();
                    }
                }
                catch (Exception Ex)
                {
                    var message = new JavaScriptSerializer().Serialize(Ex.Message.ToString());
                    var script = String.Format("alert({0});", message);
                    System.Web.UI.ScriptManager.RegisterClientScriptBlock(
                                                              this.Page, this.Page.GetType(), "", script, true);
                }
                
            }

        }

        /// <summary>
        /// Clears the grid, then turns the list selection and filter boxes into ViewState SQL
        /// fragments and parameter values. It updates the stored password if one was typed, loads
        /// the grid, and reveals the operation panel.
        /// </summary>
        protected void  ButtonConnect_Click(object sender, EventArgs e)
        {
            GridViewIndexAnalyze.DataSource = null;
            GridViewIndexAnalyze.DataBind();
            try
            {
                this.ViewState["SelectedDBname"] = "";
                string str_selectedItem = "";
                try
                {
                    foreach (ListItem DB in ListBoxListDBName.Items)
                    {
                        if (DB.Selected == true)
                        {
                            // Each selected name is wrapped in single quotes with inner quotes
                            // doubled, and ends with a comma. Selecting Sales and O'Neil gives
                            // 'Sales','O''Neil', and the Substring below removes the trailing
                            // comma.
                            str_selectedItem = str_selectedItem + "'" + DB.Value.Replace("'", "''") + "',";
                        }
                    }
                    // Any selection makes the string at least a few characters long. An empty
                    // selection falls to " and 1=1", which leaves the database list unfiltered.
                    if (str_selectedItem.Length>1)
                    {
                        this.ViewState["SelectedDBname"] = " and upper(name) in (" + str_selectedItem.Substring(0, str_selectedItem.Length - 1) + ") ";
                    }
                    else
                    {
                        this.ViewState["SelectedDBname"] = " and 1=1"; // all DBs
                    }

                    // All filters reset on each connect, so clearing a box removes its condition.
                    // Starting with 1=1 lets every condition be appended with "and". Only
                    // placeholders enter the SQL text. For example, IX with 30 gives " where 1=1
                    // and Index_name like '%' + @IndexNameLike + '%' and FragmentationPercent >=
                    // CAST(@MinFragmentation AS decimal(38,4))".
                    this.ViewState["WhereConditionForFilterOverDB"] = " where 1=1 ";
                    this.ViewState["IndexNameLike"] = null;
                    this.ViewState["MinIndexSize"] = null;
                    this.ViewState["MinFragmentation"] = null;
                    if (TextBoxIndexNameLike.Text.Trim().Length > 0)
                    {
                        this.ViewState["WhereConditionForFilterOverDB"] = this.ViewState["WhereConditionForFilterOverDB"]?.ToString() + " and Index_name like '%' + @IndexNameLike + '%'";
                        // The name pattern is stored untrimmed, unlike the two numeric filters.
                        // Surrounding spaces therefore become part of the LIKE pattern.
                        this.ViewState["IndexNameLike"] = TextBoxIndexNameLike.Text.ToString();
                    }
                    if (TextBoxMinIndexSize.Text.Trim().Length > 0)
                    {
                        this.ViewState["WhereConditionForFilterOverDB"] = this.ViewState["WhereConditionForFilterOverDB"]?.ToString() + " and IndexSize_MB >= CAST(@MinIndexSize AS decimal(38,4))  ";
                        this.ViewState["MinIndexSize"] = TextBoxMinIndexSize.Text.ToString().Trim();
                    }
                    if (TextBoxFragmentation.Text.Trim().Length > 0)
                    {
                        this.ViewState["WhereConditionForFilterOverDB"] = this.ViewState["WhereConditionForFilterOverDB"]?.ToString() + " and FragmentationPercent >= CAST(@MinFragmentation AS decimal(38,4))  ";
                        this.ViewState["MinFragmentation"] = TextBoxFragmentation.Text.ToString().Trim();
                    }

                }
                catch (Exception Ex)
                {
                    var message = new JavaScriptSerializer().Serialize(Ex.Message.ToString());
                    var script = String.Format("alert({0});", message);
                    System.Web.UI.ScriptManager.RegisterClientScriptBlock(
                                                              this.Page, this.Page.GetType(), "", script, true);
                }
 
                
                // A blank password box keeps the earlier stored password, so later connects work
                // without retyping it.
                if (TextBoxPwd.Text.ToString().Trim()!="")
                {
                    Session["IndexAnalyserSrvrPwd"] = TextBoxPwd.Text.ToString();
                }

                // Must follow the ViewState assignments above, because LoadIndexStatGrid reads
                // them to build its batch and parameters.
                LoadIndexStatGrid();
                PanelOperaion_Cmd.Visible = true;

            }

            catch (Exception Ex)
            {
                var message = new JavaScriptSerializer().Serialize(Ex.Message.ToString());
                var script = String.Format("alert({0});", message);
                System.Web.UI.ScriptManager.RegisterClientScriptBlock(
                                                          this.Page, this.Page.GetType(), "", script, true);
            }
        }

        /// <summary>
        /// Paging reruns the whole cross-database query with the filters saved in ViewState; the
        /// result is not cached. The new page index is set first so the rebind shows that page.
        /// </summary>
        protected void GridViewIndexAnalyze_PageIndexChanging(object sender, GridViewPageEventArgs e)
        {
            GridViewIndexAnalyze.PageIndex = e.NewPageIndex;
            LoadIndexStatGrid();
        }

        /// <summary>
        /// Shows the filter panel and syncs the stored password with the box. It then loads the
        /// database list and selects every entry, so all databases are analysed unless the user
        /// deselects some.
        /// </summary>
        protected void ImageButtonIndexFilter_Click(object sender, ImageClickEventArgs e)
        {
            try
            {
                Panel_Index_Filter.Visible = true;
                ButtonConnect.Visible = true;

                // Together with the next check, this means a non-empty password box always
                // replaces the stored value. An empty box keeps whatever is stored.
                if(Session["IndexAnalyserSrvrPwd"].ToString().Trim() =="")
                {
                    Session["IndexAnalyserSrvrPwd"] =TextBoxPwd.Text.ToString();
                }
                if (TextBoxPwd.Text.ToString() != "" &&
                    Session["IndexAnalyserSrvrPwd"].ToString() != TextBoxPwd.Text.ToString())
                {
                    Session["IndexAnalyserSrvrPwd"] = TextBoxPwd.Text.ToString();
                }
                LoadAllDBInDropDownList();

                // Selecting every item replaces any earlier selection, because the list was just
                // rebound.
                foreach ( var item in ListBoxListDBName.Items)
                {
                    ListItem item_1= (ListItem)item;
                    item_1.Selected = true;
                }

            }
            catch (Exception Ex)
            {
                var message = new JavaScriptSerializer().Serialize(Ex.Message.ToString());
                var script = String.Format("alert({0});", message);
                System.Web.UI.ScriptManager.RegisterClientScriptBlock(
                                                          this.Page, this.Page.GetType(), "", script, true);
            }
           
        }

        /// <summary>
        /// Returns early with an alert if no row is ticked. Otherwise it builds and runs all ALTER
        /// INDEX statements as one command, reloads the statistics grid, and alerts the elapsed
        /// time.
        /// </summary>
        protected void ButtonDefragNow_Click(object sender, EventArgs e)
        {
            string script = "";
            if (validate_if_atleast_one_index_selected() != "1")
            {
                 var message = new JavaScriptSerializer().Serialize(" Choose one or more Indexes to defrag !");
                 script = String.Format("alert({0});", message);
                System.Web.UI.ScriptManager.RegisterClientScriptBlock(
                                                         this.Page, this.Page.GetType(), "", script, true);
                return;
            }
            // Must run before LoadIndexStatGrid rebinds the grid, because it reads the ticked
            // checkboxes from the posted-back rows.
            string all_sql_defrag_cmd = prepare_defrag_sql_cmd();
             

            DateTime timeStart = DateTime.Now;// get current time
            DateTime timeEnd = DateTime.Now;
            string connString = new SqlConnectionStringBuilder
            {
                DataSource = TextBoxServer.Text.ToString(),
                InitialCatalog = "master",
                UserID = TextBoxUser.Text.ToString(),
                Password = Session["IndexAnalyserSrvrPwd"].ToString()
            }.ConnectionString;
            try
            {
                using (SqlConnection connection = new SqlConnection(connString))
                {
                    if (connection.State == System.Data.ConnectionState.Closed) { connection.Open(); }
                    using (SqlCommand command = new SqlCommand(all_sql_defrag_cmd, connection))
                    {
                        command.CommandType = CommandType.Text;
                        // Allows the whole ALTER batch up to 180000 seconds, 50 hours, before the
                        // client stops waiting.
                        command.CommandTimeout = 180000;
                        command.ExecuteNonQuery();
                        command.Dispose();
                    }
                }
                // Taken before the grid reload, so the reported time covers only the defrag batch.
                DateTime timeEnd1 = DateTime.Now;
                // Refresh index stat grid
                LoadIndexStatGrid();
                 // Defrag Timer 
                  TimeSpan span = timeEnd1 - timeStart; 
                  // Minutes and Seconds are the TimeSpan's components, not totals. A run of 1 h 5
                  // min 30 s is reported as 5 minutes and 30 seconds.
                  string Defrag_Timer =" Defragmentation completed successfully in " + span.Minutes.ToString() + " minutes and "
                                       + span.Seconds.ToString() + " seconds." + Environment.NewLine ;
                script = new JavaScriptSerializer().Serialize(Defrag_Timer);
                var message = String.Format("alert({0});", script);
                System.Web.UI.ScriptManager.RegisterClientScriptBlock(
                                                         this.Page, this.Page.GetType(), "", message, true);
            }
            catch (Exception Ex)
            {
                script = new JavaScriptSerializer().Serialize(Ex.Message.ToString());
                var message = String.Format("alert({0});", script);
                System.Web.UI.ScriptManager.RegisterClientScriptBlock(
                                                          this.Page, this.Page.GetType(), "", message, true);
            }
            
            
          }

        /// <summary>
        /// Builds one ALTER INDEX statement per ticked data row. It takes the index name from cell
        /// 4, with ] escaped as ]], and the target object from cell 1, then adds the chosen action
        /// suffix. Those cell positions depend on the grid's column order. If an exception occurs,
        /// it shows an alert and returns whatever text was built so far.
        /// </summary>
        protected string prepare_defrag_sql_cmd()
        {
            string final_defrag_sql_cmd = "";
            string basic_defrag_sql_cmd = "";

            // REBUILD with SORT_IN_TEMPDB and fill factor 80 gives " REBUILD  WITH (SORT_IN_TEMPDB
            // = ON, FILLFACTOR = 80) ; ". REORGANIZE takes no options. If neither button is
            // checked, the suffix stays empty.
            if (RadioButton_ReBuild.Checked == true)
            {
                basic_defrag_sql_cmd = " REBUILD "; 
                if (RadioButton_sort_tempdb_on.Checked == true)
                {
                    basic_defrag_sql_cmd = basic_defrag_sql_cmd + " WITH (SORT_IN_TEMPDB = ON, FILLFACTOR = " + DropDownList_Fill_factor.SelectedItem.Value.ToString() + ") ; " + Environment.NewLine;
                }
                else
                {
                    basic_defrag_sql_cmd = basic_defrag_sql_cmd + " WITH (FILLFACTOR = " + DropDownList_Fill_factor.SelectedItem.Value.ToString() + ") ; " + Environment.NewLine;
                }
            }
            else
            {
                if (RadioButton_ReOrganise.Checked == true)
                {
                    basic_defrag_sql_cmd = " REORGANIZE   ; " + Environment.NewLine;
                }
            }
            try
            {
                DataTable Dt = new DataTable();
                Dt.Columns.AddRange(new DataColumn[7] { new DataColumn("FullName"),
                                                         new DataColumn("schema_name"),
                                                         new DataColumn("Table_name") ,
                                                        new DataColumn("Index_name") ,
                                                        new DataColumn("IndexSize_MB"),
                                                        new DataColumn("page_count"),
                                                          new DataColumn("rows")
                                                        });
                foreach (GridViewRow row in GridViewIndexAnalyze.Rows)
                {
                    if (row.RowType == DataControlRowType.DataRow)
                    {
                        if ((row.Cells[0].FindControl("chkRow") as CheckBox).Checked)
                        {
                            // A row with index IX_A and cell 1 showing [Sales].[dbo].[Orders],
                            // under rebuild at 90, appends "ALTER INDEX [IX_A] On
                            // [Sales].[dbo].[Orders] REBUILD  WITH (FILLFACTOR = 90) ; " plus a
                            // newline.
                            final_defrag_sql_cmd = final_defrag_sql_cmd + "ALTER INDEX [" + row.Cells[4].Text.ToString().Replace("]", "]]") + "] On " + row.Cells[1].Text.ToString() + basic_defrag_sql_cmd.ToString();
                        }
                    }
                }
            }
            catch (Exception Ex)
            {
                var message = new JavaScriptSerializer().Serialize(Ex.Message.ToString());
                var script = String.Format("alert({0});", message);
                System.Web.UI.ScriptManager.RegisterClientScriptBlock(
                                                          this.Page, this.Page.GetType(), "", script, true);  
            }
            
            return final_defrag_sql_cmd;
        }
        /// <summary>
        /// Returns "1" if any data row's chkRow box is ticked, and "0" otherwise. It also returns
        /// "0" after alerting an exception, such as a data row without a chkRow control.
        /// </summary>
        protected string validate_if_atleast_one_index_selected()
        {
            string result = "0";
            try
            {
                DataTable Dt = new DataTable();
                Dt.Columns.AddRange(new DataColumn[7] { new DataColumn("FullName"),
                                                         new DataColumn("schema_name"),
                                                         new DataColumn("Table_name") ,
                                                        new DataColumn("Index_name") ,
                                                        new DataColumn("IndexSize_MB"),
                                                        new DataColumn("page_count"),
                                                          new DataColumn("rows")
                                                        });
                foreach (GridViewRow row in GridViewIndexAnalyze.Rows)
                {
                    if (row.RowType == DataControlRowType.DataRow)
                    {
                        if ((row.Cells[0].FindControl("chkRow") as CheckBox).Checked)
                        {
                            result = "1";
                        }
                    }
                }
            }
            catch (Exception Ex)
            {
                var message = new JavaScriptSerializer().Serialize(Ex.Message.ToString());
                var script = String.Format("alert({0});", message);
                System.Web.UI.ScriptManager.RegisterClientScriptBlock(
                                                          this.Page, this.Page.GetType(), "", script, true);
            }

            return result;
        }

        /// <summary>
        /// Only reveals the panel holding the rebuild/reorganize, fill-factor and sort-in-tempdb
        /// choices.
        /// </summary>
        protected void Button_Defrag_Cmd_Option_Click(object sender, EventArgs e)
        {
            Panel_Defrag_Cmd_Option.Visible = true;
        }

        /// <summary>
        /// Copies the header checkbox state onto every row's chkRow box. It reads HeaderRow, so the
        /// grid must already be bound with a header row.
        /// </summary>
        protected void chckchanged(object sender, EventArgs e)
        {
            CheckBox ChkBoxHeader = (CheckBox)GridViewIndexAnalyze.HeaderRow.FindControl("CheckBox_Checkall");
            foreach (GridViewRow row in GridViewIndexAnalyze.Rows)
            {
                CheckBox ChkBoxRows = (CheckBox)row.FindControl("chkRow");
                if (ChkBoxHeader.Checked == true)
                {
                    ChkBoxRows.Checked = true;
                }
                else
                {
                    ChkBoxRows.Checked = false;
                }
            }
        }


    }
}
