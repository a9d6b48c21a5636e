using System.Collections.Generic;

namespace BackupManager.Hub.Services;

/// <summary>
/// Outcome of a single "send a test notification" attempt - both whether it worked (delivered to how
/// many of the usable recipients) and the actual server-side reason when it didn't.
/// </summary>
public sealed record TestSendResult(int Delivered, int Recipients,
    IReadOnlyList<string> Errors, string Problem);
