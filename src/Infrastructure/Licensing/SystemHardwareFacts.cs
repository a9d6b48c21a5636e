/*
 * Collects three values that identify this machine (a machine id, a board value and a disk
 * serial), reading the Windows registry and system volume or Linux system files, chosen at run
 * time. Each reader runs through Guarded, which trims the text and turns the four listed I/O,
 * access, security and interop exception types into null, so one unreadable source does not stop
 * the others. Read then counts null or blank values as missing. The reading is complete only when
 * nothing is missing; otherwise its message names the missing facts in the order machine-id,
 * board, disk.
 */
using System.Runtime.InteropServices;
using BackupManager.Core.Licensing;
using Microsoft.Win32;

namespace BackupManager.Infrastructure.Licensing;

/// <summary>
/// Reads the server's machine id, board and disk numbers. Linux: /etc/machine-id, the DMI board
/// serial (readable by root only) and the serial of the first physical disk in /sys/block.
/// Windows: the registry MachineGuid, the board make and model from the registry BIOS key, and the
/// serial of the system volume. A number not read leaves the reading incomplete and named in Problem.
/// </summary>
public sealed class SystemHardwareFacts : IHardwareFacts
{
    /// <summary>
    /// Matching is ordinal and by prefix, so "sr" also skips "sr0" and "md" also skips "md127".
    /// </summary>
    private static readonly string[] VirtualDisks = ["loop", "ram", "zram", "dm-", "sr", "md", "nbd", "fd"];

    public HardwareReading Read()
    {
        // Read once, so all three facts come from the same platform's sources.
        var windows = OperatingSystem.IsWindows();
        List<HardwareFact> facts =
        [
            new("machine-id", Guarded(() => windows ? WindowsMachineGuid() : File("/etc/machine-id") ?? File("/var/lib/dbus/machine-id"))),
            new("board", Guarded(() => windows ? WindowsBoard() : File("/sys/class/dmi/id/board_serial"))),
            new("disk", Guarded(() => windows ? WindowsVolumeSerial() : LinuxDiskSerial())),
        ];
        // Names keep list order, so with only the board unread the message ends in "board".
        var missing = facts.Where(f => string.IsNullOrWhiteSpace(f.Value)).Select(f => f.Name).ToList();
        // Complete is true exactly when nothing is missing, and only then is the problem text
        // null.
        return new HardwareReading(missing.Count == 0, new HardwareFacts(facts),
            missing.Count == 0 ? null : "не прочитаны: " + string.Join(", ", missing));
    }

    /// <summary>
    /// Exceptions of any other type are not caught and propagate out of Read.
    /// </summary>
    private static string? Guarded(Func<string?> read)
    {
        try { return read()?.Trim(); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
                                              or System.Security.SecurityException or ExternalException)
        {
            return null;
        }
    }

    /// <summary>
    /// Gives null only for a file that does not exist; a file that exists but cannot be read
    /// throws, and Guarded turns that into null.
    /// </summary>
    private static string? File(string path) => System.IO.File.Exists(path) ? System.IO.File.ReadAllText(path) : null;

    private static string? LinuxDiskSerial()
    {
        if (!Directory.Exists("/sys/block"))
        {
            return null;
        }
        // Ordinal sorting makes the choice of disk repeat between runs; for example "nvme0n1"
        // sorts before "sda", so the NVMe disk wins when both have a serial.
        foreach (var disk in Directory.GetDirectories("/sys/block").Order(StringComparer.Ordinal))
        {
            if (VirtualDisks.Any(prefix => Path.GetFileName(disk).StartsWith(prefix, StringComparison.Ordinal)))
            {
                continue;
            }
            // For each disk, the first of these files that exists and has non-empty trimmed text
            // wins; a disk with none of them is passed over.
            var serial = new[] { "device/serial", "serial", "device/wwid" }
                .Select(name => File(Path.Combine(disk, name))?.Trim())
                .FirstOrDefault(value => !string.IsNullOrEmpty(value));
            if (serial is not null)
            {
                return serial;
            }
        }
        return null;
    }

    /// <summary>
    /// The platform check is repeated here so the registry is reached only on Windows.
    /// </summary>
    private static string? WindowsMachineGuid()
        => OperatingSystem.IsWindows()
            ? Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography")?.GetValue("MachineGuid") as string
            : null;

    /// <summary>
    /// Joins whichever of the three BIOS values are present and non-blank, separated by spaces; for
    /// example, a maker and a product with no system name give "Maker Product". A missing BIOS key
    /// gives null.
    /// </summary>
    private static string? WindowsBoard()
    {
        if (!OperatingSystem.IsWindows())
        {
            return null;
        }
        using var bios = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\BIOS");
        var parts = new List<string>();
        foreach (var name in new[] { "BaseBoardManufacturer", "BaseBoardProduct", "SystemProductName" })
        {
            if (bios?.GetValue(name) is string value && !string.IsNullOrWhiteSpace(value))
            {
                parts.Add(value);
            }
        }
        return parts.Count == 0 ? null : string.Join(" ", parts);
    }

    private static string? WindowsVolumeSerial()
    {
        // The root of the volume holding the system directory, for example "C:\" for
        // C:\Windows\System32.
        var root = Path.GetPathRoot(Environment.SystemDirectory);
        // Only the serial is asked for: name buffers are null with size 0. It is written as eight
        // upper-case hex digits, so 0x1A2B3C becomes "001A2B3C"; a false return gives null.
        return OperatingSystem.IsWindows() && root is not null
               && GetVolumeInformationW(root, null, 0, out var serial, out _, out _, null, 0)
            ? serial.ToString("X8")
            : null;
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetVolumeInformationW(string rootPathName, char[]? volumeName, int volumeNameSize,
        out uint serialNumber, out uint maxComponentLength, out uint fileSystemFlags, char[]? fileSystemName, int fileSystemNameSize);
}
