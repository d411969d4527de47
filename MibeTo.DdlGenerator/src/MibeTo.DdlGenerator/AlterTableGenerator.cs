/*
 * Turns two versions of a table definition into an ordered DDL script that moves the database from
 * the first to the second. Generate drives it: a table RENAME first, then constraint and index
 * drops, column renames, added, altered and dropped columns, then constraint and index creates,
 * and finally label and comment updates. Each helper appends to the same DdlScript and tags every
 * statement with a kind, a risk level, a description and warnings. Constraint differences are
 * computed once by DiffConstraints, then split between the drop and the add steps. Type changes
 * are classified by ClassifyTypeChange, and statements that may rebuild the file get row-count and
 * dependent-file warnings from AlterTableOptions.
 */
using System.Text;
using MibeTo.Core.Model;
using MibeTo.Core.Naming;

namespace MibeTo.DdlGenerator;

/// <summary>
/// Genera el DDL necesario para transformar una definición de tabla existente en otra, a partir
/// de las diferencias entre las dos. Es el ejecutor del resumen de cambios del diseñador: en
/// lugar de regenerar la tabla entera con RENAME + CREATE + migrar + DROP, detecta qué hay que
/// modificar e/o eliminar, y emite el ALTER TABLE necesario con el menor impacto posible.
/// </summary>
public sealed class AlterTableGenerator
{
    /// <summary>
    /// Número de filas a partir del cual una recreación se avisa como potencialmente costosa.
    /// El umbral es orientativo: depende mucho del sistema.
    /// </summary>
    public const long LargeTableRowThreshold = 100_000;

    /// <summary>
    /// Genera el script para transformar <paramref name="original"/> en <paramref name="modified"/>.
    /// </summary>
    public DdlScript Generate(
        TableDefinition original,
        TableDefinition modified,
        DdlGeneratorOptions? options = null,
        AlterTableOptions? alterOptions = null)
    {
        // Both definitions are required, but the option objects are not: a null options falls back
        // to DdlGeneratorOptions.Default, and a null alterOptions to a fresh AlterTableOptions.
        ArgumentNullException.ThrowIfNull(original);
        ArgumentNullException.ThrowIfNull(modified);
        var opt = options ?? DdlGeneratorOptions.Default;
        var alterOpt = alterOptions ?? new AlterTableOptions();
        var script = new DdlScript();

        // The header lines are script comments, placed before any statement.
        if (opt.IncludeHeaderComment)
        {
            script.AddComment($"Modificación de la tabla {modified.QualifiedName}");
            script.AddComment("Generado por MibeTo — Dravonix Software Consulting");
        }

        var originalQualified = SqlFormatting.QualifiedName(original.Library, original.Name, opt);

        // Primero los RENAME del encabezado: el resto del script trabaja sobre el nombre ya
        // cambiado, y así cada sentencia se escribe una sola vez.
        AddTableRename(script, original, modified, opt);
        // Every later ALTER, LABEL and COMMENT targets the table by the modified library and name,
        // because the RENAME above has already been emitted.
        var qualified = SqlFormatting.QualifiedName(modified.Library, modified.Name, opt);

        // Se calculan las diferencias de restricciones una sola vez y se reutilizan más abajo.
        var (droppedConstraints, addedConstraints) = DiffConstraints(original, modified);

        // Constraint and index drops come before any column is renamed, altered or dropped, and
        // the matching adds come after. The column steps then never run into a constraint or index
        // that still describes the old shape, and the new ones are built against the final
        // columns.
        AddConstraintDrops(script, qualified, droppedConstraints, alterOpt, modified.Name);
        if (alterOpt.SynchronizeIndexes)
        {
            AddIndexDrops(script, original, modified, opt);
        }

        // Column renames run before the other column changes. AddColumnChanges skips the rename
        // sources and targets, so each renamed column is handled only once.
        AddColumnRenames(script, qualified, original, modified, alterOpt, opt);
        AddColumnChanges(script, qualified, original, modified, alterOpt, opt);

        // The added constraints are the same list DiffConstraints produced above. A changed
        // constraint therefore shows up as a drop in the earlier step and an add here.
        AddConstraintAdds(script, qualified, addedConstraints, opt, modified.Name);
        if (alterOpt.SynchronizeIndexes)
        {
            AddIndexCreates(script, original, modified, opt);
        }

        // Labels and comments are optional and go last, because they only touch catalog text and
        // depend on the columns already being in place.
        if (alterOpt.UpdateLabelsAndComments)
        {
            AddLabelAndCommentChanges(script, qualified, original, modified, opt);
        }

        // This runs only when no step produced anything, so a script with no differences still
        // says why it is empty.
        if (script.IsEmpty)
        {
            script.AddComment("No hay diferencias entre la definición original y la editada.");
        }

        return script;
    }

    // ------------------------------------------------------------------
    // Tabla
    // ------------------------------------------------------------------

