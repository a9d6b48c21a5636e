/*
 * Stores and reads the hub's SQLite data through Dapper. That data covers backup reports and their
 * clients, the job lists machines send, storage measurements and labels, machine keys and blocks,
 * notification recipients with a queue of outgoing messages, failure-alert marks, rejected report
 * files and license seats. Every method that reaches the database opens its own connection through
 * HubDatabase and disposes it; GetSilenceRowsAsync and TouchClientAsync run on the connection they
 * are handed. Times are written as fixed-width UTC text by Text, so SQL compares and sorts them as
 * strings. Reports from SaveReportAsync and job lists from SaveMachineJobsAsync feed the client,
 * job, calendar and silence queries, which filter reports through the ExistingJob, ActiveJob and
 * NoActiveJobs fragments.
 */
using System.Data;
using System.Globalization;
using System.Text.Json;
using BackupManager.Core.Model;
using BackupManager.Core.Naming;
using BackupManager.Hub.Notifications;
using Dapper;
using Microsoft.Data.Sqlite;
using BackupManager.Hub.Web;

namespace BackupManager.Hub.Data;

/// <summary>
/// Чтение и запись базы хаба.
///
/// Все даты — в UTC и в машиночитаемом формате (ISO 8601): так сортировка и выборки по
/// диапазонам работают корректно, какой бы часовой пояс ни был у компьютера хаба.
/// Каждое число и каждый текст проходят через параметры Dapper — никакой подстановки
/// значений в SQL-строку.
/// </summary>
public sealed class HubRepository(HubDatabase database, TimeProvider timeProvider)
{
    // Коды статусов — как в перечислении BackupStatus клиентской части.
    private static readonly int[] BadStatuses =
    [
        (int)BackupStatus.Failed,
        (int)BackupStatus.Interrupted,
    ];

    /// <summary>
    /// Length limits for text typed in by hand. SetMachineAliasAsync checks an alias against the
    /// first. SetStorageLabelAsync checks the trimmed name and note against the other two. Being
    /// public constants, the same values are reachable outside this class.
    /// </summary>
    public const int MachineAliasMaxLength = 60;
    public const int StorageNameMaxLength = 60;
    public const int StorageNoteMaxLength = 300;

    /// <summary>
    /// SQL fragment evaluated against a clients row aliased c. It is true only when the client has
    /// sent at least one machine job list, none of its listed jobs is enabled, and every machine it
    /// has reports from also has a list. A single machine that never sent a list keeps it false,
    /// since nothing is known about that machine's jobs. IS stands in for = so a NULL client_key
    /// still matches. It is spliced into GetClientsAsync and GetSilenceRowsAsync, where a true
    /// value keeps a client from being counted as silent.
    /// </summary>
    private const string NoActiveJobs = """
        (EXISTS (SELECT 1 FROM machine_job_lists l WHERE l.client_key IS c.client_key)
         AND NOT EXISTS (SELECT 1 FROM machine_jobs j WHERE j.client_key IS c.client_key AND j.enabled = 1)
         AND NOT EXISTS (SELECT 1 FROM reports r WHERE r.client_key IS c.client_key
                           AND NOT EXISTS (SELECT 1 FROM machine_job_lists l2
                                            WHERE l2.client_key IS r.client_key AND l2.machine_key = UPPER(r.machine_name))))
        """;

    /// <summary>
    /// Removes a report and, only when a row was actually removed, records its id in
    /// deleted_reports with the given time, so SaveReportAsync refuses the same id if it arrives
    /// again. Both steps share one transaction. The commit runs on both paths; when the id was
    /// unknown it writes nothing and the method returns false.
    /// </summary>
    public async Task<bool> DeleteReportAsync(string reportId, DateTimeOffset now, CancellationToken cancellationToken)
    {
        using var connection = await database.OpenAsync(cancellationToken);
        using var transaction = connection.BeginTransaction();

        var deleted = await connection.ExecuteAsync(
            "DELETE FROM reports WHERE report_id = @Id;",
            new { Id = reportId }, transaction);

        if (deleted > 0)
        {
            await connection.ExecuteAsync(
                "INSERT OR REPLACE INTO deleted_reports (report_id, deleted_at_utc) VALUES (@Id, @At);",
                new { Id = reportId, At = Text(now) }, transaction);
        }

        transaction.Commit();
        return deleted > 0;
    }

    /// <summary>
    /// Добавляет отчёт в базу. Возвращает false, если такой отчёт уже есть или был удалён.
    /// </summary>
    public async Task<bool> SaveReportAsync(BackupReport report, CancellationToken cancellationToken)
    {
        using var connection = await database.OpenAsync(cancellationToken);

        // Отчёт, который уже лежит в базе или был удалён, повторно не принимается.
        var known = await connection.ExecuteScalarAsync<long>(
            "SELECT (SELECT COUNT(1) FROM reports WHERE report_id = @ReportId) + "
            + "(SELECT COUNT(1) FROM deleted_reports WHERE report_id = @ReportId);",
            new { ReportId = report.ReportId.ToString("D") });
        // The sum of both counts is positive for a duplicate upload and for a report deleted on
        // the hub alike, and the false result does not say which. The id goes in the D form,
        // lower-case with hyphens, the same form the insert writes, so both lookups compare like
        // with like.
        if (known > 0)
        {
            return false;
        }

        // ReceivedAtUtc is the hub's clock while CreatedAtUtc is the client's. client_key comes
        // from KeyFor, so reports without a client name fall under a key built from the machine
        // name. Nullable enums become NULL rather than 0. The expected interval is cut to whole
        // minutes, so 90.9 minutes is stored as 90. Warnings are stored as one JSON string.
        var inserted = await connection.ExecuteAsync("""
            INSERT INTO reports (
                report_id, received_at_utc, created_at_utc, kind, client_name, client_key, machine_name, app_version,
                job_id, job_name, run_id, started_at_utc, completed_at_utc, status, backup_type,
                file_count, total_bytes, archive_size_bytes, archive_file_name, remote_path,
                backups_kept, stored_bytes, expected_interval_minutes, attempts_made,
                error_category, error_message, technical_details,
                warnings_json, storage_host)
            VALUES (
                @ReportId, @ReceivedAtUtc, @CreatedAtUtc, @Kind, @ClientName, @ClientKey, @MachineName, @AppVersion,
                @JobId, @JobName, @RunId, @StartedAtUtc, @CompletedAtUtc, @Status, @BackupType,
                @FileCount, @TotalBytes, @ArchiveSizeBytes, @ArchiveFileName, @RemotePath,
                @BackupsKept, @StoredBytes, @ExpectedIntervalMinutes, @AttemptsMade,
                @ErrorCategory, @ErrorMessage, @TechnicalDetails,
                @WarningsJson, @StorageHost);
            """,
            new
            {
                ReportId = report.ReportId.ToString("D"),
                ReceivedAtUtc = Text(timeProvider.GetUtcNow()),
                CreatedAtUtc = Text(report.CreatedAtUtc),
                Kind = (int)report.Kind,
                report.ClientName,
                ClientKey = KeyFor(report.ClientName, report.MachineName),
                report.MachineName,
                report.AppVersion,
                JobId = report.JobId?.ToString("D"),
                report.JobName,
                RunId = report.RunId?.ToString("D"),
                StartedAtUtc = Text(report.StartedAtUtc),
                CompletedAtUtc = Text(report.CompletedAtUtc),
                Status = report.Status is null ? (int?)null : (int)report.Status,
                BackupType = report.BackupType is null ? (int?)null : (int)report.BackupType,
                report.FileCount,
                report.TotalBytes,
                report.ArchiveSizeBytes,
                report.ArchiveFileName,
                report.RemotePath,
                report.BackupsKept,
                report.StoredBytes,
                ExpectedIntervalMinutes = (long)report.ExpectedInterval.TotalMinutes,
                report.AttemptsMade,
                ErrorCategory = report.ErrorCategory is null ? (int?)null : (int)report.ErrorCategory,
                report.ErrorMessage,
                report.TechnicalDetails,
                WarningsJson = JsonSerializer.Serialize(report.Warnings),
                report.StorageHost,
            });

        // Only after a row went in does TouchClientAsync create the client row or advance its last
        // report time; a refused report leaves the clients table untouched.
        if (inserted == 0)
        {
            return false;
        }

        await TouchClientAsync(connection, report, cancellationToken);
        return true;
    }

    /// <summary>Последние события по всем клиентам.</summary>
    public async Task<IReadOnlyList<ReportRow>> GetRecentReportsAsync(int limit, CancellationToken cancellationToken)
    {
        using var connection = await database.OpenAsync(cancellationToken);

        // Newest first by the client's created time, across every client and report kind, capped
        // at limit rows. The time comes back as stored text in CreatedAtUtcText and the warnings
        // as their raw JSON.
        var rows = await connection.QueryAsync<ReportRow>("""
            SELECT report_id AS ReportId, created_at_utc AS CreatedAtUtcText, kind AS Kind, client_name AS ClientName,
                   machine_name AS MachineName, job_name AS JobName, status AS Status,
                   backup_type AS BackupType, file_count AS FileCount, archive_size_bytes AS ArchiveSizeBytes,
                   error_message AS ErrorMessage, warnings_json AS WarningsJson
            FROM reports
            ORDER BY created_at_utc DESC
            LIMIT @Limit;
            """, new { Limit = limit });

        return [.. rows];
    }

    /// <summary>
    /// Отчёты за период — для календаря на карточке клиента, — и последний отчёт любого
    /// возраста по каждому компьютеру.
    /// </summary>
    public async Task<IReadOnlyList<CalendarReport>> GetCalendarReportsAsync(DateTimeOffset sinceUtc, CancellationToken cancellationToken)
    {
        // The CTE unions two sets. The first is every non-restore report since sinceUtc. The
        // second is the newest non-restore report of any age for each client key and machine name
        // compared upper-cased, so a machine that went quiet before the window still shows its
        // last state. UNION drops a report that lands in both sets. NULL client keys are folded to
        // '' for grouping, and two reports sharing the newest time are both kept. The shown name
        // prefers the clients row, then the report's client name, then the machine name, and rows
        // come back oldest first.
        using var connection = await database.OpenAsync(cancellationToken);

        // Отчёты о восстановлении календарю не нужны: это единичная операция, а не ход
        // резервного копирования.
        var rows = await connection.QueryAsync<CalendarRow>("""
            WITH picked AS (
                SELECT r.* FROM reports r WHERE r.created_at_utc >= @Since AND r.kind <> @Restore
                UNION
                SELECT r.* FROM reports r
                 WHERE r.kind <> @Restore
                   AND r.created_at_utc = (SELECT MAX(r2.created_at_utc) FROM reports r2
                                            WHERE COALESCE(r2.client_key, '') = COALESCE(r.client_key, '')
                                              AND UPPER(r2.machine_name) = UPPER(r.machine_name)
                                              AND r2.kind <> @Restore))
            SELECT p.report_id AS ReportId, COALESCE(p.client_key, '') AS ClientKey,
                   COALESCE(c.client_name, p.client_name, p.machine_name) AS ClientName,
                   p.machine_name AS MachineName, p.created_at_utc AS CreatedAtUtcText, p.kind AS Kind, p.status AS Status,
                   p.job_name AS JobName, p.error_message AS ErrorMessage, p.archive_size_bytes AS ArchiveSizeBytes,
                   p.expected_interval_minutes AS ExpectedIntervalMinutes, p.job_id AS JobId
            FROM picked p
            LEFT JOIN clients c ON c.client_key = p.client_key
            ORDER BY p.created_at_utc;
            """, new { Since = Text(sinceUtc), Restore = (int)ReportKind.Restore });

        // Unparseable times become DateTimeOffset.MinValue through ParseOrDefault; kind and status
        // codes are cast straight back to their enums, with a NULL status staying null.
        return rows.Select(r => new CalendarReport
        {
            ReportId = r.ReportId,
            ClientKey = r.ClientKey,
            ClientName = r.ClientName,
            MachineName = r.MachineName,
            CreatedAtUtc = ParseOrDefault(r.CreatedAtUtcText),
            Kind = (ReportKind)r.Kind,
            Status = r.Status is null ? null : (BackupStatus)r.Status,
            JobName = r.JobName,
            ErrorMessage = r.ErrorMessage,
            ArchiveSizeBytes = r.ArchiveSizeBytes,
            ExpectedIntervalMinutes = r.ExpectedIntervalMinutes,
            JobId = r.JobId,
        }).ToList();
    }

