// Imported by Services/HubSelfBackupService.2.cs; no type of the Hub lives here.
namespace BackupManager.Hub.Email;
