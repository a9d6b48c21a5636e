/*
 * Starts the hub: it serves Razor pages, and optionally a direct-intake endpoint, on up to three
 * Kestrel ports and can run as a Windows service. Settings, secrets and certificates are prepared
 * before the host is built, because the listener callbacks capture those objects. The same
 * instances are then registered in DI, so pages and workers share them with the listeners. After
 * Build it initializes the database, records the startup and applies any initial administrator
 * password, then builds the middleware pipeline. The exit code is 0 after a normal shutdown and 1
 * when startup throws.
 */
using System.Net;
using BackupManager.Core.Abstractions;
using BackupManager.Core.Licensing;
using BackupManager.Core.Security;
using BackupManager.Core.Updates;
using BackupManager.Hub.Configuration;
using BackupManager.Hub.Data;
using BackupManager.Hub.Notifications;
using BackupManager.Hub.Security;
using BackupManager.Hub.Services;
using BackupManager.Hub.Web;
using BackupManager.Infrastructure.Archive;
using BackupManager.Infrastructure.Licensing;
using BackupManager.Infrastructure.Notifications;
using BackupManager.Infrastructure.Security;
using BackupManager.Infrastructure.Storage;
using BackupManager.Infrastructure.Updates;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Connections;
using Microsoft.AspNetCore.Server.Kestrel.Https;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging.Abstractions;
using Serilog;
using Serilog.Extensions.Logging;

// Created before logging is configured, because the log file location comes from
// paths.LogsDirectory.
var paths = new HubPaths(null).EnsureCreated();

// The flag may appear anywhere in args and matches in any letter case. The reset runs before
// logging and the web host are set up, and its return value becomes the process exit code.
if (args.Contains("--reset-password", StringComparer.OrdinalIgnoreCase))
    return HubPasswordReset.RunConsole(paths);

// Serilog puts the date into "hub-.log" and starts a new file each day or at 32 MiB (33,554,432
// bytes). It keeps 30 files, and shared: false means only this process writes to them.
Log.Logger = new LoggerConfiguration()
    .MinimumLevel.Information()
    .Enrich.FromLogContext()
    .WriteTo.File(Path.Combine(paths.LogsDirectory, "hub-.log"),
        outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
        rollingInterval: RollingInterval.Day,
        rollOnFileSizeLimit: true,
        fileSizeLimitBytes: 32L * 1024 * 1024,
        shared: false,
        retainedFileCountLimit: 30)
    .WriteTo.Console(outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}")
    .CreateLogger();

