-- 110_Pages_Backup.sql: what the backup job wizard (Default.aspx = _Default, Default_Edit) and Poc_Test call in the
-- repository that 001_Tables.sql and the other files do not hold.

-- v_Alert_Notification_Count: the number of alerts not yet dismissed per alert job (Alert_Session_Data_Found, which
-- DashBoard_Monitored_JobList dismisses by job). Poc_Test left-joins it on JobID and shows Notification_msg as cnt.
CREATE VIEW [dbo].[v_Alert_Notification_Count]
AS
SELECT [JobID], COUNT(*) AS [Notification_msg]
FROM [dbo].[Alert_Session_Data_Found]
WHERE ISNULL([Dismiss], 0) = 0
GROUP BY [JobID];
GO

-- usp_prepare_backup_cmd_wrapper: called by _Default (after the INSERT of BackupJobConfiguration) and Default_Edit
-- (after its UPDATE) with the job's JobID. It (re)writes one row per database of BackupJobConfiguration.DBName (a
-- comma-separated list) in Backup_DB_One_OR_MultiDB_ForBackup; 003 (JobType 1) runs each row's ShowPreparedSQL on the
-- monitored server (master) with ExecuteScalar and takes the one value it returns as the backup file name, which it
-- joins to fn_dir_format_for_backup_restore_path(StorageLocationPath). The target folders are the job's
-- Backup_MultiFile_Location rows (BackupMultiFilePopUp; several folders = a striped backup), or StorageLocationPath
-- when there are none; with folders, StorageLocationPath becomes the first folder (the wizard saves '', the editor
-- the path it read), so that 003
-- finds the file. Options come from the job's columns: BackupType FULL / DIFFERENTIAL / TRANSACTION LOG, Compression,
-- CopyOnly (not with DIFFERENTIAL), PerformChecksum, ContinueOnError, EncryptionEnabled with EncryptionAlgorithm and
-- EncryptionCertificate, VerifyBackup (RESTORE VERIFYONLY), StorageLocationID URL (TO URL, WITH CREDENTIAL =
-- credential_Url_store unless that names a shared-access-signature credential, i.e. a URL).
CREATE PROCEDURE [dbo].[usp_prepare_backup_cmd_wrapper]
    @JobID nvarchar(50)
