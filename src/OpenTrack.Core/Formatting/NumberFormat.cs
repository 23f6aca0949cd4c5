namespace OpenTrack.Formatting;

/// <summary>How decimal numbers are grouped and pointed.</summary>
public enum NumberFormat {
    /// <summary>English — 1,234.50.</summary>
    CommaDot,

    /// <summary>German/EU — 1.234,50.</summary>
    DotComma,

    /// <summary>French and others — 1 234,50.</summary>
    SpaceComma,
}