try
{
    var builder = WebApplication.CreateBuilder(args);
    // Clearing the default providers leaves Serilog as the only sink, so every message is written
    // once, in the formats above.
    builder.Logging.ClearProviders();
    builder.Host.UseSerilog();
    builder.Host.UseWindowsService(options => options.ServiceName = "MibeTro");

    builder.Services.AddSingleton(paths);
    builder.Services.AddSingleton<IAppPaths>(sp => new HubAppPaths(sp.GetRequiredService<HubPaths>()));
    builder.Services.AddSingleton(TimeProvider.System);
    builder.Services.AddSingleton<HubDatabase>();
    builder.Services.AddSingleton<HubRepository>();
    // On Windows the factory chooses the store; elsewhere secrets go to files. The pre-build code
    // below creates its own store, with null loggers, for use before DI exists.
    builder.Services.AddSingleton<ISecretStore>(sp => OperatingSystem.IsWindows()
        ? SecretStoreFactory.Create(
            sp.GetRequiredService<IAppPaths>(),
            sp.GetRequiredService<ILoggerFactory>())
        : new FileSecretStore(
            sp.GetRequiredService<IAppPaths>(),
            sp.GetRequiredService<ILogger<FileSecretStore>>()));
    builder.Services.AddSingleton<INetworkShareConnector, WindowsNetworkShareConnector>();
    builder.Services.AddSingleton<IStorageProviderFactory, StorageProviderFactory>();
    builder.Services.AddSingleton<HubCertificateAuthority>();
    builder.Services.AddSingleton<PassHandout>();
    builder.Services.AddSingleton<LoginThrottle>();
    builder.Services.AddSingleton<TelegramTransport>();
    builder.Services.AddSingleton<MaxBotClient>();
    builder.Services.AddSingleton<SmtpMailSender>();
    builder.Services.AddSingleton<HubNotifier>();
    builder.Services.AddSingleton<HubBotRepository>();
    builder.Services.AddSingleton<HubLicenseWarnings>();
    builder.Services.AddSingleton<HubTelegramBot>();
    builder.Services.AddSingleton(LicenseTrust.DralaRex);
    // TryAdd keeps any IHardwareFacts registration made earlier instead of adding a second one.
    builder.Services.TryAddSingleton<IHardwareFacts, SystemHardwareFacts>();
    builder.Services.AddSingleton<ILicenseOnlineService, LicenseOnlineClient>();
    builder.Services.AddSingleton<HubLicenseService>();
    builder.Services.AddSingleton<LicenseGrantPublisher>();
    builder.Services.AddSingleton<CollectTrigger>();
    builder.Services.AddSingleton<HubJobRepository>();
    builder.Services.AddSingleton<HubJobService>();
    builder.Services.AddSingleton<ManagedJobsPublisher>();
    builder.Services.AddSingleton(HubFeatures.Default);
    builder.Services.AddSingleton<DirectInbox>();
    builder.Services.AddSingleton<ReportCollector>();
    builder.Services.AddSingleton<PublicAccessService>();
    builder.Services.AddSingleton<IArchiveWriter>(sp =>
        new ZipArchiveWriter(sp.GetRequiredService<ILogger<ZipArchiveWriter>>(), 1024 * 1024));
    builder.Services.AddSingleton<HubSelfBackupService>();
    builder.Services.AddHostedService<ReportPollingWorker>();
    builder.Services.AddHostedService<PublicAccessWorker>();
    builder.Services.AddHostedService<HubSelfBackupWorker>();
    builder.Services.AddHostedService<HubTelegramBotWorker>();
    builder.Services.AddHostedService<HubLicenseOnlineWorker>();
    builder.Services.AddSingleton<IUpdateSource>(_ => new HttpUpdateSource());
    builder.Services.AddSingleton(UpdateTrust.DralaRex);
    builder.Services.AddSingleton(sp => HubUpdates.Create(
        sp.GetRequiredService<HubPaths>(),
        sp.GetRequiredService<IUpdateSource>(),
        sp.GetRequiredService<UpdateTrust>(),
        sp.GetRequiredService<TimeProvider>(),
        sp.GetRequiredService<ILoggerFactory>()));
    builder.Services.AddHostedService<HubUpdateWorker>();
    // Sessions last 8 hours and are renewed by activity because expiration is sliding. Denied
    // access is sent back to the login page.
    builder.Services.AddAuthentication(CookieAuthenticationDefaults.AuthenticationScheme).AddCookie(options =>
    {
        options.LoginPath = "/Login";
        options.LogoutPath = "/Logout";
        options.AccessDeniedPath = "/Login";
        options.ExpireTimeSpan = TimeSpan.FromHours(8);
        options.SlidingExpiration = true;
    });
    builder.Services.AddAuthorization();
    builder.Services.AddRazorPages(HubPageConventions.Apply);

    // dispose: false keeps this factory from closing Log.Logger, which the finally block flushes
    // itself.
    var loggerFactory = new SerilogLoggerFactory(Log.Logger, dispose: false);
    var repository = new HubSettingsRepository(paths, loggerFactory.CreateLogger<HubSettingsRepository>());
    // Must run before the settings are read, so that ports left by the installer are in the
    // settings the listeners use.
    await ApplyInitialNetwork(paths, repository);
    var settings = await repository.GetAsync();

    var secrets = OperatingSystem.IsWindows()
        ? SecretStoreFactory.Create(new HubAppPaths(paths), NullLoggerFactory.Instance)
        : new FileSecretStore(new HubAppPaths(paths),
            NullLogger<FileSecretStore>.Instance);

    // Restored secrets go into the store before the certificate authority, which is given this
    // store, warms up.
    await RestoredSecrets.ImportAsync(paths, secrets, loggerFactory.CreateLogger("MibeTro.Restore"));

    var authority = new HubCertificateAuthority(paths, secrets, TimeProvider.System,
        loggerFactory.CreateLogger<HubCertificateAuthority>());
    await authority.WarmUpAsync();

    var network = settings.Network;
    var serverCertificate = new HubServerCertificate(authority, loggerFactory.CreateLogger<HubServerCertificate>());

    // The server certificate is only prepared when the secure port is enabled. A port of 0 or less
    // disables that listener.
    if (network.SecurePort > 0)
        await serverCertificate.RefreshAsync(network);

    // Enforces per-address admission on the secure port, using settings from the repository.
    var guard = new ConnectionGuard(repository, TimeProvider.System, loggerFactory.CreateLogger<ConnectionGuard>());
    var directAccess = new HubDirectAccess(paths, secrets, TimeProvider.System,
        loggerFactory.CreateLogger<HubDirectAccess>());

    if (network.DirectPort > 0)
        await directAccess.WarmUpAsync();

    // These pre-built instances are registered after the type registrations above. DI therefore
    // resolves the same objects that the Kestrel callbacks captured.
    builder.Services.AddSingleton(directAccess);
    builder.Services.AddSingleton(authority);
    builder.Services.AddSingleton(serverCertificate);
    builder.Services.AddSingleton(guard);
    builder.Services.AddSingleton(repository);

    builder.WebHost.ConfigureKestrel(options =>
    {
        // Лимиты общие для всех портов, которые слушает центр.
        var guardSettings = network.Guard;
        // Upgraded connections get the same cap as ordinary ones. Request bodies are limited to 4
        // MiB and headers to 16 KiB in total.
        options.Limits.MaxConcurrentConnections = guardSettings.MaxConcurrentConnections;
        options.Limits.MaxConcurrentUpgradedConnections = guardSettings.MaxConcurrentConnections;
        options.Limits.MaxRequestBodySize = 4L * 1024 * 1024;
        options.Limits.MaxRequestHeadersTotalSize = 16 * 1024;
        options.Limits.KeepAliveTimeout = TimeSpan.FromSeconds(60);
        options.Limits.RequestHeadersTimeout = TimeSpan.FromSeconds(15);

        if (network.LocalPort > 0)
        {
            // Местный порт открыт без пропуска, поэтому по умолчанию слушается только петлевой адрес;
            // MIBETRO_LOCAL_ANY=1 открывает его на всех адресах.
            if (Environment.GetEnvironmentVariable("MIBETRO_LOCAL_ANY") == "1")
                options.ListenAnyIP(network.LocalPort);
            else
                options.ListenLocalhost(network.LocalPort);
        }

        if (network.DirectPort > 0)
        {
            // The connection middleware runs before TLS, so a peer outside the local network is
            // dropped before any handshake.
            options.ListenAnyIP(network.DirectPort, listen =>
            {
                // Приём напрямую — только с адресов локальной сети, по TLS без сертификата клиента.
                listen.Use((connection, next) =>
                {
                    // A remote endpoint that is not an IPEndPoint gives a null address, and
                    // IsLocalNetwork decides that case too.
                    if (!HubDirectAccess.IsLocalNetwork(
                            (connection.RemoteEndPoint as IPEndPoint)?.Address))
                    {
                        Log.Warning(
                            "Приём напрямую: соединение с {Address} оборвано — адрес не из локальной сети",
                            connection.RemoteEndPoint);

                        connection.Abort();
                        return Task.CompletedTask;
                    }

                    return next();
                });

                listen.UseHttps(https =>
                {
                    // Unlike the secure port, the certificate is assigned once, when the endpoint
                    // is configured. That is why direct access is warmed up before the host is
                    // built.
                    https.ServerCertificate = directAccess.Certificate;
                    https.SslProtocols = System.Security.Authentication.SslProtocols.Tls12
                        | System.Security.Authentication.SslProtocols.Tls13;
                    https.HandshakeTimeout = TimeSpan.FromSeconds(10);
                    https.ClientCertificateMode = ClientCertificateMode.NoCertificate;
                });
            });
        }

        // Without a secure port nothing more is configured, and the pass-only listener is never
        // opened.
        if (network.SecurePort <= 0)
            return;

        options.ListenAnyIP(network.SecurePort, listen =>
        {
            // Пришедшие из сети и из интернета — только по пропуску.
            listen.Use(async (connection, next) =>
            {
                // The same address is used for entering and leaving, so the guard's per-address
                // bookkeeping stays paired.
                var address = (connection.RemoteEndPoint as IPEndPoint)?.Address;

                // A refused address is aborted before the TLS handshake, so it never reaches
                // certificate validation.
                if (!await guard.TryEnterAsync(address, CancellationToken.None))
                {
                    connection.Abort();
                    return;
                }

                // The finally block makes sure LeaveAsync runs even when the handshake or the
                // request pipeline throws.
                try
                {
                    await next();
                }
                finally
                {
                    // The flag is only true if a request passed the HTTP middleware that sets
                    // ReachedKey. A connection that failed the handshake leaves with reached =
                    // false.
                    var reached = connection.Items.TryGetValue(ConnectionGuard.ReachedKey, out var value) && value is true;
                    await guard.LeaveAsync(address, reached, CancellationToken.None);
                }
            });

            listen.UseHttps(https =>
            {
                // The selector reads Current on every handshake, so a certificate replaced in
                // serverCertificate takes effect for new connections without rebuilding the
                // listener.
                https.ServerCertificateSelector = (_, _) => serverCertificate.Current;
                https.SslProtocols = System.Security.Authentication.SslProtocols.Tls12
                    | System.Security.Authentication.SslProtocols.Tls13;
                https.HandshakeTimeout = TimeSpan.FromSeconds(10);
                // Every client must present a certificate. Whether it is accepted is decided by
                // authority.IsAccepted, and the reason is logged when it is refused.
                https.ClientCertificateMode = ClientCertificateMode.RequireCertificate;
                https.CheckCertificateRevocation = false;
                https.ClientCertificateValidation = (certificate, _, _) =>
                {
                    var accepted = authority.IsAccepted(certificate, out var reason);

                    if (!accepted)
                        Log.Warning("Соединение отклонено: {Reason}", reason);

                    return accepted;
                };
            });

            // After the handshake the pass is an accepted one: its use is recorded once per connection.
            listen.Use(async (connection, next) =>
            {
                // This middleware comes after UseHttps, so the TLS feature already holds the
                // validated client certificate.
                var pass = connection.Features.Get<Microsoft.AspNetCore.Http.Features.ITlsConnectionFeature>()?.ClientCertificate;

                if (pass is not null)
                    await authority.RecordUseAsync(pass.Thumbprint, (connection.RemoteEndPoint as IPEndPoint)?.Address, CancellationToken.None);

                await next();
            });
        });
    });

    var app = builder.Build();

    // Runs after Build and before the server starts, so the database is ready before the first
    // request.
    await app.Services.GetRequiredService<HubDatabase>().InitializeAsync();

    app.Services.GetRequiredService<HubUpdates>().Hub.RecordStartup();

    // Runs after Build because it resolves ISecretStore and the settings repository from DI.
    await ApplyInitialPassword(app.Services);

    // Connection items live for the whole connection. Any single request that gets this far marks
    // the connection as reached for the guard. On the local and direct ports nothing reads the
    // flag.
    app.Use(async (context, next) =>
    {
        var items = context.Features.Get<Microsoft.AspNetCore.Connections.Features.IConnectionItemsFeature>();

        if (items is not null)
            items.Items[ConnectionGuard.ReachedKey] = true;

        await next();
    });

    var directPort = network.DirectPort;
    var inbox = app.Services.GetRequiredService<DirectInbox>();

    // Requests are split by the local port and the /direct/v1 prefix. The direct port and that
    // prefix together go to the inbox. Either one alone gets 404. For example, /direct/v1/x on the
    // local port gives direct false and path true, so the answer is 404. These responses come
    // before the error-page middleware, so they are bare.
    app.Use((context, next) =>
    {
        // LocalPort is the port the request arrived on, compared with the configured direct port.
        var direct = directPort > 0 && context.Connection.LocalPort == directPort;
        var path = context.Request.Path.StartsWithSegments("/direct/v1");

        if (direct && path)
            return inbox.HandleAsync(context);

        if (direct || path)
        {
            context.Response.StatusCode = StatusCodes.Status404NotFound;

            return Task.CompletedTask;
        }

        return next();
    });

    // Приём напрямую завершается выше, поэтому эти заголовки получают только ответы страниц.
    app.Use(async (context, next) =>
    {
        var headers = context.Response.Headers;
        headers["X-Frame-Options"] = "DENY";
        headers["X-Content-Type-Options"] = "nosniff";
        headers["Referrer-Policy"] = "same-origin";

        await next();
    });

    // Order matters: error handling wraps everything after it, and authentication must run before
    // authorization and the pages.
    app.UseExceptionHandler("/Error/500");
    app.UseStatusCodePagesWithReExecute("/Error/{0}");
    app.UseStaticFiles();
    app.UseAuthentication();
    app.UseAuthorization();
    app.MapRazorPages();

    Log.Information("Центр отчётов запущен, каталог данных {Directory}", paths.DataDirectory);

    if (network.DirectPort > 0)
        Log.Information("Приём от программ по локальной сети: порт {Port}", network.DirectPort);

    if (network.LocalPort > 0)
        Log.Information("С этого компьютера: http://127.0.0.1:{Port}", network.LocalPort);

    if (network.SecurePort > 0)
        Log.Information("Из сети и из интернета — только по пропуску: https://<адрес компьютера>:{Port}", network.SecurePort);

    // Returns when the host shuts down, for example on a service stop.
    await app.RunAsync();

    return 0;
}
catch (IOException exception) when (exception.InnerException is AddressInUseException)
{
    // Binding an occupied port surfaces as an IOException whose inner exception is
    // AddressInUseException. The log points the user to hub.json to pick free ports.
    Log.Fatal(exception,
        "Центр отчётов не запустился: порт уже занят другой программой. Откройте {File}, укажите свободные порты в разделе network и запустите службу заново",
        Path.Combine(paths.ConfigDirectory, "hub.json"));

    return 1;
}
catch (Exception exception)
{
    Log.Fatal(exception, "Центр отчётов не запустился");

    return 1;
}
finally
{
    // Flushes buffered log events on every exit path, including failed startup.
    await Log.CloseAndFlushAsync();
}

