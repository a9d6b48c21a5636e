using System.Text.Json.Serialization;

using BackupManager.Core.Model;

namespace BackupManager.Hub.Configuration;

/// <summary>
/// Хранилище-приёмник резервных копий. Администратор сервера может вести НЕСКОЛЬКО
/// таких хранилищ (<see cref="HubSettings.AdditionalStorages"/>): у каждого свой Id, все читаются
/// «как есть», копии проверяются Хабом по привязке. <see cref="Id"/> = "" — основное
/// хранилище (настройка, существовавшая до появления нескольких).
/// </summary>
public sealed record HubStorageSettings
{
    /// <summary>Точка учётных данных ОСНОВНОГО хранилища (id ""); у прочих — своя.</summary>
    public const string MainPasswordSecretId = "hub.storage.password";

    /// <summary>
    /// This shared instance holds every default: the main storage (empty Id), explicit FTPS on port
    /// 21, and the main password secret. Because the record is init-only, changes are made on
    /// copies produced with "with".
    /// </summary>
    public static readonly HubStorageSettings Default = new();

    /// <summary>Точка учётных данных хранилища с данным id.</summary>
    public static string PasswordSecretFor(string id) =>
        "hub.storage." + id + ".password";

    /// <summary>
    /// Id хранилища: пустой — основное. Выбирается при привязке; назначается компьютеру и
    /// сохраняется в его паспорте — дальше и доступ, и проверка копий идут тем хранилищем,
    /// в которое машина заливала.
    /// </summary>
    public string Id { get; init; } = string.Empty;

    /// <summary>
    /// Свободное название хранилища — чтобы в выпадающем списке и у компьютера было
    /// понятно, что именно выбрано (Яндекс, Timeweb, доп. S3...), а не «резервное хранилище –2».
    /// Пустое — Хаб показывает адрес, как раньше. Не влияет на то, куда льётся копия (это id).
    /// </summary>
    public string Name { get; init; } = string.Empty;

    /// <summary>Название для отображения: свободное, иначе — адрес хранилища ("основное хранилище" для основного).</summary>
    [JsonIgnore]
    public string Title => !string.IsNullOrWhiteSpace(Name)
        ? Name.Trim()
        : (string.IsNullOrEmpty(Id) ? "основное хранилище" : Host);

    /// <summary>
    /// Протокол подключения и ПОРТ ПО УМОЛЧАНИЮ из него, если порт не задан или вне диапазона.
    /// </summary>
    public static int PortFor(StorageKind kind, int port) => kind switch
    {
        StorageKind.Sftp when port <= 0 || port > 65535 || port is 21 or 990 => 22,
        StorageKind.Ftp or StorageKind.FtpsExplicit
            when port <= 0 || port > 65535 || port == 22 => 21,
        StorageKind.WebDav or StorageKind.S3
            when port <= 0 || port > 65535 => 443,
        StorageKind.Smb when port <= 0 || port > 65535 => 445,
        _ when port <= 0 || port > 65535 => 21,
        _ => port,
    };


    /// <summary>
    /// The default kind is explicit FTPS, which matches the Port default of 21.
    /// </summary>
    public StorageKind Kind { get; init; } = StorageKind.FtpsExplicit;

    public string Host { get; init; } = string.Empty;

    /// <summary>0 — порт по виду подключения (PortFor).</summary>
    public int Port { get; init; } = 21;

    public string Username { get; init; } = string.Empty;

    /// <summary>
    /// Точка учётных данных (идентификатор секрета). Администратор задаёт её при настройке
    /// основного хранилища; для дополнительных берётся <see cref="PasswordSecretFor"/>.
    /// </summary>
    public string PasswordSecretId { get; init; } = MainPasswordSecretId;

    public string RemoteRootPath { get; init; } = "/";


    /// <summary>MaxSearchDepth клиента: 2 покрывает "хранилище/компьютер/видИмя".</summary>
    public int SearchDepth { get; init; } = 2;

    /// <summary>Отпечаток сертификата (см. Fingerprint).</summary>
    public string? TlsCertificateThumbprint { get; init; }

    public bool TrustAnyCertificate { get; init; }

    public bool UsePassiveMode { get; init; } = true;

    /// <summary>Отпечаток SSH-ключа для SFTP.</summary>
    public string? SshHostKeyFingerprint { get; init; }

