using BackupManager.Core.Model;
using BackupManager.Hub.Web;

namespace BackupManager.Hub.Tests;

public sealed class HubFormatTests
{
    [Fact]
    public void SizesReadBackAsWritten()
    {
        Assert.Equal("512 Б", HubFormat.Size(512));
        Assert.Equal("1,5 КБ", HubFormat.Size(1536));
        Assert.Equal("12 МБ", HubFormat.Size(12L << 20));
        Assert.Equal("2 ТБ", HubFormat.Size(2L << 40));
        Assert.Equal(2L << 40, HubFormat.ParseSize("2 ТБ"));
        Assert.Equal(500L << 30, HubFormat.ParseSize(" 500 GB "));
        Assert.Equal(1536, HubFormat.ParseSize(HubFormat.Size(1536)));
        Assert.Null(HubFormat.ParseSize("  "));
        Assert.Throws<ArgumentException>(() => HubFormat.ParseSize("много"));
        Assert.Throws<ArgumentException>(() => HubFormat.ParseSize("5 ПБ"));
    }

    [Fact]
    public void TimesAgoAndParse()
    {
        var now = new DateTimeOffset(2026, 3, 10, 12, 0, 0, TimeSpan.Zero);
        Assert.Equal(now.AddHours(-3), HubFormat.Parse("2026-03-10T09:00:00Z"));
        Assert.Null(HubFormat.Parse("вчера"));
        Assert.Equal("3 ч назад", HubFormat.Ago("2026-03-10T09:00:00Z", now));
        Assert.Equal("2 дня назад", HubFormat.Ago("2026-03-08T11:00:00Z", now));
        Assert.Equal("5 дней назад", HubFormat.Ago("2026-03-05T11:00:00Z", now));
        Assert.Equal(HubFormat.Dash, HubFormat.Ago(null, now));
        Assert.Equal("30 секунд", HubFormat.Every(TimeSpan.FromSeconds(30)));
        Assert.Equal("2 часа", HubFormat.Every(TimeSpan.FromHours(2)));
    }

    [Fact]
    public void OnlyFailuresAreBad()
    {
        Assert.Equal("bad", HubFormat.Status((int)ReportKind.BackupRun, (int)BackupStatus.Failed).Item1);
        Assert.Equal("bad", HubFormat.Status((int)ReportKind.Snapshot, (int)BackupStatus.Interrupted).Item1);
        Assert.Equal("ok", HubFormat.Status((int)ReportKind.BackupRun, (int)BackupStatus.Success).Item1);
        Assert.Equal("warn", HubFormat.Status((int)ReportKind.BackupRun, (int)BackupStatus.Warning).Item1);
        Assert.Equal("warn", HubFormat.Status((int)ReportKind.Miss, null).Item1);
    }

    [Fact]
    public void ShortErrorKeepsTheFirstLine()
    {
        Assert.Equal("Нет связи", HubFormat.ShortError("Нет связи."));
        Assert.False(HubFormat.HasMoreThanShort("Нет связи."));
        Assert.Equal("Нет связи", HubFormat.ShortError("Нет связи\nстек вызовов"));
        Assert.True(HubFormat.HasMoreThanShort("Нет связи\nстек вызовов"));
    }
}
