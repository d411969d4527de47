namespace MibeTo.DataEditor.Validation;

/// <summary>
/// Resultado de convertir el texto del editor en el valor que se mandará como parámetro.
/// </summary>
public sealed record FieldParseResult(bool Ok, object? Value = null, string? Error = null, string? Warning = null)
{
    /// <summary>
    /// A valid result may carry a null value and an optional warning. An invalid one never carries
    /// a value.
    /// </summary>
    public static FieldParseResult Valid(object? value, string? warning = null) => new(true, value, null, warning);

    public static FieldParseResult Invalid(string error) => new(false, null, error);
}
