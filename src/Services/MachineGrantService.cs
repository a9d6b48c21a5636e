/*
 * Decides which known computers get a hub-signed license grant, and writes each grant as a JSON
 * file next to that computer's identity file in a storage folder. A caller first calls BeginAsync
 * to capture a GrantRound: machines grouped by tag, seat rows keyed by public key, the blocked
 * keys, the signing certificate and one timestamp. The caller then passes that round to
 * PublishAsync for each folder. EnsureGrantAsync decides per machine whether to reuse, reissue or
 * withhold a grant, and IssueAsync signs, saves and records new seat rows back into the round.
 * DisconnectAsync, ReconnectAsync and GetOverviewAsync read and change the repository's block and
 * seat records directly.
 */
using System.Collections.Concurrent;
using System.Text;
using BackupManager.Application.Serialization;
using BackupManager.Core.Abstractions;
using BackupManager.Core.Licensing;
using BackupManager.Core.Model;
using BackupManager.Core.Naming;
using BackupManager.Core.Storage;
using BackupManager.Hub.Data;
using BackupManager.Hub.Security;
using Microsoft.Extensions.Logging;

namespace BackupManager.Hub.Services;

/// <summary>
/// Раздающая сторона лицензии. Центр подписывает каждому подключившемуся компьютеру
/// допуск и выкладывает его в папку хранилища рядом с файлом удостоверения компьютера.
/// Сюда же вынесены отключение и подключение компьютера и обзор подключённых машин.
/// </summary>
public sealed class LicenseGrantPublisher
{
    private readonly HubRepository _repository;
    private readonly HubCertificateAuthority _authority;
    private readonly TimeProvider _timeProvider;
    private readonly ILogger<LicenseGrantPublisher> _logger;

    /// <summary>Что там уже лежит, чтобы без нужды не перезаписывать.</summary>
    private readonly ConcurrentDictionary<string, string> _published = new(StringComparer.Ordinal);

    public LicenseGrantPublisher(
        HubRepository repository,
        HubCertificateAuthority authority,
        TimeProvider timeProvider,
        ILogger<LicenseGrantPublisher> logger)
    {
        _repository = repository;
        _authority = authority;
        _timeProvider = timeProvider;
        _logger = logger;
    }

    /// <summary>
    /// A machine counts as recently seen when its LastSeenUtc falls within 30 days of now; this
    /// gates issuing new grants and sets the active flag in the overview.
    /// </summary>
    public static readonly TimeSpan ActiveWithin = TimeSpan.FromDays(30);

    // ---- Расчёт раунда ------------------------------------------------------

    public async Task<GrantRound?> BeginAsync(HubLicenseStatus license, ClientBlockList? blockList, CancellationToken cancellationToken)
    {
        // A null result means no round exists, and callers then publish nothing at all.
        if (!license.CanIssueGrants)
        {
            return null;
        }
        var machinesByTag = MachineSeatCandidate.Group(await _repository.GetMachinesAsync(cancellationToken));
        // ToDictionary needs each seat's PublicKey to be distinct; a second row with the same key
        // would throw here.
        var grants = (await _repository.GetSeatsAsync(cancellationToken)).ToDictionary(s => s.PublicKey, StringComparer.Ordinal);
        var blocked = BlockedMachines(blockList, machinesByTag);
        var authority = await _authority.GetAuthorityAsync(cancellationToken);
        // The time is read once, so every expiry and activity test in the round compares against
        // the same instant.
        return new GrantRound(license, machinesByTag, grants, blocked, authority, _timeProvider.GetUtcNow());
    }

