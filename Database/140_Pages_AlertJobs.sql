-- 140_Pages_AlertJobs.sql: what the pages CreateAlert and EditAlert (SQL Server monitoring plans, JobType 8) call in the
-- repository database beyond the tables of 001_Tables.sql and 020_AlertEngine.sql.

-- vw_get_cust_details: the customers a monitored server can belong to (Cust_ID, CustName); CreateAlert.aspx.cs:114 fills
-- DropDownList_CustName from it (JobMaster.Cust_ID), as do AnalyseLongQueries, AnalyseWaits, AnalyzeDB_Drive_Storage,
-- AnalyzeServerPerformanceKPI, Audit_Report_Overall and Create_Srvr_Lvl_Audit_Job. ServersOfCustomer writes the table.
CREATE VIEW [dbo].[vw_get_cust_details]
AS
SELECT [Cust_ID], [Cust_Name] AS [CustName], [City], [Country], [CreateDate]
FROM [dbo].[Customer_Info_Holding_Server];
GO

-- usp_param_AgentJob: list parameters about SQL Agent jobs of an alert job; EditAlert.aspx.cs:1959 calls it with
-- @paramType = 'AGENT_JOB_NAME' and binds column AgentJobName to ListBoxExcldAlertForAgentJob (the names are matched
-- against AGENT_JOB_STATS.Parameter1). The names are those of the Agent job runs the alert engine has pulled for the job.
CREATE PROCEDURE [dbo].[usp_param_AgentJob]
    @paramType nvarchar(50),
    @JobID nvarchar(50)
AS
BEGIN
    SET NOCOUNT ON;
    IF @paramType = 'AGENT_JOB_NAME'
    BEGIN
        SELECT DISTINCT [Agent_Job_Name] AS [AgentJobName]
        FROM [dbo].[Alert_Agent_Job_History]
        WHERE [JobID] = @JobID AND [Agent_Job_Name] IS NOT NULL
        ORDER BY [Agent_Job_Name];
    END
END
GO
