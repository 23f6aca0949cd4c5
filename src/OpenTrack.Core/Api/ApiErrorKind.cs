namespace OpenTrack.Api;

/// <summary>What kind of failure an API call ran into.</summary>
public enum ApiErrorKind {
    /// <summary>The API key was rejected (401/403). The rest of the app is fine.</summary>
    Unauthenticated,

    /// <summary>The server failed (5xx), reported an error body, or vanished mid-request.</summary>
    Server,

    /// <summary>Any other non-2xx status.</summary>
    Http,

    /// <summary>The connection failed or timed out (offline, DNS, TLS).</summary>
    Network,

    /// <summary>A 2xx response that parsed to nothing, e.g. a captive portal's HTML 200.</summary>
    InvalidServer,
}
