namespace MibeTo.Catalog;

/// <summary>
/// Fase en la que va el análisis de impacto para la ficha en curso,
/// en orden de ejecución.
/// </summary>
public enum ImpactStage
{
    /// <summary>
    /// Implicit values run 0 to 6 in this order; reordering renumbers every stage.
    /// </summary>
    Format,
    Dependents,
    Simulating,
    References,
    Sources,
    Classifying,
    Done
}
