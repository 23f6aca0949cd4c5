/*
 * Sets L.Culture to Spanish and then English, and checks that a string found in the table comes
 * back translated, including format arguments, while an unknown string comes back as its key.
 */
using System.Globalization;
using OpenTrack.Localization;

namespace OpenTrack.Tests;

public class LocalizationTests
{
    [Fact]
    public void SpanishComesFromTheStringTableAndEverythingElseFallsBackToTheKey()
    {
        try
        {
            L.Culture = new CultureInfo("es-AR");
            Assert.Equal("Sin registrar", L.T("Not tracking"));
            Assert.Equal("Registrando 0:05:00 en Studio", L.F("Tracking {0} in {1}", "0:05:00", "Studio"));
            Assert.Equal("Not in the table", L.T("Not in the table"));

            L.Culture = new CultureInfo("en-US");
            Assert.Equal("Not tracking", L.T("Not tracking"));
        }
        finally
        {
            // Resetting in finally means a failed assertion does not leave Spanish set for the
            // tests that run afterwards.
            L.Culture = null;
        }
    }
}
