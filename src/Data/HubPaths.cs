namespace BackupManager.Hub.Data;

/// <summary>Где лежит центр: база, ключи, журнал. По умолчанию — общая папка данных Windows.</summary>
public sealed class HubPaths
{
    public HubPaths(string? dataDirectory = null)
    {
        // An explicit directory wins, then the MIBETRO_DATA environment variable, then the
        // platform default. All other folders sit under whichever is chosen.
        DataDirectory = dataDirectory ?? Environment.GetEnvironmentVariable("MIBETRO_DATA") ?? DefaultDirectory();
        ConfigDirectory = Path.Combine(DataDirectory, "config");
        SecretsDirectory = Path.Combine(DataDirectory, "secrets");
        LogsDirectory = Path.Combine(DataDirectory, "logs");
        CertificatesDirectory = Path.Combine(DataDirectory, "certs");
    }

    public string DataDirectory { get; }
    public string ConfigDirectory { get; }
    public string SecretsDirectory { get; }
    public string LogsDirectory { get; }
    public string CertificatesDirectory { get; }
    /// <summary>The temp folder, the same as HubAppPaths.TempDirectory; callers create it.</summary>
    public string TemporaryDirectory => Path.Combine(DataDirectory, "temp");

    /// <summary>
    /// Folders that already exist are left untouched, so repeated calls change nothing. Returns
    /// this instance for chaining.
    /// </summary>
    public HubPaths EnsureCreated()
    {
        Directory.CreateDirectory(DataDirectory);
        Directory.CreateDirectory(ConfigDirectory);
        Directory.CreateDirectory(SecretsDirectory);
        Directory.CreateDirectory(LogsDirectory);
        Directory.CreateDirectory(CertificatesDirectory);
        return this;
    }

    private static string DefaultDirectory()
        => OperatingSystem.IsWindows()
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "MibeTro")
            : Path.Combine(AppContext.BaseDirectory, "data");
}
