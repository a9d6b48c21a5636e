namespace BackupManager.Core.Errors;

/// <summary>An error of the product: a message for the user and details for the log.</summary>
public class BackupManagerException : Exception
{
    public BackupManagerException(ErrorCategory category, string userMessage, string technicalDetails)
        : this(category, userMessage, technicalDetails, null)
    {
    }

    public BackupManagerException(ErrorCategory category, string userMessage, string technicalDetails, Exception? inner)
        : base(userMessage, inner)
    {
        Category = category;
        UserMessage = userMessage;
        TechnicalDetails = technicalDetails;
    }

    public ErrorCategory Category { get; }
    public string UserMessage { get; }
    public string TechnicalDetails { get; }
}
