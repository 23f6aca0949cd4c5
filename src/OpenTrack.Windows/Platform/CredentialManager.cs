/*
 * Stores, reads and removes one secret per account in Windows Credential Manager. All three calls
 * build the same target name from the app name and the account, so they reach the same entry.
 */
using OpenTrack.Store;
using Vault = Meziantou.Framework.Win32.CredentialManager;

namespace OpenTrack.Windows.Platform;

/// <summary>Keeps the API key in Windows Credential Manager, one generic credential per server.</summary>
public sealed class CredentialManager : ICredentialStore
{
    /// <summary>
    /// When no credential exists for the target, the `?.` makes this return null.
    /// </summary>
    public string Read(string account) => Vault.ReadCredential(Target(account))?.Password!;

    public void Save(string account, string secret) =>
        Vault.WriteCredential(Target(account), account, secret, Meziantou.Framework.Win32.CredentialPersistence.LocalMachine);

    public void Delete(string account) => Vault.TryDeleteCredential(Target(account));

    private static string Target(string account) => $"{AppInfo.Name}:{account}";
}
