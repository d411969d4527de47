namespace MibeTo.Core.Model;

/// <summary>
/// Tipos de datos DB2 for i que MibeTo sabe generar.
/// </summary>
public enum Db2DataType
{
    Char,
    Varchar,
    Clob,
    Graphic,
    VarGraphic,
    DbClob,
    Binary,
    VarBinary,
    Blob,
    SmallInt,
    Integer,
    BigInt,
    Decimal,
    Numeric,
    DecFloat,
    Real,
    Double,
    Date,
    Time,
    Timestamp,
    RowId,
    Xml,
    Boolean,
    /// <summary>
    /// The members after this one are aliases with equal values, so a switch may use only one name
    /// per value and ToString may return either name.
    /// </summary>
    DataLink,

    /// <summary>Otro nombre de <see cref="DbClob"/>.</summary>
    Dbclob = DbClob,

    /// <summary>Otro nombre de <see cref="DecFloat"/>.</summary>
    Decfloat = DecFloat,

    /// <summary>Decimal empaquetado: el DECIMAL de Db2 for i.</summary>
    Packed = Decimal,

    /// <summary>Decimal con zona: el NUMERIC de Db2 for i.</summary>
    Zoned = Numeric,

    /// <summary>FLOAT es DOUBLE en Db2 for i.</summary>
    Float = Double
}
