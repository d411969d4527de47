using System.Globalization;
using System.Text;
using MibeTo.Core.Model;

namespace MibeTo.Compare.DataComparison;

/// <summary>
/// Construye el SQL de una comparación de datos.
///
/// La comparación se resuelve en el servidor: una consulta une los dos ficheros
/// por la llave (o por RRN) y deja en tablas de QTEMP solo los slots que difieren
/// y los que están en solo una parte. Luego el cliente lee esas tablas paginando.
///
/// Los valores van literales en el SQL, sin variables de host.
/// </summary>
public sealed class DataComparisonSqlBuilder
{
    /// <summary>Alias de la origen y de la destino respectivamente.</summary>
    public const string SourceAlias = "ODBDS";
    /// <summary><inheritdoc cref="SourceAlias"/></summary>
    public const string TargetAlias = "ODBDT";

    /// <summary>
    /// Tablas de QTEMP con las diferencias y con los slots que están en solo una parte.
    /// </summary>
    public const string DifferencesTable = "ODBDDIF";
    /// <summary><inheritdoc cref="DifferencesTable"/></summary>
    public const string OnlySourceTable = "ODBDSRC";
    /// <summary><inheritdoc cref="DifferencesTable"/></summary>
    public const string OnlyTargetTable = "ODBDTGT";

    /// <summary>
    /// Ancho de los campos de valor en las tablas temporales.
    /// </summary>
    private const int ValueWidth = 1024;

    /// <summary>
    /// Cuántos campos de valor llevan la tabla de los que están en solo una parte
    /// y su detalle.
    /// </summary>
    private const int ContextFields = 5;

    private readonly DataComparisonPlan _plan;
    private readonly ServerCapabilities _capabilities;

    /// <summary/>
    public DataComparisonSqlBuilder(DataComparisonPlan plan, ServerCapabilities? capabilities = null)
    {
        ArgumentNullException.ThrowIfNull(plan);
        _plan = plan;
        // A null capabilities argument falls back to ServerCapabilities.Minimal. UsesHash and
        // Distinct read these flags for every query built.
        _capabilities = capabilities ?? ServerCapabilities.Minimal;
    }

    /// <summary>Tablas del QTEMP que crea la comparación, para limpiarlas entre corridas.</summary>
    public static IReadOnlyList<string> QtempObjects =>
        [DifferencesTable, OnlySourceTable, OnlyTargetTable, SourceAlias, TargetAlias];

    /// <summary>
    /// ¿Hacen falta los alias en QTEMP? Solo cuando se compara un miembro
    /// concreto; si no, se lee el fichero directamente.
    /// </summary>
    public bool NeedsAliases => _plan.Request.HasExplicitMember;

    /// <summary>
    /// ¿Se comparan huellas en vez de campos uno a uno? Depende de que se pida
    /// y de que el sistema lo admita.
    /// </summary>
    public bool UsesHash => _plan.Request.UseHashFastCompare && _capabilities.SupportsHashSha256;

    /// <summary>
    /// Columnas por las que se casan los slots: los campos de la llave o
    /// <c>ODBRRN</c> cuando se compara por RRN.
    /// </summary>
    public IReadOnlyList<string> KeyColumns => _plan.UseRrn ? ["ODBRRN"] : [.. _plan.KeyFields.ToList()];

    /// <summary>
    /// La sentencia que crea el alias de la origen.
    /// </summary>
    public string CreateSourceAliasSql() => CreateAliasSql(SourceAlias, _plan.Request.SourceLibrary, _plan.Request.FileName);

    /// <summary>La sentencia que crea el alias de la destino.</summary>
    public string CreateTargetAliasSql() => CreateAliasSql(TargetAlias, _plan.Request.TargetLibrary, _plan.Request.EffectiveTargetFileName);

    /// <summary>
    /// The member clause is always added. The aliases are read only when NeedsAliases holds, that
    /// is, when an explicit member was requested.
    /// </summary>
    private string CreateAliasSql(string alias, string library, string file) =>
        $"CREATE ALIAS QTEMP.{Quote(alias)} FOR {Quote(library)}.{Quote(file)} " +
        $"({Quote(_plan.Request.Member)})";

    /// <summary>
    /// Con el alias cuando hay miembro, para leer ese miembro y no el de por defecto.
    /// </summary>
    public string SourceTable => NeedsAliases ? "QTEMP." + Quote(SourceAlias) : Quote(_plan.Request.SourceLibrary) + "." + Quote(_plan.Request.FileName);

