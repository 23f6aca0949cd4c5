/*
 * Holds account secrets in a dictionary for this instance's lifetime only.
 */
namespace OpenTrack.Store;

/// <summary>In-memory credential store; never persists.</summary>
public sealed class MemoryCredentialStore : ICredentialStore
{
    private readonly Dictionary<string, string> _items = new();

    /// <summary>
    /// An unknown account reads as null.
    /// </summary>
    public string? Read(string account) => _items.GetValueOrDefault(account);

    /// <summary>
    /// A repeated save replaces the earlier secret.
    /// </summary>
    public void Save(string account, string secret) => _items[account] = secret;

    public void Delete(string account) => _items.Remove(account);
}
