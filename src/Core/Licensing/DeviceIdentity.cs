namespace BackupManager.Core.Licensing;

/// <summary>A computed center identity.</summary>
/// <param name="Code">Short form "XXXX-XXXX-XXXX-XXXX" that the owner sends to the maker.</param>
/// <param name="Digest">Full form: 64 hex characters of SHA-256.</param>
/// <param name="RealFacts">How many hardware numbers went into it.</param>
public sealed record DeviceIdentity(string Code, HardwareCodeKind Kind, string? Digest, int RealFacts);