    /// <summary>Имя бакета для S3. Бакет создаёт администратор; программа его не создаёт.</summary>
    public string? S3Bucket { get; init; }

    /// <summary>
    /// This is the same region that ToTarget substitutes when the value is blank.
    /// </summary>
    public string S3Region { get; init; } = "ru-central1";

    /// <summary>
    /// This is computed from other fields and is not written to JSON. Host is always required. An
    /// Smb entry with a host and no username counts as configured, but an S3 entry without a bucket
    /// does not.
    /// </summary>
    [JsonIgnore]
    public bool IsConfigured =>
        !string.IsNullOrWhiteSpace(Host) &&
        // SMB входит по учётке самого ресурса (у Хаба её нет) — логин для него не нужен.
        (Kind == StorageKind.Smb || !string.IsNullOrWhiteSpace(Username)) &&
        // Для S3 без бакета это ещё не рабочее хранилище: считаем неполной записью.
        (Kind != StorageKind.S3 || !string.IsNullOrWhiteSpace(S3Bucket));

    /// <summary>
    /// A blank region falls back to the same value as the S3Region default, so the target never
    /// carries an empty region. Object lock days are always 0 here.
    /// </summary>
    public StorageTarget ToTarget() => new()
    {
        Kind = this.Kind,
        Host = this.Host,
        Port = this.Port,
        Username = this.Username,
        PasswordSecretId = this.PasswordSecretId,
        RemoteRootPath = this.RemoteRootPath,
        UsePassiveMode = this.UsePassiveMode,
        TlsCertificateThumbprint = this.TlsCertificateThumbprint,
        TrustAnyCertificate = this.TrustAnyCertificate,
        SshHostKeyFingerprint = this.SshHostKeyFingerprint,
        S3Bucket = this.S3Bucket,
        S3Region = string.IsNullOrWhiteSpace(this.S3Region) ? "ru-central1" : this.S3Region,
        // Срок хранения на объекте (блокировки) не задаётся.
        S3ObjectLockDays = 0,
    };

    /// <summary>
    /// Собирает запись хранилища из ответа сервера.
    /// Две ветки, чтобы никогда не подменять один отпечаток другим:
    /// <list type="bullet">
    /// <item>Sftp — ключ сервера (SshHostKeyFingerprint);</item>
    /// <item>прочие виды — сертификат (TlsCertificateThumbprint).</item>
    /// </list>
    /// </summary>
    public HubStorageSettings WithServerFields(string? fingerprint, string? s3Bucket, string? s3Region)
    {
        // Blank or whitespace input becomes null, so a reply without a fingerprint clears the
        // stored one instead of keeping spaces. For example, " AB:CD " is stored as "AB:CD".
        var fp = string.IsNullOrWhiteSpace(fingerprint) ? null : fingerprint.Trim();

        // Only the fingerprint field that matches Kind takes the new value, and the other is
        // copied unchanged. For S3 a blank bucket becomes null, which makes IsConfigured false. A
        // blank region keeps the current one.
        return this with
        {
            TlsCertificateThumbprint =
                this.Kind == StorageKind.Sftp ? this.TlsCertificateThumbprint : fp,

            SshHostKeyFingerprint =
                this.Kind == StorageKind.Sftp ? fp : this.SshHostKeyFingerprint,

            // Bucket / Region — только для S3; для прочих видов оставляем как есть.
            S3Bucket = this.Kind == StorageKind.S3
                ? (string.IsNullOrWhiteSpace(s3Bucket) ? null : s3Bucket.Trim())
                : this.S3Bucket,

            S3Region = this.Kind == StorageKind.S3 && !string.IsNullOrWhiteSpace(s3Region)
                ? s3Region.Trim()
                : this.S3Region,
        };
    }

    /// <summary>
    /// Запоминаемый отпечаток ЭТОГО хранилища: SSH-ключа для SFTP, сертификата для прочих.
    /// Выбор по виду подключения — намеренная семантика: SSH-ключ и сертификат — разные
    /// вещи, и подмена одного другим выдавала бы себя за «сменился».
    /// </summary>
    [JsonIgnore]
    public string? Fingerprint => Kind == StorageKind.Sftp
        ? SshHostKeyFingerprint
        : TlsCertificateThumbprint;

}
