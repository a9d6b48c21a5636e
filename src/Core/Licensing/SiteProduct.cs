namespace BackupManager.Core.Licensing;

/// <summary>Product id on the licensing site.</summary>
public enum SiteProduct
{
    HubService = 1,
}
