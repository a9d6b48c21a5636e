/*
 * Keeps the report center's license state in a JSON file in the config directory and caches it in
 * memory after the first load. It serves status, key entry, popup notices and periodic online sync
 * from that state. Every read and write of the state goes through _lock. LoadLockedAsync loads the
 * state once and restores the key from the secret store when the file has none, and Save writes
 * atomically and then replaces the cache. StatusLockedAsync checks the stored key against the
 * center code, which IdentityLockedAsync builds from hardware facts and the authority certificate,
 * evaluates it through LicensePolicy and moves a forward-only clock mark. SyncOnlineAsync runs one
 * poll at a time under its own lock and takes _lock only briefly, before and after the network
 * calls.
 */
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using BackupManager.Application.Serialization;
using BackupManager.Core;
using BackupManager.Core.Abstractions;
using BackupManager.Core.Licensing;
using BackupManager.Hub.Data;
using BackupManager.Hub.Security;
using Microsoft.Extensions.Logging;

namespace BackupManager.Hub.Services;

/// <summary>Лицензия центра отчётов. Центр получает ключ от DralaRex по коду центра и вводит его
/// на своей странице, а пока ключа нет — показывает причину и не принимает отчёты.</summary>
/// <remarks>
/// <para>Состояние — JSON-файл config/license.json, записывается через временный файл и Move. Ключ
/// хранится дважды: в файле и в хранилище секретов, откуда он восстанавливается, если в файле его нет.</para>
/// </remarks>
public sealed class HubLicenseService
{
    /// <summary>Секрет хранилища: копия ключа центра. Та же строка лежит в state-файле.</summary>
    public const string KeySecretId = "hub.license.key";

    private const string FileName = "license.json";
    /// <summary>Запас на скачок часов вперёд сверх монотонно прошедшего времени.</summary>
    private static readonly TimeSpan ClockMarkSlack = TimeSpan.FromDays(1);
    /// <summary>
    /// Minimum gap between the recorded clock mark and a new candidate before the mark is saved, so
    /// frequent status reads rewrite the file at most about once an hour.
    /// </summary>
    private static readonly TimeSpan ClockMarkStep = TimeSpan.FromHours(1);

    private readonly ISecretStore _secrets;
    private readonly IHardwareFacts _hardware;
    private readonly HubCertificateAuthority _authority;
    private readonly LicenseTrust _trust;
    private readonly TimeProvider _timeProvider;
    private readonly ILogger<HubLicenseService> _logger;
    private readonly string _path;
    /// <summary>
    /// Guards _state, _identity, _legacyCode, _clockMarkTimestamp and every Save; SemaphoreSlim is
    /// not reentrant, so the methods named Locked must be called with it already held and must
    /// never wait on it again.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);
    // Отдельный от _lock замок онлайна: опрос сервиса лицензий идёт по одному за раз, а _lock
    // держится только на чтение и запись состояния, не на время сети.
    private readonly SemaphoreSlim _onlineLock = new(1, 1);

    /// <summary>Онлайн без настроенного адреса сервиса лицензий — null.</summary>
    private readonly ILicenseOnlineService? _online;
    /// <summary>
    /// Null until the first LoadLockedAsync; after that every successful Save replaces it, so the
    /// file is not read again while the service lives.
    /// </summary>
    private HubLicenseState? _state;
    /// <summary>
    /// Stays null when hardware reading was incomplete and nothing was remembered, so the code is
    /// computed again on the next call.
    /// </summary>
    private DeviceIdentity? _identity;
    // Код центра, посчитанный по его сертификату: ключи, выданные по такому коду, по-прежнему подходят.
    private string? _legacyCode;
    // Монотонная отметка, снятая при последней записи отметки времени лицензии.
    private long? _clockMarkTimestamp;

    /// <summary>
    /// Only stores dependencies and builds the state path; the file and the secret store are not
    /// touched until the first locked call.
    /// </summary>
    public HubLicenseService(HubPaths paths, ISecretStore secrets, IHardwareFacts hardware,
        HubCertificateAuthority authority, LicenseTrust trust, TimeProvider timeProvider,
        ILogger<HubLicenseService> logger, ILicenseOnlineService? online = null)
    {
        _online = online;
        _secrets = secrets;
        _hardware = hardware;
        _authority = authority;
        _trust = trust;
        _timeProvider = timeProvider;
        _logger = logger;
        _path = Path.Combine(paths.ConfigDirectory, FileName);
    }

    public string StatePath => _path;

    /// <summary>Результат опроса сервера лицензий: показывается на странице и в плашке, а
    /// когда написать нечего — null.</summary>
    public async Task<string?> SyncOnlineAsync(bool force, CancellationToken cancellationToken)
    {
        // With no online service configured, sync changes no state and reports nothing.
        if (_online == null)
            return null;
        // A second caller waits for the running poll to finish instead of starting a parallel one.
        await _onlineLock.WaitAsync(cancellationToken);
        try { return await SyncOnlineLockedAsync(_online, force, cancellationToken); }
        finally { _onlineLock.Release(); }
    }

