/*
 * Checks that BackupJson reads a report in the shape a machine writes it and that writing it is
 * stable across a round trip.
 */
using BackupManager.Application.Serialization;
using BackupManager.Core.Errors;
using BackupManager.Core.Model;

namespace BackupManager.Hub.Tests;

public sealed class BackupJsonTests
{
    [Fact]
    public void AReportAsAMachineWritesItReadsBack()
    {
        // The input mixes enums written as names and as a number, a number inside a string, a
        // TimeSpan string and a trailing comma after the last property; the reader must accept all
        // of them.
        const string json = """
            {
              "reportId": "5b1f0c2e-8a44-4b5e-9a51-3f0e6c1d2a77",
              "createdAtUtc": "2026-03-02T03:15:00+00:00",
              "kind": "BackupRun",
              "clientName": "ООО Ромашка",
              "machineName": "BUH-01",
              "appVersion": "7.1.5",
              "jobId": "0d6c3a51-2f4e-4c4b-8a3e-1f2a3b4c5d6e",
              "jobName": "1С",
              "status": "Failed",
              "backupType": 0,
              "fileCount": "12",
              "expectedInterval": "1.00:00:00",
              "errorCategory": "Network",
              "errorMessage": "Хранилище недоступно",
              "warnings": ["мало места"],
              "jobs": [{ "id": "0d6c3a51-2f4e-4c4b-8a3e-1f2a3b4c5d6e", "name": "1С", "enabled": true }],
            }
            """;

        var report = BackupJson.Deserialize<BackupReport>(json)!;

        Assert.Equal(ReportKind.BackupRun, report.Kind);
        Assert.Equal(BackupStatus.Failed, report.Status);
        // backupType 0 is read as BackupType.Full.
        Assert.Equal(BackupType.Full, report.BackupType);
        Assert.Equal(ErrorCategory.Network, report.ErrorCategory);
        Assert.Equal(12, report.FileCount);
        Assert.Equal(TimeSpan.FromDays(1), report.ExpectedInterval);
        Assert.Equal("ООО Ромашка", report.ClientName);
        Assert.Equal("1С", Assert.Single(report.Jobs!).Name);
        var written = BackupJson.Serialize(report);
        // Writing, reading back and writing again gives the same text, so the reader neither loses
        // nor reshapes any field it reads.
        Assert.Equal(written, BackupJson.Serialize(BackupJson.Deserialize<BackupReport>(written)));
        // Enums are written as names, not numbers.
        Assert.Contains("\"status\":\"Failed\"", written);
    }
}
