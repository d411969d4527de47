/*
 * Turns a TableDefinition into an ordered DdlScript for a DB2 for i physical table, tagging each
 * statement with a kind, a risk level, a description and the table name. Generate sets the order
 * of the script: optional header comments, an optional DROP, the CREATE TABLE from
 * BuildCreateTable, then labels, long comments, indexes from IndexDdlGenerator, foreign keys as
 * ALTER statements, and finally a journaling CL command. The constraint builders share
 * AppendConstraintName. BuildForeignKeyClause serves both the in-line and the ALTER form, so
 * ForeignKeysAsAlter decides the one place where each foreign key appears. When no options are
 * passed, the methods use DdlGeneratorOptions.Default.
 */
using System.Globalization;
using System.Text;
using MibeTo.Core.Model;
using MibeTo.Core.Naming;

namespace MibeTo.DdlGenerator;

/// <summary>
/// Genera el SQL de una tabla <b>fisica</b> DB2 for i: CREATE TABLE con sus
/// columnas, su llave primaria, restricciones de unicidad, de chequeo y sus
/// llaves foraneas, seguido de etiquetas, comentarios, indices opcionales y
/// registro en el diario.
/// </summary>
public sealed class TableDdlGenerator
{
    public DdlScript Generate(TableDefinition table, DdlGeneratorOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(table);

        // A null options argument means default behaviour, so callers never need to build an
        // options object just to get a standard script.
        DdlGeneratorOptions opts = options ?? DdlGeneratorOptions.Default;
        DdlScript script = new();

        if (opts.IncludeHeaderComment)
        {
            // The header shows the override library when one is set. With a blank library the
            // header drops the qualifier instead of printing a leading dot.
            string lib = opts.OverrideLibrary ?? table.Library;
            script.AddComment(string.IsNullOrWhiteSpace(lib)
                ? $"Tabla {table.Name}"
                : $"Tabla {lib}.{table.Name}");
            script.AddComment("Generado por MibeTo — Dravonix Software Consulting");
        }

        // The DROP is added before the CREATE so that rerunning the script replaces the table. It
        // is the only statement here marked DataLoss, which lets callers filter or warn on it by
        // risk.
        if (opts.IncludeDropBeforeCreate)
        {
            script.Add(
                $"DROP TABLE {SqlFormatting.QualifiedName(table.Library, table.Name, opts)}",
                DdlStatementKind.DropTable,
                DdlRisk.DataLoss,
                $"Elimina la tabla {table.Name} y todos sus datos.",
                table.Name,
                new[] { $"DROP TABLE borra definitivamente los datos de {table.Name}." });
        }

        // The CREATE is always emitted. Everything after it is optional, and all of it refers to a
        // table that must already exist.
        script.Add(
            BuildCreateTable(table, opts),
            DdlStatementKind.CreateTable,
            DdlRisk.Safe,
            $"Crea la tabla {table.Name} con {table.Columns.Count} columna(s).",
            table.Name);

        if (opts.IncludeLabels)
        {
            AddLabels(script, table, opts);
        }

        if (opts.IncludeComments)
        {
            AddComments(script, table, opts);
        }

        if (opts.IncludeIndexes)
        {
            // A single generator instance is reused for every index. AddRange appends whatever
            // statements it returns for each index, keeping the table's index order.
            IndexDdlGenerator indexGenerator = new();
            foreach (IndexDefinition index in table.Indexes)
            {
                script.AddRange(indexGenerator.Generate(index, opts));
            }
        }

        // This loop and the in-line branch in BuildCreateTable test the same flag in opposite
        // senses. Each foreign key is therefore written exactly once, either inside CREATE TABLE
        // or here as a separate ALTER after the indexes.
        if (opts.ForeignKeysAsAlter)
        {
            foreach (ForeignKeyDefinition fk in table.ForeignKeys)
            {
                script.Add(
                    BuildAddForeignKey(table, fk, opts),
                    DdlStatementKind.AddForeignKey,
                    DdlRisk.Safe,
                    $"Añade la llave foránea hacia {fk.ReferencedTable}.",
                    table.Name);
            }
        }

        // The command is added only when the table reports it is not journaled and journaling is
        // enabled. A table that is already journaled gets no STRJRNPF.
        if (opts.IncludeJournaling && table.IsJournaled == false)
        {
            script.Add(
                BuildStartJournaling(table, opts),
                DdlStatementKind.ClCommand,
                DdlRisk.Safe,
                "Registra la tabla en diario para poder usar control de compromiso.",
                table.Name,
                new[] { "El diario debe existir previamente. En una biblioteca creada con CREATE SCHEMA el diario QSQJRN ya existe; en una creada con CRTLIB hay que crearlo con CRTJRNRCV y CRTJRN." });
        }

        return script;
    }

