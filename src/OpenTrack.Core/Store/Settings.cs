/*
 * Keeps user settings as indented JSON at a bound path. Load binds that path even when the file is
 * missing, corrupt or unreadable, so a later Save recreates the file. Instances from InMemory have
 * no path, and Save ignores them.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace OpenTrack.Store;

/// <summary>User settings persisted as JSON.</summary>
public sealed class Settings
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading.
    /// </summary>
    static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    public string? ServerUrl { get; set; }
    public string? WorkspaceId { get; set; }

    public string? KeyOrigin { get; set; }

    public bool CheckForUpdates { get; set; } = true;
    public DateTimeOffset? LastUpdateCheck { get; set; }

    public string? SkippedVersion { get; set; }

    /// <summary>
    /// Kept out of the JSON so the file never records its own location.
    /// </summary>
    [JsonIgnore]
    public string? Path { get; private set; }

    public static Settings InMemory() => new();

    /// <summary>Loads from <paramref name="path"/>, or returns an empty settings bound to it.</summary>
    public static Settings Load(string path)
    {
        try
        {
            // A file holding the JSON literal null deserializes to null, so defaults are used
            // instead.
            var settings = File.Exists(path)
                ? JsonSerializer.Deserialize<Settings>(File.ReadAllText(path), Options) ?? new Settings()
                : new Settings();
            settings.Path = path;
            return settings;
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            return new Settings { Path = path };
        }
    }

    /// <summary>Writes the settings file atomically (temp file, then replace); silent for in-memory settings.</summary>
    public void Save()
    {
        if (Path is null)
        {
            return;
        }
        try
        {
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path)!);
            var tmp = Path + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(this, Options));
            // Writing a temp file first and then replacing means a failed write leaves the
            // previous file intact.
            File.Move(tmp, Path, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }
}
