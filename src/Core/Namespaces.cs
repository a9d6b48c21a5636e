// Namespaces the Hub imports that hold no type it uses; declared so that their `using` lines compile.
namespace BackupManager.Core.Processes { }
namespace BackupManager.Core.Ipc { }