    /// <summary>Ключ раннего доступа — по тому же разбору ключа, что и при вводе.</summary>
    private bool IsEarlyAccessKey(string keyText)
        => LicenseKeyCodec.Read(keyText, _trust.Keys).License?.EarlyAccess == true;

    /// <summary>Причина, по которой ключ для повышения не принят: срок или модули меньше
    /// действующей лицензии, — иначе «повышение» опускало бы возможности.
    /// Ключ недействителен — null: его отказ описывает сам разбор ключа.</summary>
    private string? UpgradeProblem(string keyText, HubLicenseStatus status)
    {
        var effectiveness = LicenseKeyCodec.Read(keyText, _trust.Keys).License;
        var current = status.License;
        // With no current license, or a trial or early-access one, or one that cannot work, there
        // is nothing to lose, so any readable key counts as an upgrade.
        if (effectiveness is null || current is null || current.Trial || current.EarlyAccess
            || !status.Standing.CanWork)
            return null;
        // A perpetual license is treated as ending at MaxValue: if the current license is
        // perpetual and the new key ends in a year, the new key is shorter and is refused.
        var expires = effectiveness.ExpiresAtUtc ?? DateTimeOffset.MaxValue;
        var currentExpires = current.ExpiresAtUtc ?? DateTimeOffset.MaxValue;
        if (expires < currentExpires)
            return $"ключ {effectiveness.DisplayNumber} действует меньше введённого {current.DisplayNumber}";
        // Bitwise subset check: current modules 0b011 and new 0b001 give 0b001, which is not
        // 0b011, so the key is refused because one module would be lost.
        if ((effectiveness.Modules & current.Modules) != current.Modules)
            return $"в ключе {effectiveness.DisplayNumber} нет модулей введённого ({LicensePolicy.Describe(current.Modules)})";
        return null;
    }

    /// <summary>Удобочитаемый статус (плашка, страница центра).</summary>
    public async Task<HubLicenseStatus> GetStatusAsync(CancellationToken cancellationToken)
    {
        // Takes _lock itself, so it must not be called from code that already holds it.
        await _lock.WaitAsync(cancellationToken);
        try { return await StatusLockedAsync(cancellationToken); }
        finally { _lock.Release(); }
    }

