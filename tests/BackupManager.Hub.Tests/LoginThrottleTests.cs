/*
 * Checks that each round of AllowedAttempts failures for one login doubles the pause from one
 * minute, capped at sixty: 1, 2, 4, 8, 16, 32, 60, 60.
 */
using BackupManager.Hub.Services;

namespace BackupManager.Hub.Tests;

public sealed class LoginThrottleTests
{
    [Fact]
    public void EachRoundOfThreeWrongPasswordsDoublesThePauseUpToTheHour()
    {
        var clock = new ManualClock(new DateTimeOffset(2026, 1, 1, 0, 0, 0, TimeSpan.Zero));
        var throttle = new LoginThrottle(clock);
        var pauses = new List<double>();

        for (var round = 0; round < 8; round++)
        {
            for (var i = 0; i < LoginThrottle.AllowedAttempts; i++)
            {
                throttle.RegisterFailure("a");
            }
            pauses.Add(throttle.GetPause("a").TotalMinutes);
            // The clock moves past the pause before the next round, so each round begins after the
            // previous block ends.
            clock.Now += throttle.GetPause("a");
        }

        Assert.Equal([1, 2, 4, 8, 16, 32, 60, 60], pauses);
    }
}