    /// <summary>
    /// Задания клиента по последнему отчёту о каждом: запуск, статус, объём, срок хранения.
    /// Задания, которых нет в последнем присланном списке компьютера, не показываются.
    /// </summary>
    public async Task<IReadOnlyList<MachineJobRow>> GetMachineJobsAsync(string clientKey, CancellationToken cancellationToken)
    {
        // clientKey is compared with COALESCE(client_key, ''), so an empty key selects reports
        // stored without a client key. Machine names match case-insensitively through UPPER, and
        // job names match exactly.
        using var connection = await database.OpenAsync(cancellationToken);

        // For each machine and job name, the row kept is the backup run whose created time equals
        // the newest one for that pair, and a tie in time gives several rows. ExistingJob drops
        // jobs missing from the machine's latest list. Disabled is true when the list holds the
        // job with enabled = 0. RunCount counts every backup run with that job name on that
        // machine, however old.
        var rows = await connection.QueryAsync<MachineJobRow>($"""
            SELECT r.machine_name AS MachineName, r.job_name AS JobName, r.report_id AS LastReportId,
                   EXISTS (SELECT 1 FROM machine_jobs j WHERE j.client_key IS r.client_key AND j.machine_key = UPPER(r.machine_name)
                             AND j.job_id = LOWER(r.job_id) AND j.enabled = 0) AS Disabled,
                   r.created_at_utc AS LastRunUtcText, r.status AS LastStatus, r.error_message AS LastError,
                   r.stored_bytes AS StoredBytes, r.backups_kept AS BackupsKept, r.expected_interval_minutes AS ExpectedIntervalMinutes,
                   (SELECT COUNT(*) FROM reports x
                     WHERE COALESCE(x.client_key, '') = @ClientKey AND UPPER(x.machine_name) = UPPER(r.machine_name)
                       AND x.job_name = r.job_name AND x.kind = @BackupRun) AS RunCount
            FROM reports r
            WHERE COALESCE(r.client_key, '') = @ClientKey AND r.kind = @BackupRun AND r.job_name IS NOT NULL
              AND {ExistingJob("r")}
              AND r.created_at_utc = (SELECT MAX(y.created_at_utc) FROM reports y
                                       WHERE COALESCE(y.client_key, '') = @ClientKey AND UPPER(y.machine_name) = UPPER(r.machine_name)
                                         AND y.job_name = r.job_name AND y.kind = @BackupRun)
            ORDER BY r.machine_name, r.job_name;
            """, new { ClientKey = clientKey, BackupRun = (int)ReportKind.BackupRun });

        return [.. rows];
    }

    /// <summary>
    /// Finds the clients rows whose names ClientKey.Same pairs with clientName by scanning every
    /// row in memory. In one transaction it deletes them together with their reports, aliases, job
    /// lists, jobs and failure alerts. It returns null when nothing matched; the transaction is
    /// then disposed uncommitted, having written nothing. Otherwise it returns the number of
    /// reports deleted, which may be 0.
    /// </summary>
    public async Task<int?> DeleteClientAsync(string clientName, CancellationToken cancellationToken)
    {
        using var connection = await database.OpenAsync(cancellationToken);
        using var transaction = connection.BeginTransaction();

        var matches = (await connection.QueryAsync<(string Key, string Name, long Blocked)>(
                "SELECT client_key, client_name, blocked FROM clients;", null, transaction))
            .Where(c => ClientKey.Same(c.Name, clientName))
            .ToList();
        if (matches.Count == 0)
        {
            return null;
        }

        // A blocked match stops the whole call with an exception before any row is deleted, and
        // the message names the first match.
        if (matches.Any(c => c.Blocked != 0))
        {
            throw new InvalidOperationException(
                $"Клиент «{matches[0].Name}» отключён. Сначала разрешите ему копии, потом удаляйте: иначе удаление сняло бы запрет, и его программы снова начали бы делать копии.");
        }

        // Dapper expands the key list into an IN list. The clients rows are deleted last, after
        // every table that refers to them by key.
        var keys = matches.Select(c => c.Key).ToList();
        var deleted = await connection.ExecuteAsync("DELETE FROM reports WHERE client_key IN @Keys;", new { Keys = keys }, transaction);
        await connection.ExecuteAsync("DELETE FROM machine_aliases WHERE client_key IN @Keys;", new { Keys = keys }, transaction);
        await connection.ExecuteAsync("DELETE FROM machine_jobs WHERE client_key IN @Keys;", new { Keys = keys }, transaction);
        await connection.ExecuteAsync("DELETE FROM machine_job_lists WHERE client_key IN @Keys;", new { Keys = keys }, transaction);
        await connection.ExecuteAsync("DELETE FROM failure_alerts WHERE client_key IN @Keys;", new { Keys = keys }, transaction);
        await connection.ExecuteAsync("DELETE FROM clients WHERE client_key IN @Keys;", new { Keys = keys }, transaction);

        transaction.Commit();
        return deleted;
    }

    /// <summary>
    /// Keyed by client key and machine name, with the machine name upper-cased as
    /// SetMachineAliasAsync stores it, so lookups must upper-case it too. The tuple key compares
    /// its strings case-sensitively.
    /// </summary>
    public async Task<IReadOnlyDictionary<(string, string), string>> GetMachineAliasesAsync(CancellationToken cancellationToken)
    {
        using var connection = await database.OpenAsync(cancellationToken);

        var rows = await connection.QueryAsync<(string ClientKey, string MachineName, string Alias)>(
            "SELECT client_key, machine_name, alias FROM machine_aliases;");

        return rows.ToDictionary(r => (r.ClientKey, r.MachineName), r => r.Alias);
    }

    /// <summary>
    /// All checks run before a connection is opened. The machine name is trimmed and upper-cased
    /// invariantly for the key, and the alias is trimmed. An empty machine name, an alias longer
    /// than MachineAliasMaxLength, or an alias holding any control character throws
    /// ArgumentException.
    /// </summary>
    public async Task SetMachineAliasAsync(string clientKey, string machineName, string? alias, CancellationToken cancellationToken)
    {
        var name = machineName.Trim().ToUpperInvariant();
        var value = alias?.Trim();
        if (name.Length == 0)
        {
            throw new ArgumentException("Имя компьютера в Windows пустое — переименовывать нечего.", nameof(machineName));
        }

        if (value is not null && value.Length > MachineAliasMaxLength)
        {
            throw new ArgumentException($"Имя «{value}» длиннее {MachineAliasMaxLength} знаков — сократите.", nameof(alias));
        }

        if (value is not null && value.Any(char.IsControl))
        {
            throw new ArgumentException("В имени компьютера не должно быть переводов строки и служебных знаков.", nameof(alias));
        }

        using var connection = await database.OpenAsync(cancellationToken);

        // A null or empty alias, or one equal to the machine's own name ignoring case, deletes the
        // alias row instead of storing it. For machine pc-07 the alias PC-07 deletes. A
        // whitespace-only alias also lands here, because trimming left it empty.
        if (string.IsNullOrEmpty(value) || string.Equals(value, machineName.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            await connection.ExecuteAsync(
                "DELETE FROM machine_aliases WHERE client_key = @ClientKey AND machine_name = @Name;",
                new { ClientKey = clientKey, Name = name });
            return;
        }

        // Upsert on client key and machine name: a new alias for the same machine replaces the old
        // one and refreshes updated_at_utc.
        await connection.ExecuteAsync("""
            INSERT INTO machine_aliases (client_key, machine_name, alias, updated_at_utc)
            VALUES (@ClientKey, @Name, @Alias, @At)
            ON CONFLICT(client_key, machine_name) DO UPDATE SET alias = excluded.alias, updated_at_utc = excluded.updated_at_utc;
            """, new { ClientKey = clientKey, Name = name, Alias = value, At = Text(timeProvider.GetUtcNow()) });
    }

    /// <summary>
    /// Favourite client keys as an ordinal set, so membership tests are case-sensitive.
    /// </summary>
    public async Task<IReadOnlySet<string>> GetFavoriteClientsAsync(CancellationToken cancellationToken)
    {
        using var connection = await database.OpenAsync(cancellationToken);

        var keys = await connection.QueryAsync<string>("SELECT client_key FROM favorite_clients;");
        return keys.ToHashSet(StringComparer.Ordinal);
    }

    /// <summary>
    /// Marking twice keeps the first added_at_utc because of DO NOTHING. Unmarking a key that was
    /// never marked changes nothing. The At parameter is passed in both branches, but only the
    /// insert reads it.
    /// </summary>
    public async Task SetFavoriteClientAsync(string clientKey, bool favorite, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(clientKey))
        {
            throw new ArgumentException("Ключ клиента пустой — отметить в избранном некого.", nameof(clientKey));
        }

        using var connection = await database.OpenAsync(cancellationToken);

        await connection.ExecuteAsync(
            favorite
                ? "INSERT INTO favorite_clients (client_key, added_at_utc) VALUES (@Key, @At) ON CONFLICT(client_key) DO NOTHING;"
                : "DELETE FROM favorite_clients WHERE client_key = @Key;",
            new { Key = clientKey, At = Text(timeProvider.GetUtcNow()) });
    }

    /// <summary>
    /// Works per client key, upper-cased machine and job name that ever reported bytes stored on a
    /// named storage host. For each it returns the newest such backup run as the latest side and
    /// the earliest one at or after sinceUtc as the base side, giving both ends of the window.
    /// Reports with zero stored bytes or an empty storage host are dropped at the sized step.
    /// </summary>
    public async Task<IReadOnlyList<StorageUsageRow>> GetStorageUsageAsync(DateTimeOffset sinceUtc, CancellationToken cancellationToken)
    {
        // Worked case: with sinceUtc a week back, a job whose reports in the window show 10 GB
        // first and 12 GB last yields BaseBytes 10 GB and LatestBytes 12 GB. A job with no report
        // inside the window finds no base row, so the LEFT JOIN leaves BaseBytes and BaseAtText
        // NULL. NULL client keys and job names are folded to '' so they group together, and equal
        // newest times yield more than one row.
        using var connection = await database.OpenAsync(cancellationToken);

        var rows = await connection.QueryAsync<StorageUsageRaw>("""
            WITH sized AS (
                SELECT COALESCE(r.client_key, '') AS client_key, UPPER(r.machine_name) AS machine, COALESCE(r.job_name, '') AS job,
                       r.storage_host, r.stored_bytes, r.created_at_utc,
                       COALESCE(c.client_name, r.client_name, r.machine_name) AS client_name, r.machine_name AS machine_name
                FROM reports r LEFT JOIN clients c ON c.client_key = r.client_key
                WHERE r.kind = @Backup AND r.stored_bytes > 0 AND COALESCE(r.storage_host, '') <> ''
            ),
            latest AS (
                SELECT s.* FROM sized s
                WHERE s.created_at_utc = (SELECT MAX(x.created_at_utc) FROM sized x
                                           WHERE x.client_key = s.client_key AND x.machine = s.machine AND x.job = s.job)
            ),
            base AS (
                SELECT s.client_key, s.machine, s.job, s.stored_bytes, s.created_at_utc FROM sized s
                WHERE s.created_at_utc = (SELECT MIN(x.created_at_utc) FROM sized x
                                           WHERE x.client_key = s.client_key AND x.machine = s.machine AND x.job = s.job
                                             AND x.created_at_utc >= @Since)
            )
            SELECT l.storage_host AS StorageHost, l.client_key AS ClientKey, l.client_name AS ClientName, l.machine_name AS MachineName,
                   l.job AS JobName, l.stored_bytes AS LatestBytes, l.created_at_utc AS LatestAtText,
                   b.stored_bytes AS BaseBytes, b.created_at_utc AS BaseAtText
            FROM latest l
            LEFT JOIN base b ON b.client_key = l.client_key AND b.machine = l.machine AND b.job = l.job;
            """, new { Backup = (int)ReportKind.BackupRun, Since = Text(sinceUtc) });

        // StorageKey is folded from the latest report's host by StorageKeyOf, the same folding
        // SaveStorageUsageAsync applies. A missing base time stays null rather than becoming
        // MinValue.
        return rows.Select(r => new StorageUsageRow
        {
            StorageKey = StorageKeyOf(r.StorageHost),
            ClientKey = r.ClientKey,
            ClientName = r.ClientName,
            MachineName = r.MachineName,
            JobName = r.JobName,
            LatestBytes = r.LatestBytes,
            LatestAtUtc = ParseOrDefault(r.LatestAtText),
            BaseBytes = r.BaseBytes,
            BaseAtUtc = r.BaseAtText is null ? null : ParseOrDefault(r.BaseAtText),
        }).ToList();
    }

