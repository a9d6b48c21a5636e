using System.Data;
using System.IO;
using BackupManager.Core.Naming;
using Dapper;
using Microsoft.Data.Sqlite;

namespace BackupManager.Hub.Data;

/// <summary>
/// База центра отчётов: каждая принятая программой доставка плюс список известных клиентов
/// с признаком блокировки. Файл hub.db в папке данных центра.
/// </summary>
public sealed class HubDatabase
{
    /// <summary>
    /// Built once in the constructor and reused for every connection. ForeignKeys=true turns on
    /// foreign key enforcement for each connection opened with it, and ReadWriteCreate lets SQLite
    /// create hub.db when the file is missing.
    /// </summary>
    private readonly string _connectionString;
    private readonly ILogger<HubDatabase> _logger;
    /// <summary>
    /// Set only after every schema and upgrade step has finished. A failed initialization leaves it
    /// false, so the next OpenAsync or InitializeAsync call runs the whole sequence again.
    /// </summary>
    private bool _initialized;
    /// <summary>
    /// Lets one initializer in at a time, so two callers arriving together do not run the CREATE,
    /// DROP and table-rebuild steps over each other.
    /// </summary>
    private readonly SemaphoreSlim _initLock = new(1, 1);

    /// <summary>
    /// Only works out the path and the connection string; the directory and the file are not
    /// touched until InitializeAsync runs.
    /// </summary>
    public HubDatabase(HubPaths paths, ILogger<HubDatabase> logger)
    {
        // The folder comes from HubPaths and the file name is fixed. InitializeAsync also uses
        // this path to create the parent folder and in its log line.
        DatabasePath = Path.Combine(paths.DataDirectory, "hub.db");
        _connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = DatabasePath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Cache = SqliteCacheMode.Default,
            ForeignKeys = true
        }.ToString();
        _logger = logger;
    }

    public string DatabasePath { get; }

    /// <summary>
    /// Returns an already opened connection after making sure the schema is ready. The method does
    /// not dispose the connection, so the caller owns it and must dispose it. Every call goes
    /// through InitializeAsync, which returns on the first _initialized check once the database is
    /// ready, without waiting on the lock.
    /// </summary>
    public async Task<IDbConnection> OpenAsync(CancellationToken cancellationToken)
    {
        await InitializeAsync(cancellationToken);
        var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync(cancellationToken);
        return connection;
    }

    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        if (_initialized) return;
        await _initLock.WaitAsync(cancellationToken);
        try
        {
            // Second check inside the lock: a caller that waited behind a successful initializer
            // returns here instead of running every step again.
            if (_initialized) return;
            // SQLite creates a missing database file but not missing parent directories, so the
            // data folder has to exist before the first open.
            Directory.CreateDirectory(Path.GetDirectoryName(DatabasePath)!);
            await using var connection = new SqliteConnection(_connectionString);
            await connection.OpenAsync(cancellationToken);
            // The WAL setting is stored in the database file itself, so connections opened later
            // by OpenAsync keep it. In WAL mode readers can go on while a writer holds the
            // database.
            await connection.ExecuteAsync("PRAGMA journal_mode=WAL;");
            // With WAL, NORMAL skips the disk sync on each commit. A power loss can drop the
            // latest commits but does not corrupt the file.
            await connection.ExecuteAsync("PRAGMA synchronous=NORMAL;");
            // Creates only the tables and indexes that are absent. On an existing file, a table
            // whose column list has since grown is left as it was, which is why newer columns are
            // added by the upgrade steps below.
            await connection.ExecuteAsync(Schema);
            // Runs after Schema because these steps alter and read tables that Schema guarantees
            // to exist, such as reports and recipients on a brand new file.
            await UpgradeAsync(connection, cancellationToken);
            // Must follow UpgradeAsync. Its recipients copy selects the admin column, which an
            // older file gains only in UpgradeAsync.
            await UpgradeNotificationsAsync(connection);
            // Runs last; it only creates its own tables, which do not depend on the earlier steps.
            await UpgradeManagedJobsAsync(connection);
            _initialized = true;
            _logger.LogInformation("База центра отчётов готова: {Path}", DatabasePath);
        }
        finally
        {
            // Released in finally, so an exception in any step does not leave later callers
            // waiting forever on the semaphore.
            _initLock.Release();
        }
    }

    /// <summary>
    /// Creates the full current set of tables on a new file and adds any that are missing on an old
    /// one. The recipients table here is still in its earlier form keyed by chat_id.
    /// UpgradeNotificationsAsync finds no channel column in it and rebuilds it, so even a new file
    /// ends up with the id/channel layout. Indexes on reports.client_key are created in
    /// UpgradeClientKeysAsync instead, after the column is known to exist. On an older file, CREATE
    /// TABLE IF NOT EXISTS leaves reports without that column, so an index on it here would fail.
    /// </summary>
    const string Schema = """
        -- Отчёты, присланные программами. Ключ — идентификатор отчёта,
        -- поэтому повторно доставленный файл не создаёт вторую запись.
        CREATE TABLE IF NOT EXISTS reports (
            report_id           TEXT PRIMARY KEY,
            received_at_utc     TEXT NOT NULL,
            created_at_utc      TEXT NOT NULL,
            kind                INTEGER NOT NULL,
            client_name         TEXT NULL,
            -- Ключ клиента: одно значение для всех написаний имени («Язь», «ООО Язь»).
            client_key          TEXT NULL,
            machine_name        TEXT NOT NULL,
            app_version         TEXT NULL,
            job_id              TEXT NULL,
            job_name            TEXT NULL,
            run_id              TEXT NULL,
            started_at_utc      TEXT NULL,
            completed_at_utc    TEXT NULL,
            status              INTEGER NULL,
            backup_type         INTEGER NULL,
            file_count          INTEGER NOT NULL DEFAULT 0,
            total_bytes         INTEGER NOT NULL DEFAULT 0,
            archive_size_bytes  INTEGER NOT NULL DEFAULT 0,
            archive_file_name   TEXT NULL,
            remote_path         TEXT NULL,
            backups_kept        INTEGER NOT NULL DEFAULT 0,
            -- Объём копий, лежащих в папке задания после очистки. Не сумма всех когда-либо
            -- сделанных копий: старые удалены, и такая сумма показывала бы несуществующий объём.
            stored_bytes        INTEGER NOT NULL DEFAULT 0,
            -- Через сколько минут ожидается следующая копия по расписанию задания.
            -- По нему центр понимает, молчит ли клиент: для копии раз в три месяца
            -- неделя тишины — норма. Ноль — сведений нет.
            expected_interval_minutes INTEGER NOT NULL DEFAULT 0,
            attempts_made       INTEGER NOT NULL DEFAULT 0,
            error_category      INTEGER NULL,
            error_message       TEXT NULL,
            technical_details   TEXT NULL,
            warnings_json       TEXT NOT NULL DEFAULT '[]',
            storage_host        TEXT NULL
        );

        CREATE INDEX IF NOT EXISTS ix_reports_client_created
            ON reports (client_name, created_at_utc DESC);

        CREATE INDEX IF NOT EXISTS ix_reports_created
            ON reports (created_at_utc DESC);

        -- Клиенты появляются сами, как только пришёл первый отчёт. Ключ — приведённое
        -- имя, а client_name — то написание, под которым клиент пришёл впервые.
        CREATE TABLE IF NOT EXISTS clients (
            client_key          TEXT PRIMARY KEY,
            client_name         TEXT NOT NULL,
            first_seen_utc      TEXT NOT NULL,
            last_report_utc     TEXT NOT NULL,
            blocked             INTEGER NOT NULL DEFAULT 0,
            blocked_reason      TEXT NULL,
            blocked_at_utc      TEXT NULL,
            silence_notified_utc TEXT NULL
        );

        -- Кому и о чём писать в Telegram.
        --
        -- admin — получать служебные сообщения самого центра: новый адрес для входа
        -- снаружи, шквал подключений к порту. Такие сообщения идут не всем: адрес центра
        -- незачем знать тем, кого подключили ради уведомлений о копиях их клиента.
        CREATE TABLE IF NOT EXISTS recipients (
            chat_id         TEXT PRIMARY KEY,
            title           TEXT NOT NULL,
            user_name       TEXT NULL,
            clients_csv     TEXT NOT NULL DEFAULT '',
            enabled         INTEGER NOT NULL DEFAULT 1,
            added_at_utc    TEXT NOT NULL,
            admin           INTEGER NOT NULL DEFAULT 0
        );

        -- Машины клиентов и их открытые ключи. По ним центр проверяет, что отчёт
        -- прислала та самая машина: папка отчётов на хранилище открыта всем клиентам,
        -- и без подписи любой из них мог положить отчёт от чужого имени.
        --
        -- Ключ составной: имена машин у разных клиентов совпадают сплошь и рядом (PC-1).
        CREATE TABLE IF NOT EXISTS machines (
            client_key      TEXT NOT NULL,
            machine_key     TEXT NOT NULL,
            client_name     TEXT NULL,
            machine_name    TEXT NOT NULL,
            public_key      TEXT NOT NULL,
            issued_at_utc   TEXT NOT NULL,
            expires_at_utc  TEXT NOT NULL,
            last_seen_utc   TEXT NULL,
            app_version     TEXT NULL,
            -- Разрешение выдать паспорт заново на другой ключ: нужно после переустановки
            -- Windows. Без него смена ключа у известной машины выглядит как подделка.
            reissue_allowed INTEGER NOT NULL DEFAULT 0,
            PRIMARY KEY (client_key, machine_key)
        );

        -- Не принятые отчёты. Файл не удаляется, а откладывается на хранилище с окончанием
        -- «.неразобран»; здесь — где он лежит и почему не принят. Раньше об этом знал только
        -- журнал, и отвергнутый отчёт (например, после переустановки Windows) терялся молча.
        CREATE TABLE IF NOT EXISTS rejected_reports (
            path             TEXT PRIMARY KEY,
            original_path    TEXT NOT NULL,
            client_name      TEXT NULL,
            machine_name     TEXT NULL,
            reason           TEXT NOT NULL,
            rejected_at_utc  TEXT NOT NULL
        );

        CREATE INDEX IF NOT EXISTS ix_rejected_at ON rejected_reports (rejected_at_utc DESC);

        -- Сообщения в Telegram, которые не ушли с первого раза. Раньше ошибка отправки только
        -- писалась в журнал, и сообщение пропадало; ответ «слишком часто» (429) не учитывался.
        CREATE TABLE IF NOT EXISTS outgoing_messages (
            id                INTEGER PRIMARY KEY AUTOINCREMENT,
            chat_id           TEXT NOT NULL,
            text              TEXT NOT NULL,
            created_at_utc    TEXT NOT NULL,
            next_attempt_utc  TEXT NOT NULL,
            attempts          INTEGER NOT NULL DEFAULT 0,
            last_error        TEXT NULL
        );

        CREATE INDEX IF NOT EXISTS ix_outgoing_next ON outgoing_messages (next_attempt_utc);

        -- Когда в последний раз сообщали об одинаковом сбое задания. Досдача после сбоя идёт
        -- каждый час, и без отметки администратор получал бы одно и то же сообщение по кругу.
        -- Удачная копия задания отметки снимает: о следующем сбое центр сообщит сразу.
        CREATE TABLE IF NOT EXISTS failure_alerts (
            alert_key      TEXT PRIMARY KEY,
            client_key     TEXT NULL,
            job_name       TEXT NULL,
            last_sent_utc  TEXT NOT NULL
        );

        -- Места по лицензии центра: какой компьютер допущен к копиям и до какого времени.
        -- Место одно на компьютер (на его ключ), сколько бы клиентов ни числилось за машиной.
        -- Допуск хранится целиком: если его файл пропал с хранилища, центр кладёт тот же,
        -- а не выписывает новый.
        CREATE TABLE IF NOT EXISTS license_seats (
            public_key         TEXT PRIMARY KEY,
            machine_name       TEXT NOT NULL,
            first_granted_utc  TEXT NOT NULL,
            granted_at_utc     TEXT NOT NULL,
            expires_at_utc     TEXT NOT NULL,
            license_number     TEXT NOT NULL,
            license_revision   INTEGER NOT NULL,
            released_at_utc    TEXT NULL,
            -- Порядковый номер нажатия «Освободить место»: по нему считается предел мгновенных
            -- освобождений. Время для этого не годится — два нажатия приходят и в одну и ту же
            -- отметку времени, а часы сервера уходят назад.
            release_order      INTEGER NULL,
            grant_json         TEXT NOT NULL
        );

        -- Компьютеры, отключённые кнопкой «Отключить» (1.3). Попадают в подписанный стоп-лист
        -- центра вместе с машинами отключённых клиентов; допуск им не продлевается.
        CREATE TABLE IF NOT EXISTS machine_blocks (
            public_key      TEXT PRIMARY KEY,
            machine_name    TEXT NOT NULL,
            client_name     TEXT NULL,
            reason          TEXT NULL,
            blocked_at_utc  TEXT NOT NULL
        );

        -- Своё имя компьютера в центре (07.10.2026): «Склад-2» вместо DESKTOP-VQRK3G3. Только для показа —
        -- отчёты, паспорта и стоп-лист по-прежнему опираются на имя Windows. Ключ — клиент и имя Windows
        -- в верхнем регистре: одно имя у двух клиентов — два разных компьютера.
        CREATE TABLE IF NOT EXISTS machine_aliases (
            client_key      TEXT NOT NULL,
            machine_name    TEXT NOT NULL,
            alias           TEXT NOT NULL,
            updated_at_utc  TEXT NOT NULL,
            PRIMARY KEY (client_key, machine_name)
        );

        -- Избранные клиенты (обзор, 07.10.2026): звёздочка в карточке клиента — и он всегда на обзоре.
        -- Удалённые вручную отчёты (09.10.2026): номер помнится, чтобы отчёт не вернулся, если его файл остался на хранилище.
        CREATE TABLE IF NOT EXISTS deleted_reports (
            report_id       TEXT NOT NULL PRIMARY KEY,
            deleted_at_utc  TEXT NOT NULL
        );

        CREATE TABLE IF NOT EXISTS favorite_clients (
            client_key      TEXT NOT NULL PRIMARY KEY,
            added_at_utc    TEXT NOT NULL
        );

        -- Замеры хранилищ от программ (1.5.3): последний замер задания на хранилище — объём, свободно, наши копии.
        CREATE TABLE IF NOT EXISTS storage_usage (
            storage_key     TEXT NOT NULL,
            job_id          TEXT NOT NULL,
            client_name     TEXT NULL,
            machine_name    TEXT NOT NULL,
            job_name        TEXT NOT NULL,
            ours_bytes      INTEGER NOT NULL,
            total_bytes     INTEGER NULL,
            free_bytes      INTEGER NULL,
            source          TEXT NULL,
            measured_at_utc TEXT NOT NULL,
            PRIMARY KEY (storage_key, job_id)
        );

        -- Объём хранилища, вписанный администратором (обзор, 07.10.2026): FTP и S3 свой объём не сообщают.
        -- Ключ — адрес хранилища из отчётов («хост:порт»), в нижнем регистре.
        CREATE TABLE IF NOT EXISTS storage_capacity (
            storage_key     TEXT NOT NULL PRIMARY KEY,
            total_bytes     INTEGER NOT NULL,
            updated_at_utc  TEXT NOT NULL
        );

        -- Своё имя и описание хранилища (09.10.2026, «чисто для себя»): только подпись в обзоре, на копии не влияет.
        CREATE TABLE IF NOT EXISTS storage_labels (
            storage_key     TEXT NOT NULL PRIMARY KEY,
            name            TEXT NULL,
            note            TEXT NULL,
            updated_at_utc  TEXT NOT NULL
        );

        -- Список заданий компьютера (1.5.13): приходит в отчётах, подписан ключом машины. Последний по времени отчёта
        -- заменяет прежний целиком. Есть список — сбои и молчание считаются только по включённым заданиям из него,
        -- удалённых в центре больше нет; нет списка (программа прежней версии) — как раньше.
        CREATE TABLE IF NOT EXISTS machine_job_lists (
            client_key      TEXT NOT NULL,
            machine_key     TEXT NOT NULL,
            listed_at_utc   TEXT NOT NULL,
            PRIMARY KEY (client_key, machine_key)
        );

        CREATE TABLE IF NOT EXISTS machine_jobs (
            client_key      TEXT NOT NULL,
            machine_key     TEXT NOT NULL,
            job_id          TEXT NOT NULL,
            job_name        TEXT NOT NULL,
            enabled         INTEGER NOT NULL,
            PRIMARY KEY (client_key, machine_key, job_id)
        );
        """;

    /// <summary>Изменения схемы, чтобы готовая база не требовала удаления файла.</summary>
    private async Task UpgradeAsync(SqliteConnection connection, CancellationToken cancellationToken)
    {
        // Таблицы прежнего входа по Telegram и по коду доставки больше не нужны.
        await connection.ExecuteAsync(
            """
            DROP TABLE IF EXISTS operator_invites;
            DROP TABLE IF EXISTS operators;
            DROP TABLE IF EXISTS seen_chats;
            DROP TABLE IF EXISTS hub_state;
            """);

        // A new file already has these columns from Schema, so the check inside AddColumnAsync
        // makes these calls do nothing there. Only an older file gets the ALTER, and its existing
        // rows take the default 0.
        await AddColumnAsync(connection, "reports", "stored_bytes",
            "ALTER TABLE reports ADD COLUMN stored_bytes INTEGER NOT NULL DEFAULT 0;");
        await AddColumnAsync(connection, "reports", "expected_interval_minutes",
            "ALTER TABLE reports ADD COLUMN expected_interval_minutes INTEGER NOT NULL DEFAULT 0;");
        // Called before the recipients check below, because that check can return from the method
        // early and would otherwise skip this step.
        await UpgradeClientKeysAsync(connection);

        // Служебные сообщения центра (адрес для входа снаружи, шквал подключений к порту)
        // не должны уходить тем, кто числится получателем ради своих клиентов: адрес центра
        // не их дело. Администратор отмечает надёжную запись переключателем в «Настройках».
        var columns = (await connection.QueryAsync<string>(
            "SELECT name FROM pragma_table_info('recipients');")).ToList();
        // The column's presence marks this step as done. Returning here means the promotion below
        // runs only when the column is first added, and never again overrides flags set later in
        // the settings.
        if (columns.Contains("admin", StringComparer.Ordinal)) return;

        // Existing rows get 0 from the column default. The UPDATE that follows then raises only
        // rows with an empty clients_csv to 1: a row with '' becomes an admin, while one with
        // 'Язь' stays 0.
        await connection.ExecuteAsync("ALTER TABLE recipients ADD COLUMN admin INTEGER NOT NULL DEFAULT 0;");
        // Записи без ограничений по клиентам администратор заводил для себя: они получают
        // служебное и раньше. Остальным пометка выставляется вручную.
        var promoted = await connection.ExecuteAsync(
            "UPDATE recipients SET admin = 1 WHERE clients_csv = '';");
        _logger.LogInformation(
            "У получателей появилась отметка «служебные сообщения центра», проставлена записям: {Count}",
            promoted);
    }

    /// <summary>
    /// Центр хранит клиентов по ключу приведённого имени (1.4 до отправки, 02.10.2026):
    /// «Язь» и «ООО Язь» — один клиент. Добавление колонок и разовый перенос прежней
    /// таблицы clients; исторические отчёты получают ключ той же функцией, что и новые.
    /// </summary>
    private async Task UpgradeClientKeysAsync(SqliteConnection connection)
    {
        // Adds the column before the two indexes that refer to it. On a file whose reports table
        // came from Schema, the column is already there.
        await AddColumnAsync(connection, "reports", "client_key", "ALTER TABLE reports ADD COLUMN client_key TEXT NULL;");
        await connection.ExecuteAsync(
            "CREATE INDEX IF NOT EXISTS ix_reports_key_created ON reports (client_key, created_at_utc DESC);");
        await connection.ExecuteAsync(
            "CREATE INDEX IF NOT EXISTS ix_reports_key_job_created ON reports (client_key, job_name, created_at_utc DESC);");

        // Отчёты прежней схемы: вариантов имени мало, считаем ключ в памяти и обновляем
        // записями по версиям имени и машине (имена машин встречаются сплошь и рядом).
        var unkeyed = (await connection.QueryAsync<(string? ClientName, string MachineName)>(
            "SELECT DISTINCT client_name AS ClientName, machine_name AS MachineName FROM reports WHERE client_key IS NULL;")).ToList();
        // Each distinct name/machine pair gets its key from HubRepository.KeyFor. 'client_name IS
        // @Name' also matches NULL to NULL, which '=' would not. For a non-null name the machine
        // test is skipped, so the first pair with that name keys every unkeyed row with it, and
        // later pairs with that name update nothing. For example, with ('Язь','PC-1') and
        // ('Язь','PC-2'), the first UPDATE keys both machines' rows with KeyFor('Язь','PC-1'). For
        // a null name, only that machine's rows are touched.
        foreach (var (name, machine) in unkeyed)
        {
            await connection.ExecuteAsync(
                """
                UPDATE reports SET client_key = @Key
                 WHERE client_key IS NULL AND client_name IS @Name
                   AND (@Name IS NOT NULL OR machine_name = @Machine);
                """,
                new { Key = HubRepository.KeyFor(name, machine), Name = name, Machine = machine });
        }
        // The logged count is the number of distinct name/machine pairs found, not the number of
        // rows updated.
        if (unkeyed.Count > 0)
        {
            _logger.LogInformation(
                "Отчётам проставлен ключ клиента: вариантов имени {Count}", unkeyed.Count);
        }

        // Таблица clients: признак «таблица ещё в старой схеме» — отсутствует колонка ключа.
        var columns = (await connection.QueryAsync<string>(
            "SELECT name FROM pragma_table_info('clients');")).ToList();
        // Schema already gives a new clients table a client_key column, so only a file that still
        // has the older table goes on to the rebuild.
        if (columns.Contains("client_key", StringComparer.Ordinal)) return;

        // Reads every legacy row into memory, since the merge is done in C# and the old table is
        // dropped afterwards. Rows are grouped by ClientKey.Normalize of the name, or by the raw
        // name where that returns null. For example, 'Язь' (not blocked) and 'ООО Язь' (blocked,
        // reason R) that share a key merge into one row. That row is blocked with reason R, keeps
        // the name whose FirstSeenUtc sorts first, and takes the largest non-null
        // SilenceNotifiedUtc, or null if none is set.
        var legacy = (await connection.QueryAsync<LegacyClientRow>(
            """
            SELECT client_name AS ClientName, first_seen_utc AS FirstSeenUtc, last_report_utc AS LastReportUtc,
                   blocked AS Blocked, blocked_reason AS BlockedReason, blocked_at_utc AS BlockedAtUtc,
                   silence_notified_utc AS SilenceNotifiedUtc
              FROM clients;
            """)).ToList();
        // Варианты имени схлопываются в одного клиента: дата первого приёма — самая ранняя,
        // последнего — самая поздняя, блокировка — если хоть у одного варианта она есть.
        var merged = legacy
            .GroupBy(c => ClientKey.Normalize(c.ClientName) ?? c.ClientName, StringComparer.Ordinal)
            .Select(g => new
            {
                Key = g.Key,
                ClientName = g.OrderBy(c => c.FirstSeenUtc, StringComparer.Ordinal).First().ClientName,
                FirstSeenUtc = g.Min(c => c.FirstSeenUtc),
                LastReportUtc = g.Max(c => c.LastReportUtc),
                Blocked = g.Any(c => c.Blocked != 0) ? 1 : 0,
                BlockedReason = g.FirstOrDefault(c => c.Blocked != 0)?.BlockedReason,
                BlockedAtUtc = g.FirstOrDefault(c => c.Blocked != 0)?.BlockedAtUtc,
                SilenceNotifiedUtc = g.Max(c => c.SilenceNotifiedUtc)
            })
            .ToList();

        // Create, copy, drop and rename all run in one transaction, so an exception before Commit
        // leaves the original clients table in place when the transaction is disposed. Each
        // command passes the transaction because Microsoft.Data.Sqlite refuses to run a command on
        // a connection with a pending transaction unless the command is enlisted in it.
        using var migration = connection.BeginTransaction();
        await connection.ExecuteAsync(
            """
            CREATE TABLE clients_v2 (
                client_key          TEXT PRIMARY KEY,
                client_name         TEXT NOT NULL,
                first_seen_utc      TEXT NOT NULL,
                last_report_utc     TEXT NOT NULL,
                blocked             INTEGER NOT NULL DEFAULT 0,
                blocked_reason      TEXT NULL,
                blocked_at_utc      TEXT NULL,
                silence_notified_utc TEXT NULL
            );
            """, transaction: migration);
        // Dapper runs the INSERT once for every element of merged, binding its properties by name.
        // The primary key holds because merged has exactly one element per ordinal group key.
        await connection.ExecuteAsync(
            """
            INSERT INTO clients_v2 (client_key, client_name, first_seen_utc, last_report_utc,
                                    blocked, blocked_reason, blocked_at_utc, silence_notified_utc)
            VALUES (@Key, @ClientName, @FirstSeenUtc, @LastReportUtc,
                    @Blocked, @BlockedReason, @BlockedAtUtc, @SilenceNotifiedUtc);
            """, merged, transaction: migration);
        // The old table is dropped only once its rows are in clients_v2, and the rename gives
        // later code the usual table name.
        await connection.ExecuteAsync(
            """
            DROP TABLE clients;
            ALTER TABLE clients_v2 RENAME TO clients;
            """, transaction: migration);
        // Once committed, later starts find client_key in clients and return before the rebuild.
        migration.Commit();

        _logger.LogInformation(
            "Таблица клиентов переведена на ключ клиента: записей было {Before}, стало {After}",
            legacy.Count, merged.Count);
    }

    /// <summary>
    /// One row of the pre-key clients table. Blocked is a long because SQLite returns integer
    /// columns as 64-bit values, and any nonzero value counts as blocked in the merge.
    /// </summary>
    private sealed class LegacyClientRow
    {
        public string ClientName { get; init; } = string.Empty;
        public string FirstSeenUtc { get; init; } = string.Empty;
        public string LastReportUtc { get; init; } = string.Empty;
        public long Blocked { get; init; }
        public string? BlockedReason { get; init; }
        public string? BlockedAtUtc { get; init; }
        public string? SilenceNotifiedUtc { get; init; }
    }

    private async Task AddColumnAsync(
        SqliteConnection connection, string table, string column, string alterStatement)
    {
        var columns = (await connection.QueryAsync<string>(
            $"SELECT name FROM pragma_table_info('{table}');")).ToList();
        if (columns.Contains(column, StringComparer.Ordinal)) return;
        await connection.ExecuteAsync(alterStatement);
        _logger.LogInformation("В таблицу {Table} добавлено поле {Column}", table, column);
    }

    /// <summary>
    /// Каналы уведомлений: у записи получателя появился адрес канала, а в очередь
    /// исходящих — канал доставки. Прежние записи получают «telegram», поведение не меняется.
    /// </summary>
    private async Task UpgradeNotificationsAsync(SqliteConnection connection)
    {
        // Колонка chat_id, первичным ключом которой была сама, уже не годится:
        // адрес стал составным. Таблица пересоздаётся с переносом, прежние записи — в Telegram.
        var columns = (await connection.QueryAsync<string>(
            "SELECT name FROM pragma_table_info('recipients');")).ToList();
        // The channel column marks a rebuilt table. A new file also takes this branch once,
        // because Schema creates recipients without channel. ORDER BY hands out the new
        // AUTOINCREMENT ids in the order recipients were added, with chat_id breaking ties. Every
        // copied row gets channel 'telegram' and an empty events_csv.
        if (!columns.Contains("channel", StringComparer.Ordinal))
        {
            // As in the clients rebuild, the whole batch runs in one transaction, so a failure
            // keeps the old recipients table.
            using var migration = connection.BeginTransaction();
            await connection.ExecuteAsync(
                """
                CREATE TABLE recipients_v2 (
                    id              INTEGER PRIMARY KEY AUTOINCREMENT,
                    -- telegram, max или email.
                    channel         TEXT NOT NULL DEFAULT 'telegram',
                    -- Адрес в канале: номер чата Telegram, число пользователя Max или «chat:число»,
                    -- адрес почты. Имя поля осталось от времён, когда получатели были только в Telegram.
                    chat_id         TEXT NOT NULL,
                    title           TEXT NOT NULL,
                    user_name       TEXT NULL,
                    clients_csv     TEXT NOT NULL DEFAULT '',
                    enabled         INTEGER NOT NULL DEFAULT 1,
                    added_at_utc    TEXT NOT NULL,
                    admin           INTEGER NOT NULL DEFAULT 0,
                    -- О каких событиях писать: success, failure, silence, license, service через запятую.
                    -- Пусто — обо всех.
                    events_csv      TEXT NOT NULL DEFAULT '',
                    UNIQUE (channel, chat_id)
                );

                INSERT INTO recipients_v2 (channel, chat_id, title, user_name, clients_csv, enabled, added_at_utc, admin)
                SELECT 'telegram', chat_id, title, user_name, clients_csv, enabled, added_at_utc, admin
                  FROM recipients
                 ORDER BY added_at_utc, chat_id;

                DROP TABLE recipients;
                ALTER TABLE recipients_v2 RENAME TO recipients;
                """, transaction: migration);
            // After the commit, later starts find the channel column and skip the rebuild.
            migration.Commit();
            _logger.LogInformation("Получатели переведены на каналы уведомлений (Telegram, Max, почта)");
        }

        // Queued messages already in the table get 'telegram' from the default, so they keep their
        // previous delivery channel.
        await AddColumnAsync(connection, "outgoing_messages", "channel",
            "ALTER TABLE outgoing_messages ADD COLUMN channel TEXT NOT NULL DEFAULT 'telegram';");

        // Rows already in the table get an empty storage value from the default.
        await AddColumnAsync(connection, "rejected_reports", "storage",
            "ALTER TABLE rejected_reports ADD COLUMN storage TEXT NOT NULL DEFAULT '';");

        // Идентификатор хранилища замера. NULL — замер по адресу («хост:порт»), его ведёт
        // настройка по последнему отчёту; число — хранилище из списка в «Настройках».
        await AddColumnAsync(connection, "storage_usage", "storage_id",
            "ALTER TABLE storage_usage ADD COLUMN storage_id TEXT NULL;");

        // These tables have no older layout to convert, so IF NOT EXISTS is the whole upgrade they
        // need.
        await connection.ExecuteAsync(
            """
            -- Кто писал ботам центра: из этого списка администратор добавляет получателей.
            -- Пополняет его один потребитель getUpdates — фоновый опрос бота; страница настроек
            -- только читает. Два потребителя съедали бы обновления друг у друга.
            CREATE TABLE IF NOT EXISTS bot_chats (
                channel         TEXT NOT NULL,
                chat_id         TEXT NOT NULL,
                title           TEXT NOT NULL,
                user_name       TEXT NULL,
                last_text       TEXT NULL,
                last_seen_utc   TEXT NOT NULL,
                PRIMARY KEY (channel, chat_id)
            );

            -- До какого события прочитаны обновления бота (offset Telegram, marker Max).
            -- Хранится в базе: после перезапуска центр не отвечает второй раз на старые команды.
            CREATE TABLE IF NOT EXISTS bot_cursors (
                channel         TEXT PRIMARY KEY,
                cursor          TEXT NOT NULL
            );

            -- Какие предупреждения о конце лицензии центра уже ушли: ключ — номер лицензии,
            -- её срок и порог в днях. Продлённая лицензия получает новые ключи.
            CREATE TABLE IF NOT EXISTS license_warnings (
                warning_key     TEXT PRIMARY KEY,
                sent_at_utc     TEXT NOT NULL
            );
            """);
    }

    /// <summary>
    /// Управляемые задания: машины, их задания и шаблоны заданий. Таблицы заводятся всегда.
    /// </summary>
    private static async Task UpgradeManagedJobsAsync(SqliteConnection connection)
    {
        // Static because it needs no logger or instance state: it only creates these tables when
        // they are absent and adds no columns to them.
        await connection.ExecuteAsync(
            """
            -- Компьютер, задания которого ведёт или вёл центр. Ключ — SHA-256 открытого ключа машины
            -- (hex): метка ключа в именах файлов — первые 8 знаков этого значения.
            CREATE TABLE IF NOT EXISTS hub_job_machines (
                machine_id          TEXT PRIMARY KEY,
                public_key          TEXT NOT NULL,
                machine_name        TEXT NOT NULL,
                -- «Вести задания этой машины из центра».
                managed             INTEGER NOT NULL DEFAULT 0,
                -- Растёт с каждой правкой заданий, паролей и отметки «вести»; файл пересобирается,
                -- когда published_revision от него отстал.
                revision            INTEGER NOT NULL DEFAULT 0,
                published_revision  INTEGER NOT NULL DEFAULT -1,
                -- Номер выложенного файла: max(прежний + 1, время в мс Unix) — не уменьшается
                -- и после восстановления базы из копии.
                serial              INTEGER NOT NULL DEFAULT 0,
                -- Выложенный файл целиком, как он лежит на хранилище: после перезапуска центр кладёт
                -- тот же файл, а не новый с другими шифротекстами паролей.
                published_json      TEXT NULL,
                published_job_count INTEGER NOT NULL DEFAULT 0,
                published_at_utc    TEXT NULL,
                -- Почему новые задания не выложены (ошибка проверки); null — всё выложено.
                problem             TEXT NULL,
                -- Последнее состояние от программы (MachineJobsState, проверенное по подписи).
                state_json          TEXT NULL,
                state_reported_utc  TEXT NULL,
                state_received_utc  TEXT NULL,
                -- О каком непринятом номере уже сообщили: одно сообщение на номер.
                notified_failed_serial INTEGER NULL
            );

            -- Задания машин из центра: задание целиком в JSON (BackupJob), без паролей.
            CREATE TABLE IF NOT EXISTS hub_jobs (
                machine_id      TEXT NOT NULL,
                job_id          TEXT NOT NULL,
                job_json        TEXT NOT NULL,
                updated_at_utc  TEXT NOT NULL,
                PRIMARY KEY (machine_id, job_id)
            );

            -- Шаблоны заданий: «типовое для кассы», «для бухгалтерии». Применяются к компьютерам
            -- копией — у каждой машины своё задание со своим идентификатором и своими паролями.
            CREATE TABLE IF NOT EXISTS hub_job_templates (
                template_id     TEXT PRIMARY KEY,
                name            TEXT NOT NULL,
                job_json        TEXT NOT NULL,
                updated_at_utc  TEXT NOT NULL
            );
            """);
    }
}
