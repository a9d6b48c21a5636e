/*
 * Maps one machine's backup job to an editable form and back. From flattens a BackupJob into form
 * fields: sources become one path per line, times become a comma list, and schedule kinds the form
 * cannot show become "keep". Apply validates the posted fields and layers them over a basis job
 * with `with` expressions, so anything the form lacks survives unchanged. BuildSchedule runs
 * first, and BuildSources with NextArchiveRoot hands out archive subfolders. Errors come back as
 * operator text paired with a null job, not as exceptions.
 */
using System.Globalization;
using BackupManager.Core.Model;
using BackupManager.Core.Storage;
using BackupManager.Hub.Services;

namespace BackupManager.Hub.Web;

/// <summary>
/// Что редактирует оператор по одной машине: имя, источники, хранилище, режим и расписание. Всё, что
/// не вошло в форму, остаётся от исходного задания.
/// </summary>
public sealed class HubJobForm
{
    /// <summary>Виды хранилища в выпадающем списке.</summary>
    public static readonly IReadOnlyList<(StorageKind Kind, string Title)> StorageKinds =
    [
        (StorageKind.LocalDirectory, "Сетевая папка (SMB) или диск"),
        (StorageKind.Ftp, "FTP"),
        (StorageKind.Ftps, "FTPS — шифрование TLS"),
        (StorageKind.Sftp, "SFTP — по SSH"),
        (StorageKind.WebDav, "WebDAV — Яндекс.Диск, NAS"),
        (StorageKind.S3, "S3 — Yandex Object Storage и совместимые"),
    ];

    /// <summary>Дни недели в порядке показа — понедельник первым.</summary>
    public static readonly IReadOnlyList<(DayOfWeek Day, string Short)> Week =
    [
        (DayOfWeek.Monday, "пн"), (DayOfWeek.Tuesday, "вт"), (DayOfWeek.Wednesday, "ср"),
        (DayOfWeek.Thursday, "чт"), (DayOfWeek.Friday, "пт"),
        (DayOfWeek.Saturday, "сб"), (DayOfWeek.Sunday, "вс"),
    ];

    /// <summary>
    /// Apply reads this through `?? string.Empty`, so a null posted name fails as empty rather than
    /// throwing.
    /// </summary>
    public string Name { get; set; }
    public string? ClientName { get; set; }
    public bool Enabled { get; set; } = true;
    public string? Sources { get; set; }
    public StorageKind StorageKind { get; set; }
    public string? Host { get; set; }
    /// <summary>
    /// Apply replaces any port outside 1–65535 with a default chosen by storage kind.
    /// </summary>
    public int Port { get; set; } = 21;
    public string? Username { get; set; }
    public string? Password { get; set; }
    /// <summary>
    /// Apply turns a blank value into "/".
    /// </summary>
    public string RemoteRootPath { get; set; } = "/backups";

    /// <summary>Идентификатор редактируемого задания.</summary>
    public Guid? FormJobId { get; set; }

    /// <summary>Отпечаток сертификата FTPS или отпечаток ключа SSH; пусто убирает закрепление.</summary>
    public string? Fingerprint { get; set; }

    public string? S3Bucket { get; set; }
    /// <summary>
    /// Apply falls back to this region again whenever the posted value is blank.
    /// </summary>
    public string S3Region { get; set; } = "ru-central1";
    /// <summary>
    /// Apply clamps negative values to 0.
    /// </summary>
    public int S3ObjectLockDays { get; set; }

    /// <summary>
    /// One of "daily", "weekly", "manual" or "keep"; BuildSchedule rejects any other value, null
    /// included.
    /// </summary>
    public string Schedule { get; set; } = "daily";
    /// <summary>
    /// Times may be separated by commas, semicolons or spaces, each in H:mm or HH:mm.
    /// </summary>
    public string? Times { get; set; } = "03:00";
    /// <summary>
    /// Only used for "weekly". Duplicates are dropped and the days are reordered Monday-first.
    /// </summary>
    public List<DayOfWeek> Days { get; set; } = [];
    public int KeepLastCount { get; set; } = 10;
    public bool Encrypt { get; set; }
    public string? ArchivePassword { get; set; }
    public ArchiveCompressionLevel Compression { get; set; } = ArchiveCompressionLevel.Normal;
    public ShadowCopyMode ShadowCopy { get; set; } = ShadowCopyMode.Auto;

