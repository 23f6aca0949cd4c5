using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using OpenTrack.Windows.Platform;
using OpenTrack.Windows.ViewModels;
using Forms = System.Windows.Forms;

namespace OpenTrack.Windows.Views;

/// <summary>The flyout beside the tray icon: sign-in, the timer, the picker, totals and recent entries.</summary>
public partial class PanelWindow : ReusableWindow
{
    private const double Gap = 12;
    private readonly PanelViewModel _model;

    public PanelWindow(PanelViewModel model)
    {
        _model = model;
        DataContext = model;
        InitializeComponent();
        // The filter sits on the default view of ProjectRows, so the collection itself keeps every
        // row.
        CollectionViewSource.GetDefaultView(model.ProjectRows).Filter = MatchesFilter;
        // Stamped on every hide, including Escape and losing focus.
        IsVisibleChanged += (_, _) => { if (!IsVisible) HiddenAt = DateTime.UtcNow; };
    }

    /// <summary>When the panel last went out of sight (UTC): the click that hid it must not reopen it.</summary>
    public DateTime HiddenAt { get; private set; }

    /// <summary>Shows the panel next to <paramref name="anchor"/>, inside the work area of its screen, and activates it.</summary>
    public void ShowAt(ScreenPoint anchor)
    {
        // Shown and laid out first, so ActualWidth and ActualHeight hold real sizes before
        // placing.
        Show();
        UpdateLayout();
        // The anchor and the work area are in device pixels; dividing by the DPI scale gives WPF
        // units, e.g. 1500 px at 150% is 1000.
        var scale = VisualTreeHelper.GetDpi(this);
        var area = Forms.Screen.FromPoint(new System.Drawing.Point(anchor.X, anchor.Y)).WorkingArea;
        double x = anchor.X / scale.DpiScaleX, y = anchor.Y / scale.DpiScaleY;
        // When the window is wider than the work area, the minimum wins and the left edge stays on
        // screen.
        Left = Within(x - ActualWidth / 2, area.Left / scale.DpiScaleX + Gap, area.Right / scale.DpiScaleX - ActualWidth - Gap);
        // Above the anchor when the taskbar is below, else under it.
        Top = Within(y - ActualHeight - Gap, area.Top / scale.DpiScaleY + Gap, area.Bottom / scale.DpiScaleY - ActualHeight - Gap);
        Activate();
    }

    protected override void OnDeactivated(EventArgs e)
    {
        base.OnDeactivated(e);
        // Losing focus hides the panel, as a flyout does.
        Hide();
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.Key == Key.Escape) Hide();
    }

    private static double Within(double value, double min, double max) => Math.Max(min, Math.Min(value, max));

    /// <summary>
    /// The key box is cleared only after a successful sign-in.
    /// </summary>
    private void Connect_Click(object sender, RoutedEventArgs e) => _model.ConnectWithKey(KeyBox.Password, KeyBox.Clear);

    private void KeyBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) _model.ConnectWithKey(KeyBox.Password, KeyBox.Clear);
    }

    private void OpenMenu_Click(object sender, RoutedEventArgs e)
    {
        var button = (Button)sender;
        // A left click doesn't open a ContextMenu by itself, so the menu is placed under its
        // button and opened here.
        button.ContextMenu.PlacementTarget = button;
        button.ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
        button.ContextMenu.IsOpen = true;
    }

    private void Description_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e) => _model.IsEditingDescription = true;

    private void Description_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e) => _model.IsEditingDescription = false;

    private void Description_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        _model.SubmitDescription();
        // Handled, so Enter goes no further than the description box.
        e.Handled = true;
    }

    private void ProjectPopup_Opened(object? sender, EventArgs e)
    {
        ProjectFilter.Clear();
        // Clearing first means every open starts with the full list.
        if (_model.ManyProjects) ProjectFilter.Focus();
    }

    private void ProjectFilter_TextChanged(object sender, TextChangedEventArgs e) =>
        CollectionViewSource.GetDefaultView(_model.ProjectRows).Refresh();

    // While filtering, only projects whose name or client holds the text; headers go.
    private bool MatchesFilter(object item)
    {
        // Empty filter text shows every row, headers and "No project" included.
        var text = ProjectFilter?.Text.Trim() ?? "";
        return text.Length == 0 || item is PickerRow { Kind: PickerRowKind.Project } row &&
            (row.Name.Contains(text, StringComparison.CurrentCultureIgnoreCase) ||
             row.ClientName?.Contains(text, StringComparison.CurrentCultureIgnoreCase) == true);
    }

    private void ProjectList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Rebuilding the rows clears the selection too: only a row the user picked counts.
        if (e.AddedItems.Count == 0 || e.AddedItems[0] is not PickerRow { Kind: not PickerRowKind.Header } row) return;
        ProjectButton.IsChecked = false;
        _model.SelectProject(row.Id);
    }
}