    /// <summary>
    /// Разложить допуски по папке хранилища: рядом с каждым файлом удостоверения
    /// известного компьютера кладётся его файл допуска.
    /// </summary>
    public async Task PublishAsync(
        IStorageProvider provider, string storageKey, string folder,
        IReadOnlyList<RemoteFileInfo> files, GrantRound round, CancellationToken cancellationToken)
    {
        // Names are matched case-insensitively, so a cached grant is skipped only while its file
        // is still in the folder; a deleted grant file is uploaded again.
        var present = files.Select(f => f.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var file in files)
        {
            if (!file.Name.EndsWith(".identity.json", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            var machine = FindMachine(file.Name, round.MachinesByTag);
            if (machine is null)
            {
                continue; // Чужой файл: допуск к нему не привязан.
            }
            // For example, "pc1.ab12.identity.json" becomes "pc1.ab12.grant.json" in the same
            // folder.
            var name = file.Name[..^".identity.json".Length] + ".grant.json";
            var path = RemotePath.Combine(folder, name);
            // The storage key is part of the cache key, so equal folder paths on two storages are
            // tracked separately.
            var cacheKey = storageKey + "|" + path;
            try
            {
                // Отзыв продлевать не даём. Машина, не приславшая ни отчётов, ни квиту
                // дольше активного окна, допуска не получает.
                var grant = await EnsureGrantAsync(machine, round, cancellationToken);
                if (grant is null)
                {
                    continue;
                }
                // The upload is skipped only when the file exists and this instance last sent
                // identical JSON to that path; the cache starts empty, so the first pass uploads
                // every grant.
                if (present.Contains(name) && _published.TryGetValue(cacheKey, out var sent) && string.Equals(sent, grant.GrantJson, StringComparison.Ordinal))
                {
                    continue;
                }
                var bytes = Encoding.UTF8.GetBytes(grant.GrantJson);
                using var source = new MemoryStream(bytes);
                await provider.UploadAsync(source, path, bytes.LongLength, progress: null, cancellationToken);
                // The cache is written only after a successful upload.
                _published[cacheKey] = grant.GrantJson;
            }
            catch (Exception error) when (error is not OperationCanceledException)
            {
                // Dropping the entry forces the next pass to upload this path even if the grant
                // JSON is unchanged.
                _published.TryRemove(cacheKey, out _);
                _logger.LogError(error, "Допуск компьютеру «{Machine}» не выложен как «{Path}», следующий опрос попробует снова", machine.MachineName, path);
            }
        }
    }

    // ---- Отключение и подключение компьютера ---------------------------------

    public async Task<string> DisconnectAsync(string publicKey, CancellationToken cancellationToken)
    {
        // Searches every tag group for an ordinal match on the full public key.
        var machines = MachineSeatCandidate.Group(await _repository.GetMachinesAsync(cancellationToken));
        var machine = machines.Values.SelectMany(m => m).FirstOrDefault(m => string.Equals(m.PublicKey, publicKey, StringComparison.Ordinal));
        if (machine is null)
        {
            return "Такого компьютера центр не знает — возможно, страница устарела. Обновите её.";
        }
        // The block is recorded under the first client name, or none if the machine has no
        // clients, and then the seat is released.
        await _repository.SetMachineBlockedAsync(publicKey, machine.MachineName, machine.ClientNames.FirstOrDefault(), blocked: true, "Компьютер отключён в центре отчётов", cancellationToken);
        await _repository.ReleaseSeatAsync(publicKey, cancellationToken);
        _logger.LogWarning("Компьютер «{Machine}» отключён в центре отчётов", machine.MachineName);
        return "Компьютер «" + machine.MachineName + "» отключён: новые копии на нём остановятся при следующем запуске задания (стоп-лист уйдёт на хранилище с ближайшим опросом). Вернуть — «Подключить снова».";
    }

    public async Task<string> ReconnectAsync(string publicKey, CancellationToken cancellationToken)
    {
        // A null name is reported as the machine not having been disconnected.
        var name = await _repository.SetMachineBlockedAsync(publicKey, null, null, blocked: false, null, cancellationToken);
        if (name is null)
        {
            return "Этот компьютер и не был отключён.";
        }
        _logger.LogInformation("Компьютер «{Machine}» снова подключён в центре отчётов", name);
        return "Компьютер «" + name + "» снова подключён: запрет снимется при ближайшем опросе, допуск придёт со следующим отчётом.";
    }

    public async Task<ConnectedOverview> GetOverviewAsync(ClientBlockList? blockList, CancellationToken cancellationToken)
    {
        var now = _timeProvider.GetUtcNow();
        var machines = MachineSeatCandidate.Group(await _repository.GetMachinesAsync(cancellationToken));
        var all = machines.Values.SelectMany(m => m).ToList();
        var blocked = BlockedMachines(blockList, machines);
        var seats = await _repository.GetSeatsAsync(cancellationToken);
        var grants = seats.ToDictionary(s => s.PublicKey, StringComparer.Ordinal);
        // These keys are the hub's own manual blocks; a machine can be isolated by the block list
        // without appearing here.
        var manual = (await _repository.GetMachineBlocksAsync(cancellationToken)).ToHashSet(StringComparer.Ordinal);
        // Grant dates are null when the machine has no seat row; an unparsable stored date shows
        // as DateTimeOffset.MinValue.
        ConnectedView View(MachineSeatCandidate machine)
        {
            grants.TryGetValue(machine.PublicKey, out var grant);
            return new ConnectedView(
                machine.PublicKey,
                machine.MachineName,
                machine.ClientNames,
                grant is null ? null : Parse(grant.FirstGrantedUtcText),
                grant is null ? null : Parse(grant.ExpiresAtUtcText),
                machine.LastSeenUtc,
                machine.LastSeenUtc >= now - ActiveWithin,
                manual.Contains(machine.PublicKey));
        }
        // Machines are split by the block-list set into active and isolated, each ordered by name
        // ignoring case.
        var active = all.Where(m => !blocked.Contains(m.PublicKey)).OrderBy(m => m.MachineName, StringComparer.OrdinalIgnoreCase).Select(View).ToList();
        var isolated = all.Where(m => blocked.Contains(m.PublicKey)).OrderBy(m => m.MachineName, StringComparer.OrdinalIgnoreCase).Select(View).ToList();
        return new ConnectedOverview(active, isolated);
    }

    // ---- Внутреннее ----------------------------------------------------------

    /// <summary>
    /// Продумать, будет ли для компьютера в очередном запросе допуск, дописать его при
    /// надобности в журнал выдачи и отдать. <c>null</c> — допуска не получит: либо он
    /// заблокирован, либо давно замолчал.
    /// </summary>
    private async Task<SeatRow?> EnsureGrantAsync(MachineSeatCandidate machine, GrantRound round, CancellationToken cancellationToken)
    {
        // A blocked machine gets nothing, not even a still-valid existing grant, so PublishAsync
        // uploads no file for it.
        if (round.Blocked.Contains(machine.PublicKey))
        {
            return null;
        }
        var now = round.Now;
        var license = round.License.License;
        round.Grants.TryGetValue(machine.PublicKey, out var existing);
        var recent = machine.LastSeenUtc >= now - ActiveWithin;
        // An existing grant is live only if it expires after now and has not been released.
        if (existing is not null && Parse(existing.ExpiresAtUtcText) > now && existing.ReleasedAtUtcText is null)
        {
            // Действующий допуск переиздаётся, если он выдан по другому номеру или ревизии
            // лицензии либо для другого центра, или если скоро истекает, — но только
            // компьютеру, который недавно выходил на связь.
            var mismatch = existing.LicenseNumber != license.Number
                || existing.LicenseRevision != license.Revision
                || !existing.GrantJson.Contains(round.License.CenterHardware ?? "\0", StringComparison.Ordinal);
            // The grant is renewed once its remaining time drops below GrantRenewBefore; with a
            // seven-day threshold, for example, a grant three days from expiry would be renewed.
            var stretched = Parse(existing.ExpiresAtUtcText) - now < LicensePolicy.GrantRenewBefore;
            // A machine that has gone quiet keeps its live grant unchanged until it expires, even
            // after a license or hub change.
            return (mismatch || stretched) && recent
                ? await IssueAsync(machine, existing, round, cancellationToken)
                : existing;
        }
        // With no live grant (none, expired or released), a new one is issued only to a recently
        // seen machine.
        return recent ? await IssueAsync(machine, existing, round, cancellationToken) : null;
    }

    private async Task<SeatRow> IssueAsync(MachineSeatCandidate machine, SeatRow? previous, GrantRound round, CancellationToken cancellationToken)
    {
        var now = round.Now;
        var license = round.License.License;
        // X509ContentType.Cert exports only the public certificate, and the grant's lifetime is
        // counted from the round's timestamp.
        var grant = new MachineGrant
        {
            LicenseKey = round.License.LicenseKey,
            Authority = Convert.ToBase64String(round.Authority.Export(System.Security.Cryptography.X509Certificates.X509ContentType.Cert)),
            MachineName = machine.MachineName,
            PublicKey = machine.PublicKey,
            IssuedAtUtc = now,
            ExpiresAtUtc = now + LicensePolicy.GrantLifetime,
            CenterHardware = round.License.CenterHardware,
        };
        // The stored expiry is taken from the signed grant, so the row matches what the computer
        // receives.
        var signed = MachineGrantSignature.Sign(grant, round.Authority);
        // This applies the same liveness test as EnsureGrantAsync; a renewal keeps the original
        // first-granted time, while a grant after expiry or release starts it afresh.
        var continued = previous is not null && Parse(previous.ExpiresAtUtcText) > now && previous.ReleasedAtUtcText is null;
        var row = new SeatRow
        {
            PublicKey = machine.PublicKey,
            MachineName = machine.MachineName,
            FirstGrantedUtcText = continued ? previous!.FirstGrantedUtcText : Text(now),
            GrantedAtUtcText = Text(now),
            ExpiresAtUtcText = Text(signed.ExpiresAtUtc),
            LicenseNumber = license.Number,
            LicenseRevision = license.Revision,
            ReleasedAtUtcText = null,
            GrantJson = BackupJson.Serialize(signed),
        };
        // The row is saved before the round is updated, so a failed save leaves the round
        // unchanged and the error reaches PublishAsync's handler.
        await _repository.SaveSeatAsync(row, round.Now, cancellationToken);
        // Writing into the shared round means a later identity file for the same machine in this
        // round finds a fresh, matching grant and reuses it instead of signing again.
        round.Grants[machine.PublicKey] = row;
        _logger.LogInformation("Компьютеру «{Machine}» {Action} допуск до {Until} по лицензии {Number}",
            machine.MachineName, continued ? "продлён" : "выдан", signed.ExpiresAtUtc, license.DisplayNumber);
        return row;
    }

    private static HashSet<string> BlockedMachines(ClientBlockList? blockList, IReadOnlyDictionary<string, IReadOnlyList<MachineSeatCandidate>> machines)
    {
        var result = new HashSet<string>(StringComparer.Ordinal);
        if (blockList is null)
        {
            return result;
        }
        foreach (var machine in machines.Values.SelectMany(list => list))
        {
            // A machine is blocked by key if any of its names is listed together with the tag
            // derived from its public key.
            var byKey = machine.Names.Any(name => blockList.FindMachine(name, ClientIdentity.KeyTag(machine.PublicKey)) is not null);
            // Blocking by company needs every client name blocked: a machine with clients A and B
            // where only A is listed stays unblocked, and a machine with no clients is never
            // blocked this way.
            var byCompany = machine.ClientNames.Count > 0 && machine.ClientNames.All(client => blockList.Find(client) is not null);
            if (byKey || byCompany)
            {
                result.Add(machine.PublicKey);
            }
        }
        return result;
    }

    /// <summary>
    /// Какой компьютер стоит за файлом удостоверения «имя.тег.identity.json»: по тегу
    /// выбираются кандидаты, имя сверяется с их очищенными именами; годится только
    /// единственное совпадение.
    /// </summary>
    internal static MachineSeatCandidate? FindMachine(string identityFileName, IReadOnlyDictionary<string, IReadOnlyList<MachineSeatCandidate>> machinesByTag)
    {
        // Callers pass only names ending in ".identity.json", so stripping the suffix is valid.
        var stem = identityFileName[..^".identity.json".Length];
        var cut = stem.LastIndexOf('.');
        // For "Office-PC.a1b2.identity.json", the stem is "Office-PC.a1b2", the tag is "a1b2"
        // (lowercased for lookup) and the name is "Office-PC"; a stem with no dot or only a
        // leading dot is rejected.
        if (cut <= 0 || !machinesByTag.TryGetValue(stem[(cut + 1)..].ToLowerInvariant(), out var candidates))
        {
            return null;
        }
        var name = stem[..cut];
        var fits = candidates.Where(c => c.Names.Any(n => string.Equals(ArchiveNaming.SanitizeJobName(n), name, StringComparison.OrdinalIgnoreCase))).ToList();
        // Two or more candidates with the same sanitized name give null, so an ambiguous file gets
        // no grant.
        return fits.Count == 1 ? fits[0] : null;
    }

    /// <summary>
    /// Null or unparsable text becomes MinValue, which every expiry test treats as already expired.
    /// </summary>
    private static DateTimeOffset Parse(string? text)
        => DateTimeOffset.TryParse(text, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out var value)
            ? value
            : DateTimeOffset.MinValue;

    /// <summary>
    /// Stored as round-trip "O" UTC text, which Parse reads back unchanged.
    /// </summary>
    private static string Text(DateTimeOffset value) => value.UtcDateTime.ToString("O", System.Globalization.CultureInfo.InvariantCulture);
}

/// <summary>
/// Один проход раздачи: лицензия и снимки, которые на нём перечитывать не стоит.
/// </summary>
public sealed class GrantRound
{
    public GrantRound(
        HubLicenseStatus license,
        IReadOnlyDictionary<string, IReadOnlyList<MachineSeatCandidate>> machinesByTag,
        Dictionary<string, SeatRow> grants,
        HashSet<string> blocked,
        System.Security.Cryptography.X509Certificates.X509Certificate2 authority,
        DateTimeOffset now)
    {
        License = license;
        MachinesByTag = machinesByTag;
        Grants = grants;
        Blocked = blocked;
        Authority = authority;
        Now = now;
    }

    public HubLicenseStatus License { get; }

    public IReadOnlyDictionary<string, IReadOnlyList<MachineSeatCandidate>> MachinesByTag { get; }

    /// <summary>
    /// The dictionary is shared and mutable: IssueAsync adds each new row to it during publishing.
    /// </summary>
    public Dictionary<string, SeatRow> Grants { get; }

    public HashSet<string> Blocked { get; }

    public System.Security.Cryptography.X509Certificates.X509Certificate2 Authority { get; }

    public DateTimeOffset Now { get; }
}
