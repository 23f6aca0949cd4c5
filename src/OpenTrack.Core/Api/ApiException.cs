using System.Collections.Generic;
using System.Linq;
using OpenTrack.Localization;

namespace OpenTrack.Api;

/// <summary>
/// Why a call failed, in the categories the user can act on. <see cref="Describe"/> gives a
/// localised message the shell can show as is.
/// </summary>
public sealed class ApiException : System.Exception
{
    /// <summary>
    /// The base message is never null: it falls back to the kind's name when the server sent no
    /// message.
    /// </summary>
    public ApiException(
        ApiErrorKind kind,
        string? code = null,
        string? serverMessage = null,
        IReadOnlyDictionary<string, string[]>? fieldErrors = null,
        int status = 0,
        System.Exception? inner = null)
        : base(serverMessage ?? kind.ToString(), inner)
    {
        Kind = kind;
        Code = code;
        ServerMessage = serverMessage;
        // FieldErrors is never null, so Describe can test Count without a null check; no field
        // errors gives an empty map.
        FieldErrors = fieldErrors ?? new Dictionary<string, string[]>();
        Status = status;
    }

    public ApiErrorKind Kind { get; }
    public string? Code { get; }
    public string? ServerMessage { get; }
    public IReadOnlyDictionary<string, string[]> FieldErrors { get; }
    /// <summary>
    /// Status stays 0 unless the caller passes one.
    /// </summary>
    public int Status { get; }

    /// <summary>The failure as a human string; names of fields with errors are localised.</summary>
    public string Describe() => Kind switch
    {
        ApiErrorKind.Unauthenticated => L.T("Your session expired. Sign in again."),
        ApiErrorKind.Server when FieldErrors.Count > 0 =>
            L.F("{0}: {1}", ServerMessage!,
                string.Join(", ", FieldErrors.Keys.OrderBy(k => k,
                    System.StringComparer.Ordinal).Select(FieldLabel))),
        ApiErrorKind.Server => ServerMessage ?? "",
        ApiErrorKind.Http => L.F("The server answered with HTTP {0}.", Status),
        ApiErrorKind.Network => ServerMessage ?? L.T("Could not reach the server."),
        _ => L.T("That address is not an Open Track server."),
    };

    /// <summary>
    /// Keys not listed here are shown as the server sent them, unlocalised.
    /// </summary>
    private static string FieldLabel(string key) => key switch
    {
        "projectId" => L.T("project"),
        "taskId" => L.T("task"),
        "tagIds" => L.T("tags"),
        _ => key,
    };

    /// <summary>A client-side failure that maps to the server's own message style.</summary>
    public static ApiException WithMessage(string code, string message)
        => new(ApiErrorKind.Server, code, message);
}
