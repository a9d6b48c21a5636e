namespace BackupManager.Core.Licensing;

/// <summary>Reads the hardware numbers of this server.</summary>
public interface IHardwareFacts
{
    HardwareReading Read();
}

/// <summary>What was read; a partial reading has <see cref="Complete"/> false and says what is missing in <see cref="Problem"/>.</summary>
public sealed record HardwareReading(bool Complete, HardwareFacts Facts, string? Problem);