    /// <summary>Новое задание машины — пустой шаблон с новым идентификатором секрета.</summary>
    public static BackupJob NewJob() => new()
    {
        Id = Guid.NewGuid(),
        Name = "Новое задание",
        Sources = Array.Empty<BackupSource>(),
        Storage = new StorageTarget
        {
            Kind = StorageKind.Ftp,
            Host = string.Empty,
            Port = 21,
            Username = string.Empty,
            PasswordSecretId = HubJobSecrets.NewId(),
            RemoteRootPath = "/backups",
        },
        Schedule = new ScheduleDefinition { Kind = ScheduleKind.Daily, TimeOfDay = TimeSpan.FromHours(3) },
        ShadowCopy = ShadowCopyMode.Auto,
        ManagedByHub = true,
    };

    /// <summary>
    /// Форма из задания. Расписание, которое форма не умеет показать, помечается как «keep» и остаётся
    /// прежним.
    /// </summary>
    public static HubJobForm From(BackupJob job)
    {
        // For Times, the primary TimeOfDay comes first and the extras follow. For example, 03:00
        // with an extra 21:30 gives "03:00, 21:30".
        var schedule = job.Schedule;
        // Password is left empty. Fingerprint takes the SSH key for SFTP and the TLS thumbprint
        // for other kinds, so the one field always matches the current kind.
        return new HubJobForm
        {
            FormJobId = job.Id,
            Name = job.Name,
            ClientName = job.ClientName,
            Enabled = job.Enabled,
            Sources = string.Join("\n", job.Sources.Select(static s => s.Path)),
            StorageKind = job.Storage.Kind,
            Host = job.Storage.Host,
            Port = job.Storage.Port,
            Username = job.Storage.Username,
            RemoteRootPath = job.Storage.RemoteRootPath,
            Fingerprint = job.Storage.Kind == StorageKind.Sftp
                ? job.Storage.SshHostKeyFingerprint
                : job.Storage.TlsCertificateThumbprint,
            S3Bucket = job.Storage.S3Bucket,
            S3Region = job.Storage.S3Region,
            S3ObjectLockDays = job.Storage.S3ObjectLockDays,
            Schedule = schedule.Kind switch
            {
                ScheduleKind.Manual => "manual",
                ScheduleKind.Daily => "daily",
                ScheduleKind.Weekly => "weekly",
                _ => "keep",
            },
            Times = string.Join(", ", schedule.ExtraTimesOfDay.Prepend(schedule.TimeOfDay).Select(Time)),
            Days = schedule.DaysOfWeek.ToList(),
            KeepLastCount = job.Retention.KeepLastCount,
            Compression = job.Compression,
            ShadowCopy = job.ShadowCopy,
            Encrypt = job.ArchivePasswordSecretId is not null,
        };
    }