    /// <summary>
    /// Upsert keyed on the folded storage key and the job id. A measurement replaces the stored one
    /// only when its measured time is not older. An older measurement that arrives late is
    /// therefore dropped without error, and one with an equal time overwrites.
    /// </summary>
    public async Task SaveStorageUsageAsync(StorageUsageReport usage, CancellationToken cancellationToken)
    {
        using var connection = await database.OpenAsync(cancellationToken);

        await connection.ExecuteAsync("""
            INSERT INTO storage_usage (storage_key, job_id, client_name, machine_name, job_name, ours_bytes, total_bytes, free_bytes, source, measured_at_utc, storage_id)
            VALUES (@Key, @JobId, @Client, @Machine, @Job, @Ours, @Total, @Free, @Source, @At, @StorageId)
            ON CONFLICT(storage_key, job_id) DO UPDATE SET
                client_name = excluded.client_name, machine_name = excluded.machine_name, job_name = excluded.job_name,
                ours_bytes = excluded.ours_bytes, total_bytes = excluded.total_bytes, free_bytes = excluded.free_bytes,
                source = excluded.source, measured_at_utc = excluded.measured_at_utc, storage_id = excluded.storage_id
            WHERE excluded.measured_at_utc >= storage_usage.measured_at_utc;
            """,
            new
            {
                Key = StorageKeyOf(usage.StorageHost),
                JobId = usage.JobId.ToString("D"),
                Client = usage.ClientName,
                Machine = usage.MachineName,
                Job = usage.JobName,
                Ours = usage.OursBytes,
                Total = usage.TotalBytes,
                Free = usage.FreeBytes,
                Source = usage.CapacitySource,
                At = Text(usage.MeasuredAtUtc),
                usage.StorageId,
            });
    }

    /// <summary>
    /// Returns every stored measurement as a StorageUsageRow. ClientKey receives the row's job id,
    /// because storage_usage holds no client key, and a NULL client name becomes empty. The base
    /// fields are not filled here.
    /// </summary>
    public async Task<IReadOnlyList<StorageUsageRow>> GetStorageMeasurementsAsync(CancellationToken cancellationToken)
    {
        using var connection = await database.OpenAsync(cancellationToken);

        var rows = await connection.QueryAsync<(string StorageKey, string JobId, string? ClientName, string MachineName, string JobName,
            long OursBytes, long? TotalBytes, long? FreeBytes, string? Source, string MeasuredAtUtc, string? StorageId)>(
            "SELECT storage_key, job_id, client_name, machine_name, job_name, ours_bytes, total_bytes, free_bytes, source, measured_at_utc, storage_id FROM storage_usage;");

        return rows.Select(r => new StorageUsageRow
        {
            StorageKey = r.StorageKey,
            ClientKey = r.JobId,
            ClientName = r.ClientName ?? string.Empty,
            MachineName = r.MachineName,
            JobName = r.JobName,
            LatestBytes = r.OursBytes,
            LatestAtUtc = ParseOrDefault(r.MeasuredAtUtc),
            TotalBytes = r.TotalBytes,
            FreeBytes = r.FreeBytes,
            Source = r.Source,
            StorageId = r.StorageId,
        }).ToList();
    }

    /// <summary>
    /// Keeps the text before the first comma, trimmed and lower-cased invariantly. "NAS-2, Backups"
    /// gives "nas-2", a host without a comma is only trimmed and lower-cased, and an empty host
    /// gives an empty key.
    /// </summary>
    public static string StorageKeyOf(string storageHost)
        => storageHost.Split(',', 2)[0].Trim().ToLowerInvariant();

    /// <summary>
    /// Capacities by storage key exactly as SetStorageCapacityAsync stored them, trimmed and
    /// lower-cased, compared ordinally.
    /// </summary>
    public async Task<IReadOnlyDictionary<string, long>> GetStorageCapacitiesAsync(CancellationToken cancellationToken)
    {
        using var connection = await database.OpenAsync(cancellationToken);

        var rows = await connection.QueryAsync<(string StorageKey, long TotalBytes)>(
            "SELECT storage_key, total_bytes FROM storage_capacity;");

        return rows.ToDictionary(r => r.StorageKey, r => r.TotalBytes, StringComparer.Ordinal);
    }

    /// <summary>
    /// Null or zero deletes the capacity row, and a positive value upserts it. A negative value
    /// throws. With null, the lifted comparison totalBytes &lt; 0 is false, so null goes on to the
    /// delete branch. The key is trimmed and lower-cased but not cut at a comma, so a raw host with
    /// a comma part gives a different key than StorageKeyOf would.
    /// </summary>
    public async Task SetStorageCapacityAsync(string storageKey, long? totalBytes, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(storageKey))
        {
            throw new ArgumentException("Адрес хранилища пустой — объём вписать некуда.", nameof(storageKey));
        }

        if (totalBytes < 0)
        {
            throw new ArgumentException($"Объём хранилища не может быть отрицательным: {totalBytes} байт.", nameof(totalBytes));
        }

        using var connection = await database.OpenAsync(cancellationToken);

