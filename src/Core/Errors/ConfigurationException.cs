namespace BackupManager.Core.Errors;

/// <summary>Settings that cannot work: a missing password, a forbidden secret name, ….</summary>
public class ConfigurationException : BackupManagerException
{
    public ConfigurationException(string userMessage, string technicalDetails)
        : base(ErrorCategory.Validation, userMessage, technicalDetails)
    {
    }

    public ConfigurationException(string userMessage, string technicalDetails, Exception? inner)
        : base(ErrorCategory.Validation, userMessage, technicalDetails, inner)
    {
    }
}
