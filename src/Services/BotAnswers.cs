namespace BackupManager.Hub.Services;

/// <summary>Данные ответа бота на /status.</summary>
/// <param name="ScopeTitle">Клиенты получателя через запятую; null — все клиенты.</param>
/// <param name="Failures">Сбоев за сутки.</param>
public sealed record BotStatus(
    string? ScopeTitle, int Clients, int Machines, int Failures, int Silent, int Blocked, string LicenseLine);

/// <summary>Одна строка ответа на /problems.</summary>
/// <param name="Failed">Сбой копии, а не предупреждение.</param>
public sealed record BotProblem(
    string CreatedAtUtcText, string Client, string Machine, string? Job, bool Failed, string? Message);

/// <summary>Один молчащий клиент в ответе на /silent.</summary>
public sealed record BotSilent(
    string Client, string? LastReportUtcText, string Ago, IReadOnlyList<string> Machines);
