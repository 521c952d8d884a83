using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DomainServerMonitoringSQLiteWinRM_W
{
    /// <summary>
    /// Client of the ServiceNow REST Table API (incident and sys_choice tables) and the ticket workflow around the
    /// repository's ITSM tables. Used by the "service_now_auto_tkt" mode of this program and by the web application's
    /// ITSMTicketHistory page.
    /// The instance address, user and password are the ApplicationConfiguration rows SERVICE_NOW_WEB_URL,
    /// SERVICE_NOW_USER and SERVICE_NOW_PWD (Val; the settings page stores the password as typed).
    /// The repository connection is the host's connection string SQLPlanner_Compact_DB when it has one (the web
    /// application), otherwise the one AppConfigManager builds from the exe config (this program).
    /// </summary>
    public class ServiceNowClient : IDisposable
    {
        /// <summary>
        /// Must be the exact status text the detection procedure writes.
        /// ProcessAutomaticTicketCreationAsync selects pending rows by this value, so a row with
        /// any other text is never submitted.
        /// </summary>
        public const string YetToSubmitStatus = "Yet To Submit at ITSM";
        public const string ParamUser = "SERVICE_NOW_USER";
        public const string ParamPwd = "SERVICE_NOW_PWD";
        public const string ParamUrl = "SERVICE_NOW_WEB_URL";
        public const string ParamMode = "SERVICE_NOW_TKT_CREATION_METHOD_MANUAL_AUTO";

        /// <summary>
        /// The only fields any incident read asks for. ToStatus reads just these three.
        /// </summary>
        private const string IncidentFields = "sys_id,number,state";
        /// <summary>
        /// The number of sys_ids in one sys_idIN query. For example, 250 ids take three requests of
        /// 100, 100 and 50.
        /// </summary>
        private const int BulkQueryChunk = 100;

        private readonly string connectionString;
        private HttpClient http;
        private string tableApiBase;

        public ServiceNowClient()
            : this(null)
        {
        }

        /// <param name="repositoryConnectionString">The repository database; null picks the host's (see the class summary).</param>
        public ServiceNowClient(string repositoryConnectionString)
        {
            // Only null selects the host's connection string. An empty string is kept and used as
            // given.
            connectionString = repositoryConnectionString ?? RepositoryConnectionString();
        }

        private static string RepositoryConnectionString()
        {
            ConnectionStringSettings hostSetting = ConfigurationManager.ConnectionStrings["SQLPlanner_Compact_DB"];
            // A blank entry counts as absent, so an empty SQLPlanner_Compact_DB still falls back
            // to the exe config.
            if (hostSetting != null && !string.IsNullOrWhiteSpace(hostSetting.ConnectionString))
            {
                return hostSetting.ConnectionString;
            }
            return AppConfigManager.GetSqlServerConnectionString();
        }

        // ------------------------------------------------------------------------------------------------------------
        // REST calls
        // ------------------------------------------------------------------------------------------------------------

        /// <summary>Creates an incident and returns its sys_id.</summary>
        public async Task<string> CreateIncidentAsync(string shortDesc, string description, string impact = "2")
        {
            // Null texts become empty strings and a null impact becomes "2", so the JSON never
            // sends null for these fields.
            var body = new JObject
            {
                ["short_description"] = shortDesc ?? string.Empty,
                ["description"] = description ?? string.Empty,
                ["impact"] = impact ?? "2",
            };
            JToken result = await SendAsync(HttpMethod.Post, "incident", body);
            // Null when the answer had no body, no result or no sys_id. Callers check for blank.
            return (string)result?["sys_id"];
        }

        /// <summary>The incident's number and state (the state's label, e.g. "New").</summary>
        public async Task<IncidentStatus> GetIncidentStatusAsync(string sysId)
        {
            if (string.IsNullOrWhiteSpace(sysId))
            {
                throw new ArgumentException("A sys_id is required.", nameof(sysId));
            }
            // The sys_id is escaped as a single path segment. sysparm_display_value=true makes
            // state come back as its label rather than its number.
            JToken result = await SendAsync(HttpMethod.Get,
                "incident/" + Uri.EscapeDataString(sysId) + "?sysparm_display_value=true&sysparm_exclude_reference_link=true&sysparm_fields=" + IncidentFields,
                null);
            // Null when the result is not a JSON object.
            return ToStatus(result);
        }

        /// <summary>The status of each incident found, keyed by sys_id; unknown sys_ids are left out.</summary>
        public async Task<Dictionary<string, IncidentStatus>> GetBulkIncidentStatusAsync(List<string> sysIds)
        {
            // Keyed ignoring case, so a lookup matches even when ServiceNow returns the id in a
            // different case.
            var statuses = new Dictionary<string, IncidentStatus>(StringComparer.OrdinalIgnoreCase);
            // Blank ids are dropped, the rest are trimmed and duplicates are removed ignoring
            // case. Null or empty input gives an empty dictionary and sends no request.
            List<string> ids = (sysIds ?? new List<string>())
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .Select(id => id.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            for (int i = 0; i < ids.Count; i += BulkQueryChunk)
            {
                List<string> chunk = ids.Skip(i).Take(BulkQueryChunk).ToList();
                string query = Uri.EscapeDataString("sys_idIN" + string.Join(",", chunk));
                // sysparm_limit equals the chunk size, so the whole chunk fits in one page. The
                // query is escaped as a whole, commas included.
                JToken result = await SendAsync(HttpMethod.Get,
                    "incident?sysparm_query=" + query + "&sysparm_display_value=true&sysparm_exclude_reference_link=true&sysparm_fields="
                    + IncidentFields + "&sysparm_limit=" + chunk.Count,
                    null);
                foreach (JToken record in result?.Children() ?? Enumerable.Empty<JToken>())
                {
                    IncidentStatus status = ToStatus(record);
                    // A record without a sys_id is dropped. A sys_id returned twice keeps the last
                    // record.
                    if (!string.IsNullOrEmpty(status.SysId))
                    {
                        statuses[status.SysId] = status;
                    }
                }
            }
            return statuses;
        }

        /// <summary>The instance's incident states (sys_choice of incident.state), ordered by value.</summary>
        public async Task<List<IncidentStateDefinition>> GetIncidentStateDefinitionsAsync()
        {
            // Asks only for active English choices of incident.state. The query is escaped so the
            // ^ separators survive in the query string.
            string query = Uri.EscapeDataString("name=incident^element=state^inactive=false^language=en");
            JToken result = await SendAsync(HttpMethod.Get, "sys_choice?sysparm_query=" + query + "&sysparm_fields=value,label", null);
            var states = new List<IncidentStateDefinition>();
            foreach (JToken choice in result?.Children() ?? Enumerable.Empty<JToken>())
            {
                // Values that are not integers are skipped. A value seen twice keeps its first
                // label, so each value gives one row.
                if (int.TryParse((string)choice["value"], out int value) && states.All(s => s.Value != value))
                {
                    states.Add(new IncidentStateDefinition { Value = value, Label = (string)choice["label"] });
                }
            }
            // Sorted so the master rows are inserted in value order.
            return states.OrderBy(s => s.Value).ToList();
        }

        // ------------------------------------------------------------------------------------------------------------
        // Workflow steps of the "service_now_auto_tkt" mode (the same steps the ITSMTicketHistory page runs)
        // ------------------------------------------------------------------------------------------------------------

        /// <summary>Fills ITSM_Status_Master from the instance's incident states when the table is empty.</summary>
        public async Task EnsureStatusMasterPopulatedAsync()
        {
            using (var conn = new SqlConnection(connectionString))
            {
                await conn.OpenAsync();
                using (var count = new SqlCommand("SELECT COUNT(*) FROM ITSM_Status_Master", conn))
                {
                    // Any existing row counts as filled. ServiceNow is asked for the states only
                    // when the table is empty.
                    if (Convert.ToInt32(await count.ExecuteScalarAsync()) > 0)
                    {
                        Logger.LogInfo("ITSM_Status_Master already filled");
                        return;
                    }
                }

                List<IncidentStateDefinition> states = await GetIncidentStateDefinitionsAsync();
                // Each insert is its own statement, with no transaction. If one fails, the rows
                // before it stay, and on the next run the table no longer counts as empty.
                foreach (IncidentStateDefinition s in states)
                {
                    using (var insert = new SqlCommand(
                        "INSERT INTO ITSM_Status_Master (Ticket_Status_ID, _Description, CreatedDate) VALUES (@Id, @Desc, GETDATE())", conn))
                    {
                        insert.Parameters.Add("@Id", SqlDbType.Int).Value = s.Value;
                        // A null label is stored as NULL. The 100-character parameter size cuts
                        // longer labels.
                        insert.Parameters.Add("@Desc", SqlDbType.NVarChar, 100).Value = (object)s.Label ?? DBNull.Value;
                        await insert.ExecuteNonQueryAsync();
                    }
                }
                Logger.LogInfo($"ITSM_Status_Master filled with {states.Count} incident states");
            }
        }

        /// <summary>
        /// Queues the alerts that need a ticket (usp_detect_frm_all_server_create_ITSM_New_tkt adds them to
        /// ITSM_Ticket_Created_History as "Yet To Submit at ITSM"), then reads the state of every ticket already sent
        /// (vw_get_ITSM_tkt_list_with_Status) from ServiceNow and stores it. A failed detection is logged and the
        /// refresh still runs, as on the page.
        /// </summary>
        public async Task BulkRefresh_AllTkt_InSQLPlannerDB()
        {
            // A detection failure is only logged, so tickets already sent still get their state
            // refreshed.
            try
            {
                // The procedure gets CommandTimeout 300 (five minutes) instead of the default 30
                // seconds.
                using (var conn = new SqlConnection(connectionString))
                using (var cmd = new SqlCommand("usp_detect_frm_all_server_create_ITSM_New_tkt", conn) { CommandType = CommandType.StoredProcedure, CommandTimeout = 300 })
                {
                    await conn.OpenAsync();
                    await cmd.ExecuteNonQueryAsync();
                }
            }
            catch (Exception ex)
            {
                Logger.LogError("usp_detect_frm_all_server_create_ITSM_New_tkt failed: " + ex.Message);
            }

            var rows = new List<Tuple<int, string>>();
            using (var conn = new SqlConnection(connectionString))
            using (var cmd = new SqlCommand("SELECT ID, Ticket_ITSM_SysID FROM vw_get_ITSM_tkt_list_with_Status", conn))
            {
                await conn.OpenAsync();
                using (var reader = await cmd.ExecuteReaderAsync())
                {
                    while (await reader.ReadAsync())
                    {
                        // A row without a sys_id has not been sent to ServiceNow and is skipped.
                        // Ids are trimmed to match the trimmed keys of the bulk lookup.
                        if (!reader.IsDBNull(1) && !string.IsNullOrWhiteSpace(reader.GetString(1)))
                        {
                            rows.Add(Tuple.Create(Convert.ToInt32(reader.GetValue(0)), reader.GetString(1).Trim()));
                        }
                    }
                }
            }
            // Returning here also avoids GetHttpAsync, which throws when no instance URL is
            // configured.
            if (rows.Count == 0)
            {
                Logger.LogInfo("No tickets found for bulk status refresh");
                return;
            }

            Dictionary<string, IncidentStatus> statuses = await GetBulkIncidentStatusAsync(rows.Select(r => r.Item2).ToList());
            int updated = 0;
            using (var conn = new SqlConnection(connectionString))
            {
                await conn.OpenAsync();
                foreach (Tuple<int, string> row in rows)
                {
                    // A sys_id that ServiceNow did not return leaves its row unchanged.
                    if (!statuses.TryGetValue(row.Item2, out IncidentStatus status))
                    {
                        continue;
                    }
                    using (var cmd = new SqlCommand(
                        "UPDATE ITSM_Ticket_Created_History SET Ticket_Status = @Status, Ticket_Last_UpdatedOn = GETDATE() WHERE ID = @ID", conn))
                    {
                        cmd.Parameters.Add("@Status", SqlDbType.NVarChar, 100).Value = (object)status.State ?? DBNull.Value;
                        cmd.Parameters.Add("@ID", SqlDbType.Int).Value = row.Item1;
                        // Counts the rows the UPDATE touched. Several rows sharing one sys_id are
                        // each updated and each counted.
                        updated += await cmd.ExecuteNonQueryAsync();
                    }
                }
            }
            Logger.LogInfo($"ITSM ticket status refresh: {updated} of {rows.Count} tickets updated");
        }

        /// <summary>
        /// When the ticket creation method is automatic (SERVICE_NOW_TKT_CREATION_METHOD_MANUAL_AUTO = AUTOMATIC), opens an
        /// incident for each "Yet To Submit at ITSM" row (impact 2, short description "category - server", the alert
        /// text as description) and stores its sys_id, number and state in the row. With the manual method the rows
        /// wait for the page's Create button. A row that fails is logged and the next one is tried.
        /// </summary>
        public async Task ProcessAutomaticTicketCreationAsync()
        {
            // A missing setting reads as empty, which means manual. Any value starting with AUTO
            // in any case, such as " automatic ", counts as automatic.
            string mode = (await GetSettingAsync(ParamMode) ?? string.Empty).Trim().ToUpperInvariant();
            if (!mode.StartsWith("AUTO", StringComparison.Ordinal))
            {
                Logger.LogInfo($"ServiceNow ticket creation method is '{mode}', not automatic: no ticket created");
                return;
            }

            // All pending rows are read and the reader is closed before any HTTP call, so no
            // connection stays open while ServiceNow answers.
            var pending = new List<Tuple<int, string, string, string>>();
            using (var conn = new SqlConnection(connectionString))
            using (var cmd = new SqlCommand(@"SELECT ID, ServerName, Alert_Category_Name, Email_Msg FROM ITSM_Ticket_Created_History
                    WHERE Ticket_Status = @Status AND (Ticket_ITSM_SysID IS NULL OR Ticket_ITSM_SysID = '') ORDER BY ID", conn))
            {
                cmd.Parameters.Add("@Status", SqlDbType.NVarChar, 100).Value = YetToSubmitStatus;
                await conn.OpenAsync();
                using (var reader = await cmd.ExecuteReaderAsync())
                {
                    while (await reader.ReadAsync())
                    {
                        pending.Add(Tuple.Create(Convert.ToInt32(reader.GetValue(0)),
                            reader.IsDBNull(1) ? string.Empty : reader.GetString(1),
                            reader.IsDBNull(2) ? string.Empty : reader.GetString(2),
                            reader.IsDBNull(3) ? string.Empty : reader.GetString(3)));
                    }
                }
            }

            int created = 0;
            foreach (Tuple<int, string, string, string> row in pending)
            {
                try
                {
                    // The short description is "category - server", for example "CPU - SRV01".
                    string sysId = await CreateIncidentAsync($"{row.Item3} - {row.Item2}", row.Item4, impact: "2");
                    if (string.IsNullOrWhiteSpace(sysId))
                    {
                        Logger.LogError($"ServiceNow returned no sys_id for ITSM_Ticket_Created_History ID={row.Item1}");
                        continue;
                    }
                    // The row gets its sys_id only if this read-back and the UPDATE both succeed.
                    // If either throws, the row stays pending for the next run.
                    IncidentStatus status = await GetIncidentStatusAsync(sysId);
                    using (var conn = new SqlConnection(connectionString))
                    using (var cmd = new SqlCommand(@"UPDATE ITSM_Ticket_Created_History
                            SET Ticket_ITSM_SysID = @SysId, Ticket_Status = @Status, Ticket_Last_UpdatedOn = GETDATE(), IncidentID = @Number
                            WHERE ID = @ID", conn))
                    {
                        cmd.Parameters.Add("@SysId", SqlDbType.NVarChar, 100).Value = sysId;
                        // status is null when the read-back result is not an object. State and
                        // number are then stored as NULL.
                        cmd.Parameters.Add("@Status", SqlDbType.NVarChar, 100).Value = (object)status?.State ?? DBNull.Value;
                        cmd.Parameters.Add("@Number", SqlDbType.NVarChar, 100).Value = (object)status?.Number ?? DBNull.Value;
                        cmd.Parameters.Add("@ID", SqlDbType.Int).Value = row.Item1;
                        await conn.OpenAsync();
                        await cmd.ExecuteNonQueryAsync();
                    }
                    created++;
                    Logger.LogInfo($"ServiceNow incident {status?.Number} ({status?.State}) created for ITSM_Ticket_Created_History ID={row.Item1}");
                }
                catch (Exception ex)
                {
                    Logger.LogError($"ServiceNow ticket for ITSM_Ticket_Created_History ID={row.Item1} not created: {ex.Message}");
                }
            }
            Logger.LogInfo($"Automatic ticket creation: {created} of {pending.Count} tickets created");
        }

        // ------------------------------------------------------------------------------------------------------------
        // Plumbing
        // ------------------------------------------------------------------------------------------------------------

        private async Task<string> GetSettingAsync(string parameter)
        {
            // A missing row and a NULL Val both give null. TOP 1 has no ORDER BY, so when a
            // parameter has several rows, any one of them may come back.
            using (var conn = new SqlConnection(connectionString))
            using (var cmd = new SqlCommand("SELECT TOP 1 Val FROM ApplicationConfiguration WHERE ParameterDetails = @Param", conn))
            {
                cmd.Parameters.Add("@Param", SqlDbType.NVarChar, 200).Value = parameter;
                await conn.OpenAsync();
                object value = await cmd.ExecuteScalarAsync();
                return value == null || value == DBNull.Value ? null : value.ToString();
            }
        }

        /// <summary>The HTTP client for the instance, set up from the SERVICE_NOW_* settings on first use.</summary>
        private async Task<HttpClient> GetHttpAsync()
        {
            // The client is cached only after a complete setup. An empty URL throws before
            // caching, so the next call reads the settings again.
            if (http != null)
            {
                return http;
            }
            string url = (await GetSettingAsync(ParamUrl) ?? string.Empty).Trim();
            // The user is trimmed below, but the password is sent exactly as stored, spaces
            // included.
            string user = await GetSettingAsync(ParamUser) ?? string.Empty;
            string password = await GetSettingAsync(ParamPwd) ?? string.Empty;
            if (url.Length == 0)
            {
                throw new InvalidOperationException("ServiceNow is not configured: ApplicationConfiguration " + ParamUrl + " is empty.");
            }
            tableApiBase = TableApiBase(url);

            // Each request may take up to 100 seconds.
            var client = new HttpClient { Timeout = TimeSpan.FromSeconds(100) };
            client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            // Basic authentication uses the Base64 of the UTF-8 text "user:password".
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic",
                Convert.ToBase64String(Encoding.UTF8.GetBytes(user.Trim() + ":" + password)));
            http = client;
            return http;
        }

        /// <summary>
        /// The Table API address of an instance URL as typed on the settings page: "dev1.service-now.com",
        /// "https://dev1.service-now.com/" and ".../api/now/table" all give "https://dev1.service-now.com/api/now/table/".
        /// </summary>
        public static string TableApiBase(string instanceUrl)
        {
            // A null URL throws here. GetHttpAsync never passes one.
            string url = instanceUrl.Trim();
            if (!url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) && !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                url = "https://" + url;
            }
            url = url.TrimEnd('/');
            int api = url.IndexOf("/api/now", StringComparison.OrdinalIgnoreCase);
            if (api >= 0)
            {
                url = url.Substring(0, api);
            }
            return url + "/api/now/table/";
        }

        /// <summary>Sends one Table API request and returns its "result"; a non-success answer throws with ServiceNow's message.</summary>
        private async Task<JToken> SendAsync(HttpMethod method, string relativeUrl, JObject body)
        {
            HttpClient client = await GetHttpAsync();
            // tableApiBase always ends with "/", and relative URLs start without one.
            using (var request = new HttpRequestMessage(method, tableApiBase + relativeUrl))
            {
                if (body != null)
                {
                    request.Content = new StringContent(body.ToString(Formatting.None), Encoding.UTF8, "application/json");
                }
                using (HttpResponseMessage response = await client.SendAsync(request))
                {
                    // The body is read before the status check so that an error answer's text can
                    // go into the exception.
                    string text = response.Content == null ? string.Empty : await response.Content.ReadAsStringAsync();
                    if (!response.IsSuccessStatusCode)
                    {
                        string detail = text;
                        try
                        {
                            // An error body is {"error":{"message","detail"}}. A body that is not
                            // JSON, such as an empty one or an HTML page, throws JsonException,
                            // and the raw text is kept as the detail.
                            JToken error = JObject.Parse(text)["error"];
                            if (error != null)
                            {
                                detail = (string)error["message"] + (error["detail"] != null ? ": " + (string)error["detail"] : string.Empty);
                            }
                        }
                        catch (JsonException)
                        {
                        }
                        // Only the part before "?" goes into the message, so query values such as
                        // sys_id lists do not appear in it.
                        throw new HttpRequestException($"ServiceNow {method} {relativeUrl.Split('?')[0]} failed: {(int)response.StatusCode} {response.ReasonPhrase} {detail}".Trim());
                    }
                    // Null for an empty body. Otherwise "result" is returned: an object for one
                    // record, an array for a query.
                    return string.IsNullOrWhiteSpace(text) ? null : JObject.Parse(text)["result"];
                }
            }
        }

        /// <summary>Reads a record asked for with display values; a field that came back as {display_value, value} gives its display value.</summary>
        private static IncidentStatus ToStatus(JToken record)
        {
            if (record == null || record.Type != JTokenType.Object)
            {
                return null;
            }
            return new IncidentStatus
            {
                SysId = Field(record, "sys_id"),
                Number = Field(record, "number"),
                State = Field(record, "state"),
            };
        }

        private static string Field(JToken record, string name)
        {
            JToken value = record[name];
            if (value == null || value.Type == JTokenType.Null)
            {
                return null;
            }
            if (value.Type == JTokenType.Object)
            {
                // With sysparm_display_value=all, a field comes back as {display_value, value}.
                // The label is preferred and the raw value is the fallback.
                return (string)(value["display_value"] ?? value["value"]);
            }
            return (string)value;
        }

        public void Dispose()
        {
            // After Dispose, the next request builds a new client from the settings.
            http?.Dispose();
            http = null;
        }
    }
}