    /// <summary><inheritdoc cref="SourceTable"/></summary>
    public string TargetTable => NeedsAliases ? "QTEMP." + Quote(TargetAlias) : Quote(_plan.Request.TargetLibrary) + "." + Quote(_plan.Request.EffectiveTargetFileName);

    /// <summary>
    /// ¿Cuántos slots hay en una parte, con el filtro aplicado?
    /// </summary>
    public string CountSql(bool source) =>
        $"SELECT COUNT(*) AS N FROM {(source ? SourceTable : TargetTable)} a{WhereFilter("a")}{ReadOnlySuffix}";

    /// <summary>
    /// Comprueba el filtro leyendo como mucho una fila de la origen. Sin filtro,
    /// no hay nada que comprobar y devuelve null.
    /// </summary>
    public string? ValidateFilterSql() =>
        string.IsNullOrWhiteSpace(_plan.Request.WhereFilter)
            ? null
            : $"SELECT 1 FROM {SourceTable} a{WhereFilter("a")} " +
              $"FETCH FIRST 1 ROW ONLY{ReadOnlySuffix}";

    /// <summary>
    /// Crea la tabla de diferencias en QTEMP y la carga con todos los slots que
    /// difieren en algún campo.
    /// </summary>
    public string CreateDifferencesTable(KeyRange? range = null)
    {
        // CREATE TABLE ... AS (...) WITH DATA fails if the table already exists, so the
        // QtempObjects must be dropped between runs. Later key ranges go through
        // InsertDifferences, which reuses the same SELECT.
        var sql = new StringBuilder();
        sql.Append("CREATE TABLE QTEMP.").Append(Quote(DifferencesTable)).Append(" AS (")
           .Append(DifferencesSelect(range)).Append(") WITH DATA");
        return sql.ToString();
    }

    /// <summary>
    /// Añade a la tabla de diferencias lo de un tramo de llaves. Va detrás de
    /// <see cref="CreateDifferencesTable"/>.
    /// </summary>
    public string InsertDifferences(KeyRange range)
    {
        ArgumentNullException.ThrowIfNull(range);
        // This is the same SELECT as the create, so the inserted columns match the table's column
        // order exactly.
        return $"INSERT INTO QTEMP.{Quote(DifferencesTable)} {DifferencesSelect(range)}";
    }

    private string DifferencesSelect(KeyRange? range)
    {
        var sql = new StringBuilder();
        sql.Append("SELECT ");
        // Key columns are named after KeyColumns (ODBRRN in RRN mode). The detail and sync queries
        // refer to them by those names.
        sql.Append(string.Join(", ", KeyColumns.Select((c, i) => KeyExpr("a", i) + " AS " + Quote(c))));

        for (int i = 0; i < _plan.ComparedFields.Count; i++)
        {
            ComparedField campo = _plan.ComparedFields[i];
            // Field columns are numbered from 1 in ComparedFields order, so the third field gives
            // D3, S3 and T3. FieldCountsSql and DifferencesDetailSql rebuild the same numbering
            // from the same list.
            int n = i + 1;
            // uno o cero según difiera el campo, y los dos valores para mostrarlos
            sql.Append(", CASE WHEN ").Append(Distinct(campo)).Append(" THEN 1 ELSE 0 END AS D")
               .Append(n.ToString(CultureInfo.InvariantCulture));
            // Display casts every value to VARCHAR(1024), so all S and T columns share one type
            // and the UNION ALL in the detail query can combine them.
            sql.Append(", ").Append(Display("a", campo)).Append(" AS S").Append(n.ToString(CultureInfo.InvariantCulture));
            sql.Append(", ").Append(Display("b", campo)).Append(" AS T").Append(n.ToString(CultureInfo.InvariantCulture));
        }

        // The inner join keeps only slots present on both sides. Slots missing from one side are
        // gathered by OnlyInSelect.
        sql.Append(" FROM ").Append(SourceTable).Append(" a")
           .Append(" INNER JOIN ").Append(TargetTable).Append(" b ON ").Append(JoinOn());
        // AnyDistinct opens the WHERE, so both filters and the range follow with AND.
        sql.Append(" WHERE ").Append(AnyDistinct());
        AppendFilter(sql, "a", true);
        AppendFilter(sql, "b", true);    // el mismo filtro en las dos
        AppendRange(sql, range);
        sql.Append(ReadOnlySuffix);
        return sql.ToString();
    }