    /// <summary>Construye unicamente la sentencia CREATE TABLE.</summary>
    public string BuildCreateTable(TableDefinition table, DdlGeneratorOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(table);
        DdlGeneratorOptions opts = options ?? DdlGeneratorOptions.Default;

        StringBuilder sb = new();
        sb.Append("CREATE TABLE ")
            .Append(SqlFormatting.QualifiedName(table.Library, table.Name, opts));

        // FOR SYSTEM NAME solo se emite cuando la tabla lo necesita.
        if (opts.IncludeSystemNames && table.NeedsForSystemNameClause)
        {
            sb.Append(" FOR SYSTEM NAME ")
                .Append(Db2Identifier.Quote(table.SystemName!));
        }

        sb.Append(" (").Append(opts.NewLine);

        // Columns and constraints are collected as separate entries and joined later. This way the
        // comma separators fall only between entries and never after the last one.
        List<string> lines = new();
        foreach (ColumnDefinition column in table.Columns)
        {
            lines.Add(opts.Indent + SqlFormatting.RenderColumnDefinition(column, opts));
        }

        PrimaryKeyDefinition? pk = table.PrimaryKey;
        // A primary key with no columns is treated as absent rather than rendered as an empty key
        // list.
        if (pk is not null && pk.Columns is { Count: > 0 })
        {
            lines.Add(opts.Indent + BuildPrimaryKeyClause(pk, opts));
        }

        // Unique constraints with no columns and check constraints with blank expressions are
        // skipped silently. Foreign keys are not filtered this way.
        foreach (UniqueConstraintDefinition unique in
            table.UniqueConstraints.Where(u => u.Columns.Count > 0))
        {
            lines.Add(opts.Indent + BuildUniqueClause(unique, opts));
        }

        foreach (CheckConstraintDefinition check in
            table.CheckConstraints.Where(c => !string.IsNullOrWhiteSpace(c.Expression)))
        {
            lines.Add(opts.Indent + BuildCheckClause(check, opts));
        }

        if (!opts.ForeignKeysAsAlter)
        {
            foreach (ForeignKeyDefinition fk in table.ForeignKeys)
            {
                lines.Add(opts.Indent + BuildForeignKeyClause(fk, opts));
            }
        }

        // For example, two columns and a primary key give three indented entries separated by a
        // comma and a newline, with the closing parenthesis on its own line.
        sb.Append(string.Join("," + opts.NewLine, lines));
        sb.Append(opts.NewLine).Append(')');

        return sb.ToString();
    }

    // ------------------------------------------------------------------
    // Restricciones
    // ------------------------------------------------------------------

    private static string BuildPrimaryKeyClause(PrimaryKeyDefinition pk, DdlGeneratorOptions options)
    {
        StringBuilder sb = new();
        // When the constraint has a name, the helper writes a CONSTRAINT prefix ending in a space,
        // so the keyword appended next lines up correctly.
        AppendConstraintName(sb, pk.Name, pk.SystemName, options);
        sb.Append("PRIMARY KEY ")
            .Append(SqlFormatting.RenderKeyColumns(pk.Columns));
        return sb.ToString();
    }

    private static string BuildUniqueClause(UniqueConstraintDefinition unique, DdlGeneratorOptions options)
    {
        StringBuilder sb = new();
        AppendConstraintName(sb, unique.Name, unique.SystemName, options);
        sb.Append("UNIQUE ")
            .Append(SqlFormatting.RenderKeyColumns(unique.Columns));
        return sb.ToString();
    }

    private static string BuildCheckClause(CheckConstraintDefinition check, DdlGeneratorOptions options)
    {
        StringBuilder sb = new();
        AppendConstraintName(sb, check.Name, check.SystemName, options);

        // Envuelve la expresion en parentesis si no los tiene ya.
        string expression = check.Expression.Trim();
        // For example, "(A > 0) AND (B > 0)" starts with '(' but is not one wrapped unit, so it
        // becomes "((A > 0) AND (B > 0))". "(A > 0)" is left unchanged.
        if (!expression.StartsWith('(') || !IsBalancedWrapper(expression))
        {
            expression = "(" + expression + ")";
        }
        sb.Append("CHECK ").Append(expression);
        return sb.ToString();
    }

