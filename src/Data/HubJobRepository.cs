/*
 * Keeps backup jobs that the hub manages, one set per machine, along with per-machine bookkeeping,
 * in a SQL database through Dapper; templates live in a separate table with no link to machines. A
 * machine is keyed by a hash of its public key. Methods that take a public key first create or
 * rename the machine row inside the same transaction as their write. Each job change raises the
 * machine's revision, a publication is stored only when its serial grows, and reported state is
 * stored only when it is newer. Each public method opens its own connection, and multi-step writes
 * commit only after their last statement.
 */
using System.Security.Cryptography;
using System.Text;
using BackupManager.Application.Jobs;
using BackupManager.Application.Serialization;
using BackupManager.Core.Model;
using Dapper;

namespace BackupManager.Hub.Data;

public sealed class HubJobRepository
{
    private readonly HubDatabase _database;
    /// <summary>
    /// Supplies "now" for every stored timestamp, including the one-day future bound used when
    /// accepting machine state.
    /// </summary>
    private readonly TimeProvider _timeProvider;

    public HubJobRepository(HubDatabase database, TimeProvider timeProvider)
    {
        _database = database;
        _timeProvider = timeProvider;
    }

    /// <summary>
    /// ASCII-encodes the key, hashes it with SHA-256 and renders the 32-byte digest as 64 lowercase
    /// hex characters. The same key always gives the same id, so the id can be recomputed from the
    /// key at any time.
    /// </summary>
    public static string MachineIdFor(string publicKey)
        => Convert.ToHexString(SHA256.HashData(Encoding.ASCII.GetBytes(publicKey))).ToLowerInvariant();

    public async Task<IReadOnlyList<HubJobMachineRow>> GetMachinesAsync(CancellationToken cancellationToken)
    {
        using var connection = await _database.OpenAsync(cancellationToken);
        // MachineColumns aliases the snake_case columns to the row's property names so Dapper can
        // map them.
        var rows = await connection.QueryAsync<HubJobMachineRow>("SELECT " + MachineColumns + " FROM hub_job_machines ORDER BY machine_name;");
        return rows.ToList();
    }

    public async Task<HubJobMachineRow?> GetMachineAsync(string machineId, CancellationToken cancellationToken)
    {
        using var connection = await _database.OpenAsync(cancellationToken);
        // Returns null when no row has this id.
        return await connection.QuerySingleOrDefaultAsync<HubJobMachineRow>(
            "SELECT " + MachineColumns + " FROM hub_job_machines WHERE machine_id = @MachineId;", new { MachineId = machineId });
    }

    /// <summary>Включить или выключить управление машиной.</summary>
    public async Task<bool> SetManagedAsync(string publicKey, string machineName, bool managed, CancellationToken cancellationToken)
    {
        using var connection = await _database.OpenAsync(cancellationToken);
        using var transaction = connection.BeginTransaction();
        var machineId = MachineIdFor(publicKey);
        // Ensures the row exists before the UPDATE below, so an unknown machine is created and
        // then switched rather than silently skipped.
        await EnsureMachineAsync(connection, transaction, machineId, publicKey, machineName);
        // The managed <> @Managed condition makes a repeated call a no-op: the revision goes up
        // only on a real change, and the returned flag reports whether one happened.
        var changed = await connection.ExecuteAsync(
            """
            UPDATE hub_job_machines SET managed = @Managed, revision = revision + 1
             WHERE machine_id = @MachineId AND managed <> @Managed;
            """, new { MachineId = machineId, Managed = managed ? 1 : 0 }, transaction);
        transaction.Commit();
        return changed > 0;
    }

