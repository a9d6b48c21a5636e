/*
 * Checks that client keys trim, collapse inner runs of spaces and lower-case names, and that null
 * and blank names become null and compare equal.
 */
using BackupManager.Core.Naming;

namespace BackupManager.Hub.Tests;

public sealed class CoreNamingTests
{
    [Fact]
    public void ClientKeysIgnoreCaseAndSpacing()
    {
        Assert.Equal("ооо ромашка", ClientKey.Normalize("  ООО   Ромашка "));
        Assert.Null(ClientKey.Normalize(null));
        Assert.Null(ClientKey.Normalize("  "));
        Assert.True(ClientKey.Same("Acme Ltd", "acme  ltd"));
        Assert.True(ClientKey.Same(null, " "));
        Assert.False(ClientKey.Same("Acme", null));
    }
}
