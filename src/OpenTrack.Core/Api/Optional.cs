namespace OpenTrack.Api;

/// <summary>"Not specified" in a tri-state: was the key present at all?</summary>
public readonly record struct Optional<T>(bool IsSet, T Value) {
    /// <summary>
    /// Of(null) is set, so it means "clear"; default(Optional&lt;T&gt;) stays unset.
    /// </summary>
    public static Optional<T> Of(T value) => new(true, value);
}
