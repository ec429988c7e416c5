/*
 * SetProperty stores a value and raises PropertyChanged with the caller's name only when default
 * equality sees a change. It returns whether it changed, so callers can raise dependent properties
 * with RaiseMany.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace DraleRio.Core.UI;

public abstract class ViewModelBase : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected void Raise([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    protected void RaiseMany(params string[] names)
    {
        foreach (var n in names) PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
    }

    protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        Raise(name);
        return true;
    }
}
