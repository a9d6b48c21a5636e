using System.Security.Cryptography.X509Certificates;
using BackupManager.Core.Model;

namespace BackupManager.Core.Security;

/// <summary>The Hub CA signature of the stop-list; scheme in <see cref="CanonicalSignature"/>.</summary>
public static class BlockListSignature
{
    public static ClientBlockList Sign(ClientBlockList list, X509Certificate2 authority)
    {
        var unsigned = list with { Signature = null };
        return unsigned with { Signature = CanonicalSignature.Sign(CanonicalSignature.Canonical(unsigned), authority) };
    }
}
