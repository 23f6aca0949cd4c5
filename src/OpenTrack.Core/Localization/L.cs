using System.Globalization;
using System.Resources;

namespace OpenTrack.Localization;

/// <summary>
/// Runtime lookup into the OpenTrack.Localization.Strings resource in the Core assembly:
/// L.T("English text"). English keys fall back to themselves.
/// </summary>
public static class L
{
    private static readonly ResourceManager Resources =
        new("OpenTrack.Localization.Strings", typeof(L).Assembly);

    /// <summary>The culture to read from; when null falls back to the Windows UI culture.</summary>
    public static CultureInfo? Culture { get; set; }

    public static string T(string english)
    {
        try
        {
            var culture = Culture ?? CultureInfo.CurrentUICulture;
            // Keys are the English text, so English cultures skip the lookup.
            if (culture.TwoLetterISOLanguageName == "en")
                return english;
            var hit = Resources.GetString(english, culture);
            // A missing or empty entry shows the English key, never a blank.
            return string.IsNullOrEmpty(hit) ? english : hit;
        }
        catch (MissingManifestResourceException)
        {
            return english;
        }
    }

    /// <summary>
    /// Numbers and dates follow CurrentCulture here, while T reads CurrentUICulture when Culture is
    /// unset.
    /// </summary>
    public static string F(string english, params object[] args)
        => string.Format(Culture ?? CultureInfo.CurrentCulture, T(english), args);
}