    /// <summary>Статус для страницы: ошибка чтения файла или хранилища не роняет страницу, а
    /// пишется в журнал, и вместо статуса возвращается null.</summary>
    public async Task<HubLicenseStatus?> TryGetStatusAsync(CancellationToken cancellationToken)
    {
        // Cancellation still propagates; only other failures become a logged null.
        try { return await GetStatusAsync(cancellationToken); }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _logger.LogError(exception, "Лицензия центра не проверена для показа на странице");
            return null;
        }
    }

    /// <summary>Частый опрос сайта: без лицензии, перед концом срока и на пробной лицензии,
    /// а также повтор запроса пробного ключа.</summary>
    public static readonly TimeSpan OnlinePollInterval = TimeSpan.FromHours(6);
    /// <summary>Опрос сайта для действующей платной лицензии.</summary>
    public static readonly TimeSpan PaidRecheckInterval = TimeSpan.FromDays(7);
    /// <summary>Недельный отчёт сервису лицензий о работающем центре: код центра, номер
    /// лицензии и версия.</summary>
    public static readonly TimeSpan CheckinInterval = TimeSpan.FromDays(7);

    /// <summary>
    /// Decides which of three online actions are due, runs them without holding _lock so network
    /// time never blocks status readers, then saves the timestamps and message into freshly loaded
    /// state.
    /// </summary>
    private async Task<string?> SyncOnlineLockedAsync(ILicenseOnlineService online,
        bool force, CancellationToken cancellationToken)
    {
        // Called before _lock is taken here, because GetStatusAsync acquires _lock itself.
        var status = await GetStatusAsync(cancellationToken);
        HubLicenseState state;
        // This snapshot only feeds the due-time decisions; the state is loaded again before
        // saving, because ApplyKeyAsync may change it in between.
        await _lock.WaitAsync(cancellationToken);
        try { state = await LoadLockedAsync(cancellationToken); }
        finally { _lock.Release(); }
        var now = _timeProvider.GetUtcNow();
        var standing = status.Standing;
        // Служебный ключ на сайте не ищется.
        var serviceKey = status.License?.Kind == LicenseKind.ServiceOperator;
        // Без лицензии, перед концом срока и на пробной лицензии сайт опрашивается чаще.
        var candidate = !standing.CanWork || standing.State == LicenseState.ExpiringSoon || standing.IsTrial;
        // Example: a paid license checked three days ago uses the 7-day interval and is not due;
        // with no license, a check seven hours ago passes the 6-hour interval and is due. A
        // service operator key never triggers the search.
        bool checkPaid = !serviceKey
            && (force || state.OnlineCheckedAtUtc is not { } last
                || now - last >= (candidate ? OnlinePollInterval : PaidRecheckInterval));
        // Limits trial attempts to one per 6 hours unless forced.
        bool trialDue = force || state.TrialAttemptAtUtc is not { } attempt
            || now - attempt >= OnlinePollInterval;
        // A trial is requested only while the center cannot work and has no stored key; once a
        // request is on record, it is repeated only on a forced sync while the recorded site
        // status is "confirm".
        bool requestTrial = trialDue && !standing.CanWork && state.Key is null
            && (state.TrialRequestedAtUtc is null || (force && state.TrialStatus == "confirm"));
        // The check-in is sent only for a license that can work, weekly or at once when forced.
        bool postCheckin = status.License is not null && standing.CanWork
            && (force || state.CheckinAtUtc is not { } lastCheckin
                || now - lastCheckin >= CheckinInterval);
        // Nothing is due: state, including the previous OnlineMessage, stays untouched.
        if (!checkPaid && !requestTrial && !postCheckin)
            return null;

        // Local copies start from the snapshot and are saved even if a later online step throws,
        // so values updated before the failure are kept.
        string? announcement = null;
        var trialRequestedAt = state.TrialRequestedAtUtc;
        var trialAttemptAt = state.TrialAttemptAtUtc;
        var trialStatus = state.TrialStatus;
        var trialConfirmUrl = state.TrialConfirmUrl;
        var checkinToken = state.CheckinToken;
        var checkinAt = state.CheckinAtUtc;
        try
        {
            if (checkPaid)
            {
                var paid = await online.FindPaidKeyAsync(SiteProduct.HubService,
                    status.CenterCode, AppVersion, cancellationToken);
                // Both sides are in compact form; a key equal to the stored one is not applied
                // again.
                if (paid.HasKey && !string.Equals(LicenseKeyCodec.Compact(paid.Key!), state.Key, StringComparison.Ordinal))
                {
                    // A downloaded key that would shorten the term or drop modules is only logged,
                    // never applied.
                    var problem = UpgradeProblem(paid.Key!, status);
                    if (problem != null)
                        _logger.LogWarning("Ключ с сайта не применён: {Reason}", problem);
                    else
                    {
                        // ApplyKeyAsync takes _lock on its own, which is possible because _lock is
                        // not held here.
                        var (ok, reply) = await ApplyKeyAsync(paid.Key!, cancellationToken);
                        // The nested conditional yields a prefix or null, and concatenating null
                        // with reply leaves just reply, so a refusal shows only its reason.
                        announcement
                            = (ok ? IsEarlyAccessKey(paid.Key!) ? "С сайта получен новый ключ раннего доступа. " : "С сайта получен оплаченный ключ. " : null)
                            + reply;
                        // An accepted paid key makes the trial request pointless, so it is
                        // cancelled.
                        requestTrial &= !ok;
                    }
                }
            }

            // Пробный ключ запрашивается, только когда центр не может работать и ключа нет.
            if (requestTrial)
            {
                // The attempt time is set before the call, so a request that throws still waits a
                // full poll interval before the next try.
                trialAttemptAt = now;
                var issued = await online.RequestTrialAsync(SiteProduct.HubService,
                    status.CenterCode, AppVersion, cancellationToken);
                // The request time, site status and confirmation link are set only after the site
                // answered.
                trialRequestedAt = now;
                trialStatus = issued.Status;
                trialConfirmUrl = issued.ConfirmUrl;
                if (issued.HasKey)
                {
                    var (ok, reply) = await ApplyKeyAsync(issued.Key!, cancellationToken);
                    // On refusal only the refusal text from ApplyKeyAsync is shown, without the
                    // "received" prefix.
                    announcement = ok
                        ? (IsEarlyAccessKey(issued.Key!)
                           ? "Получен ключ раннего доступа на 60 дней: полная версия, пока DralaRex раздаёт программу "
                             + "бесплатно; новый ключ придёт сам. "
                           : "Получен пробный ключ на 30 дней. ") + reply
                        : reply;
                }
                else
                    announcement = issued.Message;
            }

            if (postCheckin)
            {
                // Never null here: postCheckin requires a license.
                var license = status.License!;
                var response = await online.CheckinAsync(status.CenterCode, license.Number, checkinToken,
                    AppVersion, cancellationToken);
                // The token from the response replaces the old one and is sent with the next
                // check-in.
                checkinToken = response.Token;
                checkinAt = now;
            }
        }
        catch (LicenseOnlineException exception)
        {
            // Сбой опроса не стирает состояния: ключ, введённый вручную, действует, пока не выйдет срок.
            _logger.LogWarning(exception, "Сервис лицензий недоступен: {Message}", exception.Message);
            // ??= keeps a message produced by an earlier step, such as an accepted paid key, when
            // a later step fails; only LicenseOnlineException is caught, and other exceptions skip
            // the save below.
            announcement ??= "Сервис лицензий недоступен (" + exception.Message + "). Центр работает по введённому ключу; ключ можно "
                + $"получить на сайте https://licensing.example по коду центра {status.CenterCode} и ввести здесь.";
        }

        await _lock.WaitAsync(cancellationToken);
        try
        {
            // Returns the cached state, which may already hold a key saved by ApplyKeyAsync during
            // the network calls; `with` keeps it and overwrites only the online fields.
            var current = await LoadLockedAsync(cancellationToken);
            // OnlineCheckedAtUtc moves only when the paid check ran, and OnlineMessage is always
            // replaced, so a null announcement clears an older message.
            Save(current with
            {
                OnlineCheckedAtUtc = checkPaid ? now : current.OnlineCheckedAtUtc,
                TrialRequestedAtUtc = trialRequestedAt,
                TrialAttemptAtUtc = trialAttemptAt,
                TrialStatus = trialStatus,
                TrialConfirmUrl = trialConfirmUrl,
                CheckinToken = checkinToken,
                CheckinAtUtc = checkinAt,
                OnlineMessage = announcement
            });
        }
        finally { _lock.Release(); }

        if (announcement != null)
            _logger.LogInformation("Сервис лицензий: {Message}", announcement);
        return announcement;
    }

    /// <summary>Применяет ключ центра. Возвращает (принят, текст): текст показывается на странице
    /// центра. Ключ сохраняется сначала в хранилище секретов, затем в файле.</summary>
    public async Task<(bool Accepted, string Message)> ApplyKeyAsync(string keyText, CancellationToken cancellationToken)
    {
        await _lock.WaitAsync(cancellationToken);
        try
        {
            // IdentityLockedAsync may save remembered hardware and so replace _state; reading
            // _state again afterwards keeps that change from being overwritten by the key save
            // below.
            var state = await LoadLockedAsync(cancellationToken);
            var identity = await IdentityLockedAsync(state, cancellationToken);
            state = _state ?? state;
            var centerCode = identity.Code;
            var now = _timeProvider.GetUtcNow();
            var check = LicenseKeyCodec.Read(keyText, _trust.Keys);
            string? refusal = null;
            var license = check.License;
            // Checks run in order and the first failure wins: unreadable key, computer key,
            // foreign center (neither the current nor the certificate-based code), expired term,
            // updates ended before this release, older revision of the same license number. A
            // stored revision 3 refuses revision 2, while the same revision is accepted again.
            if (license is null)
                refusal = "Ключ не принят: " + check.Problem + ".";
            else if (license.Kind == LicenseKind.FreeEdition)
                refusal = "Это ключ компьютера: его вводят в бекаппере на том компьютере, для которого он выдан.";
            else if (!DeviceCode.AreSame(license.CenterCode, centerCode) && !DeviceCode.AreSame(license.CenterCode, _legacyCode))
                refusal = $"Ключ выдан для центра с кодом {license.CenterCode}, а код этого центра {centerCode}. "
                        + "Так бывает, если центр перенесли на другой сервер, заменили в нём плату или диск или переустановили без резервной копии: "
                        + "отправьте новый код в DralaRex — там заменят код в вашей лицензии и пришлют ключ с прежним сроком.";
            else if (license.ExpiresAtUtc is { } expiresAt && expiresAt <= now)
                refusal = $"Срок этого ключа кончился {Date(expiresAt)} — попросите у DralaRex продление.";
            else if (UpdatesProblem(license) is { } updatesProblem)
                refusal = "Ключ не принят: " + updatesProblem;
            else if (state.Key != null
                     && LicenseKeyCodec.Read(state.Key, _trust.Keys).License is { } current
                     && current.Number == license.Number && current.Revision > license.Revision)
                refusal = $"Этот ключ старее уже введённого: в нём выпуск {license.Revision}, а введён выпуск {current.Revision}.";

            if (refusal != null)
            {
                _logger.LogWarning("Ключ центра не принят: {Reason}", refusal);
                return (false, refusal);
            }
            // Cannot be null here, because every null license produced a refusal.
            var accepted = check.License!;
            // The compact form is what the secret store and the file keep, and what the online
            // sync compares against.
            var compact = LicenseKeyCodec.Compact(keyText);
            try
            {
                // Секрет первым: если хранилище недоступно, файл состояния не меняется.
                await _secrets.SetAsync(KeySecretId, compact, cancellationToken);
                Save(state with { Key = compact });
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                _logger.LogError(exception, "Ключ центра проверен, но не сохранён в {Path} и хранилище секретов", _path);
                // The message names the state file path, so the user can check permissions on that
                // file.
                return (false, $"Ключ верный, но сохранить его не удалось ({exception.Message}). Файл: {_path}.");
            }
            _logger.LogInformation("Введён ключ центра: лицензия {Number} «{Company}», {Kind}, до {Until}, модули {Modules}, пробная {Trial}, ранний доступ {EarlyAccess}, подпись {SignedBy}",
                accepted.DisplayNumber, accepted.Company, accepted.Kind, accepted.ExpiresAtUtc, accepted.Modules, accepted.Trial, accepted.EarlyAccess, check.SignedBy);
            // A fixed term gives "until date"; a perpetual key shows its updates date when it has
            // one, otherwise just "perpetual".
            var validity = accepted.ExpiresAtUtc switch
            {
                { } until => "до " + Date(until),
                _ => accepted.UpdatesUntilUtc is { } updates
                    ? "бессрочно, обновления до " + Date(updates)
                    : "бессрочно"
            };
            // Early access takes precedence over trial in the prefix, matching the kind wording in
            // Texts.
            return (true, $"Ключ принят: {(accepted.EarlyAccess ? "ранний доступ, " : accepted.Trial ? "пробная лицензия, " : string.Empty)}{accepted.Company}, {validity}. "
                          + "Компьютеры получат разрешение работать при ближайшем опросе хранилищ.");
        }
        finally { _lock.Release(); }
    }

    /// <summary>Предупреждение для всплывающей плашки: одно на этап, а на двух последних этапах —
    /// ещё и раз в сутки. null, если этап не менялся или лицензия в порядке.</summary>
    public async Task<string?> TakeNoticeAsync(CancellationToken cancellationToken)
    {
        await _lock.WaitAsync(cancellationToken);
        try
        {
            var status = await StatusLockedAsync(cancellationToken);
            // The stage comes from the same standing the page shows, taken at the same moment.
            var stage = LicensePolicy.NoticeStage(status.Standing, status.Now);
            var state = await LoadLockedAsync(cancellationToken);
            var blocking = stage is LicenseNoticeStage.Ending or LicenseNoticeStage.Expired;
            // In the two blocking stages the notice repeats once the last one is a day old:
            // announced 20 hours ago gives nothing, 25 hours ago gives the notice again.
            var trialReminder = blocking
                && (state.AnnouncedAtUtc is null || status.Now - state.AnnouncedAtUtc.Value >= TimeSpan.FromDays(1));
            // An unchanged stage outside the daily reminder produces no notice and no write.
            if (stage == state.AnnouncedStage && !trialReminder)
                return null;
            // The Ok stage is saved too, so a later return to any warning stage counts as a change
            // and is announced.
            Save(state with { AnnouncedStage = stage, AnnouncedAtUtc = status.Now });
            if (stage == LicenseNoticeStage.Ok)
                return null;
            var icon = blocking ? "⛔" : "⚠️";
            return $"{icon} Лицензия центра отчётов\n{status.Headline}" + (status.Advice is null ? "" : "\n" + status.Advice);
        }
        finally { _lock.Release(); }
    }

    private async Task<HubLicenseStatus> StatusLockedAsync(CancellationToken cancellationToken)
    {
        var state = await LoadLockedAsync(cancellationToken);
        // Same reload of _state as in ApplyKeyAsync, because identity computation may have saved
        // remembered hardware.
        var identity = await IdentityLockedAsync(state, cancellationToken);
        state = _state ?? state;
        var centerCode = identity.Code;
        var now = _timeProvider.GetUtcNow();

        LicenseData? license = null;
        string? problem = null;
        // Holds at most one entitlement, from the center key; with no valid key the policy
        // evaluates an empty list.
        var entitlements = new List<LicenseEntitlement>();
        if (state.Key is { } keyText)
        {
            var check = LicenseKeyCodec.Read(keyText, _trust.Keys);
            var value = check.License;
            if (value is null)
                problem = "Введённый ключ не действует: " + check.Problem + ".";
            else if (value.Kind == LicenseKind.FreeEdition
                     || (!DeviceCode.AreSame(value.CenterCode, centerCode) && !DeviceCode.AreSame(value.CenterCode, _legacyCode)))
                problem = $"Введённый ключ выдан для центра с кодом {value.CenterCode}, а код этого центра {centerCode}. "
                          + "Отправьте новый код в DralaRex — там заменят код в вашей лицензии и пришлют ключ с прежним сроком.";
            else if (UpdatesProblem(value) is { } updatesProblem)
                problem = updatesProblem;
            else
            {
                license = value;
                entitlements.Add(new LicenseEntitlement
                {
                    Source = LicenseSource.CenterKey,
                    License = value,
                    ExpiresAtUtc = value.ExpiresAtUtc,
                    CenterCode = centerCode
                });
            }
        }
        // The stored clock mark goes into the evaluation before it is moved, so the comparison
        // uses the previously saved mark; Texts later reads ClockBehindOfUtc from this result.
        var standing = LicensePolicy.Evaluate(entitlements, now, state.ClockMarkUtc);
        // May save the state; file errors there are only logged, so the status is still returned.
        AdvanceClockMark(state, now);

        var (headline, advice) = Texts(standing, license, centerCode, now);
        // The key text is exposed only for a valid license, and the trial confirmation link only
        // while the center cannot work.
        return new HubLicenseStatus
        {
            Standing = standing,
            CenterCode = centerCode,
            CenterCodeKind = identity.Kind,
            CenterHardware = identity.Digest,
            License = license,
            LicenseKey = license is null ? null : state.Key,
            Problem = problem,
            Headline = headline,
            Advice = advice,
            Now = now,
            OnlineMessage = state.OnlineMessage,
            TrialConfirmUrl = standing.CanWork ? null : state.TrialConfirmUrl
        };
    }

    /// <summary>Ключ, чьи обновления кончились раньше выхода этой версии центра, для неё не
    /// действует.</summary>
    private string? UpdatesProblem(LicenseData license)
    {
        // No problem when the key has no updates limit, no release date is set, or the release is
        // on or before the limit; a release a month after the updates end produces the refusal
        // text.
        if (license.UpdatesUntilUtc is not { } updatesUntil
            || ReleaseDate is not { } release
            || release <= updatesUntil)
            return null;

        var updatesText = Date(updatesUntil);
        var releaseText = Date(release);
        return $"бессрочный ключ даёт обновления до {updatesText}, а эта версия центра вышла {releaseText}. "
               + "Продлите обновления на сайте DralaRex (https://licensing.example/renew) или верните версию центра, вышедшую "
               + $"до {updatesText}, — на ней ключ работает всегда.";
    }

    private (string Headline, string? Advice) Texts(
        LicenseStanding standing, LicenseData? license, string centerCode, DateTimeOffset now)
    {
        var tail = $"Пришлите в DralaRex код центра {centerCode} и введите полученный ключ на этой странице.";
        // Early access is checked before trial, so a key marked both is worded as early access.
        var early = license?.EarlyAccess == true;
        // Ранний доступ — не пробная лицензия: у него свой текст.
        var kind = early ? "Ранний доступ" : license?.Trial == true ? "Пробная лицензия" : "Лицензия";

        switch (standing.State)
        {
            // The fixed-term branch reads standing.ExpiresAtUtc and the license as non-null;
            // perpetual keys with an updates date are answered by the branch before it.
            case LicenseState.Licensed:
                if (license?.Kind == LicenseKind.ServiceOperator)
                    return ($"Служебный ключ DralaRex — {license.Company}, бессрочно, без предела компьютеров", null);
                if (standing.ExpiresAtUtc is null && license?.UpdatesUntilUtc is { } until)
                    return ($"{kind} бессрочная — {license.Company}, обновления до {Date(until)}, " +
                            "без ограничения числа компьютеров", null);
                return ($"{kind} действует до {Date(standing.ExpiresAtUtc!.Value)} — {license!.Company}, " +
                        "без ограничения числа компьютеров", null);
            // Days left come from LicenseWording, counted from the same now that was used for the
            // evaluation.
            case LicenseState.ExpiringSoon:
                return ($"{kind} центра кончается {Date(standing.ExpiresAtUtc!.Value)} — осталось "
                        + LicenseWording.Days(LicenseWording.DaysLeft(standing.ExpiresAtUtc.Value, now)),
                        early
                            ? "Новый ключ раннего доступа центр получает с сайта сам, пока DralaRex раздаёт программу бесплатно, "
                              + "— нужен доступ в интернет («Проверить на сайте»)."
                            : "Попросите у DralaRex продление и введите новый ключ на этой странице — компьютеры получат его сами.");
            // The when guards are tried in order: a clock running behind is reported before an
            // ended term, because fixing the date resumes work without a new key.
            case LicenseState.Expired when standing.ClockBehindOfUtc is { } seen:
                return ("Центр не принимает отчёты: часы сервера отстают — сейчас " + Date(now) + ", "
                        + "а центр уже видел " + Date(seen),
                        "Исправьте дату и время — приём возобновится сам. Если дата верна, обратитесь в DralaRex. "
                        + "Уже собранные отчёты остаются доступны.");
            case LicenseState.Expired when standing.Entitlement?.ExpiresAtUtc is { } ended:
                return ($"Центр не принимает отчёты: {kind.ToLowerInvariant()} {(early ? "кончился" : "кончилась")} "
                        + Date(ended) + ". Компьютеры центра "
                        + "перешли на бесплатную редакцию",
                        "Попросите у DralaRex продление и введите новый ключ на этой странице — компьютеры получат его сами. "
                        + "Уже собранные отчёты остаются доступны.");
            // Covers no license and any other state: the advice asks for a key by the center code.
            default:
                return ("Лицензии нет: центр не принимает отчёты, а его компьютеры работают в бесплатной редакции",
                        tail + " Уже собранные отчёты остаются доступны.");
        }
    }

    /// <summary>Отметка времени двигается только вперёд, с запасом на сбои часов: верхняя граница
    /// для новой отметки — прошлая плюс монотонно прошедшее время и сутки запаса. Запись — не
    /// чаще раза в час.</summary>
    private void AdvanceClockMark(HubLicenseState state, DateTimeOffset now)
    {
        var candidate = now;
        // The ceiling applies only when this process recorded the monotonic timestamp of the last
        // write; after a restart the first write takes now as is.
        if (state.ClockMarkUtc is { } mark && _clockMarkTimestamp is { } timestamp)
        {
            // Example: a mark written two hours ago by the monotonic clock allows at most mark
            // plus two hours plus one day; a clock that jumped three days ahead is capped at that
            // ceiling.
            var ceiling = LicensePolicy.Add(mark, _timeProvider.GetElapsedTime(timestamp) + ClockMarkSlack);
            if (candidate > ceiling)
            {
                _logger.LogWarning("Часы сервера ушли вперёд быстрее, чем идёт время: сейчас {Now}, отметка лицензии поднимается только до {Ceiling}", now, ceiling);
                candidate = ceiling;
            }
        }

        // Skips candidates less than an hour past the recorded mark, including ones behind it, so
        // the mark never moves back.
        if (state.ClockMarkUtc is { } recorded && candidate - recorded < ClockMarkStep)
            return;
        try
        {
            Save(state with { ClockMarkUtc = candidate });
            // The monotonic timestamp is taken only after a successful save, so it always pairs
            // with the mark actually on disk.
            _clockMarkTimestamp = _timeProvider.GetTimestamp();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // A failed write only loses this step of the mark; the next status call tries again.
            _logger.LogWarning(exception, "Отметка времени лицензии центра не записана в {Path}", _path);
        }
    }

    /// <summary>Код центра: считается по номерам железа и открытому ключу сертификата центра.
    /// Если номера прочитаны не полностью, берутся запомненные; код без настоящих и без
    /// запомненных номеров не запоминается и при следующем обращении считается заново.</summary>
    private async Task<DeviceIdentity> IdentityLockedAsync(HubLicenseState state, CancellationToken cancellationToken)
    {
        if (_identity is not null)
            return _identity;
        var authority = await _authority.GetAuthorityAsync(cancellationToken);
        // The authority part of the code is the base64 SubjectPublicKeyInfo of the certificate's
        // public key.
        var authorityDigest = Convert.ToBase64String(authority.PublicKey.ExportSubjectPublicKeyInfo());
        // Прежний код центра — по сертификату: ключи, выданные по нему, тоже подходят.
        _legacyCode = DeviceCode.ForAuthority(authority);
        HardwareFacts facts;
        var reading = _hardware.Read();
        // A complete reading is always used as is and becomes the remembered set when it differs
        // from the stored one.
        if (reading.Complete)
        {
            facts = reading.Facts;
            if (state.KnownHardware is null || !SameFacts(state.KnownHardware, facts.Items))
            {
                // Неудачная запись запомненных номеров не мешает посчитать код.
                try { Save(state with { KnownHardware = [.. facts.Items] }); }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                {
                    _logger.LogWarning(exception, "Номера железа центра не запомнены в {Path}", _path);
                }
            }
        }
        else if (state.KnownHardware is { Count: > 0 } known)
        {
            // Чтение сорвалось, а результат помнится: код считается по запомненным номерам.
            _logger.LogWarning("Номера железа прочитаны не полностью ({Problem}) — код центра собран по запомненным", reading.Problem);
            // Remembered facts stand in for a partial reading, so a transient read error does not
            // change the center code.
            facts = new HardwareFacts(known);
        }
        else
        {
            _logger.LogWarning("Номера железа прочитаны не полностью ({Problem}), запомненных нет", reading.Problem);
            // With nothing remembered, the partial facts are used as read; this code is not
            // cached.
            facts = reading.Facts;
        }
        // The center code combines the chosen hardware facts with the authority digest, so either
        // changing gives a new code.
        var identity = HardwareCode.ForCenter(facts, authorityDigest);
        _logger.LogInformation("Код центра {Code} ({Kind}, настоящих номеров железа: {Real})",
            identity.Code, HardwareCode.Describe(identity.Kind), identity.RealFacts);
        // Код без прочитанных и без запомненных номеров живёт только до следующего обращения.
        if (reading.Complete || state.KnownHardware is { Count: > 0 })
            _identity = identity;
        return identity;
    }

    /// <summary>Два набора номеров железа сравниваются по составу: упорядочены по имени,
    /// значения нормализованы.</summary>
    private static bool SameFacts(IReadOnlyList<HardwareFact> left, IReadOnlyList<HardwareFact> right)
        => left.Count == right.Count
           && left.OrderBy(f => f.Name, StringComparer.Ordinal).Zip(right.OrderBy(f => f.Name, StringComparer.Ordinal))
               .All(pair => pair.First.Name == pair.Second.Name
                            && string.Equals(
                                HardwareCode.Normalize(pair.First.Value),
                                HardwareCode.Normalize(pair.Second.Value),
                                StringComparison.Ordinal));

    private async Task<HubLicenseState> LoadLockedAsync(CancellationToken cancellationToken)
    {
        if (_state is not null)
            return _state;
        // A missing or corrupt file gives a default state, and the key is then taken from the
        // secret store.
        var state = Read() ?? new HubLicenseState();
        if (state.Key is null)
        {
            try
            {
                // Only a non-empty secret is used; an empty or absent one leaves the state without
                // a key.
                if (await _secrets.GetAsync(KeySecretId, cancellationToken) is { Length: > 0 } salvaged)
                {
                    state = state with { Key = salvaged };
                    _logger.LogInformation("Ключ центра восстановлен из хранилища секретов");
                }
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                // A secret store failure is only logged; the state continues without a key.
                _logger.LogWarning(exception, "Копия ключа центра не прочитана из хранилища секретов");
            }
        }
        // Saves at once, which writes the restored key or creates the file; on success Save also
        // fills _state.
        try { Save(state); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            _logger.LogError(exception, "Файл лицензии центра {Path} не записан", _path);
            // On a write failure the state is cached anyway, so the service keeps working from
            // memory and does not reload on every call.
            _state = state;
        }
        return _state!;
    }

    /// <summary>null — файла нет или он испорчен (испорченный отложен под своим именем и логируется
    /// ошибкой: ключ после такого берётся из секрета). Иной сбой чтения — наружу с понятным
    /// сообщением, чтобы не подменить состояние пустым.</summary>
    private HubLicenseState? Read()
    {
        if (!File.Exists(_path))
            return null;
        string text;
        try { text = File.ReadAllText(_path); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Wrapped so callers get a message with the path; the file is neither moved nor
            // replaced, so a later attempt reads it again.
            throw new IOException(
                $"Файл лицензии центра «{_path}» не прочитан: {exception.Message}. Он не изменялся; следующая попытка "
                + "прочитает его снова. Если ошибка повторяется, проверьте права на каталог настроек центра.", exception);
        }
        // A file holding the JSON literal null deserializes to null and is handled as corrupt.
        try { return BackupJson.Deserialize<HubLicenseState>(text) ?? throw new InvalidDataException("файл пустой"); }
        catch (Exception exception) when (exception is JsonException or InvalidDataException)
        {
            // The suffix is the UTC time to the second, so each corrupt file keeps its own name.
            var broken = _path + ".broken-" + _timeProvider.GetUtcNow().ToString("yyyyMMddHHmmss");
            try { File.Move(_path, broken, overwrite: true); }
            catch (Exception move) when (move is IOException or UnauthorizedAccessException)
            {
                // Failing to move the file is logged, and null is still returned, so the key comes
                // from the secret store.
                _logger.LogError(move, "Испорченный файл лицензии центра {Path} не удалось отложить", _path);
            }
            _logger.LogError(exception, "Файл лицензии центра {Path} испорчен и отложен как {Broken}: ключ берётся из хранилища секретов", _path, broken);
            return null;
        }
    }

    private void Save(HubLicenseState state)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        // One fixed temp name is enough because every Save runs under _lock.
        var temp = _path + ".tmp";
        var json = BackupJson.Serialize(state);
        // Flush(true): временный файл доходит до диска до того, как заменит прежний.
        var bytes = Encoding.UTF8.GetBytes(json);
        // FileMode.Create truncates a temp file left by an interrupted write.
        using (var stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            stream.Write(bytes);
            stream.Flush(true);
        }
        // Replacing by move means the state file is always either the old or the new complete
        // content.
        File.Move(temp, _path, overwrite: true);
        // The cache changes only after the move succeeded; if any step throws, _state keeps its
        // previous value.
        _state = state;
    }

    /// <summary>
    /// Every date in user-facing texts goes through DisplayTimeZone.
    /// </summary>
    private string Date(DateTimeOffset value) => LicenseWording.Date(value, DisplayTimeZone);

    /// <summary>
    /// Init-only, so the zone is fixed for the service's lifetime; it defaults to the server's
    /// local zone.
    /// </summary>
    public TimeZoneInfo DisplayTimeZone { get; init; } = TimeZoneInfo.Local;

    /// <summary>
    /// Three version components, for example "2.5.1", or empty when the assembly has no version; it
    /// is sent with every online request.
    /// </summary>
    public string AppVersion { get; init; }
        = typeof(HubLicenseService).Assembly.GetName().Version?.ToString(3) ?? string.Empty;

    /// <summary>Дата выхода этой версии центра: ключ с обновлениями до более ранней даты для неё
    /// не действует.</summary>
    public DateTimeOffset? ReleaseDate { get; init; } = ProductRelease.Date;
}