    private static void AddTableRename(DdlScript script, TableDefinition original, TableDefinition modified, DdlGeneratorOptions opt)
    {
        // Names are compared case-insensitively, so a change that only alters letter case produces
        // no RENAME.
        if (string.Equals(original.Name, modified.Name, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }
        // RENAME de tabla y ALTER TABLE son excluyentes en la misma sentencia DB2, y en versiones
        // antiguas de IBM i no se permite RENAME junto a otras operaciones. Por eso se emite aparte.
        script.Add(
            $"RENAME TABLE {SqlFormatting.QualifiedName(original.Library, original.Name, opt)} " +
            $"TO {Db2Identifier.Quote(modified.Name)}"
            + (opt.IncludeSystemNames && modified.NeedsForSystemNameClause
                ? " FOR SYSTEM NAME " + Db2Identifier.Quote(modified.SystemName)
                : string.Empty),
            DdlStatementKind.AlterTable,
            DdlRisk.Recreates,
            $"Renombra la tabla {original.Name} a {modified.Name}.",
            targetObject: modified.Name,
            warnings: [$"Los programas que referencien {original.Name} por su nombre dejarán de encontrarla."]);
    }

    // ------------------------------------------------------------------
    // Restricciones
    // ------------------------------------------------------------------

    private static (List<ConstraintDefinition> Dropped, List<ConstraintDefinition> Added) DiffConstraints(TableDefinition original, TableDefinition modified)
    {
        // Se mantienen como ConstraintDefinition porque las dos listas se recorren juntas para
        // ordenarlas y emitirlas; AddConstraintAdds recibe las añadidas ya calculadas.
        var dropped = new List<ConstraintDefinition>();
        var added = new List<ConstraintDefinition>();

        // Llave primaria: es única, así que se compara aparte.
        if (!ConstraintsEqual(original.PrimaryKey, modified.PrimaryKey))
        {
            // This runs only when the two primary keys differ. For example, a key (ID) edited to
            // (ID, LINE) drops the old key and adds the new one, and a key removed in the edit is
            // only dropped.
            if (original.PrimaryKey is not null)
            {
                dropped.Add(original.PrimaryKey);
            }
            // A primary key with no columns counts as having no key: nothing is added for it,
            // although it still differs from an existing key.
            if (modified.PrimaryKey is { Columns.Count: > 0 })
            {
                added.Add(modified.PrimaryKey);
            }
        }

        // Unique, check and foreign-key constraints all feed the same two lists.
        // AddConstraintDrops and AddConstraintAdds later sort those lists by kind.
        DiffConstraintList(original.UniqueConstraints, modified.UniqueConstraints, dropped, added);
        DiffConstraintList(original.CheckConstraints, modified.CheckConstraints, dropped, added);
        DiffConstraintList(original.ForeignKeys, modified.ForeignKeys, dropped, added);

        return (dropped, added);
    }

    private static void DiffConstraintList<T>(List<T> originalList, List<T> modifiedList, List<ConstraintDefinition> dropped, List<ConstraintDefinition> added)
        where T : ConstraintDefinition
    {
        // Each original constraint is looked for in the edited list. If there is no match it is
        // dropped; if there is a match with a different definition it is dropped and re-added.
        // There is no ALTER that changes a constraint in place.
        foreach (var entry in originalList)
        {
            var match = FindMatch(modifiedList, entry);
            if (match is null)
            {
                dropped.Add(entry);
                continue;
            }
            // A match found by name can still differ in content, for example a CHECK whose
            // expression changed. That pair becomes a drop of the old constraint and an add of the
            // new one.
            if (!ConstraintsEqual(entry, match))
            {
                dropped.Add(entry);
                added.Add(match);
            }
        }
        // The second pass finds only constraints that exist just in the edited list. Pairs that
        // changed were already added by the first loop, so nothing is added twice.
        foreach (var entry in modifiedList)
        {
            if (FindMatch(originalList, entry) is null)
            {
                added.Add(entry);
            }
        }
    }

    private static T? FindMatch<T>(List<T> list, ConstraintDefinition item) where T : ConstraintDefinition
    {
        // Se busca por nombre cuando lo hay (es el identificador estable) y, si no, por
        // contenido. Una restricción sin nombre no se puede quitar por comando: hay que
        // buscarla en QSYS2.SYSCST, y se emite un aviso para hacerlo a mano.
        if (!string.IsNullOrWhiteSpace(item.Name))
        {
            // With duplicate names in the list, FirstOrDefault returns the first one.
            return list.FirstOrDefault(c => string.Equals(c.Name, item.Name, StringComparison.OrdinalIgnoreCase));
        }
        // An unnamed constraint can only match another unnamed one with the same content. So an
        // unnamed constraint whose content changed becomes a drop plus an add, and the drop turns
        // into a manual-removal note.
        return list.FirstOrDefault(c => string.IsNullOrWhiteSpace(c.Name) && ConstraintsEqual(c, item));
    }

    /// <summary>Indica si dos restricciones son equivalentes a efectos del DDL.</summary>
    public static bool ConstraintsEqual(ConstraintDefinition? a, ConstraintDefinition? b)
    {
        // Two nulls are equal, and a null against a non-null is always a difference. This is what
        // lets a primary key being added or removed count as a change.
        if (a is null || b is null)
        {
            return a is null && b is null;
        }
        // Different kinds never match, even when their column lists happen to coincide.
        if (a.Kind != b.Kind)
        {
            return false;
        }
        // Each kind compares only what its DDL renders. Foreign keys treat a null referenced
        // library as empty, and compare referenced columns in order. The fallback returns false
        // when Kind matches but the runtime types do not.
        return a switch
        {
            PrimaryKeyDefinition pa when b is PrimaryKeyDefinition pb
                => KeyColumnsEqual(pa.Columns, pb.Columns),
            UniqueConstraintDefinition ua when b is UniqueConstraintDefinition ub
                => KeyColumnsEqual(ua.Columns, ub.Columns),
            CheckConstraintDefinition ca when b is CheckConstraintDefinition cb
                => NormalizeExpression(ca.Expression) == NormalizeExpression(cb.Expression),
            ForeignKeyDefinition fa when b is ForeignKeyDefinition fb =>
                KeyColumnsEqual(fa.Columns, fb.Columns)
                && string.Equals(fa.ReferencedTable, fb.ReferencedTable, StringComparison.OrdinalIgnoreCase)
                && string.Equals(fa.ReferencedLibrary ?? string.Empty, fb.ReferencedLibrary ?? string.Empty, StringComparison.OrdinalIgnoreCase)
                && fa.ReferencedColumns.SequenceEqual(fb.ReferencedColumns, StringComparer.OrdinalIgnoreCase)
                && fa.OnDelete == fb.OnDelete
                && fa.OnUpdate == fb.OnUpdate,
            _ => false
        };
    }

    private static bool KeyColumnsEqual(IReadOnlyList<KeyColumn> a, IReadOnlyList<KeyColumn> b)
    {
        // Key columns are compared by position, so the same columns in a different order count as
        // a different key.
        if (a.Count != b.Count)
        {
            return false;
        }
        for (var i = 0; i < a.Count; i++)
        {
            // Names are compared ignoring case, but Order must match exactly, so ascending against
            // descending on the same column counts as a difference.
            if (!string.Equals(a[i].ColumnName, b[i].ColumnName, StringComparison.OrdinalIgnoreCase) || a[i].Order != b[i].Order)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Normaliza una expresión CHECK para compararla entre versiones: quita espacios sobrantes y
    /// pasa las palabras clave a mayúsculas fuera de las cadenas de caracteres. No intenta ser un
    /// parser completo, solo evitar marcar la restricción como cambiada por diferencias de formato.
    /// </summary>
    internal static string NormalizeExpression(string? expression)
    {
        // Null, empty and whitespace-only expressions all normalize to the empty string, so they
        // compare as equal to each other.
        if (string.IsNullOrWhiteSpace(expression))
        {
            return string.Empty;
        }
        // The buffer is sized at twice the input because operators get padded with spaces on both
        // sides. The capacity is only a starting size.
        var sb = new StringBuilder(expression.Length * 2);
        var inString = false;
        for (var i = 0; i < expression.Length; i++)
        {
            var ch = expression[i];
            // Each apostrophe flips the in-string state. A doubled apostrophe inside a literal
            // flips it twice, so the state after the literal is still correct.
            if (ch == '\'')
            {
                inString = !inString;
                sb.Append(ch);
                continue;
            }
            if (inString)
            {
                sb.Append(ch);
                continue;
            }
            // Two-character operators are checked before single ones so that "<=" stays one token.
            // For example, "a>=1" becomes "A >= 1" rather than "A > = 1".
            if (i < expression.Length - 1 && IsTwoCharOperator(ch, expression[i + 1]))
            {
                sb.Append(' ').Append(ch).Append(expression[i + 1]).Append(' ');
                i++;
                continue;
            }
            // Single-character operators and parentheses are padded with spaces, so "(a>0)" and "(
            // a > 0 )" end up with the same tokens.
            if ("()=<>,+-*/|".Contains(ch, StringComparison.Ordinal))
            {
                sb.Append(' ').Append(ch).Append(' ');
                continue;
            }
            // Outside literals every character is upper-cased, which covers column names as well
            // as keywords. Text inside quotes keeps its case.
            sb.Append(char.ToUpperInvariant(ch));
        }
        // Splitting on whitespace and joining with single spaces collapses the padding added above
        // and any spaces, tabs or line breaks that were already there.
        return string.Join(' ', sb.ToString().Split([' ', '\t', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries));

        static bool IsTwoCharOperator(char a, char b) => (a, b) switch
        {
            ('<', '=') or ('>', '=') or ('<', '>') or ('!', '=') or ('|', '|') => true,
            _ => false
        };
    }

    private static void AddConstraintDrops(
        DdlScript script, string qualified, List<ConstraintDefinition> dropped, AlterTableOptions alterOpt, string tableName)
    {
        // Foreign keys are dropped first, so a unique or primary key that a foreign key depends on
        // is not removed while that foreign key still exists. OrderBy is stable, so the others
        // keep the order in which they were found.
        foreach (var c in dropped.OrderBy(c => c.Kind == ConstraintKind.ForeignKey ? 0 : 1))
        {
            // A constraint without a name cannot be targeted by DROP CONSTRAINT, so it becomes a
            // script comment instead of a statement.
            if (string.IsNullOrWhiteSpace(c.Name))
            {
                script.AddComment($"ATENCIÓN: hay que eliminar una restricción {DescribeKind(c.Kind)} que no tiene nombre. Consúltela en QSYS2.SYSCST y bórrela a mano.");
                continue;
            }
            // Without UseCascade nothing is appended, and the statement takes the database's
            // default drop behaviour.
            var cascade = alterOpt.UseCascade ? " CASCADE" : string.Empty;
            script.Add(
                $"ALTER TABLE {qualified} DROP CONSTRAINT {Db2Identifier.Quote(c.Name)}{cascade}",
                DdlStatementKind.DropConstraint,
                // Soltar la llave primaria elimina su índice implícito, y eso conviene que se
                // note en el resumen.
                c.Kind == ConstraintKind.PrimaryKey ? DdlRisk.Recreates : DdlRisk.Safe,
                $"Elimina la restricción {DescribeKind(c.Kind)} '{c.Name}'.",
                targetObject: tableName,
                warnings: c.Kind == ConstraintKind.PrimaryKey
                    ? ["Al quitar la llave primaria se elimina también su índice implícito."]
                    : []);
        }
    }

    private static void AddConstraintAdds(
        DdlScript script, string qualified, List<ConstraintDefinition> added, DdlGeneratorOptions opt, string tableName)
    {
        // Se añaden al final para no chocar con datos que todavía no hayan llegado. Entre ellas,
        // la llave primaria primero y las foráneas al final.
        static int OrderOf(ConstraintDefinition c) => c.Kind switch
        {
            ConstraintKind.PrimaryKey => 0,
            ConstraintKind.Unique => 1,
            ConstraintKind.Check => 2,
            _ => 3
        };

        // Sorting by OrderOf puts the primary key first and foreign keys last, so a new foreign
        // key can refer to a unique or primary key added in the same script.
        foreach (var c in added.OrderBy(OrderOf))
        {
            var sb = new StringBuilder();
            sb.Append("ALTER TABLE ").Append(qualified).Append(opt.NewLine);
            sb.Append(opt.Indent).Append("ADD ");

            // An unnamed constraint gets no CONSTRAINT clause at all, and the database names it.
            if (!string.IsNullOrWhiteSpace(c.Name))
            {
                sb.Append("CONSTRAINT ").Append(Db2Identifier.Quote(c.Name));
                // FOR SYSTEM NAME is written only when system names are enabled and the system
                // name is set and differs from the SQL name, ignoring case.
                if (opt.IncludeSystemNames && !string.IsNullOrWhiteSpace(c.SystemName)
                    && !string.Equals(c.SystemName, c.Name, StringComparison.OrdinalIgnoreCase))
                {
                    sb.Append(" FOR SYSTEM NAME ").Append(Db2Identifier.Quote(c.SystemName));
                }
                sb.Append(' ');
            }

            var warnings = new List<string>();
            switch (c)
            {
                case PrimaryKeyDefinition pk:
                    sb.Append("PRIMARY KEY ").Append(SqlFormatting.RenderKeyColumns(pk.Columns));
                    warnings.Add("Si la tabla ya tiene filas con valores duplicados o nulos en esas columnas, el ALTER fallará.");
                    break;
                case UniqueConstraintDefinition uq:
                    sb.Append("UNIQUE ").Append(SqlFormatting.RenderKeyColumns(uq.Columns));
                    warnings.Add("Si la tabla ya tiene filas con valores duplicados en esas columnas, el ALTER fallará.");
                    break;
                case CheckConstraintDefinition ck:
                    {
                        // Surrounding whitespace is trimmed before the parenthesis check, so outer
                        // parentheses preceded by blanks are still recognized.
                        var expression = ck.Expression.Trim();
                        // El CHECK del catálogo suele venir entre paréntesis; se reutiliza el
                        // envoltorio si existe y se añade en caso contrario.
                        var body = IsWrappedInParentheses(expression) ? expression[1..^1].Trim() : expression;
                        sb.Append("CHECK (").Append(body).Append(')');
                        warnings.Add("Si alguna fila existente no cumple la condición, el ALTER fallará.");
                        break;
                    }
                case ForeignKeyDefinition fk:
                    sb.Append("FOREIGN KEY ").Append(SqlFormatting.RenderKeyColumns(fk.Columns));
                    sb.Append(" REFERENCES ").Append(SqlFormatting.QualifiedName(fk.ReferencedLibrary, fk.ReferencedTable, opt));
                    // An empty referenced-column list leaves the REFERENCES clause without a
                    // column list, so the referenced table's own key decides the columns.
                    if (fk.ReferencedColumns.Count > 0)
                    {
                        sb.Append(' ').Append(SqlFormatting.RenderColumnNames(fk.ReferencedColumns));
                    }
                    // NO ACTION is never written for ON DELETE or ON UPDATE, so unchanged clauses
                    // stay out of the statement.
                    if (fk.OnDelete != ReferentialAction.NoAction)
                    {
                        sb.Append(" ON DELETE ").Append(SqlFormatting.RenderReferentialAction(fk.OnDelete));
                    }
                    if (fk.OnUpdate != ReferentialAction.NoAction)
                    {
                        sb.Append(" ON UPDATE ").Append(SqlFormatting.RenderReferentialAction(fk.OnUpdate));
                    }
                    warnings.Add("Si alguna fila existente apunta a una clave que no existe en la tabla padre, el ALTER fallará.");
                    break;
            }

            // Every add is marked Safe; the data problems that could make it fail are carried only
            // as warnings.
            script.Add(sb.ToString(), c.Kind == ConstraintKind.ForeignKey ? DdlStatementKind.AddForeignKey : DdlStatementKind.AlterTable,
                DdlRisk.Safe, $"Añade la restricción {DescribeKind(c.Kind)}" + (string.IsNullOrWhiteSpace(c.Name) ? "." : $" '{c.Name}'."),
                targetObject: tableName, warnings: warnings);
        }
    }

    // ------------------------------------------------------------------
    // Columnas
    // ------------------------------------------------------------------

    private static void AddColumnRenames(DdlScript script, string qualified, TableDefinition original, TableDefinition modified, AlterTableOptions alterOpt, DdlGeneratorOptions opt)
    {
        // El renombrado se hace en pasos: añadir la columna nueva, copiar los datos y soltar
        // la vieja.
        foreach (var (from, to) in alterOpt.ColumnRenames)
        {
            // A rename pair whose source is not in the original, or whose target is not in the
            // edited definition, is skipped with no comment or warning.
            var before = original.FindColumn(from);
            var after = modified.FindColumn(to);
            if (before is null || after is null)
            {
                continue;
            }

            script.AddComment($"DB2 for i no tiene ALTER TABLE ... RENAME COLUMN. Para renombrar '{from}' a " +
                              $"'{to}' hay que añadir la columna nueva, copiar los datos y borrar la vieja. " +
                              "Revise el resultado antes de ejecutar.");

            // The ADD uses a clone of the target column with IsNullable forced to true, so it can
            // be added to a table that already has rows before any data is copied. The modified
            // definition keeps its own nullability for the NOT NULL step.
            var addition = after.Clone();
            var addedNullable = addition.Clone();
            addedNullable.IsNullable = true;
            script.Add(
                $"ALTER TABLE {qualified}{opt.NewLine}{opt.Indent}ADD COLUMN {SqlFormatting.RenderColumnDefinition(addedNullable, opt)}",
                DdlStatementKind.AlterTable, DdlRisk.Recreates,
                $"Paso 1 de 3 del renombrado: añade la columna '{to}'.", modified.Name);

            // The copy is a plain UPDATE with no WHERE clause, so every row's value moves from the
            // old column to the new one.
            script.Add(
                $"UPDATE {qualified} SET {Db2Identifier.Quote(to)} = {Db2Identifier.Quote(from)}",
                DdlStatementKind.AlterTable, DdlRisk.Safe,
                $"Paso 2 de 3 del renombrado: copia los datos de '{from}' a '{to}'.", modified.Name);

            // NOT NULL is applied only after the copy and only when the target column is declared
            // NOT NULL. A nullable target skips this statement.
            if (!after.IsNullable)
            {
                script.Add(
                    $"ALTER TABLE {qualified}{opt.NewLine}{opt.Indent}ALTER COLUMN {Db2Identifier.Quote(to)} SET NOT NULL",
                    DdlStatementKind.AlterTable, DdlRisk.Recreates,
                    $"Paso 3 de 3 del renombrado: aplica NOT NULL a '{to}'.", modified.Name);
            }

            // The old column is dropped last and marked DataLoss. CASCADE or RESTRICT is always
            // written explicitly, following UseCascade.
            script.Add(
                $"ALTER TABLE {qualified}{opt.NewLine}{opt.Indent}DROP COLUMN {Db2Identifier.Quote(from)}" + (alterOpt.UseCascade ? " CASCADE" : " RESTRICT"),
                DdlStatementKind.AlterTable, DdlRisk.DataLoss,
                $"Elimina la columna original '{from}' tras copiar sus datos.", modified.Name,
                warnings: [$"Se pierde definitivamente la columna '{from}'. Verifique que el paso de copia terminó bien."]);
        }
    }

    private void AddColumnChanges(
        DdlScript script, string qualified, TableDefinition original, TableDefinition modified, AlterTableOptions alterOpt, DdlGeneratorOptions opt)
    {
        // Columnas añadidas: cualquier columna de la editada que no existe en el original y no fue
        // emparejada por un renombrado. Se emite ANTES que las modificaciones y las bajas para que
        // las columnas añadidas ya estén cuando se alteren las demás.
        var renamed = new HashSet<string>(alterOpt.ColumnRenames.Keys, StringComparer.OrdinalIgnoreCase);
        // Rename targets are excluded from the added and altered loops below, because
        // AddColumnRenames has already created and filled them.
        var renamedTargets = new HashSet<string>(alterOpt.ColumnRenames.Values, StringComparer.OrdinalIgnoreCase);

        // New columns are added first, then existing columns are altered, then removed columns are
        // dropped, so that alterations run with the added columns already present.
        foreach (var added in modified.Columns)
        {
            // A column counts as new only if it is neither a rename target nor found in the
            // original by FindColumn.
            if (renamedTargets.Contains(added.Name) || original.FindColumn(added.Name) is not null)
            {
                continue;
            }
            var warnings = new List<string>();
            // Every added column is marked Recreates and gets the recreation warnings, whether or
            // not it also gets the NOT NULL warning.
            var risk = DdlRisk.Recreates;
            // Una columna nueva NOT NULL sin valor por defecto falla si la tabla ya tiene filas;
            // se avisa de ello.
            if (!added.IsNullable && added.DefaultValue is null && !added.UseSystemDefault
                && added.Identity == IdentityGeneration.Never && added.Generated == GeneratedColumnKind.None)
            {
                warnings.Add($"La columna '{added.Name}' es NOT NULL y no tiene valor por defecto. Si la tabla ya tiene filas, el ALTER fallará: añada DEFAULT o permita nulos.");
            }
            // The NOT NULL warning is skipped when the column has a default, uses the system
            // default, or is an identity or generated column, because those supply values for
            // existing rows.
            AddRecreationWarnings(warnings, alterOpt);
            script.Add(
                $"ALTER TABLE {qualified}{opt.NewLine}{opt.Indent}ADD COLUMN {SqlFormatting.RenderColumnDefinition(added, opt)}",
                DdlStatementKind.AlterTable, risk,
                $"Añade la columna '{added.Name}' ({SqlFormatting.RenderDataType(added, opt.IncludeCcsid)}).",
                modified.Name, warnings);
        }

        // Columns that exist in both definitions are passed on to AddColumnAlterations, which
        // emits nothing when nothing relevant changed.
        foreach (var mod in modified.Columns)
        {
            if (renamedTargets.Contains(mod.Name))
            {
                continue;
            }
            var before = original.FindColumn(mod.Name);
            if (before is null)
            {
                continue;
            }
            AddColumnAlterations(script, qualified, before, mod, modified.Name, alterOpt, opt);
        }

        // Dropping columns is opt-in. Without AllowDropColumn, a column missing from the edited
        // definition is left in the table.
        if (alterOpt.AllowDropColumn)
        {
            foreach (var removed in original.Columns)
            {
                // Rename sources are skipped here because AddColumnRenames already emitted their
                // DROP COLUMN.
                if (renamed.Contains(removed.Name) || modified.FindColumn(removed.Name) is not null)
                {
                    continue;
                }
                script.Add(
                    $"ALTER TABLE {qualified}{opt.NewLine}{opt.Indent}DROP COLUMN {Db2Identifier.Quote(removed.Name)}" + (alterOpt.UseCascade ? " CASCADE" : " RESTRICT"),
                    DdlStatementKind.AlterTable, DdlRisk.DataLoss,
                    $"Elimina la columna '{removed.Name}' y todos sus datos.", modified.Name,
                    warnings: [$"Se pierden definitivamente los datos de la columna '{removed.Name}'.",
                               alterOpt.UseCascade ? "Con CASCADE se eliminarán también las vistas e índices que la usen." : "Con RESTRICT el ALTER fallará si alguna vista o índice usa la columna."]);
            }
        }
    }

    /// <summary>
    /// Genera el o los ALTER TABLE ... ALTER COLUMN necesarios para una columna que ha cambiado de
    /// tipo, longitud, nulabilidad, valor por defecto, identidad o CCSID.
    /// </summary>
    private void AddColumnAlterations(
        DdlScript script, string qualified, ColumnDefinition original, ColumnDefinition modified,
        string tableName, AlterTableOptions alterOpt, DdlGeneratorOptions opt)
    {
        // All changes to one column are collected and emitted as a single ALTER COLUMN statement.
        // Its risk is the highest of the individual changes.
        var alterations = new List<string>();
        var warnings = new List<string>();
        var risk = DdlRisk.Safe;

        // DataTypesEqual decides whether a type change exists at all. ClassifyTypeChange then only
        // sets the risk and warnings, and the SET DATA TYPE clause is always the modified type.
        if (!DataTypesEqual(original, modified))
        {
            var analysis = ClassifyTypeChange(original, modified);
            risk = Max(risk, analysis.Risk);
            warnings.AddRange(analysis.Warnings);
            alterations.Add($"SET DATA TYPE {SqlFormatting.RenderDataType(modified, opt.IncludeCcsid)}");
        }

        // Both directions of a nullability change are marked Recreates. Only setting NOT NULL adds
        // a warning, since existing nulls make it fail.
        if (original.IsNullable != modified.IsNullable)
        {
            if (modified.IsNullable)
            {
                alterations.Add("DROP NOT NULL");
                risk = Max(risk, DdlRisk.Recreates);
            }
            else
            {
                alterations.Add("SET NOT NULL");
                risk = Max(risk, DdlRisk.Recreates);
                warnings.Add($"Si alguna fila tiene NULL en '{modified.Name}', el ALTER fallará. Actualice esas filas antes de ejecutar.");
            }
        }

        // Defaults are compared ordinally, so a default that differs only in spacing or letter
        // case also produces a SET DEFAULT.
        if (!string.Equals(original.DefaultValue, modified.DefaultValue, StringComparison.Ordinal)
            || original.UseSystemDefault != modified.UseSystemDefault)
        {
            // UseSystemDefault wins over an explicit value and produces a bare SET DEFAULT. A
            // value is trimmed before use, and if neither is set the default is dropped.
            if (modified.UseSystemDefault)
            {
                alterations.Add("SET DEFAULT");
            }
            else if (modified.DefaultValue is { } defaultValue)
            {
                alterations.Add($"SET DEFAULT {defaultValue.Trim()}");
            }
            else
            {
                alterations.Add("DROP DEFAULT");
            }
        }

        // Any change of identity mode is marked Recreates. Going to Never drops the identity, and
        // any other mode is rendered with the shared identity clause.
        if (original.Identity != modified.Identity)
        {
            if (modified.Identity == IdentityGeneration.Never)
            {
                alterations.Add("DROP IDENTITY");
                risk = Max(risk, DdlRisk.Recreates);
            }
            else
            {
                // The identity clause is trimmed at the start because here it follows the indented
                // line rather than a column definition.
                alterations.Add(SqlFormatting.RenderIdentityClause(modified).TrimStart());
                risk = Max(risk, DdlRisk.Recreates);
                warnings.Add("Al convertir una columna existente en IDENTITY, DB2 exige que los valores actuales no entren en conflicto con la secuencia.");
            }
        }

        // When only properties outside this comparison differ, the column produces no statement.
        if (alterations.Count == 0)
        {
            return;
        }

        // A change that only touches the default stays Safe and gets no recreation warnings.
        if (risk != DdlRisk.Safe)
        {
            AddRecreationWarnings(warnings, alterOpt);
        }

        // Example output for a column that became NOT NULL with a new default: ALTER TABLE, then
        // ALTER COLUMN "X", then the SET NOT NULL and SET DEFAULT 0 clauses, each on its own line
        // at double indent. The description joins the same clauses with semicolons.
        var sb = new StringBuilder();
        sb.Append("ALTER TABLE ").Append(qualified).Append(opt.NewLine);
        sb.Append(opt.Indent).Append("ALTER COLUMN ").Append(Db2Identifier.Quote(modified.Name));
        foreach (var alteration in alterations)
        {
            sb.Append(opt.NewLine).Append(opt.Indent).Append(opt.Indent).Append(alteration);
        }
        script.Add(sb.ToString(), DdlStatementKind.AlterTable, risk,
            $"Modifica la columna '{modified.Name}': {string.Join("; ", alterations)}.",
            tableName, warnings);
    }

    // ------------------------------------------------------------------
    // Cambio de tipo
    // ------------------------------------------------------------------

    /// <summary>
    /// Analiza un cambio de tipo y decide si es seguro, si recrea el archivo o si puede perder
    /// datos. No cambia el resultado que IBM i produciría: se limita a explicarlo antes.
    /// </summary>
    public static TypeChangeAnalysis ClassifyTypeChange(ColumnDefinition original, ColumnDefinition modified)
    {
        // Risk starts at Recreates, never Safe, and is raised to DataLoss when any check below
        // finds possible truncation or overflow.
        var warnings = new List<string>();
        var before = original.TypeInfo;
        var after = modified.TypeInfo;
        // A missing length falls back to the type's default length, so an omitted length and an
        // explicit default length compare as equal.
        var oldLength = original.Length ?? before.DefaultLength;
        var newLength = modified.Length ?? after.DefaultLength;

        // Same base type: only length, scale and CCSID matter. Any one of the shrink checks below
        // is enough to make the result DataLoss.
        if (before.Type == after.Type)
        {
            // Mismo tipo: únicamente importan longitud, decimales y CCSID.
            var risk = DdlRisk.Recreates;
            if (newLength < oldLength)
            {
                warnings.Add($"Se reduce la longitud de {oldLength} a {newLength}. " +
                             "Los valores que no quepan se truncarán o el ALTER fallará.");
                risk = DdlRisk.DataLoss;
            }

            // A null scale counts as 0 on both sides.
            var oldScale = original.Scale ?? 0;
            var newScale = modified.Scale ?? 0;
            if (newScale < oldScale)
            {
                warnings.Add($"Se reducen los decimales de {oldScale} a {newScale}. Se perderá precisión.");
                risk = DdlRisk.DataLoss;
            }
            // For numeric types the integer digits are length minus scale. For example,
            // DECIMAL(9,2) to DECIMAL(9,3) keeps the total of 9 but drops from 7 to 6 integer
            // digits, so this warns and returns DataLoss.
            if (before.IsNumeric && newLength - newScale < oldLength - oldScale)
            {
                // Menos dígitos enteros aunque total siga igual.
                warnings.Add("Se reduce la cantidad de dígitos enteros. Los valores grandes provocarán un error de desbordamiento.");
                risk = DdlRisk.DataLoss;
            }

            // A CCSID change only warns and does not raise the risk. It is reported only for types
            // that support a CCSID, and a null CCSID is shown as the job's.
            if (original.Ccsid != modified.Ccsid && before.SupportsCcsid)
            {
                warnings.Add($"Cambia el CCSID de {original.Ccsid?.ToString() ?? "(del trabajo)"} a {modified.Ccsid?.ToString() ?? "(del trabajo)"}. " +
                             "DB2 convertirá los datos; los caracteres que no existan en la codificación destino se sustituirán.");
            }

            return new TypeChangeAnalysis(risk, warnings);
        }

        // Familias distintas.
        var compatible = (before.IsCharacter && after.IsCharacter)
                         || (before.IsGraphic && after.IsGraphic)
                         || (before.IsBinary && after.IsBinary)
                         || (before.IsNumeric && after.IsNumeric);

        // Types in different families, for example numeric to date or character to numeric, are
        // always classified as DataLoss.
        if (!compatible)
        {
            // Pasar, por ejemplo, de un tipo numérico a una fecha tiene poco recorrido seguro:
            // DB2 exigirá una conversión explícita que puede fallar fila a fila.
            warnings.Add($"Cambio de tipo incompatible: de {before.SqlName} a {after.SqlName}. " +
                         "DB2 rechazará el ALTER o convertirá los datos con pérdida. Lo seguro es crear una tabla nueva y migrar los datos.");
            return new TypeChangeAnalysis(DdlRisk.DataLoss, warnings);
        }

        // Numeric-to-numeric changes compare the approximate integer capacity from NumericCapacity
        // rather than declared lengths.
        if (before.IsNumeric && after.IsNumeric)
        {
            // Pasar a un tipo con menos capacidad es lo más peligroso: los valores grandes chocan.
            var narrowing = NumericCapacity(after.Type, newLength) < NumericCapacity(before.Type, oldLength);
            // For example, INTEGER (10) to SMALLINT (5) is narrowing and returns DataLoss. A
            // decimal with 7 declared digits to INTEGER (10) is not, and returns Recreates with a
            // conversion note.
            if (narrowing)
            {
                warnings.Add($"El tipo {after.SqlName} tiene menos capacidad que {before.SqlName}. " +
                             "Los valores que no quepan provocarán un error de desbordamiento.");
                return new TypeChangeAnalysis(DdlRisk.DataLoss, warnings);
            }
            warnings.Add($"Cambio de {before.SqlName} a {after.SqlName}: DB2 convertirá los datos.");
            return new TypeChangeAnalysis(DdlRisk.Recreates, warnings);
        }

        // Within the character, graphic or binary families, a shorter target length is DataLoss.
        // An equal or longer length falls through to Recreates.
        if (newLength < oldLength)
        {
            warnings.Add($"Se reduce la longitud de {oldLength} a {newLength} al pasar de {before.SqlName} " +
                         $"a {after.SqlName}. Los valores largos se truncarán.");
            return new TypeChangeAnalysis(DdlRisk.DataLoss, warnings);
        }

        warnings.Add($"Cambio de {before.SqlName} a {after.SqlName}.");
        return new TypeChangeAnalysis(DdlRisk.Recreates, warnings);
    }

    /// <summary>
    /// Capacidad aproximada de un tipo numérico en dígitos enteros, para comparar anchos. No es
    /// un valor SQL: solo sirve para deducir si pasar de un tipo a otro estrecha el campo.
    /// </summary>
    private static int NumericCapacity(Db2DataType type, int declaredLength)
        => type switch
        {
            Db2DataType.SmallInt => 5,
            Db2DataType.Integer => 10,
            Db2DataType.BigInt => 19,
            Db2DataType.Real => 7,        // orientativo
            Db2DataType.Double => 15,     // orientativo
            Db2DataType.DecFloat => declaredLength == 16 ? 16 : 34,
            _ => declaredLength           // decimal externo: dígitos declarados
        };

    private static bool DataTypesEqual(ColumnDefinition a, ColumnDefinition b)
    {
        if (a.DataType != b.DataType)
        {
            return false;
        }
        // Lengths are compared after applying each type's default, and scales after treating null
        // as 0. Any difference in type, length, scale, CCSID or Allocate counts as a type change.
        var la = a.Length ?? a.TypeInfo.DefaultLength;
        var lb = b.Length ?? b.TypeInfo.DefaultLength;
        if (la != lb || (a.Scale ?? 0) != (b.Scale ?? 0))
        {
            return false;
        }
        return a.Ccsid == b.Ccsid && a.Allocate == b.Allocate;
    }

    private static void AddRecreationWarnings(List<string> warnings, AlterTableOptions alterOpt)
    {
        // The threshold is inclusive: a RowCount of 100,000 or more gets the specific message with
        // the formatted row count. A null or smaller count gets the generic message.
        if (alterOpt.RowCount is { } rows && rows >= LargeTableRowThreshold)
        {
            warnings.Add($"La tabla tiene {rows:N0} filas. DB2 for i recreará internamente el archivo: " +
                         "la operación puede tardar mucho y la tabla quedará bloqueada mientras dure.");
        }
        else
        {
            warnings.Add("DB2 for i puede recrear internamente el archivo para aplicar este cambio. " +
                         "En tablas grandes la operación es lenta y bloquea la tabla.");
        }

        // The dependent logical file warning is added only when the count is known and greater
        // than zero.
        if (alterOpt.DependentLogicalFiles is { } logical && logical > 0)
        {
            warnings.Add($"Hay {logical} archivo(s) lógico(s) dependiente(s) que se reconstruirán automáticamente, " +
                         "lo que añade tiempo a la operación.");
        }
    }

    // ------------------------------------------------------------------
    // Índices
    // ------------------------------------------------------------------

    private static void AddIndexDrops(DdlScript script, TableDefinition original, TableDefinition modified, DdlGeneratorOptions opt)
    {
        // Original indexes are matched to edited ones by name, ignoring case. An index that is
        // missing or whose definition changed is dropped, before the column changes run.
        foreach (var index in original.Indexes)
        {
            var match = modified.Indexes.FirstOrDefault(i => string.Equals(i.Name, index.Name, StringComparison.OrdinalIgnoreCase));
            if (match is null || !IndexesEqual(index, match))
            {
                script.Add(IndexDdlGenerator.BuildDropIndex(index, opt));
            }
        }
    }

    private static void AddIndexCreates(DdlScript script, TableDefinition original, TableDefinition modified, DdlGeneratorOptions opt)
    {
        // IndexDdlGenerator.Generate can return several statements for one index, which is why its
        // result is added with AddRange.
        var gen = new IndexDdlGenerator();
        foreach (var index in modified.Indexes)
        {
            // This check mirrors AddIndexDrops. An index that changed was dropped there and is
            // created again here, after the columns reach their final shape.
            var match = original.Indexes.FirstOrDefault(i => string.Equals(i.Name, index.Name, StringComparison.OrdinalIgnoreCase));
            if (match is not null && IndexesEqual(match, index))
            {
                // Índice idéntico: se reutiliza para no perderlo y no reconstruirlo.
                continue;
            }
            script.AddRange(gen.Generate(index, opt));
        }
    }

    /// <summary>Indica si dos índices son equivalentes a efectos del DDL.</summary>
    public static bool IndexesEqual(IndexDefinition a, IndexDefinition b)
    {
        // The index name is not compared here, because the callers already matched indexes by
        // name. WHERE clauses go through NormalizeExpression, and include columns are compared in
        // order, ignoring case.
        return a.Uniqueness == b.Uniqueness
               && a.IsEncodedVector == b.IsEncodedVector
               && KeyColumnsEqual(a.Columns, b.Columns)
               && NormalizeExpression(a.WhereClause) == NormalizeExpression(b.WhereClause)
               && a.IncludeColumns.SequenceEqual(b.IncludeColumns, StringComparer.OrdinalIgnoreCase);
    }

    // ------------------------------------------------------------------
    // Etiquetas y comentarios
    // ------------------------------------------------------------------

    private static void AddLabelAndCommentChanges(DdlScript script, string qualified, TableDefinition original, TableDefinition modified, DdlGeneratorOptions opt)
    {
        // Table text and comment are compared ordinally, so any change, including letter case,
        // emits a new LABEL or COMMENT.
        if (!string.Equals(original.Text, modified.Text, StringComparison.Ordinal))
        {
            script.Add(
                $"LABEL ON TABLE {qualified} IS {SqlFormatting.QuoteText(modified.Text, 50)}",
                DdlStatementKind.Label, DdlRisk.Safe, "Actualiza el texto descriptivo de la tabla.", targetObject: modified.Name);
        }
        if (!string.Equals(original.Comment, modified.Comment, StringComparison.Ordinal))
        {
            script.Add(
                $"COMMENT ON TABLE {qualified} IS {SqlFormatting.QuoteText(modified.Comment, 0)}",
                DdlStatementKind.CommentOn, DdlRisk.Safe, "Actualiza el comentario de la tabla.", targetObject: modified.Name);
        }

        // Only columns present in both definitions are considered, so new columns get no LABEL or
        // COMMENT statements from this method.
        var labeled = modified.Columns
            .Where(c => original.FindColumn(c.Name) is { } o && !string.Equals(o.ColumnHeading, c.ColumnHeading, StringComparison.Ordinal))
            .ToList();
        if (labeled.Count > 0)
        {
            // All changed headings go into one LABEL ON COLUMN statement with a list inside
            // parentheses, one column per line.
            var lines = labeled.Select(c => $"{opt.Indent}{Db2Identifier.Quote(c.Name)} IS {SqlFormatting.QuoteText(c.ColumnHeading, 60)}");
            script.Add($"LABEL ON COLUMN {qualified}{opt.NewLine}({opt.NewLine}{string.Join("," + opt.NewLine, lines)}{opt.NewLine})",
                DdlStatementKind.Label, DdlRisk.Safe, $"Actualiza el encabezado de {labeled.Count} columna(s).", targetObject: modified.Name);
        }

        // Column text gets its own LABEL ON COLUMN statement using the TEXT IS form, separate from
        // the headings.
        var descriptions = modified.Columns
            .Where(c => original.FindColumn(c.Name) is { } o && !string.Equals(o.Text, c.Text, StringComparison.Ordinal))
            .ToList();
        if (descriptions.Count > 0)
        {
            var lines = descriptions.Select(c => $"{opt.Indent}{Db2Identifier.Quote(c.Name)} TEXT IS {SqlFormatting.QuoteText(c.Text, 50)}");
            script.Add($"LABEL ON COLUMN {qualified}{opt.NewLine}({opt.NewLine}{string.Join("," + opt.NewLine, lines)}{opt.NewLine})",
                DdlStatementKind.Label, DdlRisk.Safe, $"Actualiza el texto de {descriptions.Count} columna(s).", targetObject: modified.Name);
        }

        // Column comments are grouped the same way into a single COMMENT ON COLUMN statement.
        var commented = modified.Columns
            .Where(c => original.FindColumn(c.Name) is { } o && !string.Equals(o.Comment, c.Comment, StringComparison.Ordinal))
            .ToList();
        if (commented.Count > 0)
        {
            var lines = commented.Select(c => $"{opt.Indent}{Db2Identifier.Quote(c.Name)} IS {SqlFormatting.QuoteText(c.Comment, 0)}");
            script.Add($"COMMENT ON COLUMN {qualified}{opt.NewLine}({opt.NewLine}{string.Join("," + opt.NewLine, lines)}{opt.NewLine})",
                DdlStatementKind.CommentOn, DdlRisk.Safe, $"Actualiza el comentario de {commented.Count} columna(s).", targetObject: modified.Name);
        }
    }

    // ------------------------------------------------------------------
    // Utilidades
    // ------------------------------------------------------------------

    private static DdlRisk Max(DdlRisk a, DdlRisk b) => (DdlRisk)Math.Max((int)a, (int)b);

    /// <summary>
    /// Returns true only when the first parenthesis closes at the last character. "(a &gt; 0)" is
    /// wrapped, while "(a) AND (b)" is not because depth returns to zero at the first ")", so its
    /// parentheses are kept.
    /// </summary>
    private static bool IsWrappedInParentheses(string text)
    {
        // Text shorter than two characters, or not starting with "(" and ending with ")", can't be
        // wrapped.
        if (text.Length < 2 || text[0] != '(' || text[^1] != ')')
        {
            return false;
        }
        // The loop stops before the last character, so depth only reaches zero early if an inner
        // ")" closes the opening parenthesis.
        var depth = 0;
        for (var i = 0; i < text.Length - 1; i++)
        {
            if (text[i] == '(')
            {
                depth++;
            }
            else if (text[i] == ')')
            {
                depth--;
            }
            // Depth hitting zero before the end means the opening parenthesis was already closed,
            // so the outer pair does not enclose the whole text.
            if (depth == 0)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Maps a constraint kind to the SQL keyword used in descriptions and warnings. Any other kind
    /// falls back to its enum name.
    /// </summary>
    private static string DescribeKind(ConstraintKind kind) => kind switch
    {
        ConstraintKind.PrimaryKey => "PRIMARY KEY",
        ConstraintKind.Unique => "UNIQUE",
        ConstraintKind.ForeignKey => "FOREIGN KEY",
        ConstraintKind.Check => "CHECK",
        _ => kind.ToString()
    };
}
