using BackupManager.Core.Licensing;
using BackupManager.Core.Security;

namespace BackupManager.Hub.Tests;

public sealed class LicensingTests
{
    private static readonly DateTimeOffset Now = new(2026, 3, 1, 12, 0, 0, TimeSpan.Zero);

    [Fact]
    public void LicenceKeyIsRefusedWithItsReason()
    {
        var keys = LicenseTrust.DralaRex.Keys;
        Assert.Contains("не похож на ключ", LicenseKeyCodec.Read("hello", keys).Problem);
        var check = LicenseKeyCodec.Read("LIC1.0a1b2c3d.e30.AAAA", keys);
        Assert.Null(check.License);
        Assert.Contains("нет среди ключей DralaRex", check.Problem);
    }

    [Fact]
    public void ResetKeyIsRefusedWithItsReason()
    {
        var problem = PasswordResetKey.Check("RP1.0a1b2c3d.e30.AAAA", ["ABCD-EFGH-JKMN-PQRS"], Now, LicenseTrust.DralaRex.Keys, out var key);
        Assert.Null(key);
        Assert.Contains("нет среди ключей DralaRex", problem);
    }

    [Fact]
    public void WithoutEntitlementTheCenterCannotWork()
    {
        var standing = LicensePolicy.Evaluate([], Now, null);
        Assert.False(standing.CanWork);
        Assert.Equal(LicenseNoticeStage.Expired, LicensePolicy.NoticeStage(standing, Now));
    }

    [Fact]
    public void ThumbprintsAndInternalSecretNames()
    {
        Assert.True(CertificateThumbprint.Matches("9e:f6 cb", "9EF6CB"));
        Assert.Equal("9E:F6:CB", CertificateThumbprint.ForDisplay("9ef6cb"));
        Assert.Null(CertificateThumbprint.Normalize("xyz"));
        Assert.True(SecretIds.IsInternal("hub.ca.password"));
        Assert.False(SecretIds.IsInternal("hub.telegram.main"));
    }
}
