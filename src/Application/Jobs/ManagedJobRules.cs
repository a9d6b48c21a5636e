using BackupManager.Core.Model;

namespace BackupManager.Application.Jobs;

/// <summary>Rules of jobs the Hub manages: which passwords a job refers to and what keeps a job or a list from being sent.</summary>
public static class ManagedJobRules
{
    /// <summary>Most jobs the Hub sends to one machine.</summary>
    internal const int MaxJobs = 100;

    /// <summary>Every password id the job refers to (storages, archive, database, 1C bases); empty ids are kept, missing ones left out.</summary>
    public static IEnumerable<string> SecretIds(BackupJob job)
    {
        var ids = new List<string?> { job.Storage.PasswordSecretId };
        ids.AddRange(job.AdditionalStorages.Select(storage => storage.PasswordSecretId));
        ids.Add(job.ArchivePasswordSecretId);
        ids.Add(job.Database?.PasswordSecretId);
        if (job.OneC is { } onec)
        {
            ids.AddRange(onec.Bases.Select(b => b.PasswordSecretId));
        }
        return ids.OfType<string>();
    }

    /// <summary>Why this job cannot be sent as a Hub job, or null.</summary>
    public static string? Problem(BackupJob job)
    {
        if (job.Id == Guid.Empty)
        {
            return $"Задание «{job.Name}» без идентификатора — компьютер не сможет отличить его от других. Сохраните задание заново.";
        }
        if (!job.ManagedByHub)
        {
            return $"Задание «{job.Name}» не помечено как задание центра.";
        }
        return null;
    }

    /// <summary>Why this list cannot be sent to one machine, or null. An empty list is allowed: it removes the Hub's jobs.</summary>
    public static string? Problem(IReadOnlyList<BackupJob> jobs)
    {
        if (jobs.Count > MaxJobs)
        {
            return $"У компьютера {jobs.Count} заданий из центра — больше {MaxJobs} не рассылается.";
        }
        var twice = jobs.GroupBy(job => job.Id).FirstOrDefault(group => group.Count() > 1);
        return twice is null
            ? null
            : $"Задание «{twice.First().Name}» записано у компьютера дважды под одним идентификатором. Удалите лишнее.";
    }
}
