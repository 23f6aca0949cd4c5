using System.Reflection;

namespace OpenTrack;

/// <summary>App name, identifier, default server and version.</summary>
public static class AppInfo
{
    public const string Name = "Open Track";
    public const string AppId = "com.tormebex.OpenTrack";

    /// <summary>The hosted instance used by default.</summary>
    public static readonly Uri DefaultServer = new("https://opentrack.tormebex.com");
    /// <summary>
    /// Informational version without its '+' build metadata, or "dev" when none is set.
    /// </summary>
    public static string Version { get; } = ReadVersion();

    /// <summary>
    /// The entry assembly is null in some hosts, such as test runners. In that case this assembly's
    /// attribute is used.
    /// </summary>
    private static string ReadVersion()
    {
        // Prefer the entry assembly's informational version, falling back to this assembly's own.
        string? informational = (Assembly.GetEntryAssembly() ?? typeof(AppInfo).Assembly)
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
            ?? typeof(AppInfo).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        // Only the text before the first '+' is kept, so "1.2.3+abc" gives "1.2.3". A value
        // without '+' is returned whole.
        return informational?.Split('+')[0] ?? "dev";
    }
}
