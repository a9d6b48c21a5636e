// Imported by Services/HubSelfBackupState.cs; no type of the Hub lives here.
namespace BackupManager.Hub.Email;
