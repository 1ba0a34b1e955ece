/*
 * Base class for objects that raise PropertyChanged, with the property name filled in from the
 * calling member.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace StreamBoost;

public abstract class ObservableObject : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        // An equal value leaves the field untouched, raises nothing and returns false, so callers
        // can skip dependent notifications.
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        return true;
    }

    protected void OnPropertyChanged([CallerMemberName] string? name = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
