using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace MibeTo.Core.Model;

/// <summary>
/// Base de los modelos editables del diseñador: avisa de cada cambio de propiedad y, con él,
/// del de las propiedades calculadas que dependen de ella.
/// </summary>
public abstract class ObservableModel : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Asigna <paramref name="value"/> al campo si cambia y avisa de la propiedad y de sus
    /// <paramref name="dependents"/>. Devuelve false si el valor era el mismo.
    /// </summary>
    protected bool SetField<T>(
        ref T field,
        T value,
        string[]? dependents = null,
        [CallerMemberName] string? propertyName = null)
    {
        // Equal values raise no event at all.
        if (EqualityComparer<T>.Default.Equals(field, value))
            return false;

        // The field is assigned before raising the event, so handlers read the new value.
        field = value;
        OnPropertyChanged(propertyName);
        if (dependents is not null)
        {
            // Dependents are announced after the property itself, in array order.
            foreach (var dependent in dependents)
                OnPropertyChanged(dependent);
        }

        return true;
    }

    protected void OnPropertyChanged(string? propertyName) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
