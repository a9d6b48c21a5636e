using BackupManager.Core.Model;
using BackupManager.Core.Naming;
using BackupManager.Core.Storage;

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

    [Theory]
    [InlineData("", "/")]
    [InlineData("/", "/")]
    [InlineData("backups\\pc1//reports/", "/backups/pc1/reports")]
    [InlineData(" /a/b.json ", "/a/b.json")]
    public void RemotePathsNormalise(string path, string expected) => Assert.Equal(expected, RemotePath.Normalize(path));

    [Fact]
    public void RemotePathsCombineAndSplit()
    {
        Assert.Equal("/reports", RemotePath.Combine("/", "reports"));
        Assert.Equal("/root/reports", RemotePath.Combine("root/", "/reports"));
        Assert.Equal("b.json", RemotePath.GetFileName("/a/b.json"));
        Assert.Equal("/a", RemotePath.GetParent("/a/b.json"));
        Assert.Equal("/", RemotePath.GetParent("/a"));
        Assert.Equal("", RemotePath.GetFileName("/"));
    }

    [Fact]
    public void IdentityFileNamesCarryTheKeyTag()
    {
        var tag = ClientIdentity.KeyTag("KEY-1");
        Assert.Matches("^[0-9a-f]{8}$", tag);
        Assert.Equal(tag, ClientIdentity.KeyTag("KEY-1"));
        Assert.NotEqual(tag, ClientIdentity.KeyTag("KEY-2"));
        var identity = new ClientIdentity { MachineName = "Office:PC", PublicKey = "KEY-1" };
        Assert.Equal($"Office_PC.{tag}.identity.json", identity.BuildFileName());
        Assert.Equal($"Office_PC.{tag}.jobs.json", ClientIdentity.FileNameFor("Office:PC", "KEY-1", ".jobs.json"));
    }

    [Fact]
    public void BlockListFindsClientsAndMachinesByNameAndKeyTag()
    {
        var tag = ClientIdentity.KeyTag("KEY-1");
        var list = new ClientBlockList
        {
            Clients = [new BlockedClient { ClientName = "ООО Ромашка" }],
            Machines =
            [
                new BlockedMachine { MachineName = "PC1", KeyTags = [tag] },
                new BlockedMachine { MachineName = "PC2", KeyTags = [] },
            ],
        };

        Assert.NotNull(list.Find("ооо  ромашка"));
        Assert.Null(list.Find("Лютик"));
        Assert.NotNull(list.FindMachine("pc1", tag.ToUpperInvariant()));
        Assert.Null(list.FindMachine("PC1", ClientIdentity.KeyTag("KEY-2")));
        Assert.Null(list.FindMachine("PC3", tag));
        Assert.NotNull(list.FindMachine("PC2", tag));
    }
}