    public async Task<IReadOnlyList<BackupJob>> GetJobsAsync(string machineId, CancellationToken cancellationToken)
    {
        using var connection = await _database.OpenAsync(cancellationToken);
        var json = await connection.QueryAsync<string>(
            "SELECT job_json FROM hub_jobs WHERE machine_id = @MachineId;", new { MachineId = machineId });
        // Sorting happens in memory with the current culture, ignoring case. Parse throws on any
        // unreadable row, so one corrupt job fails the whole listing.
        return json.Select(Parse).OrderBy(job => job.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    public async Task<BackupJob?> GetJobAsync(string machineId, Guid jobId, CancellationToken cancellationToken)
    {
        using var connection = await _database.OpenAsync(cancellationToken);
        // Job ids are stored as "D"-format GUID text, the same form SaveJobAsync writes, so
        // lookups must use that format too.
        var json = await connection.QuerySingleOrDefaultAsync<string>(
            "SELECT job_json FROM hub_jobs WHERE machine_id = @MachineId AND job_id = @JobId;",
            new { MachineId = machineId, JobId = jobId.ToString("D") });
        return json is null ? null : Parse(json);
    }

    public async Task<IReadOnlyDictionary<string, int>> GetJobCountsAsync(CancellationToken cancellationToken)
    {
        using var connection = await _database.OpenAsync(cancellationToken);
        var rows = await connection.QueryAsync<(string MachineId, long Count)>(
            "SELECT machine_id AS MachineId, COUNT(*) AS Count FROM hub_jobs GROUP BY machine_id;");
        // Machines with no jobs do not appear in the dictionary, so a missing key means zero. SQL
        // COUNT comes back as long and is narrowed to int.
        return rows.ToDictionary(row => row.MachineId, row => (int)row.Count, StringComparer.Ordinal);
    }

    public async Task<int> CountJobsAsync(string machineId, CancellationToken cancellationToken)
    {
        using var connection = await _database.OpenAsync(cancellationToken);
        return await connection.ExecuteScalarAsync<int>(
            "SELECT COUNT(*) FROM hub_jobs WHERE machine_id = @MachineId;", new { MachineId = machineId });
    }

    public async Task SaveJobAsync(string publicKey, string machineName, BackupJob job, CancellationToken cancellationToken)
    {
        using var connection = await _database.OpenAsync(cancellationToken);
        using var transaction = connection.BeginTransaction();
        var machineId = MachineIdFor(publicKey);
        await EnsureMachineAsync(connection, transaction, machineId, publicKey, machineName);
        // Upserts on (machine_id, job_id), so saving an existing id replaces its JSON and
        // timestamp. The stored copy always has ManagedByHub set, and `with` leaves the caller's
        // job unchanged.
        await connection.ExecuteAsync(
            """
            INSERT INTO hub_jobs (machine_id, job_id, job_json, updated_at_utc)
            VALUES (@MachineId, @JobId, @Json, @Now)
            ON CONFLICT (machine_id, job_id) DO UPDATE SET
                job_json = excluded.job_json,
                updated_at_utc = excluded.updated_at_utc;
            """,
            new
            {
                MachineId = machineId,
                JobId = job.Id.ToString("D"),
                Json = BackupJson.Serialize(job with { ManagedByHub = true }),
                Now = Text(_timeProvider.GetUtcNow()),
            }, transaction);
        // Raising the revision in the same transaction means the job change and the revision
        // change commit together or not at all.
        await BumpAsync(connection, transaction, machineId);
        transaction.Commit();
    }

    public async Task<BackupJob?> DeleteJobAsync(string machineId, Guid jobId, CancellationToken cancellationToken)
    {
        using var connection = await _database.OpenAsync(cancellationToken);
        using var transaction = connection.BeginTransaction();
        // Reads inside the transaction, so the job returned is the one that gets deleted.
        var json = await connection.QuerySingleOrDefaultAsync<string>(
            "SELECT job_json FROM hub_jobs WHERE machine_id = @MachineId AND job_id = @JobId;",
            new { MachineId = machineId, JobId = jobId.ToString("D") }, transaction);
        // When the job is absent, nothing has been written, the revision is not raised and the
        // uncommitted transaction is simply disposed.
        if (json is null) return null;
        await connection.ExecuteAsync("DELETE FROM hub_jobs WHERE machine_id = @MachineId AND job_id = @JobId;",
            new { MachineId = machineId, JobId = jobId.ToString("D") }, transaction);
        await BumpAsync(connection, transaction, machineId);
        transaction.Commit();
        return Parse(json);
    }

    /// <summary>Явный выпуск набора: поднимает ревизию заданий машины.</summary>
    public async Task BumpRevisionAsync(string machineId, CancellationToken cancellationToken)
    {
        using var connection = await _database.OpenAsync(cancellationToken);
        using var transaction = connection.BeginTransaction();
        await BumpAsync(connection, transaction, machineId);
        transaction.Commit();
    }

    /// <summary>
    /// Moves the serial up to at least the serial the machine reports as applied, raises the
    /// revision and sets published_revision to -1.
    /// </summary>
    public async Task RequestReissueAsync(string machineId, long appliedSerial, CancellationToken cancellationToken)
    {
        using var connection = await _database.OpenAsync(cancellationToken);
        // The two-argument MAX keeps the serial from going down: stored 5 with applied 7 gives 7,
        // while stored 9 with applied 7 stays 9.
        await connection.ExecuteAsync(
            """
            UPDATE hub_job_machines
               SET serial = MAX(serial, @Applied), revision = revision + 1, published_revision = -1
             WHERE machine_id = @MachineId;
            """, new { MachineId = machineId, Applied = appliedSerial });
    }

    public async Task SavePublicationAsync(string machineId, string machineName, long revision, long serial,
        string fileJson, int jobCount, CancellationToken cancellationToken)
    {
        using var connection = await _database.OpenAsync(cancellationToken);
        // The serial < @Serial guard ignores a publication whose serial is not larger. With stored
        // serial 7, saving 6 or 7 changes nothing and 8 applies. Nothing reports which happened. A
        // successful publication also clears any recorded problem.
        await connection.ExecuteAsync(
            """
            UPDATE hub_job_machines
               SET machine_name = @MachineName,
                   published_revision = @Revision,
                   serial = @Serial,
                   published_json = @Json,
                   published_job_count = @JobCount,
                   published_at_utc = @Now,
                   problem = NULL
             WHERE machine_id = @MachineId AND serial < @Serial;
            """, new
            {
                MachineId = machineId,
                MachineName = machineName,
                Revision = revision,
                Serial = serial,
                Json = fileJson,
                JobCount = jobCount,
                Now = Text(_timeProvider.GetUtcNow()),
            });
    }

    public async Task SetProblemAsync(string machineId, string? problem, CancellationToken cancellationToken)
    {
        using var connection = await _database.OpenAsync(cancellationToken);
        // Passing null clears the problem.
        await connection.ExecuteAsync("UPDATE hub_job_machines SET problem = @Problem WHERE machine_id = @MachineId;",
            new { MachineId = machineId, Problem = problem });
    }

    /// <summary>Принять состояние машины. Более старое сообщение не затирает уже принятое.</summary>
    /// <returns>true, когда машина приняла новое состояние.</returns>
    public async Task<bool> SaveStateAsync(string publicKey, string machineName, DateTimeOffset reportedAtUtc, string stateJson,
        CancellationToken cancellationToken)
    {
        using var connection = await _database.OpenAsync(cancellationToken);
        using var transaction = connection.BeginTransaction();
        var machineId = MachineIdFor(publicKey);
        await EnsureMachineAsync(connection, transaction, machineId, publicKey, machineName);
        // State is taken when none is stored, when the stored report is older, or when the stored
        // report lies more than a day ahead of the hub clock, so a bad future timestamp cannot
        // block updates forever. An equal timestamp is rejected: with 10:00 stored, a 09:59 or
        // 10:00 report is ignored and 10:01 is accepted. The comparison is on text, which orders
        // correctly because Text always produces fixed-width UTC strings.
        var changed = await connection.ExecuteAsync(
            """
            UPDATE hub_job_machines
               SET state_json = @Json, state_reported_utc = @Reported, state_received_utc = @Now
             WHERE machine_id = @MachineId
               AND (state_reported_utc IS NULL OR state_reported_utc < @Reported OR state_reported_utc > @Future);
            """, new
            {
                MachineId = machineId,
                Json = stateJson,
                Reported = Text(reportedAtUtc),
                Now = Text(_timeProvider.GetUtcNow()),
                Future = Text(_timeProvider.GetUtcNow().AddDays(1)),
            }, transaction);
        // Commits even when the state was rejected, so the machine row and name from
        // EnsureMachineAsync are kept.
        transaction.Commit();
        return changed > 0;
    }

    /// <summary>True — уведомить о сбое этого выпуска можно; отметка защищает от повторной рассылки.</summary>
    public async Task<bool> MarkFailureNotifiedAsync(string machineId, long serial, CancellationToken cancellationToken)
    {
        using var connection = await _database.OpenAsync(cancellationToken);
        // Returns true only the first time a given serial is marked. With 4 stored, marking 5
        // gives true and stores 5, and marking 5 again gives false. Because the test is <> rather
        // than <, marking 4 afterwards gives true again.
        var changed = await connection.ExecuteAsync(
            """
            UPDATE hub_job_machines SET notified_failed_serial = @Serial
             WHERE machine_id = @MachineId AND (notified_failed_serial IS NULL OR notified_failed_serial <> @Serial);
            """, new { MachineId = machineId, Serial = serial });
        return changed > 0;
    }

    /// <summary>Перевести учётку машины на новый ключ (переустановка машины).
    /// Задания машины сохраняются; выпуск перевыписывается в новой учётке.</summary>
    public async Task<bool> MoveMachineAsync(string oldPublicKey, string newPublicKey, CancellationToken cancellationToken)
    {
        var oldId = MachineIdFor(oldPublicKey);
        var newId = MachineIdFor(newPublicKey);
        using var connection = await _database.OpenAsync(cancellationToken);
        using var transaction = connection.BeginTransaction();
        // Refuses the move when a row already uses the new key's id, which keeps two machine
        // records from colliding under one id.
        var exists = await connection.ExecuteScalarAsync<long>(
            "SELECT COUNT(*) FROM hub_job_machines WHERE machine_id = @NewId;", new { NewId = newId }, transaction);
        // Returns before any write, so the disposed transaction leaves the data untouched.
        if (exists > 0) return false;
        // The reinstalled machine starts with no reported state or failure notice. Its revision is
        // raised and published_revision set to -1 while its jobs are kept.
        var moved = await connection.ExecuteAsync(
            """
            UPDATE hub_job_machines
               SET machine_id = @NewId, public_key = @NewKey, revision = revision + 1, published_revision = -1,
                   state_json = NULL, state_reported_utc = NULL, state_received_utc = NULL, notified_failed_serial = NULL
             WHERE machine_id = @OldId;
            """, new { OldId = oldId, NewId = newId, NewKey = newPublicKey }, transaction);
        // Re-points the jobs to the new id in the same transaction, so jobs and machine row move
        // together.
        await connection.ExecuteAsync(
            "UPDATE hub_jobs SET machine_id = @NewId WHERE machine_id = @OldId;",
            new { OldId = oldId, NewId = newId }, transaction);
        transaction.Commit();
        // False when no machine row had the old id.
        return moved > 0;
    }

    // --- шаблоны: общее сохранение, связь с машинами не существует ---

    public async Task<IReadOnlyList<BackupJob>> GetTemplatesAsync(CancellationToken cancellationToken)
    {
        using var connection = await _database.OpenAsync(cancellationToken);
        var json = await connection.QueryAsync<string>("SELECT job_json FROM hub_job_templates;");
        // Same in-memory, culture-aware, case-insensitive ordering as machine jobs; a bad row
        // throws.
        return json.Select(Parse).OrderBy(job => job.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    public async Task<BackupJob?> GetTemplateAsync(Guid templateId, CancellationToken cancellationToken)
    {
        using var connection = await _database.OpenAsync(cancellationToken);
        var json = await connection.QuerySingleOrDefaultAsync<string>(
            "SELECT job_json FROM hub_job_templates WHERE template_id = @Id;", new { Id = templateId.ToString("D") });
        return json is null ? null : Parse(json);
    }

    public async Task SaveTemplateAsync(BackupJob template, CancellationToken cancellationToken)
    {
        using var connection = await _database.OpenAsync(cancellationToken);
        // Upserts by template id and stores the name in its own column next to the JSON. Unlike
        // jobs, the JSON is stored as given, with no ManagedByHub change.
        await connection.ExecuteAsync(
            """
            INSERT INTO hub_job_templates (template_id, name, job_json, updated_at_utc)
            VALUES (@Id, @Name, @Json, @Now)
            ON CONFLICT (template_id) DO UPDATE SET
                name = excluded.name,
                job_json = excluded.job_json,
                updated_at_utc = excluded.updated_at_utc;
            """,
            new
            {
                Id = template.Id.ToString("D"),
                template.Name,
                Json = BackupJson.Serialize(template),
                Now = Text(_timeProvider.GetUtcNow()),
            });
    }

    public async Task<BackupJob?> DeleteTemplateAsync(Guid templateId, CancellationToken cancellationToken)
    {
        // Reads the template first on its own connection to have something to return, then deletes
        // it on a second connection without a transaction.
        var existing = await GetTemplateAsync(templateId, cancellationToken);
        if (existing is null) return null;
        using var connection = await _database.OpenAsync(cancellationToken);
        await connection.ExecuteAsync("DELETE FROM hub_job_templates WHERE template_id = @Id;",
            new { Id = templateId.ToString("D") });
        // Returns the copy read before the delete.
        return existing;
    }

    public async Task<IReadOnlyList<string>> GetSecretIdsAsync(CancellationToken cancellationToken)
    {
        using var connection = await _database.OpenAsync(cancellationToken);
        // UNION ALL pulls job JSON from both machine jobs and templates in one query.
        var json = await connection.QueryAsync<string>(
            "SELECT job_json FROM hub_jobs UNION ALL SELECT job_json FROM hub_job_templates;");
        // Collects the ids from every job, drops empty ones and removes duplicates by ordinal
        // comparison. Any unparsable row makes the whole call throw.
        return json.Select(Parse).SelectMany(ManagedJobRules.SecretIds)
            .Where(id => id.Length > 0).Distinct(StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// On conflict only the name is updated, so the public key stays as first inserted. It runs on
    /// the caller's transaction so it commits or rolls back with the caller's write.
    /// </summary>
    private static async Task EnsureMachineAsync(System.Data.IDbConnection connection, System.Data.IDbTransaction transaction,
        string machineId, string publicKey, string machineName)
        => await connection.ExecuteAsync(
            """
            INSERT INTO hub_job_machines (machine_id, public_key, machine_name)
            VALUES (@MachineId, @PublicKey, @MachineName)
            ON CONFLICT (machine_id) DO UPDATE SET machine_name = excluded.machine_name;
            """, new { MachineId = machineId, PublicKey = publicKey, MachineName = machineName }, transaction);

    /// <summary>
    /// Affects no row when the machine does not exist. SaveJobAsync always has the row from
    /// EnsureMachineAsync, but DeleteJobAsync and BumpRevisionAsync do not create one.
    /// </summary>
    private static Task BumpAsync(System.Data.IDbConnection connection, System.Data.IDbTransaction transaction, string machineId)
        => connection.ExecuteAsync(
            "UPDATE hub_job_machines SET revision = revision + 1 WHERE machine_id = @MachineId;",
            new { MachineId = machineId }, transaction);

    /// <summary>
    /// Turns both a literal JSON null and a JsonException into InvalidDataException. The message
    /// quotes at most the first 120 characters of the record: a 300-character record shows 120, a
    /// 50-character one shows all 50.
    /// </summary>
    private static BackupJob Parse(string json)
    {
        try { return BackupJson.Deserialize<BackupJob>(json) ?? throw new InvalidDataException("Задание центра в базе пустое (null)."); }
        catch (System.Text.Json.JsonException error)
        {
            throw new InvalidDataException(
                $"Задание центра в базе не разобрано: {error.Message}. Начало записи: «{json[..Math.Min(json.Length, 120)]}».", error);
        }
    }

    /// <summary>
    /// Converts to UTC before formatting with "O". An input of 10:00 at +03:00 becomes
    /// 07:00:00.0000000Z, so every stored value has the same width and the same zone.
    /// </summary>
    private static string Text(DateTimeOffset value)
        => value.UtcDateTime.ToString("O", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// The time columns map to *Text properties because they are stored as the strings produced by
    /// Text.
    /// </summary>
    private const string MachineColumns = """
        machine_id AS MachineId, public_key AS PublicKey, machine_name AS MachineName, managed AS Managed,
        revision AS Revision, published_revision AS PublishedRevision, serial AS Serial,
        published_json AS PublishedJson, published_job_count AS PublishedJobCount,
        published_at_utc AS PublishedAtUtcText, problem AS Problem, state_json AS StateJson,
        state_reported_utc AS StateReportedUtcText, state_received_utc AS StateReceivedUtcText,
        notified_failed_serial AS NotifiedFailedSerial
        """;
}
