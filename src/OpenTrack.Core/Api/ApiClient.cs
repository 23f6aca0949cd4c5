/*
 * Wraps the Open Track HTTP API. Each public method builds a path, often under a workspace, and
 * hands it to SendAsync. SendAsync joins BaseUrl, the prefix and the path, adds the Accept and
 * X-Client headers, and adds a Bearer header when the call is authenticated. It then sorts every
 * failure into an ApiException kind: transport errors and timeouts become Network, 401/403 become
 * Unauthenticated, other failing statuses become Server or Http, and an unreadable success body
 * becomes InvalidServer. Instances hold no mutable state and share one static HttpClient unless
 * another is injected.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using OpenTrack.Localization;

namespace OpenTrack.Api;

/// <summary>
/// Thin wrapper over GET/POST/PATCH/DELETE `/api/v1` and `GET /api`. Does not know about
/// storage, the tray or UI threads: the resulting task may run on any thread and callers marshal
/// themselves back.
/// </summary>
public sealed class ApiClient
{
    /// <summary>
    /// When this 20-second timeout elapses, HttpClient throws TaskCanceledException while the
    /// caller's token is not cancelled. SendAsync turns that into the "took too long" Network
    /// error.
    /// </summary>
    private static readonly HttpClient SharedHttp = new()
    {
        Timeout = TimeSpan.FromSeconds(20),
    };

    /// <summary>Sent as `X-Client` on every request: `windows/0.1.0 (Microsoft Windows 10.0.22631)`.</summary>
    public static string ClientHeader { get; } =
        $"windows/{AppInfo.Version} ({RuntimeInformation.OSDescription.Trim()})";

    /// <summary>
    /// Either the injected client or SharedHttp; this class never disposes it.
    /// </summary>
    private readonly HttpClient _http;

    /// <summary>
    /// A null apiKey makes authenticated calls go out with no Authorization header.
    /// </summary>
    public ApiClient(Uri baseUrl, string? apiKey, HttpClient? http = null)
    {
        BaseUrl = baseUrl;
        ApiKey = apiKey;
        _http = http ?? SharedHttp;
    }

    public Uri BaseUrl { get; }
    public string? ApiKey { get; }

    /// <summary>`/api/health` needs no key; the server must name itself "open-track".</summary>
    public async Task<HealthResponse> HealthAsync(CancellationToken ct = default)
    {
        // Uses the "api" prefix rather than "api/v1", so the request goes to {base}/api/health.
        var health = await SendAsync<HealthResponse>(
            HttpMethod.Get, "health", jsonBody: null, authenticated: false, prefix: "api", ct);
        // A readable body from another server is reported with the same InvalidServer kind as an
        // unreadable one.
        if (health.Name != "open-track")
            throw new ApiException(ApiErrorKind.InvalidServer);
        return health;
    }

    public Task<MeResponse> MeAsync(CancellationToken ct = default)
        => SendAsync<MeResponse>(HttpMethod.Get, "me", null, true, prefix: "api/v1", ct);

    /// <summary>Exchanges the connect code for an extension key; the request carries no key.</summary>
    public Task<ExtensionTokenResponse> ExchangeConnectCodeAsync(
        string code, string? verifier, CancellationToken ct = default)
        => SendAsync<ExtensionTokenResponse>(
            HttpMethod.Post, "extension/token",
            JsonSerializer.Serialize(new { code, verifier }),
            authenticated: false, prefix: "api/v1", ct);

    /// <summary>Revokes only this client's key.</summary>
    public Task RevokeKeyAsync(CancellationToken ct = default)
        => SendAsync<Empty>(HttpMethod.Delete, "extension/token", null, true, prefix: "api/v1", ct);

    public Task<Bootstrap> BootstrapAsync(string workspace, CancellationToken ct = default)
        => SendAsync<Bootstrap>(HttpMethod.Get, $"workspaces/{workspace}/bootstrap", null, true, prefix: "api/v1", ct);

    /// <summary>Projects and tasks for the picker.</summary>
    public async Task<System.Collections.Generic.IReadOnlyList<PickerProject>> ProjectsAsync(
        string workspace, CancellationToken ct = default)
    {
        // This endpoint wraps its list in a Data envelope, which is unwrapped here.
        var res = await SendAsync<DataResponse<System.Collections.Generic.IReadOnlyList<PickerProject>>>(
            HttpMethod.Get, $"workspaces/{workspace}/projects", null, true, prefix: "api/v1", ct);
        return res.Data;
    }

    public async Task<TimeEntry?> RunningAsync(string workspace, CancellationToken ct = default)
    {
        var res = await SendAsync<RunningResponse>(
            HttpMethod.Get, $"workspaces/{workspace}/time-entries/running", null, true, prefix: "api/v1", ct);
        // Running is passed through as is, so the caller gets null when the response carries no
        // running entry.
        return res.Running;
    }

    public async Task<TimeEntry> StartTimerAsync(string workspace, EntryPatch fields, CancellationToken ct = default)
    {
        var res = await SendAsync<RunningResponse>(
            HttpMethod.Post, $"workspaces/{workspace}/timer/start", fields.ToJson(), true, prefix: "api/v1", ct);
        return res.Running;
    }

    /// <summary>
    /// Stop posts an empty JSON object as its body, while discard is a DELETE with no body.
    /// </summary>
    public Task StopTimerAsync(string workspace, CancellationToken ct = default)
        => SendAsync<Empty>(HttpMethod.Post, $"workspaces/{workspace}/timer/stop", "{}", true, prefix: "api/v1", ct);

    public Task DiscardTimerAsync(string workspace, CancellationToken ct = default)
        => SendAsync<Empty>(HttpMethod.Delete, $"workspaces/{workspace}/timer", null, true, prefix: "api/v1", ct);

    public Task UpdateEntryAsync(string workspace, string id, EntryPatch patch, CancellationToken ct = default)
        => SendAsync<Empty>(HttpMethod.Patch, $"workspaces/{workspace}/time-entries/{id}", patch.ToJson(), true, prefix: "api/v1", ct);

    public async Task<TimeEntry> ContinueEntryAsync(string workspace, string id, CancellationToken ct = default)
    {
        var res = await SendAsync<RunningResponse>(
            HttpMethod.Post, $"workspaces/{workspace}/time-entries/{id}/continue", "{}", true, prefix: "api/v1", ct);
        return res.Running;
    }

    /// <summary>
    /// Sends one request and decodes the envelope. Transport failures, HTTP statuses and a 200
    /// carrying a foreign body are different outcomes; collapsing them into one string would
    /// lose exactly the information a user needs.
    /// </summary>
    private async Task<T> SendAsync<T>(
        HttpMethod method, string path, string? jsonBody,
        bool authenticated = true, string prefix = "api/v1",
        CancellationToken ct = default)
    {
        // The trailing slash of AbsoluteUri is trimmed, so a base ending in "/" never yields a
        // double slash, and any path segments in the base are kept before the prefix.
        using var request = new HttpRequestMessage(method, $"{BaseUrl.AbsoluteUri.TrimEnd('/')}/{prefix}/{path}");
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        // The value embeds the OS description, so it is added without header-format validation.
        request.Headers.TryAddWithoutValidation("X-Client", ClientHeader);
        // Health and the connect-code exchange pass authenticated: false, so they never send the
        // key even when one is set.
        if (authenticated && ApiKey is not null)
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", ApiKey);
        if (jsonBody is not null)
            request.Content = new StringContent(jsonBody, Encoding.UTF8, "application/json");

        HttpResponseMessage response;
        string body;
        try
        {
            // The body is read before the status is checked, so an error envelope is still
            // available for failing responses.
            response = await _http.SendAsync(request, ct).ConfigureAwait(false);
            body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Cancelled on purpose by the caller — not a user-visible failure.
            throw;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.IO.IOException)
        {
            // This TaskCanceledException can only be the HttpClient timeout, because caller
            // cancellation was rethrown by the filter above.
            var message = ex is TaskCanceledException
                ? L.T("The server took too long to answer.")
                : ex.Message;
            throw new ApiException(ApiErrorKind.Network, serverMessage: message, inner: ex);
        }
        // Disposes the response on every exit path, including the throws below.
        using (response)
        {
            // 401 and 403 are checked before the general failure branch, so any error envelope
            // they carry is ignored.
            if (response.StatusCode is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden)
                throw new ApiException(ApiErrorKind.Unauthenticated, status: (int)response.StatusCode);

            if (!response.IsSuccessStatusCode)
            {
                // TryParse yields null for non-JSON bodies such as HTML error pages, so those fall
                // through to the Http kind.
                var error = TryParse<ApiErrorBody>(body)?.Error;
                if (error is not null)
                {
                    throw new ApiException(
                        ApiErrorKind.Server,
                        error.Code, error.Message, error.FieldErrors, (int)response.StatusCode);
                }
                throw new ApiException(ApiErrorKind.Http, status: (int)response.StatusCode);
            }

            // Calls typed Empty skip deserialization, so an empty or non-JSON success body still
            // counts as success. The default value returned is discarded by those Task-returning
            // callers.
            if (typeof(T) == typeof(Empty))
                return default!;

            // 200 with a foreign body: the server is there but this isn't Open Track.
            return TryParse<T>(body) ?? throw new ApiException(ApiErrorKind.InvalidServer);
        }
    }

    /// <summary>
    /// Returns default instead of throwing when the JSON is malformed or the type is unsupported. A
    /// literal "null" body also gives null, which SendAsync reports as InvalidServer.
    /// </summary>
    internal static T? TryParse<T>(string body)
    {
        try
        {
            return JsonSerializer.Deserialize<T>(body, Json.Options);
        }
        catch (JsonException)
        {
            return default;
        }
        catch (NotSupportedException)
        {
            return default;
        }
    }

    /// <summary>Marker for calls whose response body is ignored.</summary>
    private sealed record Empty;
}
