using System.Text.RegularExpressions;
using BackupManager.Application.Serialization;
using BackupManager.Core.Updates;
using BackupManager.Hub.Data;
using Microsoft.Extensions.Hosting.WindowsServices;
using Microsoft.Extensions.Logging;

namespace BackupManager.Hub.Services;

/// <summary>
/// Новые версии центра и программы на компьютерах. Сайт обновлений спрашивается не чаще раза в час
/// (по кнопке — сразу); что найдено, хранится в <c>state/updates.json</c> и переживает перезапуск.
/// </summary>
public sealed partial class HubUpdates
{
    private static readonly TimeSpan CheckEvery = TimeSpan.FromHours(1);

    private readonly string _stateFile;
    private readonly IUpdateSource _source;
    private readonly TimeProvider _timeProvider;
    private readonly ILogger<HubUpdates> _logger;
    private readonly SemaphoreSlim _checking = new(1, 1);
    private readonly object _saving = new();

    private HubUpdates(string stateFile, IUpdateSource source, UpdateTrust trust, TimeProvider timeProvider, ILogger<HubUpdates> logger)
    {
        _stateFile = stateFile;
        _source = source;
        _timeProvider = timeProvider;
        _logger = logger;
        var saved = Read();
        var hubVersion = UpdateVersions.Format(typeof(HubUpdates).Assembly.GetName().Version);
        Hub = new HubUpdateChannel("hub", hubVersion, HubRefusal(), trust, saved?.Hub, Save);
        Program = new HubUpdateChannel("program", null,
            "программу на компьютерах обновляют кнопкой «Обновить» в её окне", trust, saved?.Program, Save);
    }

    /// <summary>Центр отчётов.</summary>
    public HubUpdateChannel Hub { get; }

    /// <summary>Программа на компьютерах: центр знает только её последнюю версию.</summary>
    public HubUpdateChannel Program { get; }

    public static HubUpdates Create(
        HubPaths paths, IUpdateSource source, UpdateTrust trust, TimeProvider timeProvider, ILoggerFactory loggerFactory)
        => new(Path.Combine(paths.DataDirectory, "state", "updates.json"), source, trust, timeProvider,
            loggerFactory.CreateLogger<HubUpdates>());

    /// <summary>
    /// Спрашивает сайт о последних версиях центра и программы. Без <paramref name="force"/> — только если
    /// с прошлой проверки прошёл час. Сбой сайта не бросается, а записывается в <see cref="UpdateInfo.LastCheckError"/>.
    /// </summary>
    public async Task CheckAsync(bool force, CancellationToken cancellationToken)
    {
        await _checking.WaitAsync(cancellationToken);
        try
        {
            if (!force && Hub.Current.LastCheckedUtc is { } last && _timeProvider.GetUtcNow() - last < CheckEvery)
            {
                return;
            }
            var now = _timeProvider.GetUtcNow();
            await Hub.CheckAsync(_source, now, _logger, cancellationToken);
            await Program.CheckAsync(_source, now, _logger, cancellationToken);
            Save();
        }
        finally
        {
            _checking.Release();
        }
    }

    /// <summary>Версия программы на машине старше последней известной; непонятная версия старой не считается.</summary>
    public static bool IsOutdated(string? machineVersion, Version? latest)
        => latest is not null && ParseVersion(machineVersion) is { } version && version < latest;

    /// <summary>Новейшая из версии на сайте и версий, которые присылают машины.</summary>
    public Version? LatestKnownProgramVersion(IEnumerable<string?> versions)
        => versions.Prepend(Program.Current.LatestVersion).Select(ParseVersion).OfType<Version>().Max();

    /// <summary>"2.4", "2.4.1-beta", "v2.4.1.7" → four-part version (missing parts 0); null when there is no number.</summary>
    internal static Version? ParseVersion(string? text)
    {
        var match = text is null ? Match.Empty : VersionPattern().Match(text);
        if (!match.Success)
        {
            return null;
        }
        var parts = match.Value.Split('.').Select(p => int.TryParse(p, out var n) ? n : -1).ToList();
        if (parts.Any(p => p < 0))
        {
            return null;
        }
        while (parts.Count < 4)
        {
            parts.Add(0);
        }
        return new Version(parts[0], parts[1], parts[2], parts[3]);
    }

    [GeneratedRegex(@"\d+(\.\d+){0,3}")]
    private static partial Regex VersionPattern();

    /// <summary>Почему центр на этой машине сам себя не ставит, или null.</summary>
    private static string? HubRefusal()
    {
        if (!OperatingSystem.IsWindows())
        {
            return "центр работает не в Windows — новую версию ставят вручную";
        }
        return WindowsServiceHelpers.IsWindowsService()
            ? null
            : "центр запущен не как служба Windows — новую версию ставят вручную";
    }

    private Saved? Read()
    {
        try
        {
            return File.Exists(_stateFile) ? BackupJson.Deserialize<Saved>(File.ReadAllText(_stateFile)) : null;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
            _logger.LogWarning(error, "Состояние обновлений {Path} не прочитано, начинается заново", _stateFile);
            return null;
        }
    }

    private void Save()
    {
        lock (_saving)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_stateFile)!);
                var temporary = _stateFile + ".tmp";
                File.WriteAllText(temporary, BackupJson.Serialize(new Saved(Hub.Current, Program.Current)));
                File.Move(temporary, _stateFile, overwrite: true);
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                _logger.LogWarning(error, "Состояние обновлений {Path} не записано", _stateFile);
            }
        }
    }

    internal sealed record Saved(UpdateInfo? Hub, UpdateInfo? Program);
}
