/*
 * Internal row holding a run's status, stored bytes and kept-backup count.
 */
namespace BackupManager.Hub.Data;

internal sealed class LastRunRow
{
    public int? Status { get; init; }
    public long StoredBytes { get; init; }
    public long BackupsKept { get; init; }
}
