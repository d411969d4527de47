using MibeTo.Impact.Model;

namespace MibeTo.Impact.Abstractions;

/// <summary>
/// Simula en el motor temporal SQL de IBM i las consecuencias de los cambios, para predecir los
/// formatos resultantes sin aplicar DDL real. Las implementaciones manejan su propia transacción
/// y la deshacen siempre al acabar, aplique lo que aplique.
/// </summary>
public interface IFormatSimulator
{
    /// <summary>¿Dispone la conexión del motor SQL y permite simular?</summary>
    Task<bool> CanSimulateAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Lanza los <paramref name="changes"/> sobre los SQL objects de los
    /// <paramref name="dependents"/> y devuelve los formatos resultantes (levelcheck de cada uno), sin
    /// modificar nada. Los changes no aplicables aparecen en <see cref="SimulationResult.Failed"/>.
    /// </summary>
    Task<SimulationResult> SimulateAsync(
        string library,
        string table,
        IReadOnlyList<DependentObject> dependents,
        IReadOnlyList<ImpactChange> changes,
        CancellationToken cancellationToken = default);
}

/// <summary>Resultado de <see cref="IFormatSimulator.SimulateAsync"/>.</summary>
public sealed record SimulationResult(
    IReadOnlyDictionary<string, string> LevelIds,
    IReadOnlyList<string> Applied,
    IReadOnlyList<string> Failed)
{
    /// <summary>Resultado vacío: no hubo qué simular.</summary>
    public static SimulationResult Empty { get; } = new(
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase),
        Array.Empty<string>(),
        Array.Empty<string>());

    /// <summary>¿Se simularon todos los cambios sin errores?</summary>
    public bool IsComplete => Failed.Count == 0;
}
