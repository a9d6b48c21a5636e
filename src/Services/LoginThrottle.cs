using System;
using System.Collections.Concurrent;

namespace BackupManager.Hub.Services;

/// <summary>
/// Slows guessing against the sign-in form.
/// </summary>
/// <remarks>
/// Three wrong passwords in a row buy a whole minute out, and each further round of three doubles the pause up to
/// the hour. A correct sign-in clears the count, and so does a day passing after the last pause; nobody has to wait
/// out the backoff to try a password twice.
/// </remarks>
public sealed class LoginThrottle(TimeProvider timeProvider)
{
    /// <summary>Wrong passwords that can be made without waiting.</summary>
    public const int AllowedAttempts = 3;

    /// <summary>The first pause.</summary>
    public static readonly TimeSpan Pause = TimeSpan.FromMinutes(1);

    /// <summary>The longest a guesser is ever kept out.</summary>
    public static readonly TimeSpan MaxPause = TimeSpan.FromHours(1);

    /// <summary>How long quiet has to last before the count starts over.</summary>
    public static readonly TimeSpan Forget = TimeSpan.FromDays(1);

    /// <summary>
    /// Keys that differ only in case share one count.
    /// </summary>
    private readonly ConcurrentDictionary<string, State> _states = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>How long this address has to wait for another attempt. Zero when it can go ahead.</summary>
    public TimeSpan GetPause(string key)
    {
        if (!_states.TryGetValue(key, out var state) || state.BlockedUntil is not { } until)
        {
            return TimeSpan.Zero;
        }

        var left = until - timeProvider.GetUtcNow();

        // An expired pause reads as zero but stays stored, because RegisterFailure uses its end
        // time to decide whether a day has passed.
        return left > TimeSpan.Zero ? left : TimeSpan.Zero;
    }

    /// <summary>Counts one more wrong password.</summary>
    public void RegisterFailure(string key) => _states.AddOrUpdate(
        key,
        _ => new State(Attempts: 1, BlockedUntil: null, Series: 0),
        (_, previous) =>
        {
            var now = timeProvider.GetUtcNow();
            // The day of quiet is measured from the end of the last pause, not from the last
            // failure.
            var series = previous.BlockedUntil is { } last && now - last > Forget ? 0 : previous.Series;
            var attempts = previous.Attempts + 1;

            if (attempts < AllowedAttempts)
            {
                return previous with { Attempts = attempts, Series = series };
            }

            // Series 0 gives 1 minute, 1 gives 2 and 5 gives 32, while 6 would give 64 and is
            // capped at 60. Capping the shift at 16 keeps the tick count inside a long.
            var wait = TimeSpan.FromTicks(Math.Min(Pause.Ticks << Math.Min(series, 16), MaxPause.Ticks));

            // Attempts start over, so the next pause needs another three failures.
            return new State(Attempts: 0, BlockedUntil: now + wait, Series: series + 1);
        });

    /// <summary>Called on a good sign-in.</summary>
    public void Reset(string key) => _states.TryRemove(key, out _);

    private sealed record State(int Attempts, DateTimeOffset? BlockedUntil, int Series);
}
