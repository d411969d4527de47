namespace MibeTo.DataEditor.Sql;

/// <summary>Resultado de construir el filtro.</summary>
/// <param name="Ok">Si la construcción fue correcta.</param>
/// <param name="Where">Expresión del WHERE <b>sin</b> la palabra WHERE. Nula o vacía si no hay condiciones.</param>
/// <param name="Parameters">Valores en el orden exacto de los marcadores <c>?</c>.</param>
/// <param name="Errors">Problemas de construcción.</param>
public sealed record FilterBuildResult(
    bool Ok,
    string? Where,
    IReadOnlyList<object?> Parameters,
    IReadOnlyList<string> Errors)
{
    /// <summary>Si la construcción fue correcta y hay al menos una condición aplicable.</summary>
    public bool HasCondition => Ok && !string.IsNullOrWhiteSpace(Where);

    /// <summary>Filtro vacío: sin condiciones y sin errores.</summary>
    public static FilterBuildResult None { get; } =
        new(true, null, Array.Empty<object?>(), Array.Empty<string>());
}