// Reads key=value lines, such as "securePort = 8443", which splits at the first '=' into the
// trimmed key securePort and the value 8443. Keys ignore letter case, a later duplicate overwrites
// an earlier one, and only localPort, securePort and directPort are used. The file is deleted
// unless an IO or JSON error occurs; in that case it is kept so the next start tries again.
static async Task ApplyInitialNetwork(HubPaths paths, HubSettingsRepository repository)
{
    var handover = Path.Combine(paths.ConfigDirectory, "initial-network.txt");

    if (!File.Exists(handover))
        return;

    try
    {
        var values = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        foreach (var line in await File.ReadAllLinesAsync(handover))
        {
            var parts = line.Split('=', 2, StringSplitOptions.TrimEntries);

            // Lines with no '=', a value that is not a number, or a value outside 0–65535 are
            // skipped. A value of 0 turns that listener off.
            if (parts.Length == 2 && int.TryParse(parts[1], out var value) && value is >= 0 and <= 65535)
                values[parts[0]] = value;
        }

        // When no line is valid the settings are left unchanged, but the file is still deleted.
        if (values.Count > 0)
        {
            var settings = await repository.GetAsync();
            var network = settings.Network;

            if (values.TryGetValue("localPort", out var local))
                network = network with { LocalPort = local };

            if (values.TryGetValue("securePort", out var secure))
                network = network with { SecurePort = secure };

            if (values.TryGetValue("directPort", out var direct))
                network = network with { DirectPort = direct };

            await repository.SaveAsync(settings with { Network = network });
            Log.Information("Порты из установщика применены: местный {Local}, по пропуску {Secure}, приём от программ {Direct}",
                network.LocalPort, network.SecurePort, network.DirectPort);
        }
    }
    catch (Exception exception) when (exception is IOException or System.Text.Json.JsonException)
    {
        // Returning here skips TryDelete, so the handover file stays for the next start.
        Log.Error(exception, "Не удалось применить порты из установщика, файл {Path}", handover);

        return;
    }

    TryDelete(handover);
}

