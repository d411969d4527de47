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
    DataLink
}
