using System.Security.Cryptography.X509Certificates;
using BackupManager.Core.Security;

namespace BackupManager.Core.Licensing;

/// <summary>The Hub CA signature of a grant: the grant in BackupJson with Signature cleared (scheme as for passports).</summary>
public static class MachineGrantSignature
{
    public static MachineGrant Sign(MachineGrant grant, X509Certificate2 authority)
    {
        var unsigned = grant with { Signature = null };
        return unsigned with { Signature = CanonicalSignature.Sign(CanonicalSignature.Canonical(unsigned), authority) };
    }
}
