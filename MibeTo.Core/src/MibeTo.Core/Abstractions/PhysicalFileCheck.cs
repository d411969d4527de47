namespace MibeTo.Core.Abstractions;

/// <summary>
/// Resultado de comprobar un archivo físico fuente.
/// </summary>
public sealed record PhysicalFileCheck(PhysicalFileProblem? Problem, string? Message)
{
    /// <summary>Archivo físico fuente válido.</summary>
    public static PhysicalFileCheck Ok { get; } = new(null, null);

    /// <summary>Si el archivo no tiene ningún problema.</summary>
    public bool IsValid => Problem is null;
}
