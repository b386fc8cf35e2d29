/*
 * Base for view models that raise PropertyChanged, with a setter helper that notifies only on a
 * real change.
 */
using System.Runtime.CompilerServices;

namespace Molds.Desktop.ViewModels;

public abstract class ObservableObject : System.ComponentModel.INotifyPropertyChanged
{
    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Returns false without notifying when the default equality comparer finds the value
    /// unchanged; callers use the result to skip follow-up work.
    /// </summary>
    protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (System.Collections.Generic.EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new(propertyName));
}
