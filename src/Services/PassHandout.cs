using System.Collections.Concurrent;
using System.Security.Cryptography;
using BackupManager.Hub.Security;

namespace BackupManager.Hub.Services;

/// <summary>
/// Holds a just-issued pass between the Access page's issue (which shows the file password) and the
/// one download of its .p12: <see cref="Put"/> gives a ticket, <see cref="Take"/> hands the pass out
/// once. Passes not taken within ten minutes are dropped.
/// </summary>
public sealed class PassHandout(TimeProvider timeProvider)
{
    private static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(10);
    private readonly ConcurrentDictionary<string, (IssuedPass Pass, DateTimeOffset Until)> _waiting = new(StringComparer.Ordinal);

    public string Put(IssuedPass pass)
    {
        var now = timeProvider.GetUtcNow();
        foreach (var (ticket, entry) in _waiting)
        {
            if (entry.Until <= now)
            {
                _waiting.TryRemove(ticket, out _);
            }
        }

        var issued = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        _waiting[issued] = (pass, now + Lifetime);
        return issued;
    }

    /// <summary>The pass for the ticket, once; null when unknown, taken or expired.</summary>
    public IssuedPass? Take(string? ticket)
        => ticket is not null && _waiting.TryRemove(ticket, out var entry) && entry.Until > timeProvider.GetUtcNow()
            ? entry.Pass
            : null;
}