    private static string BuildForeignKeyClause(ForeignKeyDefinition fk, DdlGeneratorOptions options)
    {
        StringBuilder sb = new();
        AppendConstraintName(sb, fk.Name, fk.SystemName, options);

        sb.Append("FOREIGN KEY ")
            .Append(SqlFormatting.RenderKeyColumns(fk.Columns))
            .Append(" REFERENCES ")
            .Append(SqlFormatting.QualifiedName(fk.ReferencedLibrary, fk.ReferencedTable, options));

        // Without referenced columns the REFERENCES clause names only the table, so the database
        // pairs the keys against that table's primary key.
        if (fk.ReferencedColumns.Count > 0)
        {
            sb.Append(' ').Append(SqlFormatting.RenderColumnNames(fk.ReferencedColumns));
        }

        // NoAction is left implicit. ON DELETE and ON UPDATE appear only when the action differs
        // from NoAction.
        if (fk.OnDelete != ReferentialAction.NoAction)
        {
            sb.Append(" ON DELETE ").Append(SqlFormatting.RenderReferentialAction(fk.OnDelete));
        }
        if (fk.OnUpdate != ReferentialAction.NoAction)
        {
            sb.Append(" ON UPDATE ").Append(SqlFormatting.RenderReferentialAction(fk.OnUpdate));
        }
        return sb.ToString();
    }

    private static void AppendConstraintName(
        StringBuilder sb, string? name, string? systemName, DdlGeneratorOptions options)
    {
        // With a blank name nothing is written at all, including the trailing space, and DB2 then
        // generates the constraint name itself.
        if (string.IsNullOrWhiteSpace(name))
        {
            return;
        }

        sb.Append("CONSTRAINT ").Append(Db2Identifier.Quote(name));
        // The system name is added only when it is present and differs from the SQL name ignoring
        // case. A name like "Pk_Orders" with system name "PK_ORDERS" produces no extra clause.
        if (options.IncludeSystemNames
            && !string.IsNullOrWhiteSpace(systemName)
            && !string.Equals(systemName, name, StringComparison.OrdinalIgnoreCase))
        {
            sb.Append(" FOR SYSTEM NAME ").Append(Db2Identifier.Quote(systemName!));
        }
        sb.Append(' ');
    }

    /// <summary>
    /// Indica si la expresion esta envuelta por un par de parentesis que se
    /// corresponden, es decir, si no hay que agregar un segundo nivel.
    /// </summary>
    private static bool IsBalancedWrapper(string expression)
    {
        int depth = 0;
        for (int i = 0; i < expression.Length; i++)
        {
            switch (expression[i])
            {
                case '(':
                    depth++;
                    break;
                case ')':
                    depth--;
                    // The depth drops back to zero before the last character, so the first group
                    // closes early. For example, in "(a)(b)" the group closes at index 2, which
                    // means the outer pair does not wrap everything.
                    if (depth == 0 && i < expression.Length - 1)
                    {
                        return false;
                    }
                    break;
            }
        }
        // Even when no group closes early, a trailing unmatched '(' leaves the depth positive, so
        // the result is false and the caller adds parentheses.
        return depth == 0;
    }

    private static string BuildAddForeignKey(
        TableDefinition table, ForeignKeyDefinition fk, DdlGeneratorOptions options)
    {
        StringBuilder sb = new();
        // This reuses the in-line clause unchanged and puts it on an indented ADD line under the
        // qualified table name.
        sb.Append("ALTER TABLE ")
            .Append(SqlFormatting.QualifiedName(table.Library, table.Name, options))
            .Append(options.NewLine)
            .Append(options.Indent)
            .Append("ADD ")
            .Append(BuildForeignKeyClause(fk, options));
        return sb.ToString();
    }

    // ------------------------------------------------------------------
    // Metadatos
    // ------------------------------------------------------------------

