/*
 * Checks that the update feed parses, picks the installer for each architecture and compares
 * versions. It also checks that a downloaded file verifies only when its size, SHA-256 hash and
 * ECDSA signature all match the given public key.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using OpenTrack.Updates;

namespace OpenTrack.Tests;

public class UpdateTests
{
    /// <summary>
    /// The x64 portable zip comes before the x64 installer, so InstallerFor has to match on kind
    /// and not just take the first x64 file.
    /// </summary>
    const string Feed = """
        {"version":"0.2.0","date":"2026-12-01","notes":"Fixes","files":[
          {"kind":"portable","arch":"x64","name":"p.zip","url":"u0","size":1,"sha256":"00","signature":null},
          {"kind":"installer","arch":"x64","name":"x.exe","url":"u1","size":1,"sha256":"00","signature":"s"},
          {"kind":"installer","arch":"arm64","name":"a.exe","url":"u2","size":2,"sha256":"00","signature":"s"}]}
        """;

    [Fact]
    public void TheFeedNamesAnInstallerPerArchitectureAndComparesVersions()
    {
        var feed = UpdateFeed.Parse(Feed)!;
        Assert.Equal("0.2.0", feed.Version);
        Assert.Equal("a.exe", feed.InstallerFor(Architecture.Arm64)!.Name);
        Assert.Equal("x.exe", feed.InstallerFor(Architecture.X64)!.Name);
        // A feed whose only file is the portable zip has no installer, so the lookup gives null.
        Assert.Null((feed with { Files = [feed.Files[0]] }).InstallerFor(Architecture.X64));
        // Text that is not JSON gives null, not an exception.
        Assert.Null(UpdateFeed.Parse("<html>"));

        Assert.True(UpdateFeed.IsNewer("0.2.0", "0.1.0"));
        // Parts are compared as numbers: 10 beats 9. An ordinal string comparison would put
        // "0.10.0" below "0.9.1".
        Assert.True(UpdateFeed.IsNewer("0.10.0", "0.9.1"));
        Assert.False(UpdateFeed.IsNewer("0.1.0", "0.1.0"));
        // A version that is not numeric is never newer, and a numeric release counts as newer than
        // a current build named "dev".
        Assert.False(UpdateFeed.IsNewer("latest", "0.1.0"));
        Assert.True(UpdateFeed.IsNewer("0.0.1", "dev"));
    }

    [Fact]
    public void OnlyAFileSignedWithTheGivenKeyVerifies()
    {
        // A fresh key, whose public PEM is passed in explicitly. The overload without a key does
        // not accept it, so that verification fails.
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var pem = key.ExportSubjectPublicKeyInfoPem();
        var path = Path.GetTempFileName();
        byte[] data = [1, 2, 3, 4, 5];
        File.WriteAllBytes(path, data);
        // Size 5, the upper-case hex hash and a DER signature all describe the same five bytes.
        // Each later case changes exactly one of them.
        var file = new UpdateFile("installer", "x64", "x.exe", "u", data.Length, Convert.ToHexString(SHA256.HashData(data)),
            Convert.ToBase64String(key.SignData(data, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence)));
        var otherSignature = Convert.ToBase64String(key.SignData([9], HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence));

        Assert.True(UpdateVerifier.Verify(path, file, pem));
        Assert.False(UpdateVerifier.Verify(path, file));
        Assert.False(UpdateVerifier.Verify(path, file with { Size = 6 }, pem));
        Assert.False(UpdateVerifier.Verify(path, file with { Sha256 = new string('0', 64) }, pem));
        Assert.False(UpdateVerifier.Verify(path, file with { Signature = otherSignature }, pem));
        Assert.False(UpdateVerifier.Verify(path, file with { Signature = "not base64!" }, pem));
        Assert.False(UpdateVerifier.Verify(path, file with { Signature = null }, pem));
        File.Delete(path);
    }
}
