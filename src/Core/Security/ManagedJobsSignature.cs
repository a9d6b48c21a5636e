using System.Security.Cryptography.X509Certificates;
using System.Text;
using BackupManager.Core.Model;

namespace BackupManager.Core.Security;

/// <summary>
/// Signed envelopes of the managed-jobs exchange: the Hub CA signs the <c>*.jobs.json</c> it
/// publishes, a machine signs its <c>*.jobs-state.json</c> reply. The signature covers the UTF-8
/// bytes of <c>Payload</c> as they stand; scheme in <see cref="CanonicalSignature"/>.
/// </summary>
public static class ManagedJobsSignature
{
    /// <param name="payloadJson">A serialised <see cref="ManagedJobsPayload"/>.</param>
    public static ManagedJobsFile SignJobs(string payloadJson, X509Certificate2 authority)
        => new() { Payload = payloadJson, Signature = CanonicalSignature.Sign(Encoding.UTF8.GetBytes(payloadJson), authority) };

    /// <summary>The reply is signed by the machine key <paramref name="publicKey"/>.</summary>
    public static bool VerifyState(MachineJobsStateFile envelope, string publicKey)
        => CanonicalSignature.Verify(Encoding.UTF8.GetBytes(envelope.Payload), envelope.Signature, publicKey);
}

/// <summary>The published <c>*.jobs.json</c>: the payload's JSON and the Hub CA signature of it.</summary>
public sealed record ManagedJobsFile
{
    public string Payload { get; init; } = string.Empty;
    public string Signature { get; init; } = string.Empty;
}
