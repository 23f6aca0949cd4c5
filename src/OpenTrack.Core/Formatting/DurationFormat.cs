namespace OpenTrack.Formatting;

/// <summary>How a long elapsed time reads.</summary>
public enum DurationFormat {
    /// <summary>1h 32m 30s.</summary>
    Full,

    /// <summary>1:32:30 — for the glanceable button, where width matters.</summary>
    Compact,

    /// <summary>1.54h — summed decimal hours, for timesheets and invoice lines.</summary>
    Decimal,
}
