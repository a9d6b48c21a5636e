/*
 * Record of report-search filters, copied through with-expressions; Limit defaults to 300, and
 * Days and Result to their zero values.
 */
namespace BackupManager.Hub.Data;

public sealed record ReportQuery
{
    public string? ClientName { get; init; }
    public string? MachineName { get; init; }
    public string? JobName { get; init; }
    public string? Text { get; init; }
    public ReportResult Result { get; init; }
    public int Days { get; init; }
    public int Limit { get; init; } = 300;
}
