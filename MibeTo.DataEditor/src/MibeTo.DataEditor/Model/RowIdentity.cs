using MibeTo.Core.Model;

namespace MibeTo.DataEditor.Model;

/// <summary>
///     Cómo se identifica al renglón dentro de la base de datos. El editor la necesita para
///     escribir un <c>UPDATE</c> o un <c>DELETE</c>; y también para reposicionarse: si cambias un
///     renglón y refrescas la vista, vuelve al mismo renglón que estabas editando.
/// </summary>
public sealed class RowIdentity
{
    /// <summary>El nombre de la columna de RRN.</summary>
    public const string RrnColumn = "ODBRRN";

    /// <summary>De dónde salió la identidad.</summary>
    public required RowIdentityKind Kind { get; init; }

    /// <summary>Las columnas que la forman. Vacío cuando se identifica por RRN.</summary>
    public IReadOnlyList<string> Columns { get; init; } = [];

    /// <summary>El nombre de la llave o la constraint de la que salió la identidad, cuando aplica.</summary>
    public string? SourceName { get; init; }

    /// <summary>Si se usa el número de registro relativo en vez de columnas.</summary>
    public bool UsesRrn => Kind == RowIdentityKind.RelativeRecordNumber;

    /// <summary>Texto corto para mostrarle al usuario qué está editando.</summary>
    public string Explanation
        => Kind switch
        {
            RowIdentityKind.PrimaryKey => Core.Localization.Textos.T("Ed.Id.LlavePrimaria",
                string.Join(", ", Columns)),
            RowIdentityKind.UniqueConstraint => Core.Localization.Textos.T("Ed.Id.Unica",
                string.Join(", ", Columns), SourceName ?? "?"),
            RowIdentityKind.DdsUniqueKey => Core.Localization.Textos.T("Ed.Id.LlaveDds",
                string.Join(", ", Columns)),
            _ => Core.Localization.Textos.T("Ed.Id.Rrn")
        };

    /// <summary>El texto corto para la barra de estado: las columnas separadas por comas o <c>RRN</c>.</summary>
    public string ShortText => UsesRrn ? "RRN" : string.Join(", ", Columns);

    /// <summary>
    ///     Escoge la mejor forma de identificar un renglón. Va de la llave primaria a la
    ///     constraint única y al índice único, y si no hay ninguna, al RRN.
    /// </summary>
    public static RowIdentity Choose(TableDefinition table)
    {
        // A null table throws before any candidate is looked at.
        ArgumentNullException.ThrowIfNull(table);

        // La llave primaria va primero.
        // Si una de sus columnas es nullable sirve de poco.
        var primaryKey = table.PrimaryKey;
        // The Count > 0 check keeps an empty key from being accepted, since Usable returns true
        // for no columns.
        if (primaryKey is not null && primaryKey.Columns is { Count: > 0 } && Usable(table, primaryKey.Columns))
            return new RowIdentity
            {
                Kind = RowIdentityKind.PrimaryKey,
                Columns = primaryKey.Columns.Select(c => c.ColumnName).ToList(),
                SourceName = primaryKey.Name
            };

        // Luego una constraint única: la semántica es la misma que la de una llave primaria.
        foreach (var unique in table.UniqueConstraints.Where(u => u.Columns.Count > 0))
            if (Usable(table, unique.Columns))
                return new RowIdentity
                {
                    Kind = RowIdentityKind.UniqueConstraint,
                    Columns = unique.Columns.Select(c => c.ColumnName).ToList(),
                    SourceName = unique.Name
                };

        // Un índice único al estilo DDS. Viene después porque *FILE puede tener llaves únicas
        // pero no significa "este renglón identificado por esta columna es único".
        var accessPath = table.KeyedAccessPath;
        // Only ExplicitUnique counts. Any other uniqueness value, or a null access path, falls
        // through to RRN.
        if (accessPath is { Uniqueness: IndexUniqueness.ExplicitUnique, Columns.Count: > 0 } &&
            Usable(table, accessPath.Columns))
            return new RowIdentity
            {
                Kind = RowIdentityKind.DdsUniqueKey,
                Columns = accessPath.Columns.Select(c => c.ColumnName).ToList(),
                SourceName = accessPath.Name
            };

        // Last resort. Columns stays empty and SourceName stays null, so UsesRrn is true and
        // ShortText gives "RRN".
        return new RowIdentity { Kind = RowIdentityKind.RelativeRecordNumber };
    }

    /// <summary>
    /// Every column must pass; a single failing column disqualifies the key.
    /// </summary>
    private static bool Usable(TableDefinition table, IEnumerable<KeyColumn> columns)
    {
        foreach (var key in columns)
        {
            var column = table.FindColumn(key.ColumnName);
            // A column the table does not define, or a nullable one, rules out the whole
            // candidate, because a WHERE col = value match never finds a row holding NULL. The
            // caller then moves on to the next candidate.
            if (column is null || column.IsNullable) return false;
            // Una llave con LOB o gráfico no se identifica por igualdad.
            if (!column.TypeInfo.CanBeKey) return false;
        }

        // An empty list also returns true here. That is why every caller checks Count > 0 first;
        // otherwise a key with no columns would pass.
        return true;
    }

    /// <summary>Texto para diagnóstico y para las pruebas.</summary>
    public override string ToString() => $"{Kind}: {ShortText}";
}

/// <summary>De dónde sale la identidad del renglón.</summary>
public enum RowIdentityKind
{
    /// <summary>El número de registro relativo de IBM i.</summary>
    RelativeRecordNumber,

    /// <summary>La llave primaria.</summary>
    PrimaryKey,

    /// <summary>Una constraint <c>UNIQUE</c>.</summary>
    UniqueConstraint,

    /// <summary>La llave única de un archivo físico DDS.</summary>
    DdsUniqueKey
}
