/*
 * Records that summarise backup state for display: each item carries its kind, key, affected
 * machines and optional storage, and the view derives tight-storage, problem and healthy totals
 * from its stored counts and storage list.
 */
using BackupManager.Core;

namespace BackupManager.Hub.Web;

public sealed record DigestItem
{
    public required DigestItemKind Kind { get; init; }
    public required string Key { get; init; }
    public IReadOnlyList<DigestMachine> Machines { get; init; } = [];
    public DigestStorage? Storage { get; init; }

    public bool IsFailure => Kind is DigestItemKind.Missing or DigestItemKind.MiksUnpicked;
    public bool IsSilent => Kind is DigestItemKind.Silent or DigestItemKind.FrozenClient;
}

public sealed record DigestFavorite(string ClientName, bool Hot);

public sealed record DigestView
{
    public int ProvenLastDay { get; init; }
    public int ClientCount { get; init; }
    public int MachineCount { get; init; }
    public int FailedMachines { get; init; }
    public int SilentMachines { get; init; }
    public required IReadOnlyList<DigestItem> Items { get; init; }
    public required IReadOnlyList<DigestStorage> Storages { get; init; }
    public required IReadOnlyList<DigestFavorite> Favorites { get; init; }

    /// <summary>
    /// Recounted on every read from the Storages list rather than stored.
    /// </summary>
    public int TightStorages => Storages.Count(s => s.Tight);
    public int ProblemCount => FailedMachines + SilentMachines + TightStorages;
    /// <summary>
    /// With 10 machines, 2 failed and 1 silent, this gives 7; with one tight storage, ProblemCount
    /// is 4. Nothing keeps these counts consistent, so the result can be negative.
    /// </summary>
    public int OkMachines => MachineCount - FailedMachines - SilentMachines;
}
