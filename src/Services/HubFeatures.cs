using Microsoft.Extensions.DependencyInjection;

namespace BackupManager.Hub.Services;

/// <summary>Switches of the Hub's parts; the instance registered in DI is the one in force.</summary>
public sealed class HubFeatures
{
    /// <summary>Everything on.</summary>
    public static HubFeatures Default { get; } = new() { ManagedJobs = true };

    /// <summary>The Hub edits and publishes jobs of the machines (templates, a machine's jobs).</summary>
    public bool ManagedJobs { get; init; }

    /// <summary>The switches in force for a request.</summary>
    public static HubFeatures For(HttpContext context) => context.RequestServices.GetService<HubFeatures>() ?? Default;
}
