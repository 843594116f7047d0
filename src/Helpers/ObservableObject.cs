/*
 * Base for bindable objects: SetProperty stores a value and raises PropertyChanged with the
 * calling property's name, only when the type's default equality says the value changed.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace CosmicBrowser.Helpers;

/// <summary>Base des objets observables par les liaisons de données.</summary>
public abstract class ObservableObject : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        // Returns false with no event when the value is equal, e.g. assigning 5 to a field holding
        // 5, so callers can skip dependent notifications.
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(propertyName ?? string.Empty);
        return true;
    }

    protected void OnPropertyChanged(string propertyName)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    protected void OnPropertyChanged(params string[] propertyNames)
    {
        foreach (var name in propertyNames) OnPropertyChanged(name);
    }
}
