namespace MibeTo.Compare.DataComparison;

/// <summary>
/// Por qué una comparación no se puede lanzar.
/// </summary>
public enum PlanProblem
{
    /// <summary>Ninguno de los archivos tiene llave y no se eligieron campos a mano.</summary>
    NoKey,

    /// <summary>Un campo elegido para la llave no existe en uno de los dos archivos.</summary>
    KeyFieldMissing,

    /// <summary>Un campo de la llave tiene distinto tipo en cada archivo: no se compara.</summary>
    KeyFieldIncompatible,

    /// <summary>No queda ningún campo por comparar: la llave cubrió todos.</summary>
    NothingToCompare,
}

/// <summary>Por qué un campo no entra en una comparación de datos.</summary>
public enum FieldExclusionReason
{
    /// <summary>Se quitó a mano.</summary>
    ChosenByUser,

    /// <summary>El archivo fuente lo tiene y el destino no.</summary>
    OnlyInSource,

    /// <summary>El archivo destino lo tiene y el fuente no.</summary>
    OnlyInTarget,

    /// <summary>Alfanumérico contra numérico, o de otra familia: no se pueden comparar.</summary>
    IncompatibleType,

    /// <summary>Ya está dentro de la llave de comparación.</summary>
    IsKeyField,
}

/// <summary>En qué fase va la comparación de datos.</summary>
public enum DataComparisonStage
{
    /// <summary>
    /// Members take the values 0 to 6 in this order. The aliases below reuse 0 and 6, so inserting
    /// a stage before Done shifts both Done and Completed.
    /// </summary>
    Validating,
    Counting,
    Totals,
    OnlyInSource,
    OnlyInTarget,
    Differences,
    Done,

    /// <summary>Otros nombres de <see cref="Validating"/> y <see cref="Done"/>, con los que los usa el motor de comparación.</summary>
    Validation = Validating,
    Completed = Done,
}

/// <summary>La familia de tipo en que cae un campo, para decidir si dos campos se pueden
///   comparar.</summary>
public enum FieldCategory
{
    Character,
    Numeric,
    DateTime,
    Binary,
    Other,
}

/// <summary>
/// Por qué un registro difiere.
/// </summary>
public enum DataDifferenceKind
{
    OnlyInSource,
    OnlyInTarget,
    /// <summary>
    /// Difference shares Different's value, so the two compare equal and ToString may return either
    /// name.
    /// </summary>
    Different,

    /// <summary>Otro nombre de <see cref="Different"/>, con el que lo usa el motor de comparación.</summary>
    Difference = Different,
}

/// <summary>Cómo se casan los registros de los dos archivos.</summary>
public enum KeyMode
{
    UniqueKey,
    ChosenFields,
    RelativeRecordNumber,
}

/// <summary>Por qué una sincronización de datos no se puede lanzar.</summary>
public enum SyncProblem
{
    /// <summary>
    /// The SQL builder also refuses to build a sync for a comparison by RRN, since the system
    /// assigns record numbers.
    /// </summary>
    RrnKey,
    NothingToInsert,
    NoCommonColumns,
    GeneratedKey,
    ReadOnlyConnection,
    RequiredColumnMissing,
}
