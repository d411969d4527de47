namespace MibeTo.DdlGenerator;

/// <summary>
/// Clase de sentencia dentro de un script DDL/DML. Permite filtrar, mostrar o
/// descartar tipos completos de sentencia sin tener que parsear el SQL despues.
/// </summary>
public enum DdlStatementKind
{
    Comment,
    CreateSchema,
    DropConstraint,
    DropIndex,
    DropView,
    DropTable,
    CreateTable,
    /// <summary>
    /// Numbers the rules list below, and the ranges that can be worked out. Most of these values
    /// have an alias further down. Because an alias shares its numeric value, `ToString()` may
    /// print either name, so compare these values, not their names.
    /// </summary>
    AlterTable,
    Label,
    CommentOn,
    CreateIndex,
    CreateView,
    CreateRoutine,
    CreateTrigger,
    CreateSequence,
    AddForeignKey,
    ClCommand,
    InsertData,
    UpdateData,
    DeleteData,

    /// <summary>DROP de un objeto sin clase propia (trigger, secuencia, función, procedimiento).</summary>
    Drop,

    /// <summary>Sentencia que no es DDL de un objeto (COMMIT, …).</summary>
    Other,

    /// <summary>Otro nombre de <see cref="CreateRoutine"/>: el cuerpo de una rutina.</summary>
    Create = CreateRoutine,

    /// <summary>Otro nombre de <see cref="ClCommand"/>.</summary>
    ControlCommand = ClCommand,

    /// <summary>Otro nombre de <see cref="Other"/>: una sentencia SQL cualquiera a ejecutar.</summary>
    RunSql = Other
}

/// <summary>
/// Riesgo de ejecutar una sentencia.
/// </summary>
public enum DdlRisk
{
    /// <summary>Nunca destruye objetos existentes.</summary>
    Safe,

    /// <summary>
    /// Drops and rebuilds an existing object. It must stay numerically between Safe and DataLoss,
    /// because MaxRisk ranks by that order.
    /// </summary>
    Recreates,

    /// <summary>Perdida irreversible de datos.</summary>
    DataLoss,

    // Otros nombres con el mismo valor: MaxRisk compara por el orden numérico Safe < Recreates < DataLoss.
    None = Safe,
    NoDestructive = Safe,
    Moderate = Recreates,
    Warning = Recreates,
    High = DataLoss,
    Destructive = DataLoss
}
