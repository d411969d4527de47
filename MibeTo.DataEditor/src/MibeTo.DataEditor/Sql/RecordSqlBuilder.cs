using System.Globalization;
using System.Text;
using MibeTo.Core.Localization;
using MibeTo.Core.Naming;
using MibeTo.DataEditor.Model;
using MibeTo.DataEditor.Validation;
using MibeTo.DdlGenerator;

namespace MibeTo.DataEditor.Sql;

/// <summary>
/// Sentencia dinámica ya preparada y mostrable antes de ejecutarse.
/// Los valores nunca se concatenan en el texto y se pasan como
/// marcadores posicionales <c>?</c>.
/// </summary>
public sealed record RecordStatement(
    string Sql,
    IReadOnlyList<object?> Parameters,
    PendingChangeKind Kind,
    string Description,
    DdlRisk Risk,
    IReadOnlyList<string> Warnings)
{
    /// <summary>Tipo de cambio equivalente, a efectos de planificación por lotes.</summary>
    public DdlStatementKind StatementKind => Kind switch
    {
        PendingChangeKind.Insert => DdlStatementKind.InsertData,
        PendingChangeKind.Update => DdlStatementKind.UpdateData,
        _ => DdlStatementKind.DeleteData,
    };

    /// <summary>Texto SQL de la sentencia.</summary>
    public override string ToString() => Sql;
}

/// <summary>
/// Construye SELECT paginado, COUNT con los mismos filtros, re-lectura de
/// una fila concreta y las sentencias INSERT/UPDATE/DELETE de fila.
/// </summary>
public sealed class RecordSqlBuilder
{
    /// <summary>Nombre del alias que se crea en QTEMP para acceder al member.</summary>
    public const string MemberAlias = "ODBEDMBR";

    private readonly RecordSource _source;

    /// <summary>
    /// <paramref name="source"/> es la fuente de registros: biblioteca, archivo,
    /// member, campos e identidad de fila.
    /// </summary>
    public RecordSqlBuilder(RecordSource source)
    {
        // The source is stored once. Every statement is built against the same fields and
        // identity.
        ArgumentNullException.ThrowIfNull(source);
        _source = source;
    }

    /// <summary>Fuente de registros que identifica la fila.</summary>
    public RecordSource Source => _source;

    /// <summary>Indica si el acceso necesita alias al member.</summary>
    public bool NeedsAlias => !string.IsNullOrWhiteSpace(_source.Member);

    /// <summary>Referencia a la tabla que consume la consulta.</summary>
    public string TableReference => NeedsAlias
        ? "QTEMP." + Db2Identifier.Quote(MemberAlias)
        : Db2Identifier.QualifyAndQuote(_source.Library, _source.File);

    /// <summary>
    /// Sentencia que monta el alias en QTEMP: Db2 for i no admite referencias
    /// parametrizadas a un member dentro de FROM.
    /// </summary>
    public string CreateAliasSql()
        => $"CREATE ALIAS QTEMP.{Db2Identifier.Quote(MemberAlias)} FOR {Db2Identifier.QualifyAndQuote(_source.Library, _source.File)} " +
           $"({Db2Identifier.Quote(_source.Member!)})";

    /// <summary>Elimina el alias de QTEMP.</summary>
    public string DropAliasSql()
        => "DROP ALIAS QTEMP." + Db2Identifier.Quote(MemberAlias);

    /// <summary>Nombre cualificado completo del origen.</summary>
    public string QualifiedName => string.IsNullOrWhiteSpace(_source.Member)
        ? _source.Library + "/" + _source.File
        : _source.Library + "/" + _source.File + "(" + _source.Member + ")";

    /// <summary>
    /// Select list con el RRN y una columna por campo. Los campos que no se
    /// leen en línea se sustituyen por su longitud para no transferirlos enteros.
    /// </summary>
    public string SelectList(string alias)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(alias);

        // The RRN always comes first under the name ODBRRN, so field values start at result column
        // 1. Order() also recognises ODBRRN.
        var parts = new List<string>(_source.Fields.Count + 1)
        {
            "RRN(" + alias + ") AS " + Db2Identifier.Quote("ODBRRN"),
        };

        foreach (var field in _source.Fields)
        {
            var column = alias + "." + Db2Identifier.Quote(field.Name);
            // LOB fields are replaced by their LENGTH under the same name, so the result keeps one
            // column per field.
            parts.Add(field.CanReadInline ? column : "LENGTH(" + column + ") AS " + Db2Identifier.Quote(field.Name));
        }

