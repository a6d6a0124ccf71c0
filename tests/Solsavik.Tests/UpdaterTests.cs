/*
 * Checks that Updater.VerifySignature returns false without throwing for a well-formed signature
 * from a fresh P-256 key, for text that isn't base64 and for an empty string.
 */
using System.Security.Cryptography;
using Solsavik.Core;
using Xunit;

namespace Solsavik.Tests;

public class UpdaterTests
{
    [Fact]
    public void VerifySignature_RefusesAFileNotSignedWithTheReleaseKey()
    {
        var file = Path.Combine(TestHome.Dir, "Solsavik-setup.exe");
        File.WriteAllBytes(file, RandomNumberGenerator.GetBytes(4096));
        // A well-formed ECDSA P-256 / SHA-256 signature, but from another key.
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // The signature covers the file's exact bytes, so only the signing key differs from a
        // valid one.
        var sig = Convert.ToBase64String(other.SignData(File.ReadAllBytes(file), HashAlgorithmName.SHA256));
        Assert.False(Updater.VerifySignature(file, sig));
        Assert.False(Updater.VerifySignature(file, "não é base64"));
        Assert.False(Updater.VerifySignature(file, ""));
    }
}
