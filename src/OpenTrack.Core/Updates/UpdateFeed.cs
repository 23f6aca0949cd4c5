using System.Runtime.InteropServices;
using System.Text.Json;
using OpenTrack.Api;

namespace OpenTrack.Updates;

/// <summary>A published release feed (<c>latest.json</c>).</summary>
public sealed record UpdateFeed(
    string Version,
    string? Date,
    string? Notes,
    IReadOnlyList<UpdateFile> Files)
{
    /// <summary>The default feed location.</summary>
    public static readonly Uri DefaultUrl = new("https://opentrack.tormebex.com/downloads/windows/latest.json");

    public static UpdateFeed? Parse(string json)
    {
        try
        {
            // A body of JSON null also yields null, the same as malformed JSON.
            return JsonSerializer.Deserialize<UpdateFeed>(json, Json.Options);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>The installer for the given architecture, or null when the feed has none.</summary>
    public UpdateFile? InstallerFor(Architecture architecture)
    {
        // Every architecture other than Arm64, x86 included, asks for the x64 installer.
        string arch = architecture == Architecture.Arm64 ? "arm64" : "x64";
        // Kind and Arch match case-sensitively. When the feed lists duplicates, the first match
        // wins.
        return Files.FirstOrDefault(f => f.Kind == "installer" && f.Arch == arch);
    }

    /// <summary>
    /// Dotted numeric comparison ("0.0.1" &lt; "0.0.2"); an unparsable candidate is "not newer", an unparsable
    /// current version makes any parsable candidate newer.
    /// </summary>
    public static bool IsNewer(string candidate, string current)
    {
        if (!System.Version.TryParse(candidate, out var a))
        {
            return false;
        }

        // Numeric parts compare as numbers, so "0.10" is newer than "0.9". "dev" or "1.2-beta"
        // never parse as current, so any parsable candidate counts as newer.
        return !System.Version.TryParse(current, out var b) || a > b;
    }
}

public sealed record UpdateFile(
    string Kind,
    string Arch,
    string Name,
    string Url,
    long Size,
    string Sha256,
    string? Signature);