        return string.Join(", ", parts);
    }

    /// <summary>SELECT paginado; sin orden indicado se ordena por la identidad de la fila.</summary>
    public string PageSql(FilterBuildResult? filter, IReadOnlyList<SortColumn>? sort, long offset, int fetch)
    {
        var sb = new StringBuilder("SELECT ")
            .Append(SelectList("a"))
            .Append(" FROM ").Append(TableReference).Append(' ').Append("a");

        // A filter without a condition adds no WHERE at all.
        if (filter is { HasCondition: true })
        {
            sb.Append(" WHERE ").Append(filter.Where);
        }

        // ORDER BY is always present, because OFFSET paging needs a stable order.
        sb.Append(" ORDER BY ").Append(OrderBy(sort, "a"));
        // Invariant culture keeps group separators out of the numbers in the SQL text.
        sb.Append(" OFFSET ").Append(offset.ToString(CultureInfo.InvariantCulture))
          .Append(" ROWS FETCH FIRST ").Append(fetch.ToString(CultureInfo.InvariantCulture)).Append(" ROWS ONLY");
        sb.Append(" FOR READ ONLY WITH NC");

        return sb.ToString();
    }

    /// <summary>COUNT(*) con exactamente los mismos filtros que obtiene las filas.</summary>
    public string CountSql(FilterBuildResult? filter)
    {
        var sb = new StringBuilder("SELECT COUNT(*) AS ODBN FROM ")
            .Append(TableReference).Append(' ').Append("a");

        if (filter is { HasCondition: true })
        {
            sb.Append(" WHERE ").Append(filter.Where);
        }

        // The count uses the same table reference and WHERE text as PageSql, so the totals match
        // the pages.
        return sb.Append(" FOR READ ONLY WITH NC").ToString();
    }

    /// <summary>Re-lectura de una fila concreta por su identidad.</summary>
    public string RereadSql()
        => $"SELECT {SelectList("a")} FROM {TableReference} {"a"} " +
           $"WHERE {IdentityCondition("a")} FOR READ ONLY WITH NC";

    /// <summary>Sentencia de alta: solo columnas con valor y columnas insertables.</summary>
    public RecordStatement BuildInsert(EditableRow row)
    {
        ArgumentNullException.ThrowIfNull(row);

        var columns = new List<string>();
        var values = new List<object?>();

        // Index i is used for both the source fields and the row, so the row must be built over
        // the same field list in the same order.
        for (var i = 0; i < _source.Fields.Count; i++)
        {
            var field = _source.Fields[i];
            if (!field.CanInsert)
            {
                continue;
            }

            // Unassigned fields are left out, so Db2 applies their column default.
            if (!row.IsAssigned(i))
            {
                continue;
            }

            columns.Add(Db2Identifier.Quote(field.Name));
            values.Add(row.Current(i));
        }

        // A row with nothing to insert raises an error instead of producing an empty column list.
        if (columns.Count == 0)
        {
            throw new InvalidOperationException(Textos.T("Ed.Error.InsertSinColumnas"));
        }

        // There is one marker per column, in the same order as the values.
        var placeholders = string.Join(", ", Enumerable.Repeat("?", columns.Count));

        var sql = $"INSERT INTO {TableReference} ({string.Join(", ", columns)}) VALUES ({placeholders})";

        return new RecordStatement(
            sql,
            values,
            PendingChangeKind.Insert,
            Textos.T("Ed.Sent.Insertar", QualifiedName, columns.Count),
            DdlRisk.NoDestructive,
            []);
    }

    /// <summary>
    /// Sentencia de modificación: solo columnas modificables y con valor distinto.
    /// El WHERE combina la identidad con la comprobación optimista de la versión.
    /// </summary>
    public RecordStatement BuildUpdate(EditableRow row)
    {
        ArgumentNullException.ThrowIfNull(row);

        // RRN() needs a correlation name. Column identities use unqualified names, so no alias is
        // needed then.
        var alias = _source.Identity.UsesRrn ? "a" : null;
        var assignments = new List<string>();
        var values = new List<object?>();
        var changed = new List<string>();

        foreach (var index in row.ChangedIndexes)
        {
            var field = _source.Fields[index];
            // Changed LOB or server-assigned fields are skipped without a warning.
            if (!field.CanUpdate)
            {
                continue;
            }

            assignments.Add(Db2Identifier.Quote(field.Name) + " = ?");
            values.Add(row.Current(index));
            changed.Add(field.Name);
        }

        // This also throws when the only changes are in fields that cannot be updated.
        if (assignments.Count == 0)
        {
            throw new InvalidOperationException(Textos.T("Ed.Error.UpdateSinCambios"));
        }

        var sb = new StringBuilder("UPDATE ").Append(TableReference);
        if (alias is not null)
        {
            sb.Append(' ').Append(alias);
        }

        sb.Append(" SET ").Append(string.Join(", ", assignments));
        // The SET values are already in the list, and WhereForRow appends after them, so values
        // match the marker order: SET, identity, version check.
        sb.Append(" WHERE ").Append(WhereForRow(row, alias, values, out var warnings));

        return new RecordStatement(
            sb.ToString(),
            values,
            PendingChangeKind.Update,
            Textos.T("Ed.Sent.Cambiar", QualifiedName, string.Join(", ", changed)),
            DdlRisk.NoDestructive,
            warnings);
    }

    /// <summary>Sentencia de baja con la misma comprobación optimista que la modificación.</summary>
    public RecordStatement BuildDelete(EditableRow row)
    {
        ArgumentNullException.ThrowIfNull(row);

        // The alias rule is the same as in BuildUpdate.
        var alias = _source.Identity.UsesRrn ? "a" : null;
        var values = new List<object?>();

        var sb = new StringBuilder("DELETE FROM ").Append(TableReference);
        if (alias is not null)
        {
            sb.Append(' ').Append(alias);
        }

        sb.Append(" WHERE ").Append(WhereForRow(row, alias, values, out var warnings));

        return new RecordStatement(
            sb.ToString(),
            values,
            PendingChangeKind.Delete,
            Textos.T("Ed.Sent.Borrar", QualifiedName, DescribeRow(row)),
            DdlRisk.Destructive,
            warnings);
    }

    /// <summary>
    /// Condición que identifica la fila y, sobre ella, la comprobación optimista.
    /// Cada marcador añade su valor a la lista en el mismo orden.
    /// </summary>
    private string WhereForRow(EditableRow row, string? alias, List<object?> values, out IReadOnlyList<string> warnings)
    {
        // The identity markers come first, and their values are pushed first, to keep both in
        // step.
        var conditions = new List<string> { IdentityCondition(alias) };

        foreach (var value in row.IdentityValues(_source.Identity))
        {
            values.Add(value);
        }

        var list = new List<string>();

        // When a row-change timestamp exists, only that column is checked. Otherwise every
        // comparable field outside the identity is checked.
        var rowVersion = _source.Fields.FirstOrDefault(f => f.IsRowVersion);
        var comparables = rowVersion is not null
            ? new List<EditableField> { rowVersion }
            : _source.Fields.Where(f => f.IsComparable && !IsIdentity(f.Name)).ToList();

        // These are the fields the check cannot cover. They are only reported when there is no row
        // version.
        var descartados = _source.Fields
            .Where(f => !f.IsComparable && !IsIdentity(f.Name))
            .Select(f => f.Name)
            .ToList();

        if (rowVersion is null && descartados.Count > 0)
        {
            list.Add(Textos.T("Ed.Aviso.NoComparables", string.Join(", ", descartados)));
        }

        foreach (var field in comparables)
        {
            // Fields missing from the row are left out of the check, and no warning is given for
            // them.
            var index = row.IndexOf(field.Name);
            if (index < 0)
            {
                continue;
            }

            var column = Column(field.Name, alias);
            var original = row.Original(index);

            // A null original needs IS NULL, because "= ?" with a null parameter matches no row.
            if (original is null)
            {
                conditions.Add(column + " IS NULL");
                continue;
            }

            // Se compara contra el valor recibido, no contra el actual: si otro
            // proceso lo hubiera cambiado, la sentencia no afectará a ninguna fila.
            conditions.Add(column + " = ?");
            values.Add(original);
        }

        warnings = list;
        return string.Join(" AND ", conditions);
    }

    /// <summary>
    /// When no alias is given, RRN() falls back to "a". This must match the correlation name the
    /// caller put after the table.
    /// </summary>
    private string IdentityCondition(string? alias) => _source.Identity.UsesRrn
        ? "RRN(" + (alias ?? "a") + ") = ?"
        : string.Join(" AND ", _source.Identity.Columns.Select(c => Column(c, alias) + " = ?"));

    /// <summary>
    /// Matching ignores case, the same way EditableRow.IndexOf does.
    /// </summary>
    private bool IsIdentity(string name)
        => _source.Identity.Columns.Any(c => string.Equals(c, name, StringComparison.OrdinalIgnoreCase));

    private string DescribeRow(EditableRow row)
    {
        if (!_source.Identity.UsesRrn)
        {
            return string.Join(", ", _source.Identity.Columns.Select(c =>
            {
                var index = row.IndexOf(c);
                // Key values are described with their original values, the same ones the WHERE
                // compares against.
                return index >= 0 ? c + "=" + FieldValueFormatter.ToDisplayText(_source.Fields[index], row.Original(index)) : c;
            }));
        }

        // A row without an RRN is described as "RRN ?".
        return "RRN " + (row.Rrn?.ToString(CultureInfo.InvariantCulture) ?? "?");
    }

    private static string Column(string name, string? alias)
        => alias is null ? Db2Identifier.Quote(name) : alias + "." + Db2Identifier.Quote(name);

    private string OrderBy(IReadOnlyList<SortColumn>? sort, string alias)
    {
        // A sort list given by the caller replaces the identity order completely.
        if (sort is { Count: > 0 })
        {
            return string.Join(", ", sort.Select(s => Order(s, alias)));
        }

        // Orden identidad obligatorio: paginar sin criterio devuelve duplicados y huecos.
        return _source.Identity.UsesRrn
            ? "RRN(" + alias + ")"
            : string.Join(", ", _source.Identity.Columns.Select(c => alias + "." + Db2Identifier.Quote(c)));
    }

    private static string Order(SortColumn sort, string alias)
    {
        // ODBRRN is the alias SelectList gives the RRN. Sorting by it is done on RRN() itself.
        var column = string.Equals(sort.Field, "ODBRRN", StringComparison.OrdinalIgnoreCase)
            ? "RRN(" + alias + ")"
            : alias + "." + Db2Identifier.Quote(sort.Field);

        return sort.Descending ? column + " DESC" : column;
    }
}
