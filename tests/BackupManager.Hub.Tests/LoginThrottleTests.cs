using BackupManager.Hub.Services;

namespace BackupManager.Hub.Tests;

public sealed class LoginThrottleTests
{
    [Fact]
    public void ThreeWrongPasswordsPauseAMinuteAndEachRoundDoublesUpToTheHour()
    {
        var clock = new ManualClock(new DateTimeOffset(2026, 1, 1, 0, 0, 0, TimeSpan.Zero));
        var throttle = new LoginThrottle(clock);

        throttle.RegisterFailure("a");
        throttle.RegisterFailure("a");
        Assert.Equal(TimeSpan.Zero, throttle.GetPause("a"));
        throttle.RegisterFailure("A");
        Assert.Equal(TimeSpan.FromMinutes(1), throttle.GetPause("a"));

        for (var round = 1; round < 8; round++)
        {
            clock.Now += throttle.GetPause("a");
            for (var i = 0; i < LoginThrottle.AllowedAttempts; i++) throttle.RegisterFailure("a");
        }
        Assert.Equal(LoginThrottle.MaxPause, throttle.GetPause("a"));

        throttle.Reset("a");
        Assert.Equal(TimeSpan.Zero, throttle.GetPause("a"));
    }
}
