using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace OpenTrack.Windows.Platform;

/// <summary>Base of the view models: property change notification for bindings.</summary>
public abstract class Observable : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Announces a change of <paramref name="name"/>; an empty name means every property.</summary>
    protected void Raise(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    /// <summary>Stores <paramref name="value"/> and announces it when it differs from the old one.</summary>
    protected bool Set<T>(ref T field, T value, [CallerMemberName] string name = "")
    {
        // Default equality: reference types without their own Equals compare by identity.
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        Raise(name);
        // Tells the caller whether anything changed.
        return true;
    }
}
