// Namespaces that files import without using a type from them.
namespace BackupManager.Application
{
}

namespace BackupManager.Application.Updates
{
}
