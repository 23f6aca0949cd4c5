using System.Text.Json;

namespace OpenTrack.Api;

/// <summary>The one <see cref="JsonSerializerOptions"/> every Clockify response flows through.</summary>
public static class Json {
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reads; nulls are still written.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web) {
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.Never,
    };
}
