using BackupManager.Hub.Data;

namespace BackupManager.Hub.Services;

/// <summary>
/// Один круг выкладки заданий компьютерам: машины, собранные файлы и строки заданий, которые на нём
/// не перечитываются.
/// </summary>
public sealed class ManagedJobsRound(
    IReadOnlyDictionary<string, IReadOnlyList<MachineSeatCandidate>> machinesByTag,
    Dictionary<string, string> files,
    Dictionary<string, HubJobMachineRow> rows)
{
    public IReadOnlyDictionary<string, IReadOnlyList<MachineSeatCandidate>> MachinesByTag { get; } = machinesByTag;

    /// <summary>Файл заданий (json) по идентификатору машины.</summary>
    public Dictionary<string, string> Files { get; } = files;

    /// <summary>Строки заданий по идентификатору машины.</summary>
    public Dictionary<string, HubJobMachineRow> Rows { get; } = rows;
}
