namespace BackupManager.Core.Licensing;

/// <summary>What a center code was built from.</summary>
public enum HardwareCodeKind
{
    /// <summary>Hardware numbers and the CA public key.</summary>
    Hardware = 0,
    /// <summary>No hardware number was read: the CA public key alone.</summary>
    AuthorityOnly = 1,
}
