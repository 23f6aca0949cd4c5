namespace OpenTrack.Store;

/// <summary>Where the API key lives.</summary>
public interface ICredentialStore {
    /// <summary>
    /// Every call names an account, so separate keys can sit side by side.
    /// </summary>
    string Read(string account);
    void Save(string account, string secret);
    void Delete(string account);
}
