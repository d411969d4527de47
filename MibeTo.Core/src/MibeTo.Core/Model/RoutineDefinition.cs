namespace MibeTo.Core.Model;

/// <summary>
/// Representa una función o procedimiento DB2 for i.
/// </summary>
public sealed class RoutineDefinition
{
    /// <summary>Biblioteca propietaria.</summary>
    public string Library { get; set; } = string.Empty;

    /// <summary>Nombre largo de la rutina.</summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>Nombre específico de sistema, si se conoce.</summary>
    public string? SpecificName { get; set; }

    /// <summary>Tipo de rutina.</summary>
    public RoutineKind Kind { get; set; }

    /// <summary>Lenguaje de implementación.</summary>
    public string? Language { get; set; }

    /// <summary>Firma de parámetros informada por el catálogo, si se conoce.</summary>
    public string? ParameterSignature { get; set; }

    /// <summary>Texto completo de la rutina, normalmente sentencia CREATE.</summary>
    public string? Text { get; set; }

    /// <summary>Cuerpo SQL de la rutina, si se conoce.</summary>
    public string? Body { get; set; }

    /// <summary>Nombre externo de programa o método Java, si se conoce.</summary>
    public string? ExternalName { get; set; }

    /// <summary>Crea una copia independiente de la definición.</summary>
    public RoutineDefinition Clone() => (RoutineDefinition)MemberwiseClone();
}