AS
BEGIN
    SET NOCOUNT ON;

    DECLARE @DBNames nvarchar(max), @BackupType nvarchar(50), @Compression bit, @CopyOnly bit, @Checksum bit,
            @ContinueOnError bit, @Verify bit, @Encrypt bit, @Algorithm nvarchar(50), @Certificate nvarchar(256),
            @StorageID nvarchar(50), @StoragePath nvarchar(1000), @Credential nvarchar(256);

    SELECT TOP 1 @DBNames = ISNULL([DBName], ''), @BackupType = ISNULL([BackupType], 'FULL'),
           @Compression = ISNULL([Compression], 0), @CopyOnly = ISNULL([CopyOnly], 0), @Checksum = ISNULL([PerformChecksum], 0),
           @ContinueOnError = ISNULL([ContinueOnError], 0), @Verify = ISNULL([VerifyBackup], 0),
           @Encrypt = ISNULL([EncryptionEnabled], 0), @Algorithm = ISNULL([EncryptionAlgorithm], ''),
           @Certificate = ISNULL([EncryptionCertificate], ''), @StorageID = ISNULL([StorageLocationID], 'SERVER_DISK'),
           @StoragePath = ISNULL([StorageLocationPath], ''), @Credential = ISNULL([credential_Url_store], '')
    FROM [dbo].[BackupJobConfiguration]
    WHERE [JobID] = @JobID AND [IsDeleted] = 0
    ORDER BY [CreatedDateTime] DESC;

    DELETE FROM [dbo].[Backup_DB_One_OR_MultiDB_ForBackup] WHERE [JobID] = @JobID;

    IF @DBNames IS NULL
        RETURN;

    -- The target folders: one "DECLARE @pN = folder + @f" each and the TO list that names them.
    DECLARE @IsUrl bit = CASE WHEN @StorageID = 'URL' THEN 1 ELSE 0 END;
    DECLARE @Decl nvarchar(max) = '', @To nvarchar(max) = '', @First nvarchar(1000) = NULL, @Folder nvarchar(1000);
    DECLARE @LocID int = 0, @N int = 0;

    WHILE 1 = 1
    BEGIN
        SET @Folder = NULL;
        SELECT TOP 1 @LocID = [LocPK_ID], @Folder = LTRIM(RTRIM(ISNULL([Storage Location], '')))
        FROM [dbo].[Backup_MultiFile_Location]
        WHERE [JobID] = @JobID AND [LocPK_ID] > @LocID
        ORDER BY [LocPK_ID];
        IF @Folder IS NULL
            BREAK;
        IF @Folder <> ''
        BEGIN
            IF @First IS NULL
                SET @First = @Folder;
            SET @N = @N + 1;
            IF @IsUrl = 1
                SET @Folder = CASE WHEN RIGHT(@Folder, 1) = '/' THEN @Folder ELSE @Folder + '/' END;
            ELSE
                SET @Folder = [dbo].[fn_dir_format_for_backup_restore_path](@Folder);
            SET @Decl = @Decl + 'DECLARE @p' + CAST(@N AS nvarchar(10)) + ' nvarchar(1000) = N''' + REPLACE(@Folder, '''', '''''') + ''' + @f; ';
            SET @To = @To + CASE WHEN @N > 1 THEN ', ' ELSE '' END + CASE WHEN @IsUrl = 1 THEN 'URL' ELSE 'DISK' END + ' = @p' + CAST(@N AS nvarchar(10));
        END
    END

    IF @N = 0
    BEGIN
        SET @Folder = CASE WHEN @IsUrl = 1 THEN CASE WHEN @StoragePath = '' OR RIGHT(@StoragePath, 1) = '/' THEN @StoragePath ELSE @StoragePath + '/' END
                           ELSE [dbo].[fn_dir_format_for_backup_restore_path](@StoragePath) END;
        SET @Decl = 'DECLARE @p1 nvarchar(1000) = N''' + REPLACE(@Folder, '''', '''''') + ''' + @f; ';
        SET @To = CASE WHEN @IsUrl = 1 THEN 'URL' ELSE 'DISK' END + ' = @p1';
    END
    ELSE
        UPDATE [dbo].[BackupJobConfiguration] SET [StorageLocationPath] = @First WHERE [JobID] = @JobID;

    -- The WITH options, the same for every database of the job.
    DECLARE @Ext nvarchar(10) = CASE @BackupType WHEN 'DIFFERENTIAL' THEN '.dif' WHEN 'TRANSACTION LOG' THEN '.trn' ELSE '.bak' END;
    DECLARE @With nvarchar(max) = 'INIT, SKIP' + CASE WHEN @IsUrl = 1 THEN '' ELSE ', NOREWIND, NOUNLOAD' END;
    IF @BackupType = 'DIFFERENTIAL'
        SET @With = 'DIFFERENTIAL, ' + @With;
    IF @CopyOnly = 1 AND @BackupType <> 'DIFFERENTIAL'
        SET @With = @With + ', COPY_ONLY';
    IF @Compression = 1
        SET @With = @With + ', COMPRESSION';
    IF @Checksum = 1
        SET @With = @With + ', CHECKSUM';
    IF @ContinueOnError = 1
        SET @With = @With + ', CONTINUE_AFTER_ERROR';
    IF @Encrypt = 1 AND LEN(@Algorithm) > 1 AND LEN(@Certificate) > 0
        SET @With = @With + ', ENCRYPTION (ALGORITHM = ' + @Algorithm + ', SERVER CERTIFICATE = [' + REPLACE(@Certificate, ']', ']]') + '])';
    -- A credential named after the container URL (shared access signature) is found by SQL Server itself.
    IF @IsUrl = 1 AND @Credential LIKE 'http%'
        SET @Credential = '';
    IF @IsUrl = 1 AND @Credential <> ''
        SET @With = @With + ', CREDENTIAL = N''' + REPLACE(@Credential, '''', '''''') + '''';

    -- One row per database of the comma-separated list.
    DECLARE @Rest nvarchar(max) = @DBNames + ',', @Pos int, @DB nvarchar(256), @Sql nvarchar(max);
    SET @Pos = CHARINDEX(',', @Rest);
    WHILE @Pos > 0
    BEGIN
        SET @DB = LTRIM(RTRIM(SUBSTRING(@Rest, 1, @Pos - 1)));
        SET @Rest = SUBSTRING(@Rest, @Pos + 1, LEN(@Rest));
        IF @DB <> ''
        BEGIN
            SET @Sql = 'DECLARE @f nvarchar(400) = N''' + REPLACE(@DB, '''', '''''') + '_'' + REPLACE(REPLACE(REPLACE(CONVERT(varchar(19), GETDATE(), 126), ''-'', ''''), '':'', ''''), ''T'', ''_'') + N''' + @Ext + '''; '
                     + @Decl
                     + CASE WHEN @BackupType = 'TRANSACTION LOG' THEN 'BACKUP LOG [' ELSE 'BACKUP DATABASE [' END + REPLACE(@DB, ']', ']]') + '] TO ' + @To
                     + ' WITH ' + @With + ', NAME = N''' + REPLACE(@DB, '''', '''''') + '-' + @BackupType + ' Backup''; '
                     + CASE WHEN @Verify = 1 THEN 'RESTORE VERIFYONLY FROM ' + @To + CASE WHEN @IsUrl = 1 AND @Credential <> '' THEN ' WITH CREDENTIAL = N''' + REPLACE(@Credential, '''', '''''') + '''' ELSE '' END + '; ' ELSE '' END
                     + 'SELECT @f;';
            INSERT INTO [dbo].[Backup_DB_One_OR_MultiDB_ForBackup] ([JobID], [DBName], [ShowPreparedSQL]) VALUES (@JobID, @DB, @Sql);
        END
        SET @Pos = CHARINDEX(',', @Rest);
    END
END
GO