        await connection.ExecuteAsync(
            totalBytes > 0
                ? """
                  INSERT INTO storage_capacity (storage_key, total_bytes, updated_at_utc) VALUES (@Key, @Total, @At)
                  ON CONFLICT(storage_key) DO UPDATE SET total_bytes = excluded.total_bytes, updated_at_utc = excluded.updated_at_utc;
                  """
                : "DELETE FROM storage_capacity WHERE storage_key = @Key;",
            new { Key = storageKey.Trim().ToLowerInvariant(), Total = totalBytes.GetValueOrDefault(), At = Text(timeProvider.GetUtcNow()) });
    }

    /// <summary>
    /// Replaces the machine's stored job list with the one carried by the report. A report with
    /// null Jobs leaves the previous list in place. An empty list is stored as a list with no jobs,
    /// which makes ExistingJob drop every report of that machine that carries a job id.
    /// </summary>
    public async Task SaveMachineJobsAsync(BackupReport report, CancellationToken cancellationToken)
    {
        if (report.Jobs is null)
        {
            return;
        }

        using var connection = await database.OpenAsync(cancellationToken);
        using var transaction = connection.BeginTransaction();

        // The key from KeyFor matches the client_key SaveReportAsync writes for the same report.
        // The list time is the client's report time, not the hub's, so lists are ordered as the
        // client produced them.
        var key = new
        {
            ClientKey = KeyFor(report.ClientName, report.MachineName),
            Machine = report.MachineName,
            At = Text(report.CreatedAtUtc),
        };

        // A stored list with a later time wins, so an older report that arrives late does not roll
        // the list back. The commit on that path writes nothing. A list with exactly the stored
        // time is not newer and does replace it.
        var newer = await connection.ExecuteScalarAsync<long>(
            "SELECT COUNT(1) FROM machine_job_lists WHERE client_key = @ClientKey AND machine_key = UPPER(@Machine) AND listed_at_utc > @At;",
            key, transaction);
        if (newer > 0)
        {
            transaction.Commit();
            return;
        }

        // The delete of the old jobs, the list time and the new jobs all become visible together
        // at the commit. machine_key is UPPER of the reported name, matching the
        // UPPER(machine_name) comparisons in the job fragments.
        await connection.ExecuteAsync("""
            DELETE FROM machine_jobs WHERE client_key = @ClientKey AND machine_key = UPPER(@Machine);
            INSERT INTO machine_job_lists (client_key, machine_key, listed_at_utc) VALUES (@ClientKey, UPPER(@Machine), @At)
            ON CONFLICT(client_key, machine_key) DO UPDATE SET listed_at_utc = excluded.listed_at_utc;
            """, key, transaction);

        // Duplicate job ids within one report shrink to their first occurrence, so the loop never
        // inserts the same client, machine and job twice. Ids are written in lower-case D form,
        // matching LOWER(job_id) in ExistingJob and ActiveJob.
        foreach (var job in report.Jobs.DistinctBy(j => j.Id))
        {
            await connection.ExecuteAsync("""
                INSERT INTO machine_jobs (client_key, machine_key, job_id, job_name, enabled)
                VALUES (@ClientKey, UPPER(@Machine), @JobId, @Name, @Enabled);
                """,
                new { key.ClientKey, key.Machine, JobId = job.Id.ToString("D"), job.Name, Enabled = job.Enabled ? 1 : 0 },
                transaction);
        }

        transaction.Commit();
    }

    /// <summary>
    /// Builds one entry per stored list, keyed by client key and upper-case machine key. Jobs come
    /// from a second query grouped in memory, so a list with no jobs maps to an empty list, jobs
    /// arrive ordered by name, and jobs without a list row never appear.
    /// </summary>
    public async Task<IReadOnlyDictionary<(string, string), IReadOnlyList<MachineJob>>> GetMachineJobListsAsync(CancellationToken cancellationToken)
    {
        using var connection = await database.OpenAsync(cancellationToken);

        var lists = await connection.QueryAsync<(string ClientKey, string MachineKey)>(
            "SELECT client_key, machine_key FROM machine_job_lists;");
        var jobs = (await connection.QueryAsync<(string ClientKey, string MachineKey, string JobId, string JobName, long Enabled)>(
                "SELECT client_key, machine_key, job_id, job_name, enabled FROM machine_jobs ORDER BY job_name;"))
            .ToLookup(j => (j.ClientKey, j.MachineKey));

        return lists.ToDictionary(
            l => (l.ClientKey, l.MachineKey),
            l => (IReadOnlyList<MachineJob>)jobs[(l.ClientKey, l.MachineKey)]
                .Select(j => new MachineJob(j.JobId, j.JobName, j.Enabled != 0))
                .ToList());
    }

    /// <summary>
    /// SQL fragment for a reports alias passed as r. It is true unless the report's machine has a
    /// stored job list and that list lacks the report's job id. Reports without a job id, and
    /// machines that never sent a list, always pass. Job ids are lower-cased to match how lists
    /// store them. A job removed on the client drops out of counts once the next list arrives,
    /// while its old reports stay in the table.
    /// </summary>
    private static string ExistingJob(string r) => $"""
        NOT EXISTS (SELECT 1 FROM machine_job_lists l
                     WHERE l.client_key IS {r}.client_key AND l.machine_key = UPPER({r}.machine_name) AND {r}.job_id IS NOT NULL
                       AND NOT EXISTS (SELECT 1 FROM machine_jobs j WHERE j.client_key = l.client_key
                                         AND j.machine_key = l.machine_key AND j.job_id = LOWER({r}.job_id)))
        """;

    /// <summary>
    /// Same test as ExistingJob, but the listed job must also be enabled. A job switched off on the
    /// client therefore stops counting toward failures, last status and expected intervals, while
    /// ExistingJob still counts it in JobCount.
    /// </summary>
    private static string ActiveJob(string r) => $"""
        NOT EXISTS (SELECT 1 FROM machine_job_lists l
                     WHERE l.client_key IS {r}.client_key AND l.machine_key = UPPER({r}.machine_name) AND {r}.job_id IS NOT NULL
                       AND NOT EXISTS (SELECT 1 FROM machine_jobs j WHERE j.client_key = l.client_key
                                         AND j.machine_key = l.machine_key AND j.job_id = LOWER({r}.job_id) AND j.enabled = 1))
        """;

    /// <summary>
    /// Names and notes by storage key, compared ordinally; either part may be null.
    /// </summary>
    public async Task<IReadOnlyDictionary<string, (string? Name, string? Note)>> GetStorageLabelsAsync(CancellationToken cancellationToken)
    {
        using var connection = await database.OpenAsync(cancellationToken);

        var rows = await connection.QueryAsync<(string StorageKey, string? Name, string? Note)>(
            "SELECT storage_key, name, note FROM storage_labels;");

        return rows.ToDictionary(r => r.StorageKey, r => (r.Name, r.Note), StringComparer.Ordinal);
    }

    /// <summary>
    /// Normalises before opening a connection. A blank name or note becomes null, anything else is
    /// trimmed, and lengths are checked after trimming, so 60 characters plus a trailing space
    /// still fits StorageNameMaxLength. When both end up null the label row is deleted. Otherwise
    /// the whole row is upserted, so a null name clears a stored name while the note sent alongside
    /// is kept.
    /// </summary>
    public async Task SetStorageLabelAsync(string storageKey, string? name, string? note, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(storageKey))
        {
            throw new ArgumentException("Адрес хранилища пустой — имя дать некому.", nameof(storageKey));
        }

        name = string.IsNullOrWhiteSpace(name) ? null : name.Trim();
        note = string.IsNullOrWhiteSpace(note) ? null : note.Trim();
        if (name?.Length > StorageNameMaxLength || note?.Length > StorageNoteMaxLength)
        {
            throw new ArgumentException(
                $"Слишком длинно: имя до {StorageNameMaxLength} знаков (сейчас {name?.Length ?? 0}), описание до {StorageNoteMaxLength} (сейчас {note?.Length ?? 0}).");
        }

        using var connection = await database.OpenAsync(cancellationToken);

        await connection.ExecuteAsync(
            name is null && note is null
                ? "DELETE FROM storage_labels WHERE storage_key = @Key;"
                : """
                  INSERT INTO storage_labels (storage_key, name, note, updated_at_utc) VALUES (@Key, @Name, @Note, @At)
                  ON CONFLICT(storage_key) DO UPDATE SET name = excluded.name, note = excluded.note, updated_at_utc = excluded.updated_at_utc;
                  """,
            new { Key = storageKey.Trim().ToLowerInvariant(), Name = name, Note = note, At = Text(timeProvider.GetUtcNow()) });
    }

    public async Task<IReadOnlyList<ClientRow>> GetClientsAsync(CancellationToken cancellationToken)
    {
        using var connection = await database.OpenAsync(cancellationToken);

        // JobCount counts distinct job names among backup runs whose job still exists. LastStatus
        // and LastError come from the newest backup run of an active job, and LastArchiveSizeBytes
        // from the newest successful backup run of any job. For StoredBytes and
        // ExpectedIntervalMinutes, the newest report per job is grouped by client key and job name
        // only, so two machines with the same job name share one newest report. An active daily
        // job (1440) and a quarterly one give 1440.
        var rows = await connection.QueryAsync<ClientRow>($"""
            SELECT c.client_name          AS ClientName,
                   c.last_report_utc      AS LastReportUtcText,
                   c.blocked              AS Blocked,
                   c.blocked_reason       AS BlockedReason,
                   (SELECT COUNT(DISTINCT job_name) FROM reports r
                     WHERE r.client_key IS c.client_key AND r.kind = @BackupRun AND {ExistingJob("r")}) AS JobCount,
                   (SELECT COUNT(*) FROM reports r
                     WHERE r.client_key IS c.client_key
                       AND r.status IN @Bad
                       AND r.created_at_utc >= @Since
                       AND {ActiveJob("r")})                             AS RecentFailures,
                   -- Состояние копий — только по отчётам о копиях: восстановление или пропущенный
                   -- запуск не говорят, есть ли у клиента свежая копия.
                   (SELECT status FROM reports r
                     WHERE r.client_key IS c.client_key AND r.kind = @BackupRun AND {ActiveJob("r")}
                     ORDER BY r.created_at_utc DESC LIMIT 1)             AS LastStatus,
                   (SELECT error_message FROM reports r
                     WHERE r.client_key IS c.client_key AND r.kind = @BackupRun AND {ActiveJob("r")}
                     ORDER BY r.created_at_utc DESC LIMIT 1)             AS LastError,
                   (SELECT archive_size_bytes FROM reports r
                     WHERE r.client_key IS c.client_key AND r.kind = @BackupRun AND r.status = @Success
                     ORDER BY r.created_at_utc DESC LIMIT 1)             AS LastArchiveSizeBytes,
                   -- Сколько лежит на хранилище сейчас: по каждому заданию берётся объём
                   -- из последнего отчёта, где он есть, и складывается по заданиям.
                   (SELECT COALESCE(SUM(x.stored_bytes), 0) FROM reports x
                     WHERE x.client_key IS c.client_key AND x.stored_bytes > 0
                       AND x.created_at_utc = (SELECT MAX(r2.created_at_utc) FROM reports r2
                                                WHERE r2.client_key IS x.client_key
                                                  AND r2.job_name IS x.job_name
                                                  AND r2.stored_bytes > 0)) AS StoredBytes,
                   -- Как часто у клиента вообще ожидаются копии: берётся самое частое
                   -- из его заданий по последнему отчёту каждого. Задание раз в три месяца
                   -- не должно делать клиента «молчащим», но и не должно прятать пропажу
                   -- ежедневного задания на той же машине.
                   (SELECT MIN(r.expected_interval_minutes) FROM reports r
                     WHERE r.client_key IS c.client_key
                       AND r.expected_interval_minutes > 0
                       AND {ActiveJob("r")}
                       AND r.created_at_utc = (SELECT MAX(r2.created_at_utc) FROM reports r2
                                                WHERE r2.client_key IS r.client_key
                                                  AND r2.job_name IS r.job_name)) AS ExpectedIntervalMinutes,
                   {NoActiveJobs} AS NoActiveJobs
            FROM clients c
            ORDER BY c.client_name;
            """,
            new
            {
                Since = Text(timeProvider.GetUtcNow().AddDays(-1)),
                Bad = BadStatuses,
                Success = (int)BackupStatus.Success,
                BackupRun = (int)ReportKind.BackupRun,
            });

        return [.. rows];
    }

    /// <summary>
    /// Blocks or unblocks the clients row whose key is ClientKey.Normalize(clientName), and
    /// unblocking clears the reason and time. Returns false when no such row exists, so a client
    /// the hub has never stored cannot be blocked here.
    /// </summary>
    public async Task<bool> SetBlockedAsync(string clientName, bool blocked, string? reason, CancellationToken cancellationToken)
    {
        using var connection = await database.OpenAsync(cancellationToken);

        var updated = await connection.ExecuteAsync("""
            UPDATE clients
               SET blocked = @Blocked,
                   blocked_reason = @Reason,
                   blocked_at_utc = @At
             WHERE client_key = @ClientKey;
            """,
            new
            {
                ClientKey = ClientKey.Normalize(clientName),
                Blocked = blocked ? 1 : 0,
                Reason = blocked ? reason : null,
                At = blocked ? Text(timeProvider.GetUtcNow()) : null,
            });

        return updated > 0;
    }

    /// <summary>
    /// Per-machine block keyed by public key. Unblocking reads the stored machine name and deletes
    /// the row, returning that name, or null when the key was not blocked. Blocking needs a
    /// non-blank machine name and returns it.
    /// </summary>
    public async Task<string?> SetMachineBlockedAsync(string publicKey, string? machineName, string? clientName, bool blocked, string? reason, CancellationToken cancellationToken)
    {
        using var connection = await database.OpenAsync(cancellationToken);

        if (!blocked)
        {
            var name = await connection.ExecuteScalarAsync<string?>(
                "SELECT machine_name FROM machine_blocks WHERE public_key = @PublicKey;",
                new { PublicKey = publicKey });
            await connection.ExecuteAsync(
                "DELETE FROM machine_blocks WHERE public_key = @PublicKey;",
                new { PublicKey = publicKey });
            return name;
        }

        if (string.IsNullOrWhiteSpace(machineName))
        {
            throw new ArgumentException(
                $"Компьютер с ключом {ClientIdentity.KeyTag(publicKey)} отключается без имени — так стоп-лист его не найдёт.",
                nameof(machineName));
        }

        // When the key is blocked again, only the machine name and reason change; the first
        // blocked_at_utc and client_name stay.
        await connection.ExecuteAsync("""
            INSERT INTO machine_blocks (public_key, machine_name, client_name, reason, blocked_at_utc)
            VALUES (@PublicKey, @MachineName, @ClientName, @Reason, @At)
            ON CONFLICT (public_key) DO UPDATE SET machine_name = excluded.machine_name, reason = excluded.reason;
            """,
            new
            {
                PublicKey = publicKey,
                MachineName = machineName,
                ClientName = clientName,
                Reason = reason,
                At = Text(timeProvider.GetUtcNow()),
            });

        return machineName;
    }

    /// <summary>
    /// Public keys of every individually blocked machine, in no set order.
    /// </summary>
    public async Task<IReadOnlyList<string>> GetMachineBlocksAsync(CancellationToken cancellationToken)
    {
        using var connection = await database.OpenAsync(cancellationToken);

        var keys = await connection.QueryAsync<string>("SELECT public_key FROM machine_blocks;");
        return keys.ToList();
    }

    /// <summary>
    /// Assembles the block list from three sources. They are the blocked clients, the machines of
    /// blocked clients, and the individually blocked machines in machine_blocks. Machines of
    /// blocked clients come from the machines table with their keys and from reports by name only.
    /// </summary>
    public async Task<ClientBlockList> GetBlockListAsync(CancellationToken cancellationToken)
    {
        using var connection = await database.OpenAsync(cancellationToken);

        var rows = await connection.QueryAsync<BlockedRow>("""
            SELECT client_name AS ClientName, blocked_reason AS Reason, blocked_at_utc AS BlockedAtUtcText
            FROM clients
            WHERE blocked = 1
            ORDER BY client_name;
            """);

        // The second UNION part carries NULL for the public key, so machine names seen only in a
        // blocked client's reports still enter the list by name.
        var clientMachines = await connection.QueryAsync<BlockedMachineRow>("""
            SELECT m.machine_name AS MachineName, m.public_key AS PublicKey, c.client_name AS ClientName,
                   c.blocked_reason AS Reason, c.blocked_at_utc AS BlockedAtUtcText
            FROM machines m
            JOIN clients c ON c.client_key = m.client_key
            WHERE c.blocked = 1
            UNION
            SELECT DISTINCT r.machine_name, NULL, c.client_name, c.blocked_reason, c.blocked_at_utc
            FROM reports r
            JOIN clients c ON c.client_key = r.client_key
            WHERE c.blocked = 1;
            """);

        // Names of machines that also report, or are registered, outside blocked clients, folded
        // by MachineKeyFor. Reports without a client key count as outside.
        var sharedNames = (await connection.QueryAsync<string>("""
                SELECT machine_name FROM reports
                 WHERE client_key IS NULL
                    OR client_key NOT IN (SELECT client_key FROM clients WHERE blocked = 1)
                UNION
                SELECT machine_name FROM machines
                 WHERE client_key NOT IN (SELECT client_key FROM clients WHERE blocked = 1);
                """))
            .Select(MachineKeyFor)
            .ToHashSet(StringComparer.Ordinal);

        var singleMachines = await connection.QueryAsync<BlockedMachineRow>("""
            SELECT machine_name AS MachineName, public_key AS PublicKey, client_name AS ClientName,
                   reason AS Reason, blocked_at_utc AS BlockedAtUtcText
            FROM machine_blocks;
            """);

        var machineRows = clientMachines.Concat(singleMachines).ToList();

        // Rows are grouped by folded machine name. A group is kept when some row carries a public
        // key, or when its name is not shared with a client outside the blocked set. Example: PC-1
        // reported both by a blocked client and by an unblocked one, with no key row, is left out.
        // With a key row from machines or machine_blocks it stays, listing that key's tag.
        var machines = machineRows
            .GroupBy(r => MachineKeyFor(r.MachineName), StringComparer.Ordinal)
            .Where(machine => machine.Any(r => !string.IsNullOrWhiteSpace(r.PublicKey)) || !sharedNames.Contains(machine.Key))
            .Select(machine =>
            {
                // Name, client, reason and time come from the row whose client name sorts first
                // ordinally, so the choice is the same on every call. KeyTags gathers every
                // distinct key tag in the group, sorted.
                var first = machine.OrderBy(r => r.ClientName, StringComparer.Ordinal).First();
                return new BlockedMachine
                {
                    MachineName = first.MachineName,
                    KeyTags = machine
                        .Where(r => !string.IsNullOrWhiteSpace(r.PublicKey))
                        .Select(r => ClientIdentity.KeyTag(r.PublicKey!))
                        .Distinct(StringComparer.Ordinal)
                        .OrderBy(t => t, StringComparer.Ordinal)
                        .ToList(),
                    ClientName = first.ClientName,
                    Reason = first.Reason,
                    BlockedAtUtc = ParseOrDefault(first.BlockedAtUtcText),
                };
            })
            .OrderBy(m => m.MachineName, StringComparer.Ordinal)
            .ToList();

        // UpdatedAtUtc is the hub's clock at the moment the list is assembled.
        return new ClientBlockList
        {
            UpdatedAtUtc = timeProvider.GetUtcNow(),
            Clients = rows.Select(r => new BlockedClient
            {
                ClientName = r.ClientName,
                Reason = r.Reason,
                BlockedAtUtc = ParseOrDefault(r.BlockedAtUtcText),
            }).ToList(),
            Machines = machines,
        };
    }

    /// <summary>
    /// Dashboard totals come back as one SQL row in which SilentClients is a placeholder 0. The
    /// real count comes from GetSilenceRowsAsync on the same connection, judged by IsSilent against
    /// the same now. The with expression then yields a copy of the summary with that one field set.
    /// </summary>
    public async Task<HubSummary> GetSummaryAsync(TimeSpan silenceAlarm, CancellationToken cancellationToken)
    {
        using var connection = await database.OpenAsync(cancellationToken);

        var now = timeProvider.GetUtcNow();
        var dayAgo = Text(now.AddDays(-1));

        // Day-based figures use created_at_utc at or after one day before the hub's now. JobCount
        // counts client and job-name pairs that pass ExistingJob, and SuccessLastDay and
        // BytesLastDay count only successful backup runs. StoredBytesTotal adds up, per client key
        // and job name, the stored bytes of the newest report that has any.
        var summary = await connection.QuerySingleAsync<HubSummary>($"""
            SELECT
              (SELECT COUNT(*) FROM clients)                                  AS ClientCount,
              (SELECT COUNT(*) FROM clients WHERE blocked = 1)                AS BlockedCount,
              -- Считаем пары «клиент + задание»: у десяти клиентов задание «Ежедневная
              -- копия» — это десять заданий, а не одно.
              (SELECT COUNT(*) FROM (SELECT DISTINCT client_key, job_name FROM reports r
                                      WHERE kind = @BackupRun AND {ExistingJob("r")})) AS JobCount,
              -- Ошибки — всех видов: сбой службы и неудачное восстановление тоже требуют внимания.
              (SELECT COUNT(*) FROM reports r
                WHERE created_at_utc >= @DayAgo AND status IN @Bad AND {ActiveJob("r")}) AS FailuresLastDay,
              (SELECT COUNT(*) FROM reports
                WHERE created_at_utc >= @DayAgo AND kind = @BackupRun
                  AND status = @Success)                                      AS SuccessLastDay,
              (SELECT COALESCE(SUM(archive_size_bytes), 0) FROM reports
                WHERE created_at_utc >= @DayAgo AND kind = @BackupRun
                  AND status = @Success)                                      AS BytesLastDay,
              -- Объём копий на хранилище по всем клиентам: последний известный по каждому заданию.
              (SELECT COALESCE(SUM(x.stored_bytes), 0) FROM reports x
                WHERE x.stored_bytes > 0
                  AND x.created_at_utc = (SELECT MAX(r2.created_at_utc) FROM reports r2
                                           WHERE r2.client_key IS x.client_key
                                             AND r2.job_name IS x.job_name
                                             AND r2.stored_bytes > 0))       AS StoredBytesTotal,
              (SELECT COUNT(*) FROM rejected_reports
                WHERE rejected_at_utc >= @DayAgo)                             AS RejectedLastDay,
              0                                                               AS SilentClients;
            """,
            new
            {
                DayAgo = dayAgo,
                Bad = BadStatuses,
                Success = (int)BackupStatus.Success,
                BackupRun = (int)ReportKind.BackupRun,
            });

        var silentClients = (await GetSilenceRowsAsync(connection, cancellationToken))
            .Count(row => row.IsSilent(now, silenceAlarm));

        return summary with { SilentClients = silentClients };
    }

    /// <summary>
    /// Enabled recipients first, then admins, then by title; ChannelCode holds the channel code as
    /// stored.
    /// </summary>
    public async Task<IReadOnlyList<RecipientRow>> GetRecipientsAsync(CancellationToken cancellationToken)
    {
        using var connection = await database.OpenAsync(cancellationToken);

        var rows = await connection.QueryAsync<RecipientRow>("""
            SELECT id AS Id, channel AS ChannelCode, chat_id AS ChatId, title AS Title, user_name AS UserName,
                   clients_csv AS ClientsCsv, enabled AS Enabled, admin AS Admin, events_csv AS EventsCsv
            FROM recipients
            ORDER BY enabled DESC, admin DESC, title;
            """);

        return [.. rows];
    }

    /// <summary>
    /// The overloads without a channel act on Telegram recipients; those for enabling and removing
    /// drop the bool result of the channel version.
    /// </summary>
    public Task SaveRecipientAsync(string chatId, string? title, string? userName, string? clientsCsv, bool admin, CancellationToken cancellationToken)
        => SaveRecipientAsync(HubChannel.Telegram, chatId, title, userName, clientsCsv, admin, cancellationToken);

    /// <summary>
    /// Upsert on channel and chat id. An existing recipient gets the new title, user name, client
    /// filter and admin flag and is enabled again. Its added_at_utc and events_csv keep their
    /// stored values.
    /// </summary>
    public async Task SaveRecipientAsync(HubChannel channel, string chatId, string? title, string? userName, string? clientsCsv, bool admin, CancellationToken cancellationToken)
    {
        using var connection = await database.OpenAsync(cancellationToken);

        await connection.ExecuteAsync("""
            INSERT INTO recipients (channel, chat_id, title, user_name, clients_csv, enabled, added_at_utc, admin)
            VALUES (@Channel, @ChatId, @Title, @UserName, @ClientsCsv, 1, @At, @Admin)
            ON CONFLICT(channel, chat_id) DO UPDATE SET
                title       = excluded.title,
                user_name   = excluded.user_name,
                clients_csv = excluded.clients_csv,
                admin       = excluded.admin,
                enabled     = 1;
            """,
            new
            {
                Channel = ChannelNames.Code(channel),
                ChatId = chatId,
                Title = title,
                UserName = userName,
                ClientsCsv = clientsCsv,
                Admin = admin ? 1 : 0,
                At = Text(timeProvider.GetUtcNow()),
            });
    }

    public Task<RecipientChange> UpdateRecipientAsync(string chatId, string newChatId, string? title, CancellationToken cancellationToken)
        => UpdateRecipientAsync(HubChannel.Telegram, chatId, newChatId, title, cancellationToken);

    /// <summary>
    /// Changes a recipient's title and possibly its chat id inside one transaction. NotFound and
    /// ChatTaken return before any write, and the transaction is disposed uncommitted. Chat ids
    /// compare ordinally, so a change in letter case alone counts as a new id.
    /// </summary>
    public async Task<RecipientChange> UpdateRecipientAsync(HubChannel channel, string chatId, string newChatId, string? title, CancellationToken cancellationToken)
    {
        using var connection = await database.OpenAsync(cancellationToken);
        using var transaction = connection.BeginTransaction();

        var code = ChannelNames.Code(channel);
        var exists = await connection.ExecuteScalarAsync<long>(
            "SELECT COUNT(*) FROM recipients WHERE channel = @Channel AND chat_id = @ChatId;",
            new { Channel = code, ChatId = chatId }, transaction);
        if (exists == 0)
        {
            return RecipientChange.NotFound;
        }

        var chatChanged = !string.Equals(chatId, newChatId, StringComparison.Ordinal);
        if (chatChanged)
        {
            var taken = await connection.ExecuteScalarAsync<long>(
                "SELECT COUNT(*) FROM recipients WHERE channel = @Channel AND chat_id = @ChatId;",
                new { Channel = code, ChatId = newChatId }, transaction);
            if (taken > 0)
            {
                return RecipientChange.ChatTaken;
            }
        }

        // A new chat id also clears user_name, and the queued messages for the old id move to the
        // new one. Without that move, DropStaleMessagesAsync would find them without a recipient
        // and GetDueMessagesAsync could no longer join them.
        await connection.ExecuteAsync(
            chatChanged
                ? "UPDATE recipients SET chat_id = @NewChatId, title = @Title, user_name = NULL WHERE channel = @Channel AND chat_id = @ChatId;"
                : "UPDATE recipients SET title = @Title WHERE channel = @Channel AND chat_id = @ChatId;",
            new { Channel = code, ChatId = chatId, NewChatId = newChatId, Title = title }, transaction);

        if (chatChanged)
        {
            await connection.ExecuteAsync(
                "UPDATE outgoing_messages SET chat_id = @NewChatId WHERE channel = @Channel AND chat_id = @ChatId;",
                new { Channel = code, ChatId = chatId, NewChatId = newChatId }, transaction);
        }

        transaction.Commit();
        return RecipientChange.Updated;
    }

    public Task<bool> SetRecipientClientsAsync(string chatId, string? clientsCsv, CancellationToken cancellationToken)
        => SetRecipientClientsAsync(HubChannel.Telegram, chatId, clientsCsv, cancellationToken);

    public Task<bool> SetRecipientClientsAsync(HubChannel channel, string chatId, string? clientsCsv, CancellationToken cancellationToken)
        => UpdateRecipientFieldAsync(channel, chatId, "clients_csv = @Value", clientsCsv, cancellationToken);

    public Task<bool> SetRecipientEventsAsync(HubChannel channel, string chatId, string? eventsCsv, CancellationToken cancellationToken)
        => UpdateRecipientFieldAsync(channel, chatId, "events_csv = @Value", eventsCsv, cancellationToken);

    public Task<bool> SetRecipientAdminAsync(string chatId, bool admin, CancellationToken cancellationToken)
        => SetRecipientAdminAsync(HubChannel.Telegram, chatId, admin, cancellationToken);

    public Task<bool> SetRecipientAdminAsync(HubChannel channel, string chatId, bool admin, CancellationToken cancellationToken)
        => UpdateRecipientFieldAsync(channel, chatId, "admin = @Value", admin ? 1 : 0, cancellationToken);

    public Task SetRecipientEnabledAsync(string chatId, bool enabled, CancellationToken cancellationToken)
        => SetRecipientEnabledAsync(HubChannel.Telegram, chatId, enabled, cancellationToken);

    public Task<bool> SetRecipientEnabledAsync(HubChannel channel, string chatId, bool enabled, CancellationToken cancellationToken)
        => UpdateRecipientFieldAsync(channel, chatId, "enabled = @Value", enabled ? 1 : 0, cancellationToken);

    public Task RemoveRecipientAsync(string chatId, CancellationToken cancellationToken)
        => RemoveRecipientAsync(HubChannel.Telegram, chatId, cancellationToken);

    public async Task<bool> RemoveRecipientAsync(HubChannel channel, string chatId, CancellationToken cancellationToken)
    {
        using var connection = await database.OpenAsync(cancellationToken);

        var deleted = await connection.ExecuteAsync(
            "DELETE FROM recipients WHERE channel = @Channel AND chat_id = @ChatId;",
            new { Channel = ChannelNames.Code(channel), ChatId = chatId });

        return deleted > 0;
    }

    private async Task<bool> UpdateRecipientFieldAsync(HubChannel channel, string chatId, string assignment, object? value, CancellationToken cancellationToken)
    {
        using var connection = await database.OpenAsync(cancellationToken);

        var updated = await connection.ExecuteAsync(
            "UPDATE recipients SET " + assignment + " WHERE channel = @Channel AND chat_id = @ChatId;",
            new { Channel = ChannelNames.Code(channel), ChatId = chatId, Value = value });

        return updated > 0;
    }

    /// <summary>
    /// A message that did not go out and may go later. It counts as one attempt, to be repeated at
    /// next.
    /// </summary>
    public async Task QueueMessageAsync(HubChannel channel, string chatId, string text, DateTimeOffset now, DateTimeOffset next, string? error, CancellationToken cancellationToken)
    {
        using var connection = await database.OpenAsync(cancellationToken);

        // attempts starts at 1 because this call records a send that already failed.
        // next_attempt_utc is written by Text, so GetDueMessagesAsync can compare it with now as a
        // string.
        await connection.ExecuteAsync(
            """
            INSERT INTO outgoing_messages (channel, chat_id, text, created_at_utc, next_attempt_utc, attempts, last_error)
            VALUES (@Channel, @ChatId, @Text, @Now, @Next, 1, @Error);
            """,
            new { Channel = ChannelNames.Code(channel), ChatId = chatId, Text = text, Now = Text(now), Next = Text(next), Error = error });
    }

    /// <summary>
    /// Queued messages created before border and those whose recipient is gone are deleted.
    /// Returns how many were.
    /// </summary>
    public async Task<int> DropStaleMessagesAsync(DateTimeOffset border, CancellationToken cancellationToken)
    {
        using var connection = await database.OpenAsync(cancellationToken);

        // The border is compared with created_at_utc, the time of first queueing, so a message
        // that has been postponed many times still expires by its age. Messages whose recipient
        // row is gone are deleted whatever their age.
        return await connection.ExecuteAsync(
            """
            DELETE FROM outgoing_messages
             WHERE created_at_utc < @Border
                OR NOT EXISTS (SELECT 1 FROM recipients r
                                WHERE r.channel = outgoing_messages.channel AND r.chat_id = outgoing_messages.chat_id);
            """, new { Border = Text(border) });
    }

    /// <summary>At most 100 queued messages due by now, oldest first, to enabled recipients only.</summary>
    public async Task<IReadOnlyList<QueuedMessage>> GetDueMessagesAsync(DateTimeOffset now, CancellationToken cancellationToken)
    {
        using var connection = await database.OpenAsync(cancellationToken);

        // The inner join leaves out messages of disabled recipients without deleting them. They
        // stay queued until DropStaleMessagesAsync removes them or the recipient is enabled again.
        // Ordering by id gives insertion order.
        var rows = await connection.QueryAsync<QueuedMessage>(
            """
            SELECT o.id AS Id, o.channel AS ChannelCode, o.chat_id AS ChatId, o.text AS Text, o.attempts AS Attempts
              FROM outgoing_messages o
              JOIN recipients r ON r.channel = o.channel AND r.chat_id = o.chat_id AND r.enabled = 1
             WHERE o.next_attempt_utc <= @Now
             ORDER BY o.id
             LIMIT 100;
            """, new { Now = Text(now) });

        return [.. rows];
    }

    public async Task PostponeMessageAsync(long id, DateTimeOffset next, string? error, CancellationToken cancellationToken)
    {
        using var connection = await database.OpenAsync(cancellationToken);

        // Each postponement adds one attempt and replaces the last error text; an unknown id
        // changes nothing.
        await connection.ExecuteAsync(
            "UPDATE outgoing_messages SET attempts = attempts + 1, next_attempt_utc = @Next, last_error = @Error WHERE id = @Id;",
            new { Id = id, Next = Text(next), Error = error });
    }

    public async Task DeleteMessageAsync(long id, CancellationToken cancellationToken)
    {
        using var connection = await database.OpenAsync(cancellationToken);

        await connection.ExecuteAsync("DELETE FROM outgoing_messages WHERE id = @Id;", new { Id = id });
    }

    /// <summary>
    /// Takes the mark of this failure unless the same one was taken at or after border; false
    /// means it was, and the alert is not sent again. The caller takes it before sending, so a
    /// failed send does not repeat the alert on the next delivery.
    /// </summary>
    public async Task<bool> TakeFailureAlertAsync(string alertKey, string clientKey, string? jobName, DateTimeOffset now, DateTimeOffset border, CancellationToken cancellationToken)
    {
        using var connection = await database.OpenAsync(cancellationToken);

        // The upsert's WHERE lets the update go through only when the stored mark is older than
        // border; otherwise SQLite changes no row and ExecuteAsync returns 0. Example: with border
        // six hours before now, a mark set two hours ago gives false and stays. A mark set eight
        // hours ago gives true and last_sent_utc becomes now. On conflict, client_key and job_name
        // keep their stored values.
        var taken = await connection.ExecuteAsync(
            """
            INSERT INTO failure_alerts (alert_key, client_key, job_name, last_sent_utc) VALUES (@Key, @ClientKey, @Job, @Now)
            ON CONFLICT(alert_key) DO UPDATE SET last_sent_utc = excluded.last_sent_utc
             WHERE failure_alerts.last_sent_utc < @Border;
            """,
            new { Key = alertKey, ClientKey = clientKey, Job = jobName, Now = Text(now), Border = Text(border) });

        return taken > 0;
    }

    /// <summary>The job's failure marks are lifted, so its next failure is announced at once.</summary>
    public async Task ClearFailureAlertsAsync(string clientKey, string? jobName, CancellationToken cancellationToken)
    {
        using var connection = await database.OpenAsync(cancellationToken);

        // job_name IS @Job matches NULL with NULL, so passing null clears the marks stored without
        // a job name.
        await connection.ExecuteAsync(
            "DELETE FROM failure_alerts WHERE client_key = @Key AND job_name IS @Job;",
            new { Key = clientKey, Job = jobName });
    }

    /// <summary>
    /// onlyFailures selects ReportResult.Failed and otherwise every result; text and machine
    /// filters stay unset.
    /// </summary>
    public Task<IReadOnlyList<ReportDetailRow>> GetReportsAsync(string? clientName, string? jobName, bool onlyFailures, int days, int limit, CancellationToken cancellationToken)
        => GetReportsAsync(new ReportQuery
        {
            ClientName = clientName,
            JobName = jobName,
            Result = onlyFailures ? ReportResult.Failed : ReportResult.All,
            Days = days,
            Limit = limit,
        }, cancellationToken);

    public async Task<IReadOnlyList<ReportDetailRow>> GetReportsAsync(ReportQuery query, CancellationToken cancellationToken)
    {
        using var connection = await database.OpenAsync(cancellationToken);

        // The search text is trimmed and lower-cased invariantly, and blank text turns the search
        // off. hub_lower is registered on this connection only, as a deterministic wrapper around
        // .NET ToLowerInvariant. SQLite's built-in lower() folds only ASCII letters, so Cyrillic
        // names would otherwise not match the lower-cased text.
        var text = string.IsNullOrWhiteSpace(query.Text) ? null : query.Text.Trim().ToLowerInvariant();
        ((SqliteConnection)connection).CreateFunction<string?, string?>("hub_lower", value => value?.ToLowerInvariant(), true);

        // Each filter is off when its parameter is NULL. The client is matched by normalized key,
        // the job by exact trimmed name, and the machine by name under NOCASE, which folds only
        // ASCII letters. Days of zero or less give no date bound. Result is read as 0 for all, 1
        // for success, 2 for failed or interrupted and 3 for warning. The text may hit client,
        // machine, job, error text or the machine's alias, which MachineAlias also returns.
        var rows = await connection.QueryAsync<ReportDetailRow>("""
            SELECT report_id AS ReportId, created_at_utc AS CreatedAtUtcText,
                   received_at_utc AS ReceivedAtUtcText, kind AS Kind,
                   client_name AS ClientName, machine_name AS MachineName, app_version AS AppVersion,
                   job_name AS JobName, run_id AS RunId,
                   started_at_utc AS StartedAtUtcText, completed_at_utc AS CompletedAtUtcText,
                   status AS Status, backup_type AS BackupType,
                   file_count AS FileCount, total_bytes AS TotalBytes,
                   archive_size_bytes AS ArchiveSizeBytes, archive_file_name AS ArchiveFileName,
                   remote_path AS RemotePath, backups_kept AS BackupsKept, attempts_made AS AttemptsMade,
                   error_category AS ErrorCategory, error_message AS ErrorMessage,
                   technical_details AS TechnicalDetails, warnings_json AS WarningsJson,
                   storage_host AS StorageHost,
                   (SELECT a.alias FROM machine_aliases a
                     WHERE a.client_key = reports.client_key AND a.machine_name = UPPER(reports.machine_name)) AS MachineAlias
            FROM reports
            WHERE (@ClientKey IS NULL OR client_key = @ClientKey)
              AND (@JobName IS NULL OR job_name = @JobName)
              AND (@MachineName IS NULL OR machine_name = @MachineName COLLATE NOCASE)
              AND (@Result = 0
                   OR (@Result = 1 AND status = @Success)
                   OR (@Result = 2 AND status IN @Bad)
                   OR (@Result = 3 AND status = @Warning))
              AND (@Since IS NULL OR created_at_utc >= @Since)
              AND (@Text IS NULL
                   OR instr(hub_lower(client_name), @Text) > 0
                   OR instr(hub_lower(machine_name), @Text) > 0
                   OR instr(hub_lower(job_name), @Text) > 0
                   OR instr(hub_lower(error_message), @Text) > 0
                   OR EXISTS (SELECT 1 FROM machine_aliases a
                               WHERE a.client_key = reports.client_key AND a.machine_name = UPPER(reports.machine_name)
                                 AND instr(hub_lower(a.alias), @Text) > 0))
            ORDER BY created_at_utc DESC
            LIMIT @Limit;
            """,
            new
            {
                ClientKey = ClientKey.Normalize(query.ClientName),
                JobName = string.IsNullOrWhiteSpace(query.JobName) ? null : query.JobName.Trim(),
                MachineName = string.IsNullOrWhiteSpace(query.MachineName) ? null : query.MachineName.Trim(),
                Result = (int)query.Result,
                Success = (int)BackupStatus.Success,
                Warning = (int)BackupStatus.Warning,
                Bad = BadStatuses,
                Since = query.Days > 0 ? Text(timeProvider.GetUtcNow().AddDays(-query.Days)) : null,
                Text = text,
                query.Limit,
            });

        return [.. rows];
    }

    public async Task<IReadOnlyList<JobRow>> GetJobsAsync(CancellationToken cancellationToken)
    {
        using var connection = await database.OpenAsync(cancellationToken);

        // One row per client key and job name over backup runs, most recently run first. The name
        // shown comes from the clients row when one exists, and the LEFT JOIN keeps jobs whose key
        // has no clients row. RecentFailures counts runs with a failed or interrupted status in
        // the last day.
        var jobs = (await connection.QueryAsync<JobRow>("""
            SELECT r.client_key                AS ClientKey,
                   -- Имя показывается из карточки клиента: у отчётов написание может отличаться.
                   COALESCE(c.client_name, MIN(r.client_name)) AS ClientName,
                   r.job_name                   AS JobName,
                   COUNT(*)                     AS RunCount,
                   MAX(r.created_at_utc)        AS LastRunUtcText,
                   SUM(CASE WHEN r.status IN @Bad AND r.created_at_utc >= @Since THEN 1 ELSE 0 END)
                                                AS RecentFailures
            FROM reports r
            LEFT JOIN clients c ON c.client_key = r.client_key
            -- Задания и их запуски — по отчётам о копиях: восстановления и сбои службы видны в отчётах.
            WHERE r.job_name IS NOT NULL AND r.kind = @BackupRun
            GROUP BY r.client_key, r.job_name
            ORDER BY MAX(r.created_at_utc) DESC;
            """,
            new
            {
                Bad = BadStatuses,
                Since = Text(timeProvider.GetUtcNow().AddDays(-1)),
                Success = (int)BackupStatus.Success,
                BackupRun = (int)ReportKind.BackupRun,
            })).ToList();

        // One or two more queries per job follow. Status and kept copies come from the newest
        // backup run. Stored bytes come from that run when positive, otherwise from the newest
        // report of any kind with stored bytes, and stay null when none has any. client_key IS
        // @ClientKey also matches a NULL key.
        foreach (var job in jobs)
        {
            var last = await connection.QuerySingleOrDefaultAsync<LastRunRow>("""
                SELECT status AS Status, stored_bytes AS StoredBytes, backups_kept AS BackupsKept
                  FROM reports
                 WHERE client_key IS @ClientKey AND job_name = @JobName AND kind = @BackupRun
                 ORDER BY created_at_utc DESC LIMIT 1;
                """, new { job.ClientKey, job.JobName, BackupRun = (int)ReportKind.BackupRun });

            job.LastStatus = last?.Status;
            job.BackupsKept = last?.BackupsKept ?? 0;
            job.StoredBytes = last is { StoredBytes: > 0 }
                ? last.StoredBytes
                : await connection.ExecuteScalarAsync<long?>("""
                    SELECT stored_bytes FROM reports
                     WHERE client_key IS @ClientKey AND job_name = @JobName AND stored_bytes > 0
                     ORDER BY created_at_utc DESC LIMIT 1;
                    """, new { job.ClientKey, job.JobName });
        }

        return jobs;
    }

    public async Task<IReadOnlyList<string>> GetReportMachinesAsync(string? clientName, CancellationToken cancellationToken)
    {
        using var connection = await database.OpenAsync(cancellationToken);

        // Machine names grouped case-insensitively by UPPER, with one spelling picked by MAX,
        // which compares bytes: Office-PC and OFFICE-PC yield Office-PC. Empty names are skipped.
        // When the normalized client key is null, machines of every client are listed.
        var rows = await connection.QueryAsync<string>("""
            SELECT MAX(machine_name) FROM reports
            WHERE (@ClientKey IS NULL OR client_key = @ClientKey) AND machine_name <> ''
            GROUP BY UPPER(machine_name)
            ORDER BY UPPER(machine_name);
            """, new { ClientKey = ClientKey.Normalize(clientName) });

        return [.. rows];
    }

    public async Task<IReadOnlyList<string>> GetClientNamesAsync(CancellationToken cancellationToken)
    {
        using var connection = await database.OpenAsync(cancellationToken);

        var rows = await connection.QueryAsync<string>("SELECT client_name FROM clients ORDER BY client_name;");
        return [.. rows];
    }

    /// <summary>
    /// Returns the names of clients that are silent now and not yet announced for their current
    /// last report. It marks them by copying last_report_utc into silence_notified_utc. The mark
    /// holds until a new report moves last_report_utc, after which the client can be announced
    /// again on its next silence. An empty result writes nothing.
    /// </summary>
    public async Task<IReadOnlyList<string>> TakeSilentClientsAsync(TimeSpan silenceAlarm, CancellationToken cancellationToken)
    {
        using var connection = await database.OpenAsync(cancellationToken);

        var now = timeProvider.GetUtcNow();
        var silent = (await GetSilenceRowsAsync(connection, cancellationToken))
            .Where(row => row.NotYetNotified && row.IsSilent(now, silenceAlarm))
            .ToList();

        if (silent.Count > 0)
        {
            await connection.ExecuteAsync(
                "UPDATE clients SET silence_notified_utc = last_report_utc WHERE client_key IN @Keys;",
                new { Keys = silent.Select(row => row.ClientKey).ToList() });
        }

        return silent.Select(row => row.ClientName).ToList();
    }

    /// <summary>
    /// Reads the silence inputs of every client on the caller's connection. They are the last
    /// report time, the block flag, and whether that report time was already announced. Also
    /// included are the smallest positive expected interval among the newest reports of active
    /// jobs, and NoActiveJobs. IsSilent then judges each row.
    /// </summary>
    private static async Task<IReadOnlyList<SilenceRow>> GetSilenceRowsAsync(IDbConnection connection, CancellationToken cancellationToken)
    {
        var rows = await connection.QueryAsync<SilenceRow>($"""
            SELECT c.client_key        AS ClientKey,
                   c.client_name       AS ClientName,
                   c.last_report_utc   AS LastReportUtcText,
                   c.blocked           AS Blocked,
                   (c.silence_notified_utc IS NULL OR c.silence_notified_utc <> c.last_report_utc)
                                       AS NotYetNotified,
                   (SELECT MIN(r.expected_interval_minutes) FROM reports r
                     WHERE r.client_key IS c.client_key
                       AND r.expected_interval_minutes > 0
                       AND {ActiveJob("r")}
                       AND r.created_at_utc = (SELECT MAX(r2.created_at_utc) FROM reports r2
                                                WHERE r2.client_key IS r.client_key
                                                  AND r2.job_name IS r.job_name)) AS ExpectedIntervalMinutes,
                   {NoActiveJobs} AS NoActiveJobs
            FROM clients c;
            """);

        return rows.ToList();
    }

    /// <summary>
    /// Creates the clients row on the first report, setting first_seen and last_report to the
    /// earlier of the report's time and the hub's now. A client clock running an hour ahead is thus
    /// recorded at now. Later reports only raise last_report_utc, since MAX of two fixed-format
    /// texts is the later time. client_name keeps the display name from the first report.
    /// </summary>
    private async Task TouchClientAsync(IDbConnection connection, BackupReport report, CancellationToken cancellationToken)
    {
        var displayName = DisplayNameFor(report.ClientName, report.MachineName);

        await connection.ExecuteAsync("""
            INSERT INTO clients (client_key, client_name, first_seen_utc, last_report_utc)
            VALUES (@ClientKey, @ClientName, @At, @At)
            ON CONFLICT(client_key) DO UPDATE SET
                last_report_utc = MAX(excluded.last_report_utc, clients.last_report_utc);
            """,
            new
            {
                ClientKey = KeyFor(report.ClientName, report.MachineName),
                ClientName = displayName,
                At = Text(Earlier(report.CreatedAtUtc, timeProvider.GetUtcNow())),
            });
    }

    public async Task<MachineRow?> GetMachineAsync(string? clientName, string machineName, CancellationToken cancellationToken)
    {
        using var connection = await database.OpenAsync(cancellationToken);

        // Looks up one registration by normalized client key, empty when it normalizes to null,
        // and by MachineKeyFor's trimmed lower-case key. The machines table uses lower-case
        // machine keys, unlike the upper-case ones in job lists and aliases.
        return await connection.QuerySingleOrDefaultAsync<MachineRow>("""
            SELECT client_key AS ClientKey, machine_key AS MachineKey, client_name AS ClientName,
                   machine_name AS MachineName, public_key AS PublicKey, issued_at_utc AS IssuedAtUtcText,
                   expires_at_utc AS ExpiresAtUtcText, last_seen_utc AS LastSeenUtcText,
                   app_version AS AppVersion, reissue_allowed AS ReissueAllowed
            FROM machines
            WHERE client_key = @ClientKey AND machine_key = @MachineKey;
            """, new { ClientKey = MachineClientKey(clientName), MachineKey = MachineKeyFor(machineName) });
    }

    /// <summary>
    /// Every registration, ordered by client name and then machine name.
    /// </summary>
    public async Task<IReadOnlyList<MachineRow>> GetMachinesAsync(CancellationToken cancellationToken)
    {
        using var connection = await database.OpenAsync(cancellationToken);

        var rows = await connection.QueryAsync<MachineRow>("""
            SELECT client_key AS ClientKey, machine_key AS MachineKey, client_name AS ClientName,
                   machine_name AS MachineName, public_key AS PublicKey, issued_at_utc AS IssuedAtUtcText,
                   expires_at_utc AS ExpiresAtUtcText, last_seen_utc AS LastSeenUtcText,
                   app_version AS AppVersion, reissue_allowed AS ReissueAllowed
            FROM machines
            ORDER BY client_name, machine_name;
            """);

        return [.. rows];
    }

    /// <summary>
    /// Every client's registration of one machine name, ordered by client name.
    /// </summary>
    public async Task<IReadOnlyList<MachineRow>> GetMachineRowsAsync(string machineName, CancellationToken cancellationToken)
    {
        using var connection = await database.OpenAsync(cancellationToken);

        var rows = await connection.QueryAsync<MachineRow>("""
            SELECT client_key AS ClientKey, machine_key AS MachineKey, client_name AS ClientName,
                   machine_name AS MachineName, public_key AS PublicKey, issued_at_utc AS IssuedAtUtcText,
                   expires_at_utc AS ExpiresAtUtcText, last_seen_utc AS LastSeenUtcText,
                   app_version AS AppVersion, reissue_allowed AS ReissueAllowed
            FROM machines
            WHERE machine_key = @MachineKey
            ORDER BY client_name;
            """, new { MachineKey = MachineKeyFor(machineName) });

        return [.. rows];
    }

    public async Task LinkClientToMachineAsync(string? clientName, MachineRow owner, string? appVersion, CancellationToken cancellationToken)
    {
        using var connection = await database.OpenAsync(cancellationToken);

        // Adds a row for another client on the same machine by copying the owner's key and its
        // issue and expiry times, with last seen set to now and reissue off. When that client
        // already has a row, nothing changes.
        await connection.ExecuteAsync("""
            INSERT INTO machines (client_key, machine_key, client_name, machine_name, public_key,
                                  issued_at_utc, expires_at_utc, last_seen_utc, app_version, reissue_allowed)
            VALUES (@ClientKey, @MachineKey, @ClientName, @MachineName, @PublicKey,
                    @IssuedAt, @ExpiresAt, @At, @AppVersion, 0)
            ON CONFLICT(client_key, machine_key) DO NOTHING;
            """,
            new
            {
                ClientKey = MachineClientKey(clientName),
                owner.MachineKey,
                ClientName = clientName,
                owner.MachineName,
                owner.PublicKey,
                IssuedAt = owner.IssuedAtUtcText,
                ExpiresAt = owner.ExpiresAtUtcText,
                At = Text(timeProvider.GetUtcNow()),
                AppVersion = appVersion,
            });
    }

    public async Task ReplaceMachineKeyAsync(string machineName, string oldPublicKey, string newPublicKey, DateTimeOffset issuedAt, DateTimeOffset expiresAt, CancellationToken cancellationToken)
    {
        using var connection = await database.OpenAsync(cancellationToken);

        // Swaps the key in every row of the machine that still carries the old key, across all
        // clients linked to it, and clears the reissue permission. When no row holds the old key,
        // nothing changes.
        await connection.ExecuteAsync("""
            UPDATE machines
               SET public_key = @NewKey,
                   issued_at_utc = @IssuedAt,
                   expires_at_utc = @ExpiresAt,
                   reissue_allowed = 0
             WHERE machine_key = @MachineKey AND public_key = @OldKey;
            """,
            new
            {
                MachineKey = MachineKeyFor(machineName),
                OldKey = oldPublicKey,
                NewKey = newPublicKey,
                IssuedAt = Text(issuedAt),
                ExpiresAt = Text(expiresAt),
            });
    }

    public async Task SaveMachineAsync(string? clientName, string machineName, string publicKey, DateTimeOffset issuedAt, DateTimeOffset expiresAt, string? appVersion, CancellationToken cancellationToken)
    {
        using var connection = await database.OpenAsync(cancellationToken);

        // On insert, last_seen_utc starts at the issue time. An update leaves last_seen_utc alone
        // and overwrites names, key, dates and version.
        await connection.ExecuteAsync("""
            INSERT INTO machines (client_key, machine_key, client_name, machine_name, public_key,
                                  issued_at_utc, expires_at_utc, last_seen_utc, app_version, reissue_allowed)
            VALUES (@ClientKey, @MachineKey, @ClientName, @MachineName, @PublicKey,
                    @IssuedAt, @ExpiresAt, @IssuedAt, @AppVersion, 0)
            ON CONFLICT(client_key, machine_key) DO UPDATE SET
                client_name = excluded.client_name,
                machine_name = excluded.machine_name,
                public_key = excluded.public_key,
                issued_at_utc = excluded.issued_at_utc,
                expires_at_utc = excluded.expires_at_utc,
                app_version = excluded.app_version,
                -- Разрешение одноразовое: выдали паспорт — снимаем.
                reissue_allowed = 0;
            """,
            new
            {
                ClientKey = MachineClientKey(clientName),
                MachineKey = MachineKeyFor(machineName),
                ClientName = clientName,
                MachineName = machineName,
                PublicKey = publicKey,
                IssuedAt = Text(issuedAt),
                ExpiresAt = Text(expiresAt),
                AppVersion = appVersion,
            });
    }

    public async Task TouchMachineAsync(string? clientName, string machineName, string? appVersion, CancellationToken cancellationToken)
    {
        using var connection = await database.OpenAsync(cancellationToken);

        // A null version keeps the stored one, and no row is created when the machine has none for
        // this client.
        await connection.ExecuteAsync("""
            UPDATE machines
               SET last_seen_utc = @At,
                   app_version = COALESCE(@AppVersion, app_version)
             WHERE client_key = @ClientKey AND machine_key = @MachineKey;
            """,
            new
            {
                ClientKey = MachineClientKey(clientName),
                MachineKey = MachineKeyFor(machineName),
                At = Text(timeProvider.GetUtcNow()),
                AppVersion = appVersion,
            });
    }

    public async Task<bool> AllowMachineReissueAsync(string clientKey, string machineKey, CancellationToken cancellationToken)
    {
        using var connection = await database.OpenAsync(cancellationToken);

        // Flags every row of the machine that shares the public key of this client's row, so the
        // rows of linked clients get the permission too. With no row for the client the subquery
        // yields NULL. public_key = NULL then matches nothing and the result is false.
        var updated = await connection.ExecuteAsync("""
            UPDATE machines SET reissue_allowed = 1
             WHERE machine_key = @MachineKey
               AND public_key = (SELECT public_key FROM machines
                                  WHERE client_key = @ClientKey AND machine_key = @MachineKey);
            """, new { ClientKey = clientKey, MachineKey = machineKey });

        return updated > 0;
    }

    public async Task<bool> ForgetMachineAsync(string clientKey, string machineKey, CancellationToken cancellationToken)
    {
        using var connection = await database.OpenAsync(cancellationToken);

        // Deletes by the same matching as AllowMachineReissueAsync: every row of the machine that
        // shares this client's key, or none when the client has no row.
        var deleted = await connection.ExecuteAsync("""
            DELETE FROM machines
             WHERE machine_key = @MachineKey
               AND public_key = (SELECT public_key FROM machines
                                  WHERE client_key = @ClientKey AND machine_key = @MachineKey);
            """, new { ClientKey = clientKey, MachineKey = machineKey });

        return deleted > 0;
    }

    public async Task<int> PurgeOldReportsAsync(TimeSpan keep, CancellationToken cancellationToken)
    {
        using var connection = await database.OpenAsync(cancellationToken);

        // Deletes reports created before now minus keep, but the newest backup run of each client
        // key and job name stays at any age. With keep of 30 days, a job that last ran 90 days ago
        // keeps that one report. Rejected reports are cleared on their own fixed 90-day border,
        // and only the report count is returned.
        var border = Text(timeProvider.GetUtcNow() - keep);
        var deleted = await connection.ExecuteAsync("""
            DELETE FROM reports
             WHERE created_at_utc < @Border
               AND NOT (kind = @BackupRun
                        AND created_at_utc = (SELECT MAX(r2.created_at_utc) FROM reports r2
                                               WHERE r2.client_key IS reports.client_key
                                                 AND r2.job_name IS reports.job_name
                                                 AND r2.kind = @BackupRun));
            """, new { Border = border, BackupRun = (int)ReportKind.BackupRun });

        await connection.ExecuteAsync(
            "DELETE FROM rejected_reports WHERE rejected_at_utc < @Border;",
            new { Border = Text(timeProvider.GetUtcNow().AddDays(-90)) });

        return deleted;
    }

    public async Task<bool> SaveRejectedAsync(string path, string? originalPath, string? clientName, string? machineName, string? reason, string? storage, CancellationToken cancellationToken)
    {
        using var connection = await database.OpenAsync(cancellationToken);

        var now = timeProvider.GetUtcNow();
        // Counts this machine's rejections in the last 24 hours before writing, so the result is
        // true only for its first rejection in that day. IS lets a null machine name match other
        // unnamed rejections. INSERT OR REPLACE stores the row even when it collides with an
        // existing one.
        var earlier = await connection.ExecuteScalarAsync<long>("""
            SELECT COUNT(*) FROM rejected_reports
             WHERE machine_name IS @MachineName AND rejected_at_utc >= @DayAgo;
            """, new { MachineName = machineName, DayAgo = Text(now.AddDays(-1)) });

        await connection.ExecuteAsync("""
            INSERT OR REPLACE INTO rejected_reports
                (path, original_path, client_name, machine_name, reason, rejected_at_utc, storage)
            VALUES (@Path, @OriginalPath, @ClientName, @MachineName, @Reason, @At, @Storage);
            """,
            new
            {
                Storage = storage,
                Path = path,
                OriginalPath = originalPath,
                ClientName = clientName,
                MachineName = machineName,
                Reason = reason,
                At = Text(now),
            });

        return earlier == 0;
    }

    public async Task<IReadOnlyList<RejectedRow>> GetRejectedAsync(int limit, CancellationToken cancellationToken)
    {
        using var connection = await database.OpenAsync(cancellationToken);

        var rows = await connection.QueryAsync<RejectedRow>("""
            SELECT path AS Path, original_path AS OriginalPath, client_name AS ClientName,
                   machine_name AS MachineName, reason AS Reason, rejected_at_utc AS RejectedAtUtcText
            FROM rejected_reports
            ORDER BY rejected_at_utc DESC
            LIMIT @Limit;
            """, new { Limit = limit });

        return [.. rows];
    }

    public async Task<IReadOnlyList<RejectedRow>> TakeRejectedReportsOfMachineAsync(string? machineName, string? storage, CancellationToken cancellationToken)
    {
        using var connection = await database.OpenAsync(cancellationToken);

        // Selects the machine's rejected rows from one storage whose original path ends with
        // .report.json, deletes them one by one, and returns them. A null storage compares with =
        // and matches no row, so nothing is taken. A null machine name matches through IS.
        var rows = (await connection.QueryAsync<RejectedRow>("""
            SELECT path AS Path, original_path AS OriginalPath, client_name AS ClientName,
                   machine_name AS MachineName, reason AS Reason, rejected_at_utc AS RejectedAtUtcText
            FROM rejected_reports
            WHERE machine_name IS @MachineName AND original_path LIKE @Reports AND storage = @Storage;
            """, new { MachineName = machineName, Reports = "%.report.json", Storage = storage })).ToList();

        foreach (var row in rows)
        {
            await connection.ExecuteAsync(
                "DELETE FROM rejected_reports WHERE path = @Path AND storage = @Storage;",
                new { row.Path, Storage = storage });
        }

        return rows;
    }

    /// <summary>
    /// Machines without a client get an empty string in place of a client key.
    /// </summary>
    private static string MachineClientKey(string? clientName)
        => ClientKey.Normalize(clientName) ?? string.Empty;

    /// <summary>
    /// Trimmed and lower-cased invariantly; the machines table and the block-list grouping both use
    /// this form.
    /// </summary>
    private static string MachineKeyFor(string machineName)
        => machineName.Trim().ToLowerInvariant();

    /// <summary>
    /// Equal times return right, which has the same value.
    /// </summary>
    private static DateTimeOffset Earlier(DateTimeOffset left, DateTimeOffset right)
        => left < right ? left : right;

    /// <summary>
    /// A blank client name gives the machine name plus a fixed suffix, so each machine without a
    /// client becomes a client of its own. Otherwise the trimmed client name is used.
    /// </summary>
    private static string DisplayNameFor(string? clientName, string machineName)
        => string.IsNullOrWhiteSpace(clientName) ? machineName + " (без клиента)" : clientName.Trim();

    /// <summary>
    /// Runs the display name through ClientKey.Normalize, falling back to the display name itself
    /// when that returns null. SaveReportAsync, SaveMachineJobsAsync and TouchClientAsync all use
    /// it, so a report, its job list and its client row share one key.
    /// </summary>
    public static string KeyFor(string? clientName, string machineName)
        => ClientKey.Normalize(DisplayNameFor(clientName, machineName)) ?? DisplayNameFor(clientName, machineName);

    public async Task<IReadOnlyList<SeatRow>> GetSeatsAsync(CancellationToken cancellationToken)
    {
        using var connection = await database.OpenAsync(cancellationToken);

        // All seats in order of first grant, with rowid breaking ties between equal times.
        var rows = await connection.QueryAsync<SeatRow>("""
            SELECT public_key AS PublicKey, machine_name AS MachineName, first_granted_utc AS FirstGrantedUtcText,
                   granted_at_utc AS GrantedAtUtcText, expires_at_utc AS ExpiresAtUtcText,
                   license_number AS LicenseNumber, license_revision AS LicenseRevision,
                   released_at_utc AS ReleasedAtUtcText, release_order AS ReleaseOrder, grant_json AS GrantJson
            FROM license_seats
            ORDER BY first_granted_utc, rowid;
            """);

        return [.. rows];
    }

    public async Task SaveSeatAsync(SeatRow seat, DateTimeOffset roundStartedUtc, CancellationToken cancellationToken)
    {
        using var connection = await database.OpenAsync(cancellationToken);

        // Upsert by public key. The release fields stay as stored when the stored release is at or
        // after roundStartedUtc; an older or absent release takes the incoming values. Example: a
        // round starts, ReleaseSeatAsync then releases the seat, and the round saves its earlier
        // copy with no release. The stored release and its order survive.
        await connection.ExecuteAsync("""
            INSERT INTO license_seats (public_key, machine_name, first_granted_utc, granted_at_utc, expires_at_utc,
                                       license_number, license_revision, released_at_utc, release_order, grant_json)
            VALUES (@PublicKey, @MachineName, @FirstGrantedUtcText, @GrantedAtUtcText, @ExpiresAtUtcText,
                    @LicenseNumber, @LicenseRevision, @ReleasedAtUtcText, @ReleaseOrder, @GrantJson)
            ON CONFLICT (public_key) DO UPDATE SET
                machine_name = excluded.machine_name,
                first_granted_utc = excluded.first_granted_utc,
                granted_at_utc = excluded.granted_at_utc,
                expires_at_utc = excluded.expires_at_utc,
                license_number = excluded.license_number,
                license_revision = excluded.license_revision,
                released_at_utc = CASE
                    WHEN license_seats.released_at_utc IS NOT NULL AND license_seats.released_at_utc >= @RoundStarted
                        THEN license_seats.released_at_utc
                    ELSE excluded.released_at_utc
                END,
                release_order = CASE
                    WHEN license_seats.released_at_utc IS NOT NULL AND license_seats.released_at_utc >= @RoundStarted
                        THEN license_seats.release_order
                    ELSE excluded.release_order
                END,
                grant_json = excluded.grant_json;
            """,
            new
            {
                seat.PublicKey,
                seat.MachineName,
                seat.FirstGrantedUtcText,
                seat.GrantedAtUtcText,
                seat.ExpiresAtUtcText,
                seat.LicenseNumber,
                seat.LicenseRevision,
                seat.ReleasedAtUtcText,
                seat.ReleaseOrder,
                seat.GrantJson,
                RoundStarted = Text(roundStartedUtc),
            });
    }

    public async Task<bool> MoveSeatAsync(string oldPublicKey, string newPublicKey, CancellationToken cancellationToken)
    {
        using var connection = await database.OpenAsync(cancellationToken);

        // Returns false when the old key holds no seat or the new key already holds one; in both
        // cases nothing changes.
        var moved = await connection.ExecuteAsync("""
            UPDATE license_seats SET public_key = @NewKey, license_revision = -1
            WHERE public_key = @OldKey
              AND NOT EXISTS (SELECT 1 FROM license_seats WHERE public_key = @NewKey);
            """, new { OldKey = oldPublicKey, NewKey = newPublicKey });

        return moved > 0;
    }

    public async Task<bool> ReleaseSeatAsync(string publicKey, CancellationToken cancellationToken)
    {
        using var connection = await database.OpenAsync(cancellationToken);

        // Only the first release counts: a seat already released stays untouched and false comes
        // back. release_order is the highest order over all seats plus one, so the first release
        // gets 1 and the next gets 2.
        var released = await connection.ExecuteAsync("""
            UPDATE license_seats
            SET released_at_utc = @Now,
                release_order = (SELECT COALESCE(MAX(release_order), 0) + 1 FROM license_seats)
            WHERE public_key = @PublicKey AND released_at_utc IS NULL;
            """, new { PublicKey = publicKey, Now = Text(timeProvider.GetUtcNow()) });

        return released > 0;
    }

    /// <summary>
    /// The O format of the UTC value gives fixed-width text ending in Z with seven fractional
    /// digits, so string order equals time order in every SQL comparison here. This overload passes
    /// null through for optional columns.
    /// </summary>
    private static string? Text(DateTimeOffset? value)
        => value?.UtcDateTime.ToString("O", CultureInfo.InvariantCulture);

    private static string Text(DateTimeOffset value)
        => value.UtcDateTime.ToString("O", CultureInfo.InvariantCulture);

    /// <summary>
    /// Text without an offset is read as UTC, and the result is in UTC. Null, empty or unparseable
    /// text gives DateTimeOffset.MinValue, which IsSilent treats as no report.
    /// </summary>
    private static DateTimeOffset ParseOrDefault(string? text)
        => DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var value)
            ? value
            : DateTimeOffset.MinValue;

    /// <summary>
    /// Raw row of GetStorageUsageAsync; the base fields are nullable because the base side comes
    /// through a LEFT JOIN.
    /// </summary>
    private sealed class StorageUsageRaw
    {
        public long LatestBytes { get; init; }
        public long? BaseBytes { get; init; }
        public string? BaseAtText { get; init; }
        public string StorageHost { get; init; } = string.Empty;
        public string ClientKey { get; init; } = string.Empty;
        public string ClientName { get; init; } = string.Empty;
        public string MachineName { get; init; } = string.Empty;
        public string JobName { get; init; } = string.Empty;
        public string LatestAtText { get; init; } = string.Empty;
    }

    /// <summary>
    /// Row of GetCalendarReportsAsync before the enum casts and time parsing.
    /// </summary>
    private sealed class CalendarRow
    {
        public int Kind { get; init; }
        public int? Status { get; init; }
        public string? JobName { get; init; }
        public string? ErrorMessage { get; init; }
        public long ArchiveSizeBytes { get; init; }
        public long ExpectedIntervalMinutes { get; init; }
        public string? JobId { get; init; }
        public string ReportId { get; init; } = string.Empty;
        public string ClientKey { get; init; } = string.Empty;
        public string ClientName { get; init; } = string.Empty;
        public string MachineName { get; init; } = string.Empty;
        public string CreatedAtUtcText { get; init; } = string.Empty;
    }

    /// <summary>
    /// Silence inputs for one client; NotYetNotified turns false once TakeSilentClientsAsync has
    /// marked the current last report.
    /// </summary>
    private sealed class SilenceRow
    {
        public long Blocked { get; init; }
        public bool NotYetNotified { get; init; }
        public long? ExpectedIntervalMinutes { get; init; }
        public bool NoActiveJobs { get; init; }
        public string ClientKey { get; init; } = string.Empty;
        public string ClientName { get; init; } = string.Empty;
        public string LastReportUtcText { get; init; } = string.Empty;

        /// <summary>
        /// A blocked client, a client with no active jobs, or one without a parseable last report
        /// is never silent. Otherwise the time since the last report is compared with
        /// SilenceRule.Threshold for the alarm and the expected interval. That interval is null
        /// when no positive value is known.
        /// </summary>
        public bool IsSilent(DateTimeOffset now, TimeSpan silenceAlarm)
        {
            if (Blocked != 0 || NoActiveJobs)
            {
                return false;
            }

            var lastReport = ParseOrDefault(LastReportUtcText);
            if (lastReport == DateTimeOffset.MinValue)
            {
                return false;
            }

            var expected = ExpectedIntervalMinutes is long minutes && minutes > 0
                ? TimeSpan.FromMinutes(minutes)
                : (TimeSpan?)null;
            return now - lastReport > SilenceRule.Threshold(silenceAlarm, expected);
        }
    }

    /// <summary>
    /// PublicKey is null for machines known only by name from reports.
    /// </summary>
    private sealed class BlockedMachineRow
    {
        public string? PublicKey { get; init; }
        public string? Reason { get; init; }
        public string? BlockedAtUtcText { get; init; }
        public string MachineName { get; init; } = string.Empty;
        public string ClientName { get; init; } = string.Empty;
    }

    /// <summary>
    /// Blocked client row of GetBlockListAsync; the time stays text until ParseOrDefault reads it.
    /// </summary>
    private sealed class BlockedRow
    {
        public string? Reason { get; init; }
        public string? BlockedAtUtcText { get; init; }
        public string ClientName { get; init; } = string.Empty;
    }
}
