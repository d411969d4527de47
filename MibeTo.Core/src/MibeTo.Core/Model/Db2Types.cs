/*
 * Db2Types holds one metadata row for each Db2 data type it lists and returns that row by enum
 * value. The rows are written once as an array literal and turned into a dictionary keyed on each
 * row's Type when the class is first used, so each Get call is a single lookup. An enum value
 * without a row, such as an integer cast to Db2DataType, makes Get throw
 * ArgumentOutOfRangeException instead of returning nothing. To support another type, add a row to
 * the array; Get needs no change.
 */
namespace MibeTo.Core.Model;

/// <summary>
/// Registro de los tipos de datos de Db2 for i que MibeTo sabe generar: nombre SQL, sinónimos,
/// tratamiento de la longitud, límites y release mínimo. Límites según «Db2 for i SQL Reference»
/// (Data types y SQL limits).
/// </summary>
/// <remarks>
/// El tratamiento de la longitud sigue a <c>TableValidator</c>: <see cref="Db2LengthKind.Precision"/>
/// es la precisión de TIMESTAMP (0 a 12) y <see cref="Db2LengthKind.DigitPrecision"/> la de DECFLOAT
/// (16 o 34); DECIMAL y NUMERIC llevan longitud obligatoria (dígitos) y escala.
/// </remarks>
public static class Db2Types
{
    /// <summary>
    /// Each row follows the heading comment: SQL name, synonyms, length kind, the eight flags
    /// (scale, ccsid, alloc, char, graph, bin, lob, num), then maximum and default length. For
    /// example, the DECIMAL row has a required length plus scale and is marked numeric, with
    /// maximum 63 and default 5. VARCHAR differs from CHAR in the alloc flag, and it has a lower
    /// maximum (32740 against 32766) and a default of 50. Only the BOOLEAN row passes an extra
    /// trailing argument, Db2Release.V7R5. ToDictionary throws if two rows share a type, and
    /// because this runs in a static initializer, that error appears as a
    /// TypeInitializationException the first time Db2Types is used.
    /// </summary>
    private static readonly Dictionary<Db2DataType, Db2TypeInfo> Registro = new Db2TypeInfo[]
    {
        //  tipo                     SQL           sinónimos                                    longitud                      escala ccsid  alloc  char   graph  bin    lob    num    máx            defecto
        new(Db2DataType.Char,       "CHAR",       ["CHARACTER"],                               Db2LengthKind.Required,       false, true,  false, true,  false, false, false, false, 32766,         1),
        new(Db2DataType.Varchar,    "VARCHAR",    ["CHARACTER VARYING", "CHAR VARYING"],       Db2LengthKind.Required,       false, true,  true,  true,  false, false, false, false, 32740,         50),
        new(Db2DataType.Clob,       "CLOB",       ["CHARACTER LARGE OBJECT", "CHAR LARGE OBJECT"], Db2LengthKind.Optional,   false, true,  true,  true,  false, false, true,  false, 2147483647,    1048576),
        new(Db2DataType.Graphic,    "GRAPHIC",    [],                                          Db2LengthKind.Required,       false, true,  false, false, true,  false, false, false, 16383,         1),
        new(Db2DataType.VarGraphic, "VARGRAPHIC", ["GRAPHIC VARYING"],                         Db2LengthKind.Required,       false, true,  true,  false, true,  false, false, false, 16370,         50),
        new(Db2DataType.DbClob,     "DBCLOB",     [],                                          Db2LengthKind.Optional,       false, true,  true,  false, true,  false, true,  false, 1073741823,    1048576),
        new(Db2DataType.Binary,     "BINARY",     [],                                          Db2LengthKind.Required,       false, false, false, false, false, true,  false, false, 32766,         1),
        new(Db2DataType.VarBinary,  "VARBINARY",  ["BINARY VARYING"],                          Db2LengthKind.Required,       false, false, true,  false, false, true,  false, false, 32740,         50),
        new(Db2DataType.Blob,       "BLOB",       ["BINARY LARGE OBJECT"],                     Db2LengthKind.Optional,       false, false, true,  false, false, true,  true,  false, 2147483647,    1048576),
        new(Db2DataType.SmallInt,   "SMALLINT",   [],                                          Db2LengthKind.None,           false, false, false, false, false, false, false, true,  5,             5),
        new(Db2DataType.Integer,    "INTEGER",    ["INT"],                                     Db2LengthKind.None,           false, false, false, false, false, false, false, true,  10,            10),
        new(Db2DataType.BigInt,     "BIGINT",     [],                                          Db2LengthKind.None,           false, false, false, false, false, false, false, true,  19,            19),
        new(Db2DataType.Decimal,    "DECIMAL",    ["DEC"],                                     Db2LengthKind.Required,       true,  false, false, false, false, false, false, true,  63,            5),
        new(Db2DataType.Numeric,    "NUMERIC",    [],                                          Db2LengthKind.Required,       true,  false, false, false, false, false, false, true,  63,            5),
        new(Db2DataType.DecFloat,   "DECFLOAT",   [],                                          Db2LengthKind.DigitPrecision, false, false, false, false, false, false, false, true,  34,            34),
        new(Db2DataType.Real,       "REAL",       [],                                          Db2LengthKind.None,           false, false, false, false, false, false, false, true,  24,            24),
        new(Db2DataType.Double,     "DOUBLE",     ["DOUBLE PRECISION", "FLOAT"],               Db2LengthKind.None,           false, false, false, false, false, false, false, true,  53,            53),
        new(Db2DataType.Date,       "DATE",       [],                                          Db2LengthKind.None,           false, false, false, false, false, false, false, false, 0,             0),
        new(Db2DataType.Time,       "TIME",       [],                                          Db2LengthKind.None,           false, false, false, false, false, false, false, false, 0,             0),
        new(Db2DataType.Timestamp,  "TIMESTAMP",  [],                                          Db2LengthKind.Precision,      false, false, false, false, false, false, false, false, 12,            6),
        new(Db2DataType.RowId,      "ROWID",      [],                                          Db2LengthKind.None,           false, false, false, false, false, true,  false, false, 40,            40),
        new(Db2DataType.Xml,        "XML",        [],                                          Db2LengthKind.None,           false, true,  false, false, false, false, false, false, 0,             0),
        new(Db2DataType.Boolean,    "BOOLEAN",    [],                                          Db2LengthKind.None,           false, false, false, false, false, false, false, false, 0,             0, Db2Release.V7R5),
        new(Db2DataType.DataLink,   "DATALINK",   [],                                          Db2LengthKind.Optional,       false, true,  false, false, false, false, false, false, 32718,         200),
    }.ToDictionary(t => t.Type);

    /// <summary>Metadatos del tipo.</summary>
    public static Db2TypeInfo Get(Db2DataType type) =>
        Registro.TryGetValue(type, out var info)
            ? info
            : throw new ArgumentOutOfRangeException(nameof(type), type, "Tipo de datos DB2 desconocido.");
}
