namespace MibeTo.Core.Model;

/// <summary>
/// Cómo se trata la longitud de un tipo de datos DB2.
/// </summary>
public enum Db2LengthKind
{
    /// <summary>No admite longitud (INT, BIGINT, SMALLINT, DATE, TIME, TIMESTAMP…).</summary>
    None,

    /// <summary>La longitud se conserva si se da; puede quedar vacía.</summary>
    Optional,

    /// <summary>La longitud es obligatoria (CHAR, VARCHAR, BINARY…).</summary>
    Required,

    /// <summary>La longitud se toma como precisión.</summary>
    Precision,

    /// <summary>Precisión con decimales (DECIMAL, NUMERIC).</summary>
    DigitPrecision,

    /// <summary>Otro nombre de <see cref="Required"/>: se escribe la longitud (y la escala) dada.</summary>
    Length = Required,

    /// <summary>Otro nombre de <see cref="Optional"/>: longitud de LOB, se escribe solo si difiere de la por omisión.</summary>
    Blob = Optional
}
