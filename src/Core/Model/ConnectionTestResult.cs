namespace BackupManager.Core.Model;

/// <summary>Result of a storage connection test: a one-line summary and the steps tried.</summary>
public sealed record ConnectionTestResult
{
    public string Summary { get; init; } = string.Empty;
    public IReadOnlyList<ConnectionTestStep> Steps { get; init; } = Array.Empty<ConnectionTestStep>();
}

/// <summary>One step of a connection test (connect, log in, open the folder, write, …).</summary>
public sealed record ConnectionTestStep
{
    public string Name { get; init; } = string.Empty;
    public bool Success { get; init; }
    public string? Details { get; init; }
}
