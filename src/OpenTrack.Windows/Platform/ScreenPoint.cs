using Forms = System.Windows.Forms;

namespace OpenTrack.Windows.Platform;

/// <summary>A point on the screen, in physical pixels.</summary>
public readonly record struct ScreenPoint(int X, int Y);

/// <summary>Where the panel opens when no click placed it.</summary>
public static class FlyoutPlacement
{
    /// <summary>The corner of the primary screen's work area beside the taskbar.</summary>
    public static ScreenPoint PrimaryCorner()
    {
        var screen = Forms.Screen.PrimaryScreen!;
        var (bounds, work) = (screen.Bounds, screen.WorkingArea);
        // The taskbar takes its room from one edge: the work area starts later on the left or top when it is there.
        return new ScreenPoint(work.Left > bounds.Left ? work.Left : work.Right, work.Top > bounds.Top ? work.Top : work.Bottom);
    }
}
