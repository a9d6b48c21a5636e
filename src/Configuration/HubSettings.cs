using BackupManager.Core.Model;
using System.Text.Json.Serialization;

namespace BackupManager.Hub.Configuration;

/// <summary>
/// Block <c>Hub</c> del appsettings.json: como recolecta, actua y se protege el Hub.
/// </summary>
public sealed record HubSettings
{
    /// <summary>Almacen principal, una carpeta con una subcarpeta por cliente.</summary>
    public HubStorageSettings Storage { get; init; } = HubStorageSettings.Default;

    /// <summary>Almacenes activos adicionales de recepcion.</summary>
    public IReadOnlyList<HubStorageSettings> AdditionalStorages { get; init; } = [];

    /// <summary>Tope de almacenes adicionales.</summary>
    public const int MaxAdditionalStorages = 10;

    /// <summary>
    /// Si el Hub guarda los informes: tiene algun almacen de recepcion configurado o
    /// abierto el puerto de recepcion directa.
    /// </summary>
    [JsonIgnore]
    public bool ReceivesReports => ReportStorages().Count > 0 || Network.DirectPort > 0;

    /// <summary>Almacenes de recepcion con ruta configurada (principal y adicionales).</summary>
    public IReadOnlyList<HubStorageSettings> ReportStorages() =>
        new[] { Storage }.Concat(AdditionalStorages).Where(storage => storage.IsConfigured).ToList();

    /// <summary>Bot de Telegram del Hub.</summary>
    public HubTelegramSettings Telegram { get; init; } = HubTelegramSettings.Default;

    /// <summary>Opciones de administracion.</summary>
    public AdministrationSettings Administration { get; init; } = AdministrationSettings.Default;

    /// <summary>Puertos, nombres publicos y defensa contra atacantes.</summary>
    public HubNetworkSettings Network { get; init; } = HubNetworkSettings.Default;

    /// <summary>Copia de sus propios ficheros.</summary>
    public HubSelfBackupSettings SelfBackup { get; init; } = HubSelfBackupSettings.Default;

    /// <summary>Verificacion de firma de los informes recibidos.</summary>
    public HubSignatureSettings Signatures { get; init; } = HubSignatureSettings.Default;

    /// <summary>Cada cuanto comprueba si tiene informes nuevos.</summary>
    public TimeSpan PollInterval { get; init; } = TimeSpan.FromSeconds(30);

    /// <summary>Tras cuanto sin recibir informe de un equipo avisa por silencio (las copias son diarias).</summary>
    public TimeSpan SilenceAlarm { get; init; } = TimeSpan.FromHours(26);

    /// <summary>Cuanto se conserva cada informe.</summary>
    public TimeSpan ReportRetention { get; init; } = TimeSpan.FromDays(365);

    /// <summary>Opciones de Max.</summary>
    public HubMaxSettings Max { get; init; } = HubMaxSettings.Default;

    /// <summary>Opciones de correo.</summary>
    public HubEmailSettings Email { get; init; } = HubEmailSettings.Default;

    /// <summary>Dias de antelacion con los que se avisa de las licencias por vencer.</summary>
    public IReadOnlyList<int> LicenseWarningDays { get; init; } = [30, 7, 1];

    /// <summary>
    /// Shared instance built only from the initializers above. Its nested settings are the same
    /// shared Default objects, so derive variants with "with" rather than rebuilding. With these
    /// values a daily report counts as silent after 26 hours, two hours of slack past a day.
    /// Reports are kept 365 days, and licence warnings fire at 30, 7 and 1 days. ReceivesReports is
    /// already true here without any storage path, because the default DirectPort of 9444 is above
    /// zero.
    /// </summary>
    public static readonly HubSettings Default = new HubSettings();
}
