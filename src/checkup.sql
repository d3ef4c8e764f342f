-- check-up v1.0
-- Read-only health check-up of a SQL Server instance (2016 and later), run by CheckupRunner as one
-- batch. It returns six result sets, in the order of PayloadBuilder.SetNames: server, findings,
-- databases, disks, slowQueries, fragmentation. It changes no database: what it gathers goes into
-- temp tables of its own session, and the findings are derived from the other sets.
SET NOCOUNT ON;

-- The DMVs behind disks, slow queries, fragmentation and the start time need VIEW SERVER STATE;
-- without it those sections keep their columns with no rows, and a NOT_RUN finding says so.
DECLARE @hasServerState bit =
    CASE WHEN HAS_PERMS_BY_NAME(NULL, NULL, N'VIEW SERVER STATE') = 1 THEN 1 ELSE 0 END;
DECLARE @startTime datetime = NULL;
IF @hasServerState = 1
    SELECT @startTime = sqlserver_start_time FROM sys.dm_os_sys_info;

CREATE TABLE #databases (
    DbId int NOT NULL,
    VeritabaniAdi sysname NOT NULL,
    Durum nvarchar(60) NULL,
    KurtarmaModeli nvarchar(60) NULL,
    UyumlulukSeviyesi tinyint NULL,
    BoyutMB decimal(18, 2) NULL,
    SonTamYedek datetime NULL,
    AutoShrink bit NOT NULL,
    PageVerify nvarchar(60) NULL);

INSERT INTO #databases
    (DbId, VeritabaniAdi, Durum, KurtarmaModeli, UyumlulukSeviyesi, BoyutMB, SonTamYedek, AutoShrink, PageVerify)
SELECT d.database_id, d.name, d.state_desc, d.recovery_model_desc, d.compatibility_level,
       (SELECT SUM(CAST(mf.size AS bigint)) * 8 / 1024.0 FROM sys.master_files AS mf WHERE mf.database_id = d.database_id),
       (SELECT MAX(b.backup_finish_date) FROM msdb.dbo.backupset AS b WHERE b.database_name = d.name AND b.type = 'D'),
       d.is_auto_shrink_on, d.page_verify_option_desc
FROM sys.databases AS d;

CREATE TABLE #disks (
    Surucu nvarchar(256) NOT NULL,
    ToplamGB decimal(18, 2) NOT NULL,
    BosGB decimal(18, 2) NOT NULL);

IF @hasServerState = 1
    INSERT INTO #disks (Surucu, ToplamGB, BosGB)
    SELECT vs.volume_mount_point, MAX(vs.total_bytes) / 1073741824.0, MAX(vs.available_bytes) / 1073741824.0
    FROM sys.master_files AS mf
    CROSS APPLY sys.dm_os_volume_stats(mf.database_id, mf.file_id) AS vs
    GROUP BY vs.volume_mount_point;

CREATE TABLE #slowQueries (
    VeritabaniAdi sysname NULL,
    Sorgu nvarchar(max) NULL,
    CalismaSayisi bigint NOT NULL,
    OrtalamaSureMs decimal(18, 2) NOT NULL,
    ToplamCpuMs decimal(18, 2) NOT NULL,
    SonCalisma datetime NULL);

-- The DMV's times are in microseconds.
IF @hasServerState = 1
    INSERT INTO #slowQueries (VeritabaniAdi, Sorgu, CalismaSayisi, OrtalamaSureMs, ToplamCpuMs, SonCalisma)
    SELECT TOP (10)
           DB_NAME(st.dbid),
           SUBSTRING(st.text, qs.statement_start_offset / 2 + 1,
               (CASE qs.statement_end_offset WHEN -1 THEN DATALENGTH(st.text) ELSE qs.statement_end_offset END
                - qs.statement_start_offset) / 2 + 1),
           qs.execution_count,
           qs.total_elapsed_time / 1000.0 / qs.execution_count,
           qs.total_worker_time / 1000.0,
           qs.last_execution_time
    FROM sys.dm_exec_query_stats AS qs
    CROSS APPLY sys.dm_exec_sql_text(qs.sql_handle) AS st
    ORDER BY qs.total_elapsed_time / qs.execution_count DESC;

CREATE TABLE #fragmentation (
    VeritabaniAdi sysname NOT NULL,
    TabloAdi nvarchar(260) NOT NULL,
    IndeksAdi sysname NULL,
    ParcalanmaYuzde decimal(5, 2) NOT NULL,
    SayfaSayisi bigint NOT NULL);

IF @hasServerState = 1
BEGIN
    DECLARE @db sysname, @dbId int, @sql nvarchar(max);
    DECLARE userDatabases CURSOR LOCAL FAST_FORWARD FOR
        SELECT DbId, VeritabaniAdi FROM #databases
        WHERE DbId > 4 AND Durum = N'ONLINE' AND HAS_DBACCESS(VeritabaniAdi) = 1
        ORDER BY VeritabaniAdi;
    OPEN userDatabases;
    FETCH NEXT FROM userDatabases INTO @dbId, @db;
    WHILE @@FETCH_STATUS = 0
    BEGIN
        -- The catalog views are named through the database; every value is a parameter.
        SET @sql = N'SELECT @db, s.name + N''.'' + o.name, i.name, ps.avg_fragmentation_in_percent, ps.page_count