    /// <summary>
    /// Crea la tabla con los slots que están en solo una parte. <c>inSource=true</c>, los que están en origen y faltan en destino.
    /// </summary>
    public string CreateOnlyInTable(bool inSource, KeyRange? range = null)
    {
        string table = inSource ? OnlySourceTable : OnlyTargetTable;
        // The column layout is the same as the matching InsertOnlyIn: the keys, then at most
        // S1..S5.
        return $"CREATE TABLE QTEMP.{Quote(table)} AS ({OnlyInSelect(inSource, range)}) WITH DATA";
    }

    /// <inheritdoc cref="CreateOnlyInTable"/>
    public string InsertOnlyIn(bool inSource, KeyRange range)
    {
        ArgumentNullException.ThrowIfNull(range);
        string table = inSource ? OnlySourceTable : OnlyTargetTable;
        return $"INSERT INTO QTEMP.{Quote(table)} {OnlyInSelect(inSource, range)}";
    }

    private string OnlyInSelect(bool inSource, KeyRange? range)
    {
        // "a" es la parte de la que sobran slots: siempre el FROM del join.
        string from = inSource ? SourceTable : TargetTable;
        string other = inSource ? TargetTable : SourceTable;

        var sql = new StringBuilder();
        sql.Append("SELECT ");
        sql.Append(string.Join(", ", KeyColumns.Select((c, i) => KeyExpr("a", i) + " AS " + Quote(c))));

        // Solo los primeros campos, como contexto.
        List<ComparedField> contexto = _plan.ComparedFields.Take(ContextFields).ToList();
        // This takes at most ContextFields (5) values, and fewer when fewer fields are compared.
        // OnlyInDetailSql and ContextFieldNames take the same first five, so S1..S5 line up with
        // the names.
        for (int i = 0; i < contexto.Count; i++)
            sql.Append(", ").Append(Display("a", contexto[i])).Append(" AS S").Append((i + 1).ToString(CultureInfo.InvariantCulture));

        // LEFT EXCEPTION JOIN returns only the rows of a that have no match in b, which are the
        // slots missing from the other side.
        sql.Append(" FROM ").Append(from).Append(" a")
           .Append(" LEFT EXCEPTION JOIN ").Append(other).Append(" b ON ").Append(JoinOn());
        // In an exception join, b's columns are null in every returned row, so a filter on b in
        // the WHERE would drop them all. In the ON, it limits which b rows count as a match.
        AppendFilter(sql, "b", true, true); // el filtro de la otra parte va en el ON
        // This query has no WHERE yet, so the source-side filter opens it.
        AppendFilter(sql, "a", false);
        // The range continues with AND only when the filter has just opened the WHERE. Without a
        // filter, the range opens the WHERE itself.
        AppendRange(sql, range, !string.IsNullOrWhiteSpace(_plan.Request.WhereFilter));
        sql.Append(ReadOnlySuffix);
        return sql.ToString();
    }

