namespace MibeTo.Core.Infrastructure;

/// <summary>Fuente de la fecha actual; las pruebas la sustituyen para mover el reloj.</summary>
public interface IClock
{
    DateOnly Today { get; }
}

/// <summary>El reloj del sistema, en hora local.</summary>
public sealed class SystemClock : IClock
{
    /// <summary>
    /// Uses local time, so near midnight the date can differ from the UTC date.
    /// </summary>
    public DateOnly Today => DateOnly.FromDateTime(DateTime.Now);
}
