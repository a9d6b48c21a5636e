/*
 * Immutable positional record of a job's id, name and enabled flag.
 */
namespace BackupManager.Hub.Data;

public sealed record MachineJob(string Id, string Name, bool Enabled);