    /// <summary>
    /// Разобранная форма поверх исходного задания; при ошибке — текст для оператора. При смене вида
    /// хранилища секрет пароля берётся новый.
    /// </summary>
    public (BackupJob? Job, string? Error) Apply(BackupJob basis)
    {
        // Checks run in a fixed order and the first failure returns. The name is trimmed and must
        // be 1–200 characters long.
        var name = (Name ?? string.Empty).Trim();
        if (name.Length == 0) return (null, "Укажите имя задания.");
        if (name.Length > 200) return (null, "Имя задания длиннее 200 знаков.");
        // The dropdown list acts as a whitelist, so enum values that are not listed are refused.
        if (!StorageKinds.Any(k => k.Kind == StorageKind))
            return (null, "Выберите вид хранилища из списка: копии из центра идут на сетевую папку, FTP, FTPS, SFTP, WebDAV или S3.");
        // Guards against posted integers that name no enum member.
        if (!Enum.IsDefined(Compression) || !Enum.IsDefined(ShadowCopy))
            return (null, "Сжатие или теневая копия выбраны неверно — обновите страницу.");

        var (schedule, scheduleError) = BuildSchedule(basis.Schedule);
        if (scheduleError is not null) return (null, scheduleError);

        // A bucket is required only for S3. For other kinds the basis bucket is kept further down.
        var bucket = string.IsNullOrWhiteSpace(S3Bucket) ? null : S3Bucket.Trim();
        if (StorageKind == StorageKind.S3 && bucket is null) return (null, "Укажите бакет S3.");

        // SFTP fingerprints need the exact, case-sensitive "SHA256:" prefix. Other kinds are
        // normalised and must come out at 64 characters, the hex length of a SHA-256 digest; a
        // null from Normalize is refused.
        var fingerprint = string.IsNullOrWhiteSpace(Fingerprint) ? null : Fingerprint.Trim();
        if (fingerprint is not null && StorageKind == StorageKind.Sftp && !fingerprint.StartsWith("SHA256:", StringComparison.Ordinal))
            return (null, "Отпечаток ключа SSH указывается как SHA256:… — так его показывают «Доверять серверу» и ssh-keygen -lf.");
        if (fingerprint is not null && StorageKind != StorageKind.Sftp)
        {
            fingerprint = Core.Security.CertificateThumbprint.Normalize(fingerprint);
            if (fingerprint is null || fingerprint.Length != 64)
                return (null, "Отпечаток сертификата не распознан: нужны шестнадцатеричные знаки SHA-256, например 9E:F6:CB:69…");
        }

        // A kind change always issues a new secret id below, and that id has nothing stored yet.
        // An empty password would leave the new storage without credentials, except for a local
        // directory.
        var kindChanged = StorageKind != basis.Storage.Kind;
        if (kindChanged && string.IsNullOrEmpty(Password) && StorageKind != StorageKind.LocalDirectory)
            return (null, "Вид хранилища сменился — введите пароль (или ключ) для нового хранилища заново.");

        // Local directories keep the trimmed path verbatim; remote kinds go through
        // RemotePath.Normalize.
        var root = string.IsNullOrWhiteSpace(RemoteRootPath) ? "/" : RemoteRootPath.Trim();
        // For an invalid port, Sftp gets 22, WebDav and S3 get 443, and every other kind gets 21.
        // The fingerprint goes only into the field for the current kind, and the other field keeps
        // its basis value, so switching between SFTP and FTPS does not erase the other pin.
        var storage = basis.Storage with
        {
            Kind = StorageKind,
            Host = (Host ?? string.Empty).Trim(),
            Port = Port > 0 && Port < 65536 ? Port : StorageKind switch
            {
                StorageKind.Sftp => 22,
                StorageKind.WebDav or StorageKind.S3 => 443,
                _ => 21,
            },
            Username = (Username ?? string.Empty).Trim(),
            RemoteRootPath = StorageKind == StorageKind.LocalDirectory ? root : RemotePath.Normalize(root),
            TlsCertificateThumbprint = StorageKind == StorageKind.Sftp ? basis.Storage.TlsCertificateThumbprint : fingerprint,
            SshHostKeyFingerprint = StorageKind == StorageKind.Sftp ? fingerprint : basis.Storage.SshHostKeyFingerprint,
            S3Bucket = StorageKind == StorageKind.S3 ? bucket : basis.Storage.S3Bucket,
            S3Region = string.IsNullOrWhiteSpace(S3Region) ? "ru-central1" : S3Region.Trim(),
            S3ObjectLockDays = Math.Max(0, S3ObjectLockDays),
            // У нового хранилища старого секрета в хранилище машины нет — берётся новый; у прежнего же
            // хранилища секрет сохраняется, чтобы пароль можно было не вводить заново.
            PasswordSecretId = HubJobSecrets.IsValid(basis.Storage.PasswordSecretId) && !kindChanged
                ? basis.Storage.PasswordSecretId
                : HubJobSecrets.NewId(),
        };

        // ManagedByHub is forced to true. With Encrypt on, a valid archive secret id is reused,
        // otherwise a new one is issued. With Encrypt off the id becomes null. Retention changes
        // only KeepLastCount.
        var job = basis with
        {
            Name = name,
            ClientName = string.IsNullOrWhiteSpace(ClientName) ? null : ClientName.Trim(),
            Enabled = Enabled,
            Sources = BuildSources(basis.Sources),
            Storage = storage,
            Schedule = schedule,
            Retention = basis.Retention with { KeepLastCount = KeepLastCount },
            Compression = Compression,
            ShadowCopy = ShadowCopy,
            ArchivePasswordSecretId = Encrypt
                ? HubJobSecrets.IsValid(basis.ArchivePasswordSecretId) ? basis.ArchivePasswordSecretId : HubJobSecrets.NewId()
                : null,
            ManagedByHub = true,
        };
        return (job, null);
    }

