namespace MibeTo.Core.Model;

/// <summary>
/// Descriptor ligero de un objeto DB2 — view, routine, trigger o sequence —
/// que el usuario ha seleccionado en el Catalog Explorer para abrirlo en el
/// Object Editor. Sustituye al patrón previo de pasar <c>TableDefinition</c>
/// con <c>Type != Table</c>, que vaciaba columas/constraints y forzaba
/// <c>TableLibrary = Library</c>.
/// </summary>
/// <param name="SystemName">
/// SPECIFIC_NAME del objeto en el catálogo SYSIBM. Necesario para que
/// <c>QSYS2.OBJECT_STATEMENTS</c> a veces devuelva la fuente real del objeto
/// (por ejemplo, los triggers SQL DB2-native que <c>SYSTRIGGERS.TRIGGER_TEXT</c>
/// no expone). <c>null</c> cuando la fuente del descriptor no informa esta
/// columna; en ese caso el explorador cae de nuevo a <see cref="Name"/>.
/// </param>
/// <param name="Text">
/// Comentario IBM i del objeto, cuando el catálogo lo expone. <c>null</c>
/// si el descriptor no se construyó a partir de un scan que conozca este
/// campo, o si el objeto no tiene comentario.
/// </param>
public sealed record Db2ObjectInfo(
    Db2ObjectType Type,
    string Library,
    string Name,
    string? SystemName = null,
    string? Text = null)
{
    /// <summary>Origen del catálogo del objeto.</summary>
    public TableOrigin Origin { get; init; }

    /// <summary>Número de filas estimado o exacto, si aplica.</summary>
    public long? RowCount { get; init; }

    /// <summary>Tamaño del objeto en bytes, si aplica.</summary>
    public long? SizeInBytes { get; init; }

    /// <summary>Fecha de creación.</summary>
    public DateTime? CreatedAt { get; init; }

    /// <summary>Fecha de última modificación.</summary>
    public DateTime? ModifiedAt { get; init; }

    /// <summary>Indica si la tabla está journaled.</summary>
    public bool? IsJournaled { get; init; }

    /// <summary>Nombre de la tabla base, si aplica.</summary>
    public string? BaseTableName { get; init; }

    /// <summary>
    /// Indica si <see cref="Type"/> puede abrirse en el visor de filas
    /// (F6) devolviendo datos. Solo dos tipos de objeto responden sí;
    /// el resto se renderiza como read-only desde el editor.
    /// </summary>
    public bool SupportsDataPreview => Type is Db2ObjectType.Table or Db2ObjectType.View;

    /// <summary>
    /// Nombre de sistema seguro para consultas, con fallback a
    /// <see cref="Name"/> cuando <see cref="SystemName"/> no está informado.
    /// </summary>
    public string EffectiveSystemName =>
        string.IsNullOrWhiteSpace(SystemName) ? Name : SystemName;

    /// <summary>Cadena <c>Library.Name</c> para mensajes y trazas.</summary>
    public string QualifiedName => $"{Library}.{Name}";
}
