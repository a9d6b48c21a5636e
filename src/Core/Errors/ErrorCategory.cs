namespace BackupManager.Core.Errors;

/// <summary>Classification of an error; stored as a number in reports (<c>error_category</c>). Never renumber.</summary>
public enum ErrorCategory
{
    /// <summary>A server could not be reached or the connection broke.</summary>
    Network = 0,
    Timeout = 1,
    /// <summary>Input or an answer that is not valid.</summary>
    Validation = 2,
    /// <summary>Login, password, token or certificate refused.</summary>
    Auth = 3,
    /// <summary>A rule of the product refused the action.</summary>
    Business = 4,
}
