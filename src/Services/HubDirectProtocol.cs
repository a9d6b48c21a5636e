namespace BackupManager.Hub.Services;

/// <summary>What the direct-receive protocol <c>/direct/v1</c> lets a client program do.</summary>
public static class HubDirectProtocol
{
    /// <summary>
    /// The files a program writes: reports, passport requests, storage usage and the state of its
    /// managed jobs. Passports, grants, job lists and the stop-list are written by the Hub only.
    /// </summary>
    public static IEnumerable<string> ClientWritableSuffixes { get; } =
        [".report.json", ".request.json", ".storage.json", ".jobs-state.json"];
}

/// <summary>A file of the direct inbox as the protocol lists it.</summary>
public sealed record HubDirectFile(string Name, string FullPath, long SizeBytes, DateTimeOffset ModifiedUtc);
