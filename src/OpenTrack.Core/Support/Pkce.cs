/*
 * Each instance gets a fresh random verifier and state. The challenge is the base64url SHA-256 of
 * the verifier's UTF-8 text.
 */
using System.Security.Cryptography;
using System.Text;

namespace OpenTrack.Support;

/// <summary>PKCE S256 verifier/challenge and OAuth state, base64url encoded.</summary>
public sealed class Pkce
{
    public Pkce()
    {
        // 32 random bytes encode to 43 base64url characters once padding is stripped.
        Verifier = RandomToken(32);
        Challenge = ChallengeFor(Verifier);
        // 16 bytes give a 22-character state.
        State = RandomToken(16);
    }

    public string Verifier { get; }
    public string Challenge { get; }
    public string State { get; }

    public static string ChallengeFor(string verifier) =>
        Base64Url(SHA256.HashData(Encoding.UTF8.GetBytes(verifier)));

    public static string RandomToken(int bytes) => Base64Url(RandomNumberGenerator.GetBytes(bytes));

    /// <summary>Base64url without padding: '+' and '/' swapped, '=' stripped.</summary>
    public static string Base64Url(ReadOnlySpan<byte> data) =>
        Convert.ToBase64String(data).Replace('+', '-').Replace('/', '_').TrimEnd('=');
}