    /// <summary>Cuántos slots hay en una tabla de QTEMP.</summary>
    public static string CountQtempSql(string table)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(table);
        return $"SELECT COUNT(*) AS N FROM QTEMP.{Quote(table)}";
    }

    /// <summary>
    /// Cuántos slots difieren en cada campo, en una sola pasada sobre la tabla de
    /// diferencias: <c>SUM(D{n})</c> por campo.
    /// </summary>
    public string FieldCountsSql()
    {
        // With no fields the SUM list would be empty. This query instead returns one column and no
        // rows: SYSDUMMY1 has a single row and 1 = 0 rejects it.
        if (_plan.ComparedFields.Count == 0)
            return "SELECT 0 AS N FROM SYSIBM.SYSDUMMY1 WHERE 1 = 0";

        IEnumerable<string> cuentas = _plan.ComparedFields
            .Select((_, i) => "SUM(D" + (i + 1).ToString(CultureInfo.InvariantCulture) + ") AS C" + (i + 1).ToString(CultureInfo.InvariantCulture));
        return $"SELECT {string.Join(", ", cuentas)} FROM QTEMP.{Quote(DifferencesTable)}";
    }

    /// <summary>
    /// El detalle de las diferencias, ordenado por la llave y el campo.
    ///
    /// Una fila por slot y campo que difiere, con el nombre del campo y los valores
    /// de origen y destino; se pagina con <paramref name="offset"/> y <paramref name="fetch"/>.
    /// </summary>
    public string DifferencesDetailSql(long offset, int fetch)
    {
        string keys = string.Join(", ", KeyColumns.Select(Quote));
        var partes = new List<string>();
        // Each branch keeps only the slots with D{n} = 1, giving one row per slot and differing
        // field. A slot that differs in 3 fields yields 3 rows.
        for (int i = 0; i < _plan.ComparedFields.Count; i++)
        {
            string n = (i + 1).ToString(CultureInfo.InvariantCulture);
            partes.Add($"SELECT {keys}, {Literal(_plan.ComparedFields[i].Name)} AS ODBFLD, " +
                       $"S{n} AS ODBSRC, T{n} AS ODBTGT " +
                       $"FROM QTEMP.{Quote(DifferencesTable)} WHERE D{n} = 1");
        }

        // Within a slot, rows sort by field name rather than by field position.
        return $"SELECT * FROM ({string.Join(" UNION ALL ", partes)}) x " +
               $"ORDER BY {keys}, ODBFLD " +
               $"OFFSET {offset.ToString(CultureInfo.InvariantCulture)} ROWS " +
               $"FETCH FIRST {fetch.ToString(CultureInfo.InvariantCulture)} ROWS ONLY{ReadOnlySuffix}";
    }

    /// <summary>
    /// Los slots que faltan en una parte, con los primeros campos de contexto,
    /// ordenados por la llave y paginados con <paramref name="offset"/> y <paramref name="fetch"/>.
    /// </summary>
    public string OnlyInDetailSql(bool inSource, long offset, int fetch)
    {
        string table = inSource ? OnlySourceTable : OnlyTargetTable;
        string keys = string.Join(", ", KeyColumns.Select(Quote));
        List<ComparedField> contexto = _plan.ComparedFields.Take(ContextFields).ToList();
        // Without compared fields, only the key columns are listed.
        string valores = contexto.Count == 0
            ? string.Empty
            : ", " + string.Join(", ", contexto.Select((_, i) => "S" + (i + 1).ToString(CultureInfo.InvariantCulture)));

        return $"SELECT {keys}{valores} FROM QTEMP.{Quote(table)} " +
               $"ORDER BY {keys} " +
               $"OFFSET {offset.ToString(CultureInfo.InvariantCulture)} ROWS " +
               $"FETCH FIRST {fetch.ToString(CultureInfo.InvariantCulture)} ROWS ONLY{ReadOnlySuffix}";
    }

    /// <summary>
    /// Copia a la destino los slots que faltan en esta.
    ///
    /// <c>INSERT ... SELECT</c> de las filas de origen cuya llave está en la tabla
    /// de los que están solo en origen, con el mismo filtro que la comparación.
    /// No se admite con comparación por RRN.
    /// </summary>
    public string SyncMissingSql(IReadOnlyList<string> columns)
    {
        ArgumentNullException.ThrowIfNull(columns);
        if (columns.Count == 0)
            throw new ArgumentException("No hay ninguna columna que copiar.", nameof(columns));

        // El RRN lo asigna el sistema: no se puede casar ni copiar por él.
        if (_plan.UseRrn)
            throw new InvalidOperationException(
                "No se puede sincronizar una comparación hecha por RRN: el RRN lo asigna el sistema y no se puede insertar.");

        string columnasDestino = string.Join(", ", columns.Select(Quote));
        string valoresOrigen = string.Join(", ", columns.Select(c => "a." + Quote(c)));
        // The only-in-source table carries the key columns under the key field names, as set in
        // OnlyInSelect, so k and a match column by column.
        string casarConOrigen = string.Join(" AND ",
            KeyColumns.Select(c => "k." + Quote(c) + " = a." + Quote(c)));

        var sql = new StringBuilder();
        // This requires the table from CreateOnlyInTable(true) in QTEMP. Rows are copied from the
        // source itself, because that table holds only keys and up to five display values as text.
        sql.Append("INSERT INTO ").Append(TargetTable).Append(" (").Append(columnasDestino).Append(')')
           .Append(" SELECT ").Append(valoresOrigen)
           .Append(" FROM ").Append(SourceTable).Append(" a")
           .Append(" WHERE EXISTS (SELECT 1 FROM QTEMP.").Append(Quote(OnlySourceTable))
           .Append(" k WHERE ").Append(casarConOrigen).Append(')');
        // The WHERE is already open with EXISTS, so the filter joins with AND and limits the copy
        // to the rows the comparison saw.
        AppendFilter(sql, "a", true);
        return sql.ToString();
    }

    /// <summary>
    /// Los campos de contexto de la tabla de los que están en solo una parte, en
    /// el orden en que van (S1..S5).
    /// </summary>
    public IReadOnlyList<string> ContextFieldNames =>
        [.. _plan.ComparedFields.Take(ContextFields).Select(c => c.Name)];

    /// <summary>
    /// Los extremos de las llaves, para repartirlas en chunks.
    /// </summary>
    public string? KeyBoundsSql()
    {
        // Callers get null when the key can't be chunked, and then have no bounds query to run.
        if (!SupportsRangeChunking)
            return null;

        // Sobre la origen
        string extremo = KeyExpr("a", 0);
        // Only the first key expression is bounded, and the bounds come from the source alone.
        return $"SELECT MIN({extremo}) AS LO, MAX({extremo}) AS HI FROM {SourceTable} a" +
               $"{WhereFilter("a")}{ReadOnlySuffix}";
    }

    /// <summary>
    /// Si la llave admite partirse en chunks: por RRN, o una llave de un solo
    /// campo numérico sin decimales.
    /// </summary>
    public bool SupportsRangeChunking
    {
        get
        {
            if (_plan.UseRrn)
                return true;
            // AppendRange and KeyBoundsSql bound only the first key expression, so composite keys
            // are never chunked.
            if (_plan.KeyFields.Count != 1)
                return false;
            PhysicalFieldMetadata? campo = _plan.Source.FindField(_plan.KeyFields[0]);
            // A key field that is absent from the source metadata, is not numeric, or has decimals
            // gives false.
            return campo is not null && DataComparisonPlan.Categoria(campo) == FieldCategory.Numeric
                                     && campo.Decimals == 0;
        }
    }

    // --- expresiones ---

    /// <summary>La llave del slot del fichero dado: el RRN o el campo.</summary>
    private string KeyExpr(string alias, int index) =>
        _plan.UseRrn ? "RRN(" + alias + ")" : alias + "." + Quote(_plan.KeyFields[index]);

    /// <summary>
    /// Key expressions are paired by position. In RRN mode this matches record numbers, as in
    /// RRN(a) = RRN(b).
    /// </summary>
    private string JoinOn() =>
        string.Join(" AND ", Enumerable.Range(0, KeyColumns.Count).Select(i => KeyExpr("a", i) + " = " + KeyExpr("b", i)));

    private string AnyDistinct()
    {
        if (_plan.ComparedFields.Count == 0)
            return "1 = 0";                     // nada que comparar, nada difiere
        // With hashing, a slot is kept when the digests differ. The per-field D flags are still
        // computed with Distinct, so the per-field counts don't depend on the hash.
        if (UsesHash)
            return HashExpr("a") + " <> " + HashExpr("b");
        return "(" + string.Join(" OR ", _plan.ComparedFields.Select(Distinct)) + ")";
    }

    /// <summary>
    /// Una huella del slot entero con <c>HASH_SHA256</c>.
    /// </summary>
    private string HashExpr(string alias)
    {
        IEnumerable<string> partes = _plan.ComparedFields.Select(c => Compare(alias, c));

        // Cada campo se resume en su propia huella de ancho fijo, o en una marca si es NULL, antes de concatenarlo.
        IEnumerable<string> Envolver(IEnumerable<string> partes) =>
            partes.Select(p => "CASE WHEN " + p + " IS NULL THEN 'N' ELSE 'V' CONCAT HEX(HASH_SHA256(CAST(" + p + " AS VARCHAR(32000)))) END");

        // Hashing each field to 64 hex characters keeps the field boundaries fixed. 'AB','C' and
        // 'A','BC' concatenate to the same text, but their per-field hashes differ. Each field
        // adds 65 characters, so 10 fields make 650.
        return "HASH_SHA256(" +
            $"CAST({string.Join(" CONCAT ", Envolver(partes))} AS VARCHAR(32000)))";
    }

    /// <summary>
    /// La condición de que un campo difiere entre las dos partes, tratando los NULL.
    /// </summary>
    /// <param name="campo">El campo comparado.</param>
    private string Distinct(ComparedField campo)
    {
        string x = Compare("a", campo);
        string y = Compare("b", campo);

        // Two NULLs count as equal, and NULL against a value counts as different. The expanded
        // form below keeps the same rules.
        if (_capabilities.SupportsIsDistinctFrom)
            return $"{x} IS DISTINCT FROM {y}";

        // Sin IS DISTINCT FROM, la misma condición desplegada.
        return $"(({x} IS NULL AND {y} IS NOT NULL) " +
               $"OR ({x} IS NOT NULL AND {y} IS NULL) " +
               $"OR ({x} IS NOT NULL AND {y} IS NOT NULL AND {x} <> {y}))";
    }

    /// <summary>
    /// La forma en que se cotejan dos valores de un mismo campo según su categoría.
    /// </summary>
    private string Compare(string alias, ComparedField campo)
    {
        // With conversion, character fields are cast to VARCHAR(CommonLength) on both sides.
        // Numbers are cast to DECFLOAT(34) so they compare by value, for example 1.50 against 1.5.
        string expresion = alias + "." + Quote(campo.Name);

        // Los binarios se comparan en HEX.
        if (campo.Category == FieldCategory.Binary)
            return "HEX(" + expresion + ")";

        if (campo.Category == FieldCategory.Character)
        {
            // Si hace falta conversión, se compara sobre la longitud común.
            string cotejo = campo.NeedsConversion
                ? $"CAST({expresion} AS VARCHAR({campo.CommonLength.ToString(CultureInfo.InvariantCulture)}))"
                : expresion;
            // With IgnoreTrailingBlanks, 'AB  ' and 'AB' compare equal; the RTRIM is applied after
            // any cast.
            return _plan.Request.IgnoreTrailingBlanks ? "RTRIM(" + cotejo + ")" : cotejo;
        }

        // Números de distinta definición: se comparan como DECFLOAT.
        if (campo.Category == FieldCategory.Numeric && campo.NeedsConversion)
            return "CAST(" + expresion + " AS DECFLOAT(34))";

        return expresion;
    }

    /// <summary>
    /// These expressions are only for showing values; comparisons always go through Compare.
    /// </summary>
    private static string Display(string alias, ComparedField campo)
    {
        string expresion = alias + "." + Quote(campo.Name);
        string mostrar = campo.Category switch
        {
            FieldCategory.Character => expresion,
            FieldCategory.Binary => "HEX(" + expresion + ")",
            FieldCategory.DateTime => campo.Source.DataType.ToUpperInvariant() switch
            {
                "L" or "T" => "CHAR(" + expresion + ", ISO)",
                _ => $"CHAR({expresion})",
            },
            // Los numéricos y el resto, como texto sin blancos.
            _ => "TRIM(CHAR(" + expresion + "))",
        };
        // Every displayed value is cast to VARCHAR(1024), the width of the value columns in the
        // QTEMP tables.
        return $"CAST({mostrar} AS VARCHAR({ValueWidth.ToString(CultureInfo.InvariantCulture)}))";
    }

    // --- filtro ---

    /// <summary>
    /// El filtro, ya reescrito sobre <paramref name="alias"/>, como cláusula WHERE.
    /// </summary>
    private string WhereFilter(string alias) =>
        string.IsNullOrWhiteSpace(_plan.Request.WhereFilter)
            ? string.Empty
            : " WHERE (" + Rewrite(_plan.Request.WhereFilter!, alias) + ")";

    /// <summary>
    /// Añade el filtro, con AND si <paramref name="conjunction"/> o
    /// <paramref name="intoOn"/>, y con WHERE si no.
    /// </summary>
    private void AppendFilter(StringBuilder sql, string alias, bool conjunction, bool intoOn = false)
    {
        if (string.IsNullOrWhiteSpace(_plan.Request.WhereFilter))
            return;
        // intoOn and conjunction both give AND; intoOn only marks that the condition extends an
        // ON.
        sql.Append(intoOn ? " AND " : conjunction ? " AND " : " WHERE ")
           .Append('(').Append(Rewrite(_plan.Request.WhereFilter!, alias)).Append(')');
    }

    /// <summary>Acota las llaves al tramo del chunk.</summary>
    private void AppendRange(StringBuilder sql, KeyRange? range, bool hasWhere = true)
    {
        if (range is null)
            return;
        // The range is half-open, [FromSql, ToSql), so consecutive ranges that share an endpoint
        // don't repeat a key.
        string extremo = KeyExpr("a", 0);
        // The target key is bounded as well only when the query already holds an inner join, which
        // is the case in DifferencesSelect.
        string otro = KeyExpr("b", 0);
        sql.Append(hasWhere ? " AND " : " WHERE ")
           .Append(extremo).Append(" >= ").Append(range.FromSql)
           .Append(" AND ").Append(extremo).Append(" < ").Append(range.ToSql);

        // En la unión interna se acotan también las llaves de la otra parte.
        if (sql.ToString().Contains(" INNER JOIN ", StringComparison.Ordinal))
            sql.Append(" AND ").Append(otro).Append(" >= ").Append(range.FromSql)
               .Append(" AND ").Append(otro).Append(" < ").Append(range.ToSql);
    }

    /// <summary>
    /// Apunta los campos del filtro al alias dado y conserva el resto.
    ///
    /// Un campo es una palabra suelta (letras, dígitos y <c>_ # $ @</c>) que
    /// coincide con un campo de la origen; lo que va entre comillas y lo que ya
    /// lleva prefijo (<c>ODBDS.NOMBRE</c>) no se toca.
    /// </summary>
    /// <param name="filter">El filtro del usuario, sin el WHERE.</param>
    /// <param name="alias">El alias de la tabla sobre la que se usa.</param>
    public string Rewrite(string filter, string alias)
    {
        ArgumentNullException.ThrowIfNull(filter);

        // Los nombres, del más largo al más corto.
        var nombres = _plan.Source.Fields.Select(f => f.Name).OrderByDescending(n => n.Length).ToList();

        var sql = new StringBuilder(filter.Length + 32);
        int i = 0;
        while (i < filter.Length)
        {
            // Lo que va entre comillas se copia tal cual.
            if (filter[i] == '"' || filter[i] == '\'')
            {
                // A closing quote ends the string, and a doubled quote simply reopens it, so
                // 'O''X' is copied unchanged. An unclosed quote copies the rest of the filter.
                char comilla = filter[i];
                sql.Append(filter[i++]);
                while (i < filter.Length)
                {
                    sql.Append(filter[i]);
                    if (filter[i++] == comilla)
                        break;
                }
                continue;
            }

            // A word starts only with a letter or an underscore; digits, operators and spaces are
            // copied one character at a time.
            if (!char.IsLetter(filter[i]) && filter[i] != '_')
            {
                sql.Append(filter[i++]);
                continue;
            }

            int inicio = i;
            while (i < filter.Length && (char.IsLetterOrDigit(filter[i])
                || filter[i] is '#' or '$' or '@' or '_'))
                i++;

            // Matching ignores case and uses the source field names, even when rewriting for the
            // target alias.
            string palabra = filter[inicio..i];
            string? campo = nombres.FirstOrDefault(n => n.Equals(palabra, StringComparison.OrdinalIgnoreCase));

            // Si la palabra ya viene prefijada no se toca: el usuario ya ha decidido a qué fichero se refiere.
            bool yaPrefijada = inicio > 0 && filter[inicio - 1] == '.';
            // Only a dot directly before the word counts as a prefix. A matched word becomes the
            // alias plus the quoted upper-case name, so cliente on alias b gives b."CLIENTE".
            sql.Append(campo is not null && !yaPrefijada ? alias + "." + Quote(campo) : palabra);
        }
        return sql.ToString();
    }

    // --- piezas comunes ---

    /// <summary>Sufijo de las consultas: solo lectura y sin control de compromiso.</summary>
    public static string ReadOnlySuffix => " FOR READ ONLY WITH NC";

    /// <summary>
    /// El nombre entre comillas dobles y en mayúsculas. Rechaza los nombres que
    /// ya llevan comillas dobles.
    /// </summary>
    public static string Quote(string name)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        if (name.Contains('"', StringComparison.Ordinal))
            throw new ArgumentException($"El nombre «{name}» lleva comillas dobles y no se puede usar en SQL.", nameof(name));
        // The name is trimmed and upper-cased, so ' nombre ' gives "NOMBRE". A double quote inside
        // would end the quoted identifier, so such names are rejected above.
        return "\"" + name.Trim().ToUpperInvariant() + "\"";
    }

    /// <summary>Un valor de texto como literal SQL, con las comillas simples duplicadas.</summary>
    public static string Literal(string value)
    {
        ArgumentNullException.ThrowIfNull(value);
        // For example, it's becomes 'it''s'.
        return "'" + value.Replace("'", "''", StringComparison.Ordinal) + "'";
    }
}