// First applies any reset handover through HubPasswordReset. If a password hash already exists, it
// only removes the installer file. Otherwise the password comes from MIBETRO_PASSWORD or, failing
// that, from the installer file, and only its hash is saved.
static async Task ApplyInitialPassword(IServiceProvider services)
{
    var repository = services.GetRequiredService<HubSettingsRepository>();
    var paths = services.GetRequiredService<HubPaths>();

    await HubPasswordReset.ApplyHandoverAsync(paths, repository,
        services.GetRequiredService<ISecretStore>(), Log.Logger);

    var settings = await repository.GetAsync();
    var handover = Path.Combine(paths.ConfigDirectory, "initial-password.txt");

    // Пароль уже задан — оставшийся файл от мастера установки больше не нужен.
    if (!string.IsNullOrWhiteSpace(settings.Administration.PasswordHash))
    {
        TryDelete(handover);

        return;
    }

    // Пароль берётся из переменной среды, а мастер установки оставляет его файлом рядом с конфигом.
    var password = Environment.GetEnvironmentVariable("MIBETRO_PASSWORD");
    var source = "переменной среды";

    if (string.IsNullOrWhiteSpace(password) && File.Exists(handover))
    {
        // Surrounding whitespace is trimmed, so a file with only blanks counts as no password.
        password = (await File.ReadAllTextAsync(handover)).Trim();
        source = "установщика";
    }

    if (string.IsNullOrWhiteSpace(password))
    {
        Log.Warning("Пароль администратора не задан: вход в настройки закрыт. Задайте переменную среды MIBETRO_PASSWORD и перезапустите центр");

        return;
    }

    // The environment variable takes precedence, but the installer file is deleted either way once
    // a password is stored.
    await repository.SaveAsync(settings with { Administration = AdminPassword.WithPassword(settings.Administration, password) });
    TryDelete(handover);
    Log.Information("Пароль администратора принят от {Source} и сохранён в виде хеша", source);
}

// A file that cannot be deleted is only logged, so startup continues. A missing file does nothing.
static void TryDelete(string path)
{
    try
    {
        if (File.Exists(path))
            File.Delete(path);
    }
    catch (IOException exception)
    {
        Log.Warning(exception, "Файл {Path} удалить не удалось — удалите его вручную", path);
    }
    catch (UnauthorizedAccessException exception)
    {
        Log.Warning(exception, "Файл {Path} удалить не удалось — удалите его вручную", path);
    }
}
