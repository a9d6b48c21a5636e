// Namespaces that files import without using a type from them.
namespace BackupManager.Infrastructure
{
}

namespace BackupManager.Infrastructure.Hub
{
}