FROM sys.dm_db_index_physical_stats(@dbId, NULL, NULL, NULL, N''LIMITED'') AS ps
JOIN ' + QUOTENAME(@db) + N'.sys.indexes AS i ON i.object_id = ps.object_id AND i.index_id = ps.index_id
JOIN ' + QUOTENAME(@db) + N'.sys.objects AS o ON o.object_id = ps.object_id
JOIN ' + QUOTENAME(@db) + N'.sys.schemas AS s ON s.schema_id = o.schema_id
WHERE ps.index_id > 0 AND ps.alloc_unit_type_desc = N''IN_ROW_DATA'' AND o.is_ms_shipped = 0
  AND ps.page_count >= @minPages AND ps.avg_fragmentation_in_percent >= @minPct;';
        INSERT INTO #fragmentation (VeritabaniAdi, TabloAdi, IndeksAdi, ParcalanmaYuzde, SayfaSayisi)
        EXEC sys.sp_executesql @sql,
            N'@db sysname, @dbId int, @minPages bigint, @minPct float',
            @db = @db, @dbId = @dbId, @minPages = 1000, @minPct = 30;
        FETCH NEXT FROM userDatabases INTO @dbId, @db;
    END;
    CLOSE userDatabases;
    DEALLOCATE userDatabases;
END;

-- Oncelik: 1 red, 2 yellow, 9 a check that was not run. Param is the finding's values as JSON.
CREATE TABLE #findings (
    Oncelik int NOT NULL,
    Kod varchar(40) NOT NULL,
    Param nvarchar(max) NULL);

INSERT INTO #findings (Oncelik, Kod, Param)
SELECT 1, 'BACKUP_FULL_OLD',
       (SELECT d.VeritabaniAdi AS db, DATEDIFF(day, d.SonTamYedek, GETDATE()) AS days
        FOR JSON PATH, WITHOUT_ARRAY_WRAPPER, INCLUDE_NULL_VALUES)
FROM #databases AS d
WHERE d.DbId > 4 AND d.Durum = N'ONLINE'
  AND (d.SonTamYedek IS NULL OR d.SonTamYedek < DATEADD(day, -7, GETDATE()));

INSERT INTO #findings (Oncelik, Kod, Param)
SELECT 1, 'DISK_LOW',
       (SELECT k.Surucu AS volume, CAST(k.BosGB * 100 / k.ToplamGB AS decimal(5, 2)) AS freePct
        FOR JSON PATH, WITHOUT_ARRAY_WRAPPER)
FROM #disks AS k
WHERE k.ToplamGB > 0 AND k.BosGB * 100 / k.ToplamGB < 10;

INSERT INTO #findings (Oncelik, Kod, Param)
SELECT 2, 'AUTO_SHRINK', (SELECT d.VeritabaniAdi AS db FOR JSON PATH, WITHOUT_ARRAY_WRAPPER)
FROM #databases AS d
WHERE d.AutoShrink = 1;

INSERT INTO #findings (Oncelik, Kod, Param)
SELECT 2, 'PAGE_VERIFY',
       (SELECT d.VeritabaniAdi AS db, d.PageVerify AS [option] FOR JSON PATH, WITHOUT_ARRAY_WRAPPER)
FROM #databases AS d
WHERE d.PageVerify <> N'CHECKSUM';

INSERT INTO #findings (Oncelik, Kod, Param)
SELECT 2, 'INDEX_FRAG',
       (SELECT f.VeritabaniAdi AS db, f.TabloAdi AS [table], f.IndeksAdi AS [index], f.ParcalanmaYuzde AS pct
        FOR JSON PATH, WITHOUT_ARRAY_WRAPPER)
FROM #fragmentation AS f;

INSERT INTO #findings (Oncelik, Kod, Param)
SELECT 9, 'NOT_RUN', (SELECT v.name AS [check] FOR JSON PATH, WITHOUT_ARRAY_WRAPPER)
FROM (VALUES (N'disks'), (N'slowQueries'), (N'fragmentation')) AS v(name)
WHERE @hasServerState = 0;

-- The six result sets.
SELECT @@SERVERNAME AS SunucuAdi,
       N'SQL Server ' + CASE CAST(SERVERPROPERTY('ProductMajorVersion') AS nvarchar(10))
           WHEN N'13' THEN N'2016' WHEN N'14' THEN N'2017' WHEN N'15' THEN N'2019'
           WHEN N'16' THEN N'2022' WHEN N'17' THEN N'2025'
           ELSE CAST(SERVERPROPERTY('ProductMajorVersion') AS nvarchar(10)) END AS SurumAdi,
       CAST(SERVERPROPERTY('ProductVersion') AS nvarchar(128)) AS Surum,
       CAST(SERVERPROPERTY('Edition') AS nvarchar(128)) AS Edisyon,
       @startTime AS BaslangicZamani;

SELECT Oncelik, Kod, Param FROM #findings ORDER BY Oncelik, Kod;

SELECT VeritabaniAdi, Durum, KurtarmaModeli, UyumlulukSeviyesi, BoyutMB, SonTamYedek
FROM #databases ORDER BY VeritabaniAdi;

SELECT Surucu, ToplamGB, BosGB FROM #disks ORDER BY Surucu;

SELECT VeritabaniAdi, Sorgu, CalismaSayisi, OrtalamaSureMs, ToplamCpuMs, SonCalisma
FROM #slowQueries ORDER BY OrtalamaSureMs DESC;

SELECT VeritabaniAdi, TabloAdi, IndeksAdi, ParcalanmaYuzde, SayfaSayisi
FROM #fragmentation ORDER BY ParcalanmaYuzde DESC;

DROP TABLE #findings, #fragmentation, #slowQueries, #disks, #databases;
