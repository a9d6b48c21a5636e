/*
 * Checks signing in both directions. Records a machine signs with its own RSA key are verified
 * against the public key in its identity, and records the authority signs with a self-signed
 * certificate are verified against that certificate's public key. Each case signs first, verifies
 * the untouched record, then changes one field and expects a refusal. The keys are static, so
 * every case in both tests shares one machine key and one authority.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using BackupManager.Core.Licensing;
using BackupManager.Core.Model;
using BackupManager.Core.Security;

namespace BackupManager.Hub.Tests;

public sealed class SignatureTests
{
    private static readonly RSA Machine = RSA.Create(2048);
    /// <summary>
    /// The public half in base64 SubjectPublicKeyInfo form, the encoding ClientIdentity.PublicKey
    /// and CanonicalSignature.Verify take.
    /// </summary>
    private static readonly string MachineKey = Convert.ToBase64String(Machine.ExportSubjectPublicKeyInfo());
    private static readonly X509Certificate2 Authority = CreateAuthority();
    /// <summary>
    /// Exported in the same encoding as MachineKey, so one Verify method checks both machine and
    /// authority signatures.
    /// </summary>
    private static readonly string AuthorityKey = Convert.ToBase64String(Authority.PublicKey.ExportSubjectPublicKeyInfo());

    private static X509Certificate2 CreateAuthority()
    {
        // CreateSelfSigned returns a certificate with the private key attached, so this key can be
        // disposed while the Sign methods still sign with the certificate.
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=Test CA", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // Valid from a day before to a day after now, so the certificate is current whenever the
        // tests run.
        return request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
    }

    /// <summary>What the machine does: sign the canonical bytes with its key.</summary>
    private static string MachineSign(byte[] data)
        => Convert.ToBase64String(Machine.SignData(data, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));

    private static ClientIdentity Identity => new() { MachineName = "pc", PublicKey = MachineKey };

    [Fact]
    public void MachineSignaturesAcceptWhatWasSignedAndRefuseChanges()
    {
        // The report signature covers the report with Jobs set to null, and the jobs list is
        // signed on its own, so VerifyReport and VerifyJobs each check one half.
        var report = new BackupReport { ReportId = Guid.NewGuid(), MachineName = "pc", FileCount = 5, Jobs = [new ReportedJob { Name = "Docs" }] };
        // Signature and JobsSignature are filled in after signing, so for VerifyReport to succeed
        // they cannot be part of the bytes it checks.
        report = report with
        {
            Signature = MachineSign(CanonicalSignature.Canonical(report with { Jobs = null })),
            JobsSignature = MachineSign(CanonicalSignature.Canonical(report.Jobs))
        };
        Assert.True(ClientIdentitySignature.VerifyReport(report, Identity));
        Assert.True(ClientIdentitySignature.VerifyJobs(report, Identity));
        Assert.False(ClientIdentitySignature.VerifyReport(report with { FileCount = 6 }, Identity));
        Assert.False(ClientIdentitySignature.VerifyJobs(report with { Jobs = [new ReportedJob { Name = "Other" }] }, Identity));
        // The same untouched report fails under another public key: the key in the identity
        // decides whose signature is accepted.
        Assert.False(ClientIdentitySignature.VerifyReport(report, Identity with { PublicKey = AuthorityKey }));

        var usage = new StorageUsageReport { MachineName = "pc", OursBytes = 10 };
        usage = usage with { Signature = MachineSign(CanonicalSignature.Canonical(usage)) };
        Assert.True(ClientIdentitySignature.VerifyStorageUsage(usage, Identity));
        Assert.False(ClientIdentitySignature.VerifyStorageUsage(usage with { OursBytes = 11 }, Identity));

        var request = new ClientIdentityRequest { MachineName = "pc", PublicKey = MachineKey };
        request = request with { Signature = MachineSign(CanonicalSignature.Canonical(request)) };
        // A request carries its own public key, so VerifyRequest needs no identity; it proves the
        // sender holds the matching private key.
        Assert.True(ClientIdentitySignature.VerifyRequest(request));
        Assert.False(ClientIdentitySignature.VerifyRequest(request with { MachineName = "other" }));

        var state = new MachineJobsStateFile { Payload = "{\"status\":\"applied\"}" };
        // The jobs state is signed over its raw UTF-8 payload string, not a canonical form, so the
        // verifier must see exactly the bytes the machine wrote.
        state = state with { Signature = MachineSign(Encoding.UTF8.GetBytes(state.Payload)) };
        Assert.True(ManagedJobsSignature.VerifyState(state, MachineKey));
        Assert.False(ManagedJobsSignature.VerifyState(state with { Payload = "{\"status\":\"error\"}" }, MachineKey));
    }

    [Fact]
    public void AuthoritySignaturesVerifyWithTheCaKeyAndRefuseChanges()
    {
        // SignIdentity returns the identity with Signature filled; clearing Signature again
        // rebuilds the bytes that were signed.
        var identity = ClientIdentitySignature.SignIdentity(Identity, Authority);
        Assert.True(CanonicalSignature.Verify(CanonicalSignature.Canonical(identity with { Signature = null }), identity.Signature, AuthorityKey));
        Assert.False(CanonicalSignature.Verify(CanonicalSignature.Canonical(identity with { Signature = null, MachineName = "x" }), identity.Signature, AuthorityKey));

        var list = BlockListSignature.Sign(new ClientBlockList { Serial = 3 }, Authority);
        Assert.True(CanonicalSignature.Verify(CanonicalSignature.Canonical(list with { Signature = null }), list.Signature, AuthorityKey));
        Assert.False(CanonicalSignature.Verify(CanonicalSignature.Canonical(list with { Signature = null, Serial = 4 }), list.Signature, AuthorityKey));

        var grant = MachineGrantSignature.Sign(new MachineGrant { MachineName = "pc", PublicKey = MachineKey }, Authority);
        Assert.True(CanonicalSignature.Verify(CanonicalSignature.Canonical(grant with { Signature = null }), grant.Signature, AuthorityKey));
        Assert.False(CanonicalSignature.Verify(CanonicalSignature.Canonical(grant with { Signature = null, MachineName = "x" }), grant.Signature, AuthorityKey));

        // Managed jobs are signed over the payload string's UTF-8 bytes, so any other text, even
        // one serial apart, fails.
        var jobs = ManagedJobsSignature.SignJobs("{\"serial\":1}", Authority);
        Assert.True(CanonicalSignature.Verify(Encoding.UTF8.GetBytes(jobs.Payload), jobs.Signature, AuthorityKey));
        Assert.False(CanonicalSignature.Verify(Encoding.UTF8.GetBytes("{\"serial\":2}"), jobs.Signature, AuthorityKey));
    }
}
