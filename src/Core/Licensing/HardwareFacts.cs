namespace BackupManager.Core.Licensing;

/// <summary>The hardware numbers a center code is built from.</summary>
public sealed record HardwareFacts(IReadOnlyList<HardwareFact> Items);

/// <summary>One hardware number, e.g. ("disk", "S4EWNX0R123456"); null when it was not read.</summary>
public sealed record HardwareFact(string Name, string? Value);
