/*
 * Generates SQL Server scripts for one database through SMO and, optionally, a
 * users-and-permissions script through a plain ADO.NET query. TableScripting is the only entry
 * point. It decrypts the password, opens an SMO Server, and writes each requested object group to
 * its own file: tables go to FileName, and views, functions, stored procedures and permissions
 * each have a dedicated file. The first three groups append to their target files, while the
 * permissions file is overwritten. When drops are requested, every SMO group first writes its DROP
 * statements and then writes its CREATE statements, so the drops come first in each file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Data.SqlClient;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Data.OleDb;
using System.IO;
using System.Web.SessionState;
using System.Security.Principal;
using System.Data.Odbc;
using System.Timers;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Net.Http;
using Microsoft.SqlServer.Management.Smo;
using Microsoft.SqlServer.Management.Sdk.Sfc;

namespace MySQLBackupWebApp
{
    /// <summary>
    /// Static holder for the object-scripting routine; it keeps no state between calls, and every
    /// SMO and SQL connection it uses is created inside the call.
    /// </summary>
    public class DB_Scripting
    {
        #region OBJECTSCRIPTING
        /// <summary>
        /// Scripts the tables named in ChoosenTablesForScripting, plus all user views, functions,
        /// stored procedures and permission statements, each group behind its own flag. Table
        /// output goes to FileName, and the other groups go to vw_ScriptFileName, f_ScriptFileName,
        /// sp_ScriptFileName and UP_ScriptFileName. Only the table pass is limited to the chosen
        /// names; the other groups always cover every non-system object in the database. Exceptions
        /// from SMO or from the permission query reach the caller.
        /// </summary>
        public static void TableScripting(string FileName, string[] ChoosenTablesForScripting, string DBName,
           string serverAddress, string uid, string pwd, Boolean vScriptSchema, Boolean vScriptData,
           Boolean vCheckBoxIncludeIfNotExists, Boolean vWithDependencies, bool vIndexes, bool vScriptDrops, bool vAllViews, bool vAllStoredProc, bool vAllFunctions, bool vAllUserPermission, string vw_ScriptFileName, string f_ScriptFileName, string sp_ScriptFileName, string UP_ScriptFileName)
        {
            // The caller passes the password in encrypted form. From here on, pwd holds the
            // decrypted value, which is used both for the SMO connection and for the ADO.NET
            // connection string built for the permission query.
            pwd = CryptoEngine.Decrypt(pwd, "");

            // SQL Server authentication with uid and pwd. This one Server instance is shared by
            // the table, view, function and procedure passes, and it is disconnected at the end of
            // the method.
            Server DB_Server = new Server(new Microsoft.SqlServer.Management.Common.ServerConnection(serverAddress, uid, pwd));

            // Database looked up by name in the server's database collection; every enumeration
            // below runs against this object.
            Database selectedData = DB_Server.Databases[DBName];
            // One options object is shared by both table passes. Its ScriptDrops value is changed
            // between those passes, so their order matters.
            Microsoft.SqlServer.Management.Smo.ScriptingOptions options = new Microsoft.SqlServer.Management.Smo.ScriptingOptions();

            // One statement per batch. Together with ScriptBatchTerminator below, this puts a
            // batch separator between the generated statements.
            options.BatchSize = 1;
            options.ScriptData = vScriptData;
            options.FileName = FileName;
            options.EnforceScriptingOptions = true;
            options.ScriptSchema = vScriptSchema;
            options.IncludeHeaders = true;
            // Appending lets the drop pass and the create pass, and every table within each pass,
            // accumulate in the single file named by FileName instead of overwriting one another.
            options.AppendToFile = true;
            // The single vIndexes flag switches indexes, clustered indexes, defaults, full-text
            // indexes and statistics on or off together.
            options.Indexes = vIndexes;
            options.ClusteredIndexes = vIndexes;
            options.Default = vIndexes;
            options.FullTextIndexes = vIndexes;
            options.Statistics = vIndexes;
            // In the first table pass this makes SMO emit DROP statements instead of CREATE
            // statements. The second pass turns it off again.
            options.ScriptDrops = vScriptDrops;
            options.IncludeIfNotExists = vCheckBoxIncludeIfNotExists;
            options.ScriptForCreateDrop = vScriptDrops;
            // Triggers follow the schema flag, so a data-only run does not script them.
            options.Triggers = vScriptSchema;

            // Output is written only to the file. The enumerations returned by EnumScript below
            // are discarded, so the file is the only result.
            options.ToFileOnly = true;

            options.ScriptBatchTerminator = true;


            // The table passes are skipped when neither schema nor data is requested. The view,
            // function, procedure and permission sections below still run according to their own
            // flags.
            if ((vScriptSchema || vScriptData))
            {
                // First pass, drops only. Every database table is compared with every chosen name,
                // so the work grows with tables times chosen names.
                foreach (Microsoft.SqlServer.Management.Smo.Table Tb in selectedData.Tables)
                {
                    var t_name = Tb.Name;
                    // This check is repeated for every table, but it only decides whether this
                    // pass writes anything at all; with vScriptDrops false, the first pass
                    // produces no output.
                    if (vScriptDrops)
                    {
                        foreach (string chosenTable in ChoosenTablesForScripting)
                        {
                            // Only an exact, case-sensitive string match scripts a table, because
                            // the equality test decides the outcome. For example, the choice
                            // "Orders" selects table Orders but not OrdersArchive.
                            if (t_name.Contains(chosenTable) && t_name == chosenTable)
                            {
                                selectedData.Tables[chosenTable].EnumScript(options);
                            }
                        }
                    }
                }

                // Second pass, creates. It runs after all drops have been appended, so a rerun of
                // the file drops every chosen table before recreating any of them.
                foreach (Microsoft.SqlServer.Management.Smo.Table Tb in selectedData.Tables)
                {
                    var t_name = Tb.Name;
                    foreach (string chosenTable in ChoosenTablesForScripting)
                    {
                        // The Contains test alone only turns off ScriptDrops. For the choice
                        // "Orders", both Orders and OrdersArchive reach this branch, but only
                        // Orders is scripted by the equality test below.
                        if (t_name.Contains(chosenTable))
                        {
                            // Switching drops off here makes the remaining EnumScript calls write
                            // CREATE statements and, if vScriptData is set, data.
                            // ScriptForCreateDrop keeps the value of vScriptDrops.
                            options.ScriptDrops = false;
                            // Same exact-name rule as the first pass, so the created tables match
                            // the dropped tables one for one.
                            if (t_name == chosenTable)
                            {
                                selectedData.Tables[chosenTable].EnumScript(options);
                            }
                        }
                    }
                }
            }

            // Every user view is scripted, regardless of ChoosenTablesForScripting, into
            // vw_ScriptFileName.
            if (vAllViews)
            {
                // Collects the views to be handed to one Scripter call. The list may be empty when
                // the database has no user views.
                List<SqlSmoObject> so1 = new List<SqlSmoObject>();
                // EnumObjects returns one DataRow per view, and the row's Schema and Urn columns
                // are read below. Each row is resolved to a live SMO object only after the schema
                // filter.
                foreach (DataRow row in selectedData.EnumObjects(Microsoft.SqlServer.Management.Smo.DatabaseObjectTypes.View).Rows)
                {
                    // The first filter, by schema name, skips the catalog views in sys and
                    // INFORMATION_SCHEMA before any SMO object is fetched for them.
                    string schemaName = (string)row["Schema"];
                    if
                    (
                        !
                        (
                           schemaName == "sys" ||
                           schemaName == "INFORMATION_SCHEMA"
                        )
                    )
                    {
                        // The Urn string from the row identifies the view on this server.
                        // GetSmoObject turns it into the View object that the Scripter needs.
                        Urn smoUrn = new Urn((string)row["Urn"]);
                        Microsoft.SqlServer.Management.Smo.View view = (Microsoft.SqlServer.Management.Smo.View)DB_Server.GetSmoObject(smoUrn);
                        // The second filter, on the object's own IsSystemObject flag, drops system
                        // views that the schema test let through.
                        if (!view.IsSystemObject)
                        {
                            so1.Add(view);
                        }

                    }
                }

                // A separate Scripter is used instead of the table options object. SchemaQualify
                // is set so each view name carries its schema prefix.
                Microsoft.SqlServer.Management.Smo.Scripter scripter = new Microsoft.SqlServer.Management.Smo.Scripter();
                scripter.Server = DB_Server;
                scripter.Options.IncludeHeaders = true;
                scripter.Options.SchemaQualify = true;
                scripter.Options.ToFileOnly = true;
                scripter.Options.FileName = vw_ScriptFileName;
                scripter.Options.AppendToFile = true;
                // When drops are requested, the first Script call below writes only DROP
                // statements; otherwise it writes the CREATE statements directly.
                scripter.Options.ScriptDrops = vScriptDrops;
                scripter.Options.IncludeIfNotExists = vCheckBoxIncludeIfNotExists;
                scripter.Options.ScriptForCreateDrop = vScriptDrops;
                // Writes the whole list in one call, appending to vw_ScriptFileName.
                scripter.Script(so1.ToArray());
                // With drops requested, a second call over the same list follows. For example,
                // with three views the file ends up holding three drops followed by three creates.
                if (vScriptDrops)
                {
                    // Turning drops off makes this second call write CREATE statements, appended
                    // after the drops written by the first call.
                    scripter.Options.ScriptDrops = false;
                    scripter.Options.IncludeIfNotExists = vCheckBoxIncludeIfNotExists;
                    scripter.Options.ScriptForCreateDrop = true;
                    scripter.Script(so1.ToArray());
                }
            }

            // Same two-step drop-then-create scheme as the views, applied to every user-defined
            // function and written to f_ScriptFileName.
            if (vAllFunctions)
            {
                // Fresh list, so nothing from the view section is carried over.
                List<SqlSmoObject> so1 = new List<SqlSmoObject>();
                foreach (DataRow row in selectedData.EnumObjects(Microsoft.SqlServer.Management.Smo.DatabaseObjectTypes.UserDefinedFunction).Rows)
                {
                    string schemaName = (string)row["Schema"];
                    if
                    (
                        !
                        (
                           schemaName == "sys" ||
                           schemaName == "INFORMATION_SCHEMA"
                        )
                    )
                    {
                        Urn smoUrn = new Urn((string)row["Urn"]);
                        // The object is resolved through its Urn. System functions outside the sys
                        // and INFORMATION_SCHEMA schemas are then dropped by the IsSystemObject
                        // check.
                        Microsoft.SqlServer.Management.Smo.UserDefinedFunction funcs = (Microsoft.SqlServer.Management.Smo.UserDefinedFunction)DB_Server.GetSmoObject(smoUrn);
                        if (!funcs.IsSystemObject)
                        {
                            so1.Add(funcs);
                        }

                    }
                }
                // The Scripter is configured like the view scripter except for the target file.
                Microsoft.SqlServer.Management.Smo.Scripter scripter = new Microsoft.SqlServer.Management.Smo.Scripter();
                scripter.Server = DB_Server;
                scripter.Options.IncludeHeaders = true;
                scripter.Options.SchemaQualify = true;
                scripter.Options.ToFileOnly = true;
                scripter.Options.FileName = f_ScriptFileName;
                scripter.Options.AppendToFile = true;
                scripter.Options.ScriptDrops = vScriptDrops;
                scripter.Options.IncludeIfNotExists = vCheckBoxIncludeIfNotExists;
                // ScriptForCreateDrop follows the drop flag in this first call and is forced to
                // true in the second call below.
                scripter.Options.ScriptForCreateDrop = vScriptDrops;
                scripter.Script(so1.ToArray());

                // The creates are written only as a second call when drops were requested;
                // otherwise the single call above already wrote them.
                if (vScriptDrops)
                {
                    scripter.Options.ScriptDrops = false;
                    scripter.Options.IncludeIfNotExists = vCheckBoxIncludeIfNotExists;
                    scripter.Options.ScriptForCreateDrop = true;
                    scripter.Script(so1.ToArray());
                }

            }

            // Same scheme again for every user stored procedure, written to sp_ScriptFileName.
            if (vAllStoredProc)
            {
                List<SqlSmoObject> so1 = new List<SqlSmoObject>();
                foreach (DataRow row in selectedData.EnumObjects(Microsoft.SqlServer.Management.Smo.DatabaseObjectTypes.StoredProcedure).Rows)
                {
                    string schemaName = (string)row["Schema"];
                    if
                    (
                        !
                        (
                           schemaName == "sys" ||
                           schemaName == "INFORMATION_SCHEMA"
                        )
                    )
                    {
                        Urn smoUrn = new Urn((string)row["Urn"]);
                        // URN lookup plus the IsSystemObject filter, so only user procedures reach
                        // the list.
                        Microsoft.SqlServer.Management.Smo.StoredProcedure storedProc = (Microsoft.SqlServer.Management.Smo.StoredProcedure)DB_Server.GetSmoObject(smoUrn);
                        if (!storedProc.IsSystemObject)
                        {
                            so1.Add(storedProc);
                        }

                    }
                }

                // The Scripter settings mirror the view and function sections; only FileName
                // differs.
                Microsoft.SqlServer.Management.Smo.Scripter scripter = new Microsoft.SqlServer.Management.Smo.Scripter();
                scripter.Server = DB_Server;
                scripter.Options.IncludeHeaders = true;
                scripter.Options.SchemaQualify = true;
                scripter.Options.ToFileOnly = true;
                scripter.Options.FileName = sp_ScriptFileName;
                scripter.Options.AppendToFile = true;
                scripter.Options.ScriptDrops = vScriptDrops;
                scripter.Options.IncludeIfNotExists = vCheckBoxIncludeIfNotExists;
                scripter.Options.ScriptForCreateDrop = vScriptDrops;
                // The drop statements when requested, or the create statements when not.
                scripter.Script(so1.ToArray());

                // Appends the creates after the drops, as in the other object groups.
                if (vScriptDrops)
                {
                    scripter.Options.ScriptDrops = false;
                    scripter.Options.IncludeIfNotExists = vCheckBoxIncludeIfNotExists;
                    scripter.Options.ScriptForCreateDrop = true;
                    scripter.Script(so1.ToArray());
                }
            }

            // Permissions are not scripted through SMO. A T-SQL batch generates the statements on
            // the server over a separate ADO.NET connection, and the returned text is written to
            // UP_ScriptFileName.
            if (vAllUserPermission)
            {
                // The batch handles certificates, users, certificate users, schema permissions,
                // roles, application roles, nested roles, database grants, object grants and role
                // memberships, in that order. Each section counts its rows and stores either a "No
                // ... found" comment or a header plus generated statements as a row in
                // @Permission. Principal ids up to 4, the built-in dbo, guest, INFORMATION_SCHEMA
                // and sys, are skipped. Users and object grants are processed row by row, deleting
                // each row after use. The PRINTs and variable-assigning SELECTs return no result
                // set, so the closing Select, which joins all rows with line feeds, is the only
                // one.
                string permSQL = @"
                                    SET NOCOUNT ON
                                    
                                    DECLARE @sql NVARCHAR(MAX)

                                     DECLARE @Permission table (script nvarchar(max))
									 

                                    SET @sql = ''
                                                  
                                    SELECT   @sql         = '--======================================================================================'
                                                          + CHAR(10) +
                                            '--==== IMPORTANT: Before executing these scripts check the  details to ensure they  ===='
                                                          + CHAR(10) +
                                            '--==== are valid. For instance when crossing domains                                ===='
                                                          + CHAR(10) +
                                            '--======================================================================================' 
                                                          + CHAR(10) 
										Insert into @Permission select @sql + ' ' 
                                    PRINT @sql

                                    SET @sql = ''

                                    IF (SELECT COUNT(*) FROM sys.certificates) = 0
                                      BEGIN

                                      SELECT   @sql       = @sql + '/*No certificates found*/'
                                      PRINT @sql + CHAR(13) + CHAR(13)
									  Insert into @Permission select @sql + ' '

                                       END

                                     ELSE

                                       BEGIN

                                      SELECT   @sql       = '/*Scripting all user certificates' + CHAR(10) + 
                                                          '===================================================================================*/' + CHAR(13) + CHAR(13)

                                      SELECT   @sql       = @sql + 'CREATE CERTIFICATE ' + name + 
                                                          ' ENCRYPTION BY PASSWORD = ''P@ssw0rd1''      WITH SUBJECT = ''' + issuer_name + ''',       EXPIRY_DATE = ''' + CONVERT(NVARCHAR(25), expiry_date, 120) + '''' + CHAR(13)
                                      FROM sys.certificates

                                      PRINT @sql + CHAR(13) + CHAR(13)
									  Insert into @Permission select @sql + ' '

                                      END

                                    SET @sql = ''

                                    SELECT principal_id INTO #users 
                                    FROM sys.database_principals 
                                    WHERE type IN ('U', 'G', 'S') AND principal_id > 4

                                    IF (SELECT COUNT(*) FROM #users) = 0
                                    BEGIN

                                      SELECT   @sql       = @sql + '/*No database users found*/'
                                      PRINT @sql + CHAR(13) + CHAR(13)
									  Insert into @Permission select @sql + ' '

                                    END

                                    ELSE

                                    BEGIN

                                       SET CONCAT_NULL_YIELDS_NULL OFF

                                       DECLARE @uid INT

                                       SELECT   @sql       = '/*Scripting all database users and schemas' + CHAR(10) + 
                                                           '===================================================================================' + CHAR(13) + 
                                                          'Note: these are the users found in the database, but they may not all be valid, check them first*/' + 
                                                          CHAR(13) + CHAR(13) 

                                        WHILE (SELECT TOP 1 principal_id FROM #users) IS NOT NULL
                                          BEGIN

                                             SELECT TOP 1 @uid = principal_id FROM #users

                
                                            SELECT   @sql     = @sql + 'IF (SELECT name FROM sys.database_principals WHERE name = ''' + dp.name + ''') IS NULL' + CHAR(13) + 'BEGIN' + CHAR(13) +
                                                                          'CREATE USER ' + QUOTENAME(dp.name) +  
                                                                             CASE    WHEN SUSER_SNAME(dp.sid) IS NULL THEN ' WITHOUT LOGIN'
                                                                                     ELSE ' FOR LOGIN ' + QUOTENAME(SUSER_SNAME(dp.sid)) 
                                                                             END + 
                                                                             CASE            
                                                                                     WHEN dp.default_schema_name IS NULL AND dp.type <> 'G' THEN ' WITH DEFAULT_SCHEMA = [dbo]'
                                                                                     ELSE ' WITH DEFAULT_SCHEMA = [' + dp.default_schema_name + ']'
                                                                             END + CHAR(13) + 'END' 

                                            FROM sys.database_principals dp
                                              LEFT OUTER JOIN sys.schemas sch
                                                ON dp.principal_id = sch.principal_id
                                            WHERE dp.principal_id = @uid
                                            AND dp.TYPE IN ('U', 'G', 'S')
                                            AND dp.principal_id > 4
                
											 Insert into @Permission select @sql + ' '
                                             PRINT @sql + CHAR(10) 
                
                                            DELETE FROM #users WHERE principal_id = @uid
                
                                            SELECT @sql = ''
                                          END

                                        DROP TABLE #users

                                    END

                                    SELECT @sql = ''

                                    IF (SELECT count(*) 
                                        FROM sys.database_principals dp 
                                        INNER JOIN sys.certificates c 
                                        ON dp.sid = c.sid
                                      WHERE dp.type = 'C' AND dp.principal_id > 4) = 0
                                    BEGIN

                                      SELECT   @sql       = @sql + '/*No certificated users found*/'
                                      PRINT @sql + CHAR(13) + CHAR(13)
									  Insert into @Permission select @sql + ' '

                                    END

                                    ELSE

                                    BEGIN

                                       SELECT @sql = '/*Scripting all certificated database users' + CHAR(10) + 
                                                     '===================================================================================*/' + CHAR(13)

                                       SELECT   @sql       = @sql + 'CREATE USER ' + QUOTENAME(dp.name) + ' FOR CERTIFICATE ' + c.name 
                                       FROM sys.database_principals dp 
                                       INNER JOIN sys.certificates c 
                                       ON dp.sid = c.sid
                                       WHERE dp.type = 'C' AND dp.principal_id > 4 
                                       Insert into @Permission select @sql + ' '
                                       PRINT @sql + CHAR(13) + CHAR(13)

                                    END

                                    SET @sql = ''
                                    
                                      SELECT   @sql       = '/*Scripting all user schema permissions' + CHAR(10) +
                                                          '===================================================================================*/' + CHAR(13)
                
                                      SELECT   @sql       = @sql + CHAR(13) + dp.state_desc COLLATE latin1_general_ci_as + ' ' + 
                                                dp.permission_name + ' ON ' + dp.class_desc + '::' + QUOTENAME(sch.name) + 
                                                ' TO ' + QUOTENAME(dp2.name) + ' AS ' + QUOTENAME(dp3.name)
                                        FROM sys.database_permissions dp
                                        INNER JOIN sys.schemas sch
                                        ON dp.major_id = sch.schema_id
                                        INNER JOIN sys.database_principals dp2
                                        ON dp.grantee_principal_id = dp2.principal_id
                                        INNER JOIN sys.database_principals dp3
                                        ON dp.grantor_principal_id = dp3.principal_id
                                        WHERE dp.class = 3
                                        Insert into @Permission select @sql + ' '
                                      PRINT @sql + CHAR(13) + CHAR(13) 


                                    SET @sql = ''

                                    IF (SELECT COUNT(*) FROM sys.database_principals 
                                          WHERE type = 'R' AND is_fixed_role <> 1 AND principal_id > 4) = 0

                                      BEGIN
                                        SELECT   @sql       = @sql + '/*No database roles found*/'
									    Insert into @Permission select @sql + ' '
                                        PRINT @sql + CHAR(13) + CHAR(13)
                                      END

                                    ELSE

                                      BEGIN

                                         SELECT   @sql       = '/*Scripting all database roles' + CHAR(10) +
                                                             '===================================================================================*/' + CHAR(13)

                                         SELECT   @sql       = @sql + 'CREATE ROLE ' + QUOTENAME(dp.name) + ' AUTHORIZATION ' + QUOTENAME(dp2.name) + CHAR(13)
                                         FROM sys.database_principals dp 
                                         INNER JOIN sys.database_principals dp2
                                         ON dp.owning_principal_id = dp2.principal_id
                                         WHERE dp.type = 'R' AND dp.is_fixed_role <> 1 AND dp.principal_id > 4
                                         Insert into @Permission select @sql + ' '
                                         PRINT @sql + CHAR(13) + CHAR(13)

                                      END

                                    SET @sql = ''

                                    IF (SELECT COUNT(*) FROM sys.database_principals WHERE type = 'A') = 0

                                      BEGIN

                                      SELECT   @sql       = @sql + '/*No application roles found*/'
									  Insert into @Permission select @sql + ' '
                                      PRINT @sql + CHAR(13) + CHAR(13)

                                      END

                                    ELSE

                                      BEGIN

                                      SELECT   @sql       = '/*Scripting all application roles' + CHAR(10) + 
                                                          '===================================================================================*/' + CHAR(13)

                                      SELECT   @sql       = @sql + 'CREATE APPLICATION ROLE ' + dp.name + ' WITH DEFAULT_SCHEMA = ' + 
                                                  QUOTENAME(dp.default_schema_name) + ', PASSWORD = N''P@ssw0rd1''' + CHAR(10)
                                      FROM sys.database_principals dp
                                      WHERE dp.type = 'A' AND dp.is_fixed_role <> 1 AND dp.principal_id > 4
									  Insert into @Permission select @sql + ' '
                                      PRINT @sql + CHAR(13) + CHAR(13)
                                      END

                                    SET @sql = ''

                                    IF (SELECT COUNT(*) 
                                        from sys.database_principals dp inner join sys.database_role_members drm 
                                          ON dp.principal_id = drm.member_principal_id inner join sys.database_principals dp2 
                                          ON drm.role_principal_id = dp2.principal_id
                                        WHERE dp.type = 'R') = 0

                                      BEGIN
                                      SELECT   @sql       = @sql + '/*No nested roles found*/'
									  Insert into @Permission select @sql + ' '
                                      PRINT @sql + CHAR(13) + CHAR(13)

                                      END

                                    ELSE

                                      BEGIN

                                         SELECT   @sql       = '/*Scripting all nested roles' + CHAR(10) + 
                                                             '===================================================================================*/' + CHAR(13)

                                         SELECT   @sql       = @sql + 'EXEC sp_addrolemember ''' + dp2.name + ''', ''' + dp.name + '''' + CHAR(10)
                                         FROM sys.database_principals dp 
                                         INNER JOIN sys.database_role_members drm
                                           ON dp.principal_id = drm.member_principal_id 
                                         INNER JOIN sys.database_principals dp2 
                                           ON drm.role_principal_id = dp2.principal_id
                                         WHERE dp.type = 'R'
                                         Insert into @Permission select @sql + ' '
                                         PRINT @sql + CHAR(13) + CHAR(13)

                                      END

                                    SET @sql = ''

                                    IF

                                      (SELECT COUNT(*) 
                                      FROM sys.database_permissions dpm INNER JOIN sys.database_principals dp
                                       ON dpm.grantee_principal_id = dp.principal_id
                                      WHERE dp.principal_id > 4 AND dpm.class = 0 AND dpm.type = 'CO') = 0

                                      BEGIN
                                      SELECT   @sql       = @sql + '/*No database connection GRANTS found*/'
									  Insert into @Permission select @sql + ' '
                                      PRINT @sql + CHAR(13) + CHAR(13)

                                      END

                                    ELSE

                                      BEGIN

                                      SELECT   @sql       = '/*Scripting all database and connection GRANTS' + CHAR(10) + 
                                                          '===================================================================================*/' + CHAR(13)
            
                                      SELECT   @sql       = @sql + dpm.state_desc COLLATE Latin1_General_CI_AS + ' ' + 
                                                  dpm.permission_name COLLATE Latin1_General_CI_AS + ' TO ' + QUOTENAME(dp.name) + CHAR(13)
                                      FROM sys.database_permissions dpm INNER JOIN sys.database_principals dp
                                       ON dpm.grantee_principal_id = dp.principal_id
                                      WHERE dp.principal_id > 4 AND dpm.class = 0 
									  Insert into @Permission select @sql + ' '
                                      PRINT @sql + CHAR(13) + CHAR(13)

                                      END

                                    SET @sql = ''

                                    IF

                                      (SELECT   COUNT(*) 
                                      FROM sys.database_permissions dbpe INNER JOIN sys.database_principals dbpr
                                       ON dbpr.principal_id = dbpe.grantee_principal_id INNER JOIN sys.objects obj
                                       ON dbpe.major_id = obj.object_id 
                                      WHERE obj.type NOT IN ('IT','S','X')) = 0

                                      BEGIN
                                      SELECT   @sql       = @sql + '/*No database user object GRANTS found*/'
									  Insert into @Permission select @sql + ' '
                                      PRINT @sql + CHAR(13) + CHAR(13)

                                      END

                                    ELSE

                                      BEGIN

                                         SELECT   @sql       = '/*Scripting all database user object GRANTS' + CHAR(10) + 
                                                             '===================================================================================*/' + CHAR(13)
                                      PRINT @sql
									  Insert into @Permission select @sql + ' '

                                      SET @sql = ''
            
                                       IF OBJECT_ID('tempdb..#objgrants') IS NOT NULL
                                       BEGIN
                                             DROP TABLE #objgrants
                                       END
                                       CREATE TABLE #objgrants(
                                                 state_desc   VARCHAR(60)
                                                 , perm_name      NVARCHAR(128)
                                                 , sch_name       NVARCHAR(128)   
                                                 , maj_ID         NVARCHAR(128)
                                                 , name           NVARCHAR(128)   
                                                 , pr_name        NVARCHAR(128)
                                                 )
            
                                       DECLARE @state_desc VARCHAR(60)
                                       DECLARE @perm_name NVARCHAR(128), @sch_name NVARCHAR(128), @maj_ID NVARCHAR(128)
                                       DECLARE @name NVARCHAR(128), @pr_name NVARCHAR(128)                
                                       
                                       INSERT INTO #objgrants
                                       SELECT CASE dbpe.[state] WHEN 'W' THEN 'GRANT'
                                       ELSE dbpe.state_desc COLLATE Latin1_General_CI_AS
                                       END AS [state_desc]
                                       , dbpe.permission_name COLLATE Latin1_General_CI_AS AS perm_name
                                       , sch.name AS sch_name
                                       , OBJECT_NAME(dbpe.major_id) AS maj_ID
                                       , dbpr.name AS name
                                       , CASE dbpe.[state] WHEN 'W' THEN '] WITH GRANT OPTION'
                                       ELSE ']' END AS pr_name
                                       FROM sys.database_permissions dbpe INNER JOIN sys.database_principals dbpr
                                       ON dbpr.principal_id = dbpe.grantee_principal_id
                                       INNER JOIN sys.objects obj ON dbpe.major_id = obj.object_id
                                       INNER JOIN sys.schemas sch ON obj.schema_id = sch.schema_id
                                       WHERE obj.type NOT IN ('IT','S','X') 
                                       ORDER BY dbpr.name, obj.name
            
                                       WHILE (SELECT COUNT(*) FROM #objgrants) > 0
                                       BEGIN
                
                                          SELECT TOP 1 @state_desc = state_desc, @perm_name = perm_name, @sch_name = sch_name,
                                          @maj_ID = maj_ID, @name = name, @pr_name = pr_name FROM #objgrants
                 
                                          SELECT @sql = @sql + @state_desc + ' ' + @perm_name +
                                            ' ON [' + @sch_name + '].[' + @maj_ID + '] TO [' + @name + @pr_name

											Insert into @Permission select @sql + ' '
											PRINT @sql
                
                                          SET @sql = ''
                
                                          DELETE FROM #objgrants WHERE state_desc = @state_desc AND perm_name = @perm_name
                                          AND sch_name = @sch_name AND maj_ID = @maj_ID AND name = @name AND pr_name = @pr_name
                
                                        END
                                       PRINT CHAR(13)
                                       DROP TABLE #objgrants
                                    END

                                    SET @sql = ''
                                    IF

                                      (SELECT COUNT(*) 
                                      FROM sys.database_principals dp
                                      INNER JOIN sys.database_role_members drm ON dp.principal_id = drm.role_principal_id
                                      INNER JOIN sys.database_principals dp2 ON drm.member_principal_id = dp2.principal_id
                                      WHERE dp2.principal_id > 4 AND dp2.type <> 'R') = 0

                                      BEGIN
                                      SELECT   @sql       = @sql + '/*No database user role GRANTS found*/'
                                      PRINT @sql + CHAR(13) + CHAR(13)
									  Insert into @Permission select @sql + ' '
                                      END

                                    ELSE

                                      BEGIN

                                      SELECT   @sql       = '/*Scripting all database user role permissions' + CHAR(10) + 
                                                          '===================================================================================*/' + CHAR(13)

                                      SELECT   @sql       = @sql + 'EXEC sp_addrolemember ''' + dp.name + ''', ''' + dp2.name + '''' + CHAR(13)
                                      FROM sys.database_principals dp
                                      INNER JOIN sys.database_role_members drm ON dp.principal_id = drm.role_principal_id
                                      INNER JOIN sys.database_principals dp2 ON drm.member_principal_id = dp2.principal_id
                                      WHERE dp2.principal_id > 4 AND dp2.type <> 'R'
                                      Insert into @Permission select @sql + ' '
                                      PRINT @sql + CHAR(13) + CHAR(13)

                                      END

                                   

                                    SET @sql = ''
                                    select @sql = @sql +CHAR(10)+isnull(script,'') from @Permission
                                    Select @sql";

                // Stays empty if the flag section fails before the query returns; otherwise it
                // holds the whole generated script.
                string permScript = "";
                // The connection string builder quotes each value, so server names, user names or
                // passwords containing separators such as semicolons are carried over correctly.
                SqlConnectionStringBuilder connBuilder = new SqlConnectionStringBuilder();
                connBuilder.DataSource = serverAddress ?? string.Empty;
                connBuilder.InitialCatalog = DBName ?? string.Empty;
                connBuilder.UserID = uid ?? string.Empty;
                // Uses the decrypted password from the start of the method. A null argument
                // becomes an empty string before it is assigned.
                connBuilder.Password = pwd ?? string.Empty;
                string connString = connBuilder.ConnectionString;

                // The query runs on a connection of its own, so the SMO connection held by
                // DB_Server is not affected.
                try
                {
                    using (SqlConnection conn4 = new SqlConnection(connString))
                    {
                        using (SqlCommand cmd4 = new SqlCommand(permSQL, conn4))
                        {
                            conn4.Open();

                            // ExecuteScalar reads the first column of the first row, which is the
                            // concatenated script produced by the batch's final Select.
                            // Convert.ToString turns a null or DBNull value into an empty string.
                            permScript = Convert.ToString(cmd4.ExecuteScalar());

                            // The using blocks dispose the connection and command even when
                            // ExecuteScalar throws; these explicit calls cover only the normal
                            // path.
                            conn4.Close();
                            conn4.Dispose();
                        }
                    }
                }
                catch (Exception ex)
                {
                    //Throw the error up the stack
                    throw ex;
                }

                // StreamWriter is created without the append flag, so an existing permissions file
                // is replaced, unlike the appending SMO outputs above.
                using (StreamWriter outputFile = new StreamWriter(UP_ScriptFileName))
                {
                    // The script is written as one text block followed by a newline. An empty
                    // result still produces a file containing just that newline.
                    outputFile.WriteLine(permScript.ToString());
                    outputFile.Close();
                }
            }

            // Closes the SMO connection used by the table, view, function and procedure passes,
            // but only if it is still open. This line is reached only when no earlier step threw.
            if (DB_Server.ConnectionContext.IsOpen)
            {
                // Disconnects the SMO server connection. The ADO.NET connection used for the
                // permission query was already disposed inside its using block.
                DB_Server.ConnectionContext.Disconnect();
            }
        }
        #endregion
    }
}
