namespace MibeTo.Core.Model;

/// <summary>
/// Representa una secuencia SQL de DB2 for i.
/// </summary>
public sealed class SequenceDefinition
{
    /// <summary>Biblioteca propietaria.</summary>
    public string Library { get; set; } = string.Empty;

    /// <summary>Nombre largo de la secuencia.</summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>Nombre específico de sistema, si se conoce.</summary>
    public string? SystemName { get; set; }

    /// <summary>Tipo de datos numérico de la secuencia.</summary>
    public Db2DataType DataType { get; set; } = Db2DataType.BigInt;

    /// <summary>Precisión decimal, si aplica.</summary>
    public int? Precision { get; set; }

    /// <summary>Valor inicial, si se conoce.</summary>
    public long? Start { get; set; }

    /// <summary>Incremento, si se conoce.</summary>
    public long? Increment { get; set; }

    /// <summary>Valor mínimo, si se conoce.</summary>
    public long? MinValue { get; set; }

    /// <summary>Valor máximo, si se conoce.</summary>
    public long? MaxValue { get; set; }

    /// <summary>Indica si reinicia al alcanzar el límite.</summary>
    public bool Cycle { get; set; }

    /// <summary>Valores cacheados, si se conocen.</summary>
    public int? Cache { get; set; }

    /// <summary>Indica si debe garantizar orden.</summary>
    public bool Order { get; set; }

    /// <summary>Texto completo CREATE SEQUENCE, si se conoce.</summary>
    public string? Text { get; set; }

    /// <summary>Crea una copia independiente de la definición.</summary>
    public SequenceDefinition Clone() => (SequenceDefinition)MemberwiseClone();
}
