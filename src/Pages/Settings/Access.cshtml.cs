/*
 * Backs the page where the hub's access from the internet is set up. OnGetAsync loads the saved
 * network and guard settings, the stored public access state, the blocked addresses and the
 * unrevoked passes. The check from outside runs separately in OnGetDiagnosticsAsync, which renders
 * a partial view. Each post handler checks its form values, saves changes as a copy of the stored
 * hub record, leaves a message through Say and redirects back to the page. Issuing a pass spans
 * three requests: OnPostIssueAsync puts the pass in the handout, OnGetAsync receives its ticket,
 * and OnGetPass returns the file.
 */
using System.Net;
using BackupManager.Hub.Configuration;
using BackupManager.Hub.Security;
using BackupManager.Hub.Services;
using BackupManager.Hub.Web;
using Microsoft.AspNetCore.Mvc;

namespace BackupManager.Hub.Pages.Settings;

/// <summary>The network and guard settings the Access page shows.</summary>
public sealed record AccessSecurity(HubNetworkSettings Network, HubGuardSettings Guard);

/// <summary>
/// Доступ из интернета: внешний адрес и имена в сертификате, проверка снаружи, порт на
/// маршрутизаторе, защита входа, запреты, пропуска и пароль входа.
/// </summary>
public sealed class AccessModel(
    HubSettingsRepository settings,
    PublicAccessService publicAccess,
    HubServerCertificate serverCertificate,
    ConnectionGuard guard,
    HubCertificateAuthority authority,
    PassHandout handout,
    ILogger<AccessModel> logger) : HubPageModel
{
    public PublicAccessState PublicAccess { get; private set; }
    /// <summary>
    /// These defaults keep the properties non-null when only OnGetDiagnosticsAsync runs, because it
    /// sets just the diagnosis.
    /// </summary>
    public AccessSecurity Security { get; private set; } = new(HubNetworkSettings.Default, HubGuardSettings.Default);
    public IReadOnlyList<BlockedAddress> Blocked { get; private set; } = [];

    /// <summary>Passes in force; revoked ones are not shown.</summary>
    public IReadOnlyList<PassRecord> Passes { get; private set; } = [];

    /// <summary>What the check from outside found (the Diagnostics fragment), and its kind: ok, warn or bad.</summary>
    public string Diagnosis { get; private set; } = string.Empty;
    public string DiagnosisKind { get; private set; } = "ok";

    /// <param name="pass">Ticket of a pass just issued: the page shows its password and the browser then fetches the file.</param>
    public async Task OnGetAsync(string? pass, CancellationToken cancellationToken)
    {
        var network = (await settings.GetAsync(cancellationToken)).Network;
        Security = new AccessSecurity(network, network.Guard);
        // This is the state kept with the settings; the live check from outside runs only in
        // OnGetDiagnosticsAsync.
        PublicAccess = await PublicAccessService.GetStateAsync(network, cancellationToken);
        Blocked = guard.Blocked();
        Passes = (await authority.GetPassesAsync(cancellationToken)).Where(p => p.RevokedAtUtc is null).ToList();
        if (!string.IsNullOrEmpty(pass))
        {
            // A zero-delay Refresh header makes the browser request the Pass handler with this
            // ticket right after the page arrives.
            Response.Headers["Refresh"] = "0; url=" + Url.Page("/Settings/Access", "Pass", new { ticket = pass });
        }
    }

    /// <summary>The .p12 of a pass just issued, once.</summary>
    public IActionResult OnGetPass(string? ticket)
    {
        // A null, unknown or already taken ticket gets a warning and a redirect instead of a file.
        if (handout.Take(ticket) is { } pass)
        {
            return File(pass.Content, "application/x-pkcs12", pass.FileName);
        }
        Say("Файл пропуска уже скачан или устарел: выпустите пропуск заново.", "warn");
        return RedirectToPage();
    }

    /// <summary>The fragment the page loads after opening: the Hub as seen from outside.</summary>
    public async Task<IActionResult> OnGetDiagnosticsAsync(CancellationToken cancellationToken)
    {
        var network = (await settings.GetAsync(cancellationToken)).Network;
        // ExternalPort 0 means the router forwards the same port. With SecurePort 8443,
        // ExternalPort 0 checks 8443 and ExternalPort 443 checks 443.
        var port = network.ExternalPort > 0 ? network.ExternalPort : network.SecurePort;
        // With the secure port off, nothing is checked from outside.
        if (network.SecurePort <= 0)
        {
            (Diagnosis, DiagnosisKind) = ("Порт входа по пропуску выключен: снаружи к центру не подключиться.", "warn");
            return Partial("_AccessDiagnostics", this);
        }

        try
        {
            // An unreachable port gives a warning and a failed check gives "bad"; a cancellation
            // is not caught and ends the request.
            var check = await publicAccess.CheckAsync(port, cancellationToken);
            (Diagnosis, DiagnosisKind) = check.Reachable
                ? ($"Снаружи центр виден по адресу {check.Address}: порт {check.Port} отвечает.", "ok")
                : ($"Снаружи по адресу {check.Address} порт {check.Port} не отвечает: откройте его на маршрутизаторе "
                    + "и направьте на этот компьютер.", "warn");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            (Diagnosis, DiagnosisKind) = ($"Проверить снаружи не удалось: {HubFormat.Explain(ex)}.", "bad");
        }

        return Partial("_AccessDiagnostics", this);
    }

    /// <summary>Saves the host names and puts them into the secure port's certificate at once.</summary>
    public async Task<IActionResult> OnPostAddressesAsync(string? addresses, CancellationToken cancellationToken)
    {
        var current = await settings.GetAsync(cancellationToken);
        // Example: "hub.example.org, HUB.example.org;b.example.org" gives two names and keeps the
        // first spelling of the repeated one.
        var names = List(addresses);
        var network = current.Network with { PublicHostNames = names };
        // The names are saved before the certificate is refreshed, so they stay saved even if the
        // refresh fails.
        await settings.SaveAsync(current with { Network = network }, cancellationToken);
        try
        {
            // With the secure port off, the certificate is left as it is.
            if (network.SecurePort > 0)
            {
                await serverCertificate.RefreshAsync(network, cancellationToken);
            }
            Say(names.Count == 0 ? "Дополнительных адресов нет: в сертификате IP-адреса центра." : $"Адреса в сертификате: {string.Join(", ", names)}.");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            logger.LogError(ex, "Сертификат порта по пропуску не перевыпущен");
            Say($"Адреса сохранены, но сертификат перевыпустить не удалось: {HubFormat.Explain(ex)}.", "warn");
        }

        return RedirectToPage();
    }

    /// <summary>Learns the public address from the check server, keeps it and checks the port there.</summary>
    public async Task<IActionResult> OnPostCheckAccessAsync(CancellationToken cancellationToken)
    {
        try
        {
            var check = await publicAccess.RefreshAsync(cancellationToken);
            if (check.Reachable)
            {
                Say($"Внешний адрес центра — {check.Address}, порт {check.Port} открыт снаружи.");
            }
            else
            {
                Say($"Внешний адрес центра — {check.Address}, но порт {check.Port} снаружи не отвечает: "
                    + "откройте его на маршрутизаторе.", "warn");
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Say($"Узнать внешний адрес не удалось: {HubFormat.Explain(ex)}.", "bad");
        }

        return RedirectToPage();
    }

    public async Task<IActionResult> OnPostRouterAsync(int externalPort, bool announceAddressChange,
        CancellationToken cancellationToken)
    {
        // 0 is allowed and means the same port as SecurePort.
        if (externalPort is < 0 or > 65535)
        {
            Say("Порт должен быть числом от 0 до 65535.", "bad");
            return RedirectToPage();
        }

        var current = await settings.GetAsync(cancellationToken);
        await settings.SaveAsync(current with
        {
            Network = current.Network with { ExternalPort = externalPort, AnnounceAddressChange = announceAddressChange }
        }, cancellationToken);
        // SecurePort comes from the record read before saving; this handler does not change it.
        Say(externalPort == 0
            ? $"Сохранено: снаружи тот же порт, что и для входа по пропуску ({current.Network.SecurePort})."
            : $"Сохранено: снаружи порт {externalPort}.");
        return RedirectToPage();
    }

    public async Task<IActionResult> OnPostGuardAsync(bool enabled, bool notifyOnAttack, bool trustLocalNetwork,
        int failuresBeforeBan, int banMinutes, int maxPerAddress, int maxPerMinute, int maxConcurrent, string? trusted,
        CancellationToken cancellationToken)
    {
        // All five limits are checked before anything is saved, and one value out of range rejects
        // the whole form.
        if (failuresBeforeBan is < 1 or > 100 || banMinutes is < 1 or > 1440 || maxPerAddress is < 1 or > 1000
            || maxPerMinute is < 1 or > 10000 || maxConcurrent is < 10 or > 10000)
        {
            Say("Числа вне допустимых пределов: обрывов 1–100, запрет 1–1440 минут, соединений с адреса 1–1000, "
                + "в минуту 1–10000, всего 10–10000.", "bad");
            return RedirectToPage();
        }

        var addresses = List(trusted);
        // Only the first bad entry is named, and nothing is saved.
        if (addresses.FirstOrDefault(a => !IsAddressOrNetwork(a)) is { } wrong)
        {
            Say($"«{wrong}» — не адрес и не сеть вида 198.51.100.0/24.", "bad");
            return RedirectToPage();
        }

        var current = await settings.GetAsync(cancellationToken);
        var previous = current.Network.Guard;
        // Building on the previous guard keeps any guard fields this form does not send.
        await settings.SaveAsync(current with
        {
            Network = current.Network with
            {
                Guard = previous with
                {
                    Enabled = enabled, NotifyOnAttack = notifyOnAttack, TrustLocalNetwork = trustLocalNetwork,
                    FailuresBeforeBan = failuresBeforeBan, BanTime = TimeSpan.FromMinutes(banMinutes),
                    MaxConnectionsPerAddress = maxPerAddress, MaxNewConnectionsPerMinute = maxPerMinute,
                    MaxConcurrentConnections = maxConcurrent, TrustedAddresses = addresses,
                }
            }
        }, cancellationToken);
        // Only a change of the total limit brings the restart warning: 500 to 600 gives warn, and
        // 500 to 500 gives ok.
        var restart = maxConcurrent != previous.MaxConcurrentConnections;
        Say(restart ? "Защита входа сохранена. Предел всех соединений применится после перезапуска службы."
            : "Защита входа сохранена.", restart ? "warn" : "ok");
        return RedirectToPage();
    }

    public IActionResult OnPostRelease(string address)
    {
        // A false result is reported as the address no longer being blocked.
        if (guard.Release(address))
        {
            Say($"Запрет с адреса {address} снят.");
        }
        else
        {
            Say($"Адрес {address} уже не заперт.", "warn");
        }
        return RedirectToPage();
    }

    public async Task<IActionResult> OnPostRevokeAsync(string thumbprint, CancellationToken cancellationToken)
    {
        // A false result is shown as a pass that was already revoked.
        if (await authority.RevokeAsync(thumbprint, cancellationToken))
        {
            Say("Пропуск отозван: по нему больше не пустят.");
        }
        else
        {
            Say("Этот пропуск уже отозван.", "warn");
        }
        return RedirectToPage();
    }

    /// <summary>Issues a pass; the page then shows the file's password and hands the .p12 out once.</summary>
    public async Task<IActionResult> OnPostIssueAsync(string name, string? note, string? filePassword,
        CancellationToken cancellationToken)
    {
        // A blank password reaches IssueAsync unchanged. A non-blank one needs six characters
        // after trimming, so " abc " is refused, and IssueAsync gets the value as typed.
        if (!string.IsNullOrWhiteSpace(filePassword) && filePassword.Trim().Length < 6)
        {
            Say("Пароль к файлу короче шести знаков.", "bad");
            return RedirectToPage();
        }

        IssuedPass pass;
        try
        {
            pass = await authority.IssueAsync(name, note, filePassword, cancellationToken);
        }
        catch (ArgumentException ex)
        {
            Say(ex.Message, "bad");
            return RedirectToPage();
        }

        Say($"Пропуск «{pass.Record.Name}» выпущен до {HubFormat.Local(pass.Record.ExpiresAtUtc, "dd.MM.yyyy")}. "
            + $"Файл {pass.FileName} скачивается; пароль к нему — {pass.Password}, его спросят при установке пропуска.");
        // Put returns the ticket, which reaches OnGetAsync as its pass parameter after the
        // redirect.
        return RedirectToPage(new { pass = handout.Put(pass) });
    }

    public async Task<IActionResult> OnPostPasswordAsync(string current, string password, string repeat,
        CancellationToken cancellationToken)
    {
        var hub = await settings.GetAsync(cancellationToken);
        // The checks run in order, and only the first one that fails is reported. A null new
        // password counts as length 0, and the repeat must match exactly, case included.
        if (!AdminPassword.Verify(hub.Administration, hub.Administration.Login, current))
        {
            Say("Текущий пароль не подходит.", "bad");
        }
        else if ((password ?? string.Empty).Length < 8)
        {
            Say("Новый пароль короче восьми знаков.", "bad");
        }
        else if (!string.Equals(password, repeat, StringComparison.Ordinal))
        {
            Say("Новый пароль и повтор не совпали.", "bad");
        }
        else
        {
            // The whole hub record is saved, with only Administration replaced.
            await settings.SaveAsync(hub with { Administration = AdminPassword.WithPassword(hub.Administration, password) },
                cancellationToken);
            logger.LogInformation("Пароль администратора изменён");
            Say("Пароль изменён.");
        }

        return RedirectToPage();
    }

    /// <summary>Comma-, semicolon- or space-separated entries, without repeats.</summary>
    private static List<string> List(string? text) => (text ?? string.Empty)
        .Split([',', ';', ' '], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
        .Distinct(StringComparer.OrdinalIgnoreCase)
        .ToList();

    /// <summary>An address, or an IPv4 network with a prefix of 0–32 (what the guard matches).</summary>
    private static bool IsAddressOrNetwork(string entry)
    {
        var slash = entry.IndexOf('/');
        return slash < 0
            ? IPAddress.TryParse(entry, out _)
            : IPAddress.TryParse(entry[..slash], out var network)
                && network.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork
                && int.TryParse(entry[(slash + 1)..], out var prefix) && prefix is >= 0 and <= 32;
    }
}
