using System.ComponentModel;
using System.Windows;
using OpenTrack.Windows.ViewModels;

namespace OpenTrack.Windows.Views;

/// <summary>Preferences, the account, updates and the version.</summary>
public partial class SettingsWindow : Window
{
    public SettingsWindow(SettingsViewModel model)
    {
        DataContext = model;
        InitializeComponent();
    }

    public void ApplyTheme() => WindowFrame.ApplyTheme(this);

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        ApplyTheme();
    }

    // App shows this same window again, so closing only hides it; when the app shuts down, WPF ignores the cancel.
    protected override void OnClosing(CancelEventArgs e)
    {
        e.Cancel = true;
        Hide();
        base.OnClosing(e);
    }
}
