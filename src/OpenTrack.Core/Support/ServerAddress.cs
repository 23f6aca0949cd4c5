using OpenTrack.Api;

namespace OpenTrack.Support;

/// <summary>The server address setting: normalization and display formatting.</summary>
public static class ServerAddress
{
    /// <summary>
    /// Normalizes a user-entered server base URL: an empty string gives the hosted default; a missing scheme
    /// gives https; a trailing '/' is trimmed; plain http is kept only for localhost/127.0.0.1; anything else
    /// throws an <see cref="ApiException"/> (<see cref="ApiErrorKind.InvalidServer"/>).
    /// </summary>
    public static Uri Normalize(string raw)
    {
        string trimmed = (raw ?? "").Trim();
        if (trimmed.Length == 0)
        {
            return AppInfo.DefaultServer;
        }
        if (!trimmed.Contains("://", StringComparison.Ordinal))
        {
            trimmed = "https://" + trimmed;
        }
        trimmed = trimmed.TrimEnd('/');
        if (!Uri.TryCreate(trimmed, UriKind.Absolute, out var url) || string.IsNullOrEmpty(url.Host))
        {
            throw new ApiException(ApiErrorKind.InvalidServer);
        }
        // Plain http is allowed for these two exact host strings only. Every other host must use
        // https.
        bool isLocal = url.Host is "localhost" or "127.0.0.1";
        if (url.Scheme != Uri.UriSchemeHttps && !(isLocal && url.Scheme == Uri.UriSchemeHttp))
        {
            throw new ApiException(ApiErrorKind.InvalidServer);
        }
        return url;
    }

    /// <summary>The address shown in settings: absolute, trailing '/' removed.</summary>
    public static string Display(Uri url) => url.AbsoluteUri.TrimEnd('/');
}
