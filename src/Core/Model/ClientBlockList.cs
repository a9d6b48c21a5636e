using BackupManager.Core.Naming;

namespace BackupManager.Core.Model;

/// <summary>
/// Stop-list of disconnected clients and machines, signed by the Hub CA and published as
/// <c>blocked.json</c> into every reports folder.
/// </summary>
public sealed record ClientBlockList
{
    public DateTimeOffset UpdatedAtUtc { get; init; }
    public long Serial { get; init; }
    public IReadOnlyList<BlockedClient> Clients { get; init; } = Array.Empty<BlockedClient>();
    public IReadOnlyList<BlockedMachine> Machines { get; init; } = Array.Empty<BlockedMachine>();
    /// <summary>CA signature over the list.</summary>
    public string? Signature { get; init; }

    /// <summary>The entry of a client, matched by <see cref="ClientKey.Same"/>.</summary>
    public BlockedClient? Find(string clientName) =>
        Clients.FirstOrDefault(c => ClientKey.Same(c.ClientName, clientName));

    /// <summary>
    /// The entry of a machine: its name matches ignoring case and spaces at the ends, and the key tag
    /// is one of the entry's tags (ignoring case). An entry without tags stands for every key of
    /// that name.
    /// </summary>
    public BlockedMachine? FindMachine(string machineName, string keyTag) =>
        Machines.FirstOrDefault(m =>
            string.Equals(m.MachineName.Trim(), machineName.Trim(), StringComparison.OrdinalIgnoreCase)
            && (m.KeyTags.Count == 0 || m.KeyTags.Contains(keyTag, StringComparer.OrdinalIgnoreCase)));
}

/// <summary>A disconnected client (company).</summary>
public sealed record BlockedClient
{
    public string ClientName { get; init; } = string.Empty;
    public string? Reason { get; init; }
    public DateTimeOffset BlockedAtUtc { get; init; }
}

/// <summary>A disconnected machine, known by its name and the tags of its keys.</summary>
public sealed record BlockedMachine
{
    public string MachineName { get; init; } = string.Empty;
    public IReadOnlyList<string> KeyTags { get; init; } = Array.Empty<string>();
    public string? ClientName { get; init; }
    public string? Reason { get; init; }
    public DateTimeOffset BlockedAtUtc { get; init; }
}
