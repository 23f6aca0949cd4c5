using OpenTrack.Windows.ViewModels;

namespace OpenTrack.Windows.Views;

/// <summary>Preferences, the account, updates and the version.</summary>
public partial class SettingsWindow : ReusableWindow
{
    public SettingsWindow(SettingsViewModel model)
    {
        // Setting the model before InitializeComponent lets bindings built while the XAML loads
        // find it at once.
        DataContext = model;
        InitializeComponent();
    }
}
