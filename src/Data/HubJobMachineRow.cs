using System.Text.Json;

using BackupManager.Application.Serialization;
using BackupManager.Core.Model;

namespace BackupManager.Hub.Data;

/// <summary>
/// One row of the hub's job queries (list, target resolution).
/// </summary>
public sealed record HubJobMachineRow
{
    /// <summary>
    /// Machine ID (server-assigned).
    /// </summary>
    public required string MachineId { get; init; } = string.Empty;

    /// <summary>
    /// Machine public key.
    /// </summary>
    public required string PublicKey { get; init; } = string.Empty;

    /// <summary>
    /// Machine name (free-form, for display).
    /// </summary>
    public required string MachineName { get; init; } = string.Empty;

    /// <summary>
    /// The machine has been managed.
    /// </summary>
    public required bool Managed { get; init; }

    /// <summary>
    /// Job revision (increased on every change).
    /// </summary>
    public required long Revision { get; init; }

    /// <summary>
    /// Revision already published to the agent; its ACK is still owed, if lower
    /// than <see cref="Revision"/>.
    /// </summary>
    public required long PublishedRevision { get; init; }

    /// <summary>
    /// Serial the agent has last acknowledged (<c>0</c> = none yet).
    /// </summary>
    public required long Serial { get; init; }

    /// <summary>
    /// Published job list (JSON), <see langword="null"/> if nothing has been
    /// published yet.
    /// </summary>
    public required string? PublishedJson { get; init; }

    /// <summary>
    /// Number of jobs in the published job list.
    /// </summary>
    public required int PublishedJobCount { get; init; }

    /// <summary>
    /// When the job list was published (UTC, <c>"o"</c>), <see langword="null"/> if
    /// it has not been published.
    /// </summary>
    public required string? PublishedAtUtcText { get; init; }

    /// <summary>
    /// The last problem report of the agent individually (<see langword="null"/> if
    /// it has none).
    /// </summary>
    public required string? Problem { get; init; }

    /// <summary>
    /// Last progress and history report of the agent individually as a JSON-serialized
    /// <see cref="MachineJobsState"/> (<see langword="null"/> if there is no state).
    /// </summary>
    public required string? StateJson { get; init; }

    /// <summary>
    /// Time the agent sent its job status (UTC, <c>"o"</c>), <see langword="null"/> if
    /// there is no state.
    /// </summary>
    public required string? StateReportedUtcText { get; init; }

    /// <summary>
    /// The Hub's receipt of the job status of the agent (UTC, <c>"o"</c>),
    /// <see langword="null"/> if there is no state.
    /// </summary>
    public required string? StateReceivedUtcText { get; init; }

    /// <summary>
    /// Failure of which the account has already been notified, if so.
    /// </summary>
    public required long? NotifiedFailedSerial { get; init; }

    /// <summary>
    /// The last status report of the agent, <see langword="null"/> if there is
    /// none.
    /// </summary>
    public MachineJobsState? State
        => StateJson is null
            ? null
            : BackupJson.Deserialize<MachineJobsState>(StateJson);

    /// <summary>
    /// Revision is not yet published/accepted.
    /// </summary>
    public bool Pending => Revision != PublishedRevision;
}
