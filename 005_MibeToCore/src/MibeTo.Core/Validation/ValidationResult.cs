namespace MibeTo.Core.Validation;

/// <summary>
/// Sección del diseñador visual a la que pertenece una advertencia de validación.
/// </summary>
public enum DesignerSection
{
    General,
    Columns,
    PrimaryKey,
    Unique,
    ForeignKeys,
    Checks,

    /// <summary>Índices.</summary>
    Indexes
}
