using System.Security.Cryptography.X509Certificates;
using BackupManager.Application.Serialization;
using BackupManager.Core.Model;

namespace BackupManager.Core.Security;

/// <summary>
/// Signatures by a machine key (reports, job lists, storage measurements, passport requests) and
/// the Hub CA signature of a passport; scheme in <see cref="CanonicalSignature"/>. A report's
/// signature leaves out its job list, which carries its own signature: the job list alone in
/// <see cref="BackupJson"/>.
/// </summary>
public static class ClientIdentitySignature
{
    public static bool VerifyReport(BackupReport report, ClientIdentity identity)
        => CanonicalSignature.Verify(
            CanonicalSignature.Canonical(report with { Signature = null, Jobs = null, JobsSignature = null }),
            report.Signature, identity.PublicKey);

    /// <summary>False when the report carries no job list.</summary>
    public static bool VerifyJobs(BackupReport report, ClientIdentity identity)
        => report.Jobs is not null
           && CanonicalSignature.Verify(CanonicalSignature.Canonical(report.Jobs), report.JobsSignature, identity.PublicKey);

    public static bool VerifyStorageUsage(StorageUsageReport usage, ClientIdentity identity)
        => CanonicalSignature.Verify(CanonicalSignature.Canonical(usage with { Signature = null }), usage.Signature, identity.PublicKey);

    /// <summary>A request is signed by the key it asks a passport for.</summary>
    public static bool VerifyRequest(ClientIdentityRequest request)
        => CanonicalSignature.Verify(CanonicalSignature.Canonical(request with { Signature = null }), request.Signature, request.PublicKey);

    public static ClientIdentity SignIdentity(ClientIdentity identity, X509Certificate2 authority)
    {
        var unsigned = identity with { Signature = null };
        return unsigned with { Signature = CanonicalSignature.Sign(CanonicalSignature.Canonical(unsigned), authority) };
    }
}
