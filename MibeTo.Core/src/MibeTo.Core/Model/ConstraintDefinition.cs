/*
 * Models table constraints as a small class hierarchy. The abstract base holds the logical name,
 * system name and enabled flag. Each subclass reports its kind and copies itself through
 * CloneConstraint. Key-based constraints hold KeyColumn records, which pair a column name with its
 * sort direction.
 */
namespace MibeTo.Core.Model;

/// <summary>Columna que participa en una clave y su dirección.</summary>
public sealed record KeyColumn(string ColumnName, KeyOrder Order = KeyOrder.Ascending)
{
    /// <summary>
    /// Appends DESC only for descending order; for example, KeyColumn("FECHA", KeyOrder.Descending)
    /// prints "FECHA DESC", while an ascending column prints just its name.
    /// </summary>
    public override string ToString() => Order == KeyOrder.Descending ? $"{ColumnName} DESC" : ColumnName;
}

/// <summary>Restricción de tabla.</summary>
public abstract class ConstraintDefinition
{
    public abstract ConstraintKind Kind { get; }

    /// <summary>Nombre lógico (máx. 128).</summary>
    public string? Name { get; set; }

    /// <summary>Nombre de sistema (máx. 10).</summary>
    public string? SystemName { get; set; }

    /// <summary>
    /// New constraints start enabled unless a caller clears the flag.
    /// </summary>
    public bool IsEnabled { get; set; } = true;

    /// <summary>
    /// Each override returns a new instance of its own subclass, so callers can cast the result
    /// back, as TableDefinition.Clone does for every constraint list.
    /// </summary>
    public abstract ConstraintDefinition CloneConstraint();
}

public sealed class PrimaryKeyDefinition : ConstraintDefinition
{
    public List<KeyColumn> Columns { get; set; } = new();

    public override ConstraintKind Kind => ConstraintKind.PrimaryKey;

    /// <summary>
    /// Columns.ToList() gives the copy its own list, so adding or removing key columns on the clone
    /// leaves the original unchanged.
    /// </summary>
    public override ConstraintDefinition CloneConstraint() => new PrimaryKeyDefinition
    {
        Name = Name,
        SystemName = SystemName,
        IsEnabled = IsEnabled,
        Columns = Columns.ToList()
    };
}

public sealed class UniqueConstraintDefinition : ConstraintDefinition
{
    public List<KeyColumn> Columns { get; set; } = new();

    public override ConstraintKind Kind => ConstraintKind.Unique;

    public override ConstraintDefinition CloneConstraint() => new UniqueConstraintDefinition
    {
        Name = Name,
        SystemName = SystemName,
        IsEnabled = IsEnabled,
        Columns = Columns.ToList()
    };
}

public sealed class ForeignKeyDefinition : ConstraintDefinition
{
    public List<KeyColumn> Columns { get; set; } = new();

    /// <summary>Biblioteca de la tabla referenciada (opcional, toma la actual si omitida).</summary>
    public string? ReferencedLibrary { get; set; }

    /// <summary>
    /// Starts as an empty string rather than null until a caller sets it.
    /// </summary>
    public string ReferencedTable { get; set; } = string.Empty;

    /// <summary>Columnas referenciadas en la parent key.</summary>
    public List<string> ReferencedColumns { get; set; } = new();

    public ReferentialAction OnDelete { get; set; }
    public ReferentialAction OnUpdate { get; set; }

    public override ConstraintKind Kind => ConstraintKind.ForeignKey;

    /// <summary>
    /// Both column lists are copied into new lists, and the referential actions are copied as enum
    /// values.
    /// </summary>
    public override ConstraintDefinition CloneConstraint() => new ForeignKeyDefinition
    {
        Name = Name,
        SystemName = SystemName,
        IsEnabled = IsEnabled,
        Columns = Columns.ToList(),
        ReferencedLibrary = ReferencedLibrary,
        ReferencedTable = ReferencedTable,
        ReferencedColumns = ReferencedColumns.ToList(),
        OnDelete = OnDelete,
        OnUpdate = OnUpdate
    };
}

public sealed class CheckConstraintDefinition : ConstraintDefinition
{
    /// <summary>Expresión SQL del check, p. ej. <c>CANTIDAD &gt;= 0</c>.</summary>
    public string Expression { get; set; } = string.Empty;

    public override ConstraintKind Kind => ConstraintKind.Check;

    /// <summary>
    /// Besides the shared base fields, only the expression text needs copying.
    /// </summary>
    public override ConstraintDefinition CloneConstraint() => new CheckConstraintDefinition
    {
        Name = Name,
        SystemName = SystemName,
        IsEnabled = IsEnabled,
        Expression = Expression
    };
}
