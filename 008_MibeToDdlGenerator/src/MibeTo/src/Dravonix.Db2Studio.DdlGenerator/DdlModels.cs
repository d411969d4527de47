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
    DeleteData
}

/// <summary>
/// Riesgo de ejecutar una sentencia.
/// </summary>
public enum DdlRisk
{
    /// <summary>Nunca destruye objetos existentes.</summary>
    Safe,

    Recreates,

    /// <summary>Perdida irreversible de datos.</summary>
    DataLoss
}
