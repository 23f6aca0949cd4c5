/*
 * Shows the app in the notification area. Each glyph is drawn with WPF into a PNG, turned into a
 * GDI icon and swapped onto the NotifyIcon when the state changes or Refresh is called. Menu items
 * and left clicks only raise events, so the owner decides what they do, and Update pushes state,
 * tooltip and toggle text back in. The class owns the unmanaged handle of the current glyph.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using OpenTrack.Localization;
using OpenTrack.Windows.Platform;
using Forms = System.Windows.Forms;

namespace OpenTrack.Windows.Tray;

/// <summary>What the tray glyph shows.</summary>
public enum TrayState
{
    SignedOut,
    Idle,
    Tracking,
}

/// <summary>
/// The notification-area icon: a stopwatch glyph drawn for the taskbar's theme and DPI, the tooltip, and the
/// menu. A left click toggles the panel.
/// </summary>
public sealed class TrayIcon : IDisposable
{
    private readonly Forms.NotifyIcon _icon;
    private readonly Forms.ToolStripMenuItem _toggle;
    /// <summary>
    /// Starts as SignedOut, the enum's default, so the constructor draws the signed-out glyph and a
    /// first Update with SignedOut does not redraw.
    /// </summary>
    private TrayState _state;
    /// <summary>
    /// The glyph now on show. Its handle comes from GetHicon, which the Icon wrapper does not own,
    /// so it is freed with DestroyIcon.
    /// </summary>
    private System.Drawing.Icon? _glyph;

    public TrayIcon()
    {
        var menu = new Forms.ContextMenuStrip();
        menu.Items.Add(L.T("Open panel"), null, (_, _) => OpenPanel?.Invoke());
        _toggle = new Forms.ToolStripMenuItem(L.T("Start timer"), null, (_, _) => ToggleTimer?.Invoke());
        menu.Items.Add(_toggle);
        menu.Items.Add(L.T("Open in browser"), null, (_, _) => OpenBrowser?.Invoke());
        menu.Items.Add(L.T("Settings"), null, (_, _) => OpenSettings?.Invoke());
        menu.Items.Add(new Forms.ToolStripSeparator());
        menu.Items.Add(L.T("Quit"), null, (_, _) => Quit?.Invoke());

        _icon = new Forms.NotifyIcon { ContextMenuStrip = menu, Text = AppInfo.Name };
        // Only the left button raises Clicked; a right click is left to NotifyIcon's context menu.
        _icon.MouseClick += (_, e) => { if (e.Button == Forms.MouseButtons.Left) Clicked?.Invoke(); };
        _icon.BalloonTipClicked += (_, _) => BalloonClicked?.Invoke();
        Refresh();
        _icon.Visible = true;
    }

    public event Action? Clicked;
    public event Action? OpenPanel;
    public event Action? ToggleTimer;
    public event Action? OpenBrowser;
    public event Action? OpenSettings;
    public event Action? Quit;
    public event Action? BalloonClicked;

    /// <summary>The mouse position, where a click on the icon happened.</summary>
    public static ScreenPoint Cursor => new(Forms.Cursor.Position.X, Forms.Cursor.Position.Y);

    public void Update(TrayState state, string tooltip, bool isTracking, bool canToggle)
    {
        // Redraws only on a state change, so a theme or DPI change needs its own Refresh. A
        // 200-character tooltip is cut to its first 126 characters plus an ellipsis.
        if (state != _state)
        {
            _state = state;
            Refresh();
        }
        // NotifyIcon refuses a tooltip of more than 127 characters.
        _icon.Text = tooltip.Length > 127 ? tooltip[..126] + "…" : tooltip;
        _toggle.Text = isTracking ? L.T("Stop timer") : L.T("Start timer");
        _toggle.Enabled = canToggle;
    }

    public void ShowBalloon(string title, string text) => _icon.ShowBalloonTip(10_000, title, text, Forms.ToolTipIcon.Info);

    /// <summary>Redraws the glyph for the taskbar's current theme and the icon size of the current DPI.</summary>
    public void Refresh()
    {
        var color = Registration.TaskbarUsesLightTheme ? Color.FromRgb(0x1B, 0x1B, 0x1B) : Colors.White;
        using var png = new MemoryStream(Png(_state, color, Forms.SystemInformation.SmallIconSize.Width));
        using var bitmap = new System.Drawing.Bitmap(png);
        var old = _glyph;
        _glyph = System.Drawing.Icon.FromHandle(bitmap.GetHicon());
        _icon.Icon = _glyph;
        // The old handle is freed only after the new icon is assigned, so the NotifyIcon never
        // holds a destroyed handle.
        if (old is not null) DestroyIcon(old.Handle);
    }

    /// <summary>The glyph of <paramref name="state"/> as a square PNG: a dashed dial signed out, a dial with hands idle, a solid dial tracking.</summary>
    public static byte[] Png(TrayState state, Color color, int size)
    {
        var brush = new SolidColorBrush(color);
        // Every measure scales with size. At 16 pixels the stroke is 1.6, the center is (8, 8),
        // the radius is 6.4, the upright hand is 3.84 long and the sideways hand is 2.88.
        var pen = new Pen(brush, size / 10.0) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
        var center = new Point(size / 2.0, size / 2.0);
        var radius = size * 0.4;
        var dial = new EllipseGeometry(center, radius, radius);
        var hands = new PathGeometry();
        // The hands are widened into outlines so they can be filled and cut out of the solid dial.
        hands.AddGeometry(new LineGeometry(center, new Point(center.X, center.Y - radius * 0.6)).GetWidenedPathGeometry(pen));
        hands.AddGeometry(new LineGeometry(center, new Point(center.X + radius * 0.45, center.Y)).GetWidenedPathGeometry(pen));

        var visual = new DrawingVisual();
        using (var context = visual.RenderOpen())
        {
            switch (state)
            {
                case TrayState.SignedOut:
                    context.DrawGeometry(null, new Pen(brush, pen.Thickness) { DashStyle = DashStyles.Dash }, dial);
                    break;
                case TrayState.Idle:
                    context.DrawGeometry(null, pen, dial);
                    context.DrawGeometry(brush, null, hands);
                    break;
                default:
                    // The hands cut out of a solid dial.
                    var solid = new EllipseGeometry(center, radius + pen.Thickness / 2, radius + pen.Thickness / 2);
                    // The disc is half a stroke wider than the dial radius, so it reaches the
                    // stroked circle's outer edge: at 16 pixels, 6.4 + 0.8 = 7.2.
                    context.DrawGeometry(brush, null, Geometry.Combine(solid, hands, GeometryCombineMode.Exclude, null));
                    break;
            }
        }
        // At 96 DPI one drawing unit is one pixel, so size is the PNG's width in pixels.
        var bitmap = new RenderTargetBitmap(size, size, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var stream = new MemoryStream();
        encoder.Save(stream);
        return stream.ToArray();
    }

    public void Dispose()
    {
        _icon.Visible = false;
        _icon.Dispose();
        // Frees the last glyph handle, which the NotifyIcon does not own.
        if (_glyph is not null) DestroyIcon(_glyph.Handle);
    }

    [DllImport("user32.dll")]
    private static extern bool DestroyIcon(IntPtr handle);
}
