namespace OpenTrack.Store;

/// <summary>Where the launch sequence stands.</summary>
public enum Phase {
    /// <summary>No stored key: show the key form and name the site to get one from.</summary>
    SignedOut,

    /// <summary>A key is stored but not yet validated: hold off rendering until we know it's good.</summary>
    Loading,

    /// <summary>Authenticated and ticking.</summary>
    Ready,
}