    /// <summary>
    /// Источники из формы. Известный путь сохраняет свою подпапку в архиве; источник, добавленный в
    /// форме, получает первую свободную подпапку — не ту, что уже занята другим путём.
    /// </summary>
    private List<BackupSource> BuildSources(IReadOnlyList<BackupSource> known)
    {
        // Known sources are keyed by path case-insensitively; when the basis repeats a path, the
        // first entry wins.
        var roots = known
            .GroupBy(static s => s.Path, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(static g => g.Key, static g => g.First(), StringComparer.OrdinalIgnoreCase);
        // Collects the archive roots already handed out during this call.
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var sources = new List<BackupSource>();
        // Lines are split, surrounding quotes and whitespace are stripped, blanks are dropped, and
        // duplicates are removed case-insensitively keeping the first. For example, `"C:\Data"`
        // and `c:\data` collapse to `C:\Data`.
        var paths = (Sources ?? string.Empty)
            .Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(static line => line.Trim('"').Trim())
            .Where(static line => line.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // Subfolders of the known paths still in the form are kept for them, so a new line above
        // a known one does not take its subfolder.
        var kept = paths.Where(roots.ContainsKey).Select(path => roots[path].ArchiveRoot).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var path in paths)
        {
            // A known path reuses its archive root only if no earlier line claimed it. If two
            // known paths in the basis share a root, the second one gets a fresh root.
            if (roots.TryGetValue(path, out var knownSource) && used.Add(knownSource.ArchiveRoot))
            {
                // The other fields of the known source are kept; Path takes the form's spelling,
                // which may differ in case.
                sources.Add(knownSource with { Path = path });
                continue;
            }
            // Example: with a known path on source_1, a new path gets source_2 whether its line
            // comes before or after the known one.
            sources.Add(new BackupSource { Path = path, ArchiveRoot = NextArchiveRoot(used, kept) });
        }
        return sources;
    }

    /// <summary>
    /// Returns the smallest source_N that is neither kept nor used. For example, with kept
    /// {source_2} and used {source_1}, the result is source_3.
    /// </summary>
    private static string NextArchiveRoot(HashSet<string> used, HashSet<string> kept)
    {
        // The loop ends because used and kept are finite. Each call also reserves the name it returns.
        for (var number = 1; ; number++)
        {
            var root = $"source_{number}";
            if (!kept.Contains(root) && used.Add(root)) return root;
        }
    }

    private (ScheduleDefinition? Schedule, string? Error) BuildSchedule(ScheduleDefinition basis)
    {
        // "keep" returns the basis untouched. "manual" changes only Kind, so the old times and
        // days survive a later switch back.
        if (Schedule == "keep") return (basis, null);
        if (Schedule == "manual") return (basis with { Kind = ScheduleKind.Manual }, null);
        if (Schedule is not ("daily" or "weekly"))
            return (null, "Расписание выбрано неверно — обновите страницу.");

        var times = new List<TimeSpan>();
        foreach (var part in (Times ?? string.Empty).Split([',', ';', ' '], StringSplitOptions.RemoveEmptyEntries))
        {
            // Parsing uses the invariant culture, so "3:00" and "03:00" are both accepted. The
            // range check keeps each value within a single day.
            if (!TimeSpan.TryParseExact(part.Trim(), ["h\\:mm", "hh\\:mm"], CultureInfo.InvariantCulture, out var time)
                || time < TimeSpan.Zero || time >= TimeSpan.FromDays(1))
                return (null, $"Время «{part.Trim()}» не похоже на ЧЧ:ММ — например, 03:00 или 21:30.");
            // Repeats are dropped; "03:00, 3:00" yields one time.
            if (!times.Contains(time)) times.Add(time);
        }
        if (times.Count == 0) return (null, "Укажите время запуска — например, 03:00 (несколько — через запятую).");
        // Sorting makes the earliest time TimeOfDay and puts the rest into ExtraTimesOfDay.
        times.Sort();

        // ((int)d + 6) % 7 maps Monday (1) to 0 and Sunday (0) to 6, giving the same Monday-first
        // order as Week.
        var days = Days.Distinct().OrderBy(static d => ((int)d + 6) % 7).ToList();
        // A weekly schedule needs at least one day. A daily schedule ignores Days and keeps the
        // basis days.
        if (Schedule == "weekly" && days.Count == 0)
            return (null, "Отметьте дни недели, в которые делать копию.");

        var schedule = basis with
        {
            Kind = Schedule == "weekly" ? ScheduleKind.Weekly : ScheduleKind.Daily,
            TimeOfDay = times[0],
            ExtraTimesOfDay = times.Skip(1).ToList(),
            DaysOfWeek = Schedule == "weekly" ? days : basis.DaysOfWeek,
        };
        return (schedule, null);
    }

    /// <summary>
    /// Zero-padded 24-hour output; 3 hours gives "03:00", which BuildSchedule can parse back.
    /// </summary>
    private static string Time(TimeSpan value) => value.ToString(@"hh\:mm", CultureInfo.InvariantCulture);
}
