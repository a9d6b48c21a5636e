using BackupManager.Application.Serialization;
using BackupManager.Core.Updates;
using Microsoft.Extensions.Logging;

namespace BackupManager.Hub.Services;

/// <summary>
/// Обновление одного продукта: что стоит, что есть на сайте и можно ли поставить отсюда. Поставить
/// можно лишь версию, описание которой подписано ключом из <see cref="UpdateTrust"/>.
/// </summary>
public sealed class HubUpdateChannel
{
    private readonly object _gate = new();
    private readonly string _product;
    private readonly Version? _current;
    private readonly string? _placeRefusal;
    private readonly UpdateTrust _trust;
    private readonly Action _save;
    private string? _previousVersion;
    private Manifest? _manifest;
    private UpdateInfo _info;

    /// <param name="currentVersion">Что стоит сейчас; null — продукт не на этой машине.</param>
    /// <param name="placeRefusal">Почему здесь его не ставят вовсе, или null.</param>
    /// <param name="saved">Состояние, записанное до перезапуска.</param>
    internal HubUpdateChannel(
        string product, string? currentVersion, string? placeRefusal, UpdateTrust trust, UpdateInfo? saved, Action save)
    {
        _product = product;
        _current = HubUpdates.ParseVersion(currentVersion);
        _placeRefusal = placeRefusal;
        _trust = trust;
        _save = save;
        _previousVersion = saved?.CurrentVersion;
        var available = HubUpdates.ParseVersion(saved?.AvailableVersion);
        bool newer = available is not null && _current is not null && available > _current;
        _info = (saved ?? new UpdateInfo()) with
        {
            CurrentVersion = currentVersion ?? string.Empty,
            AvailableVersion = newer ? saved!.AvailableVersion : null,
            AvailableReleaseDate = newer ? saved!.AvailableReleaseDate : null,
            CanInstall = false,
            CannotInstallReason = Refusal(),
            InProgress = false,
            DownloadPercent = null,
        };
    }

    public UpdateInfo Current
    {
        get { lock (_gate) return _info; }
    }

    /// <summary>
    /// Отмечает запуск: если с прошлого запуска версия сменилась, до следующего запуска в состоянии
    /// остаётся запись об обновлении.
    /// </summary>
    public void RecordStartup()
    {
        lock (_gate)
        {
            _info = _previousVersion is { Length: > 0 } before && before != _info.CurrentVersion
                ? _info with { Phase = UpdatePhase.Completed, Message = $"Версия обновлена: была {before}, теперь {_info.CurrentVersion}." }
                : _info with { Phase = UpdatePhase.Idle, Message = null };
            _previousVersion = _info.CurrentVersion;
        }
        _save();
    }

    /// <summary>
    /// Ставит найденную новую версию. Бросает <see cref="UpdateException"/> с причиной, если поставить её
    /// отсюда нельзя: нет новой версии, продукт здесь сам себя не ставит или описание версии не подписано
    /// доверенным ключом.
    /// </summary>
    public UpdateInfo StartInstall()
    {
        string? version;
        string reason;
        lock (_gate)
        {
            version = _info.AvailableVersion;
            reason = Refusal();
        }
        throw new UpdateException(version is null && _placeRefusal is null
            ? "Новой версии не найдено — нажмите «Проверить сейчас»."
            : $"Обновление{(version is null ? string.Empty : " до " + version)} не запущено: {reason}.");
    }

    internal async Task CheckAsync(IUpdateSource source, DateTimeOffset now, ILogger logger, CancellationToken cancellationToken)
    {
        Manifest? manifest = null;
        string? error;
        try
        {
            manifest = BackupJson.Deserialize<Manifest>(await source.GetManifestAsync(_product, cancellationToken));
            error = HubUpdates.ParseVersion(manifest?.Version) is null ? "в описании версии нет номера версии" : null;
        }
        catch (Exception failure) when (failure is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            error = failure switch
            {
                System.Text.Json.JsonException or NotSupportedException => "описание версии не разобрано",
                OperationCanceledException => "сайт не ответил вовремя",
                HttpRequestException { StatusCode: null } => "сайт недоступен (" + failure.Message + ")",
                _ => failure.Message,
            };
            logger.LogWarning(failure, "Сайт обновлений не ответил о версии «{Product}»", _product);
        }

        bool newer;
        lock (_gate)
        {
            if (error is not null)
            {
                _info = _info with { LastCheckError = error, LastCheckedUtc = now };
                return;
            }
            _manifest = manifest;
            newer = _current is not null && HubUpdates.ParseVersion(manifest!.Version) > _current;
            _info = _info with
            {
                LatestVersion = manifest.Version,
                AvailableVersion = newer ? manifest.Version : null,
                AvailableReleaseDate = newer ? manifest.ReleaseDate : null,
                LastCheckError = null,
                LastCheckedUtc = now,
                CannotInstallReason = Refusal(),
            };
        }
        if (newer)
        {
            logger.LogInformation("На сайте обновлений новая версия «{Product}»: {Version}", _product, manifest.Version);
        }
    }

    /// <summary>Почему отсюда не ставится: место, отсутствие описания или его подпись.</summary>
    private string Refusal()
    {
        if (_placeRefusal is not null)
        {
            return _placeRefusal;
        }
        if (_manifest is null)
        {
            return "описание новой версии ещё не получено с сайта";
        }
        var signed = string.Join('\n', _product, _manifest.Version, _manifest.File, _manifest.Sha256);
        return _trust.Verify(signed, _manifest.Signature)
            ? "установщика новой версии в этой сборке центра нет"
            : $"описание версии {_manifest.Version} не подписано ключом DralaRex, которому доверяет этот центр";
    }

    /// <summary>Описание последней версии на сайте обновлений.</summary>
    internal sealed record Manifest(string? Version, DateTimeOffset? ReleaseDate, string? File, string? Sha256, string? Signature);
}
