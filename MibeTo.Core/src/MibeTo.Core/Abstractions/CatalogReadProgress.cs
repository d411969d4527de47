namespace MibeTo.Core.Abstractions;

/// <summary>
/// Progreso de una lectura del catálogo. Las lecturas que hacen
/// consultas por objeto —definiciones, restricciones, privilegios— lo
/// emiten tras cada uno: en un equipo cargado cada lectura puede tardar
/// segundos, y sin esto el asistente parece colgado.
/// </summary>
/// <param name="Stage">Fase que se está leyendo ("Tablas", "Definición…").</param>
/// <param name="Current">Objeto por el que va.</param>
/// <param name="Total">0 cuando no se sabe la cantidad total.</param>
/// <param name="CurrentItem">Nombre del objeto en curso, si lo hay.</param>
public sealed record CatalogReadProgress(
    string Stage,
    int Current,
    int Total,
    string? CurrentItem = null)
{
    /// <summary>Progreso en tanto por ciento, o null si no se conoce el total.</summary>
    public double? Percentage => Total > 0 ? Math.Min(100, Current * 100.0 / Total) : null;
}