    private static void AddLabels(DdlScript script, TableDefinition table, DdlGeneratorOptions options)
    {
        string qualified = SqlFormatting.QualifiedName(table.Library, table.Name, options);

        // The table text, column headings and column texts each become their own LABEL statement.
        // Each statement is emitted only when at least one value is non-blank.
        if (!string.IsNullOrWhiteSpace(table.Text))
        {
            script.Add(
                $"LABEL ON TABLE {qualified} IS {SqlFormatting.QuoteText(table.Text, 50)}",
                DdlStatementKind.Label,
                DdlRisk.Safe,
                "Asigna el texto descriptivo de la tabla.",
                table.Name);
        }

        // All headed columns go into one LABEL ON COLUMN statement with a parenthesised list,
        // instead of one statement per column.
        List<ColumnDefinition> headed = table.Columns
            .Where(c => !string.IsNullOrWhiteSpace(c.ColumnHeading))
            .ToList();
        if (headed.Count > 0)
        {
            IEnumerable<string> heading = headed.Select(c =>
                options.Indent + Db2Identifier.Quote(c.Name) + " IS "
                + SqlFormatting.QuoteText(c.ColumnHeading, 60));
            script.Add(
                "LABEL ON COLUMN " + qualified + options.NewLine
                + "(" + options.NewLine + string.Join("," + options.NewLine, heading) + options.NewLine + ")",
                DdlStatementKind.Label,
                DdlRisk.Safe,
                $"Asigna el encabezado de {headed.Count} columna(s).",
                table.Name);
        }

        // Column text uses the TEXT IS form and goes in a second LABEL statement, separate from
        // the headings above.
        List<ColumnDefinition> texted = table.Columns
            .Where(c => !string.IsNullOrWhiteSpace(c.Text))
            .ToList();
        if (texted.Count > 0)
        {
            IEnumerable<string> lines = texted.Select(c =>
                options.Indent + Db2Identifier.Quote(c.Name) + " TEXT IS "
                + SqlFormatting.QuoteText(c.Text, 50));
            script.Add(
                "LABEL ON COLUMN " + qualified + options.NewLine
                + "(" + options.NewLine + string.Join("," + options.NewLine, lines) + options.NewLine + ")",
                DdlStatementKind.Label,
                DdlRisk.Safe,
                $"Asigna el texto de {texted.Count} columna(s).",
                table.Name);
        }
    }

    private static void AddComments(DdlScript script, TableDefinition table, DdlGeneratorOptions options)
    {
        string qualified = SqlFormatting.QualifiedName(table.Library, table.Name, options);

        // COMMENT ON is kept apart from LABEL: it is controlled by IncludeComments and tagged
        // CommentOn, so the two can be turned on or off independently.
        if (!string.IsNullOrWhiteSpace(table.Comment))
        {
            script.Add(
                $"COMMENT ON TABLE {qualified} IS {SqlFormatting.QuoteText(table.Comment, 0)}",
                DdlStatementKind.CommentOn,
                DdlRisk.Safe,
                "Asigna el comentario largo de la tabla.",
                table.Name);
        }

        // As with labels, every column comment is batched into one COMMENT ON COLUMN statement.
        List<ColumnDefinition> commented = table.Columns
            .Where(c => !string.IsNullOrWhiteSpace(c.Comment))
            .ToList();
        if (commented.Count > 0)
        {
            IEnumerable<string> lines = commented.Select(c =>
                options.Indent + Db2Identifier.Quote(c.Name) + " IS "
                + SqlFormatting.QuoteText(c.Comment, 0));
            script.Add(
                "COMMENT ON COLUMN " + qualified + options.NewLine
                + "(" + options.NewLine + string.Join("," + options.NewLine, lines) + options.NewLine + ")",
                DdlStatementKind.CommentOn,
                DdlRisk.Safe,
                $"Asigna el comentario de {commented.Count} columna(s).",
                table.Name);
        }
    }

    /// <summary>
    /// Comando CL para registrar la tabla en un diario via QCMDEXC, usando el
    /// nombre de sistema de la tabla calificado por biblioteca.
    /// </summary>
    private static string BuildStartJournaling(TableDefinition table, DdlGeneratorOptions options)
    {
        // Library precedence is: override library, then the table's library. The journal library
        // falls back to that same result.
        string library = options.OverrideLibrary ?? table.Library;
        string journalLibrary = table.JournalLibrary ?? library;
        // A journal name set on the table wins over the name set in the options.
        string journalName = table.JournalName ?? options.JournalName;

        // For example, library LIB1, no journal settings on the table and options journal QSQJRN
        // give STRJRNPF FILE(LIB1/<system name>) JRN(LIB1/QSQJRN). IMAGES(*BOTH) journals before
        // and after images, and OMTJRNE(*OPNCLO) omits open and close entries.
        string command = string.Format(
            CultureInfo.InvariantCulture,
            "STRJRNPF FILE({0}/{1}) JRN({2}/{3}) IMAGES(*BOTH) OMTJRNE(*OPNCLO)",
            library,
            table.EffectiveSystemName,
            journalLibrary,
            journalName);

        // The CL text is passed as a quoted SQL string literal, so quotes inside the command must
        // be escaped by QuoteLiteral.
        return "CALL QSYS2.QCMDEXC(" + Db2Identifier.QuoteLiteral(command) + ")";
    }
}
