namespace MibeTo.Core.Model;

/// <summary>
/// Representa un trigger de base de datos DB2 for i.
/// </summary>
public sealed class TriggerDefinition
{
    /// <summary>Biblioteca propietaria.</summary>
    public string Library { get; set; } = string.Empty;

    /// <summary>Nombre largo del trigger.</summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>Biblioteca de la tabla asociada.</summary>
    public string TableLibrary { get; set; } = string.Empty;

    /// <summary>Tabla asociada al trigger.</summary>
    public string TableName { get; set; } = string.Empty;

    /// <summary>Momento de ejecución.</summary>
    public string? ActionTiming { get; set; }

    /// <summary>Evento que dispara el trigger.</summary>
    public string? Event { get; set; }

    /// <summary>Granularidad FOR EACH.</summary>
    public string? Granularity { get; set; }

    /// <summary>Trigger habilitado.</summary>
    public bool IsEnabled { get; set; } = true;

    /// <summary>Texto completo CREATE TRIGGER, si se conoce.</summary>
    public string? Text { get; set; }

    /// <summary>Cuerpo SQL del trigger, si se conoce.</summary>
    public string? Body { get; set; }

    /// <summary>Crea una copia independiente de la definición.</summary>
    public TriggerDefinition Clone() => (TriggerDefinition)MemberwiseClone();
}
