/*
 * Compares two library models, one object kind at a time, and collects a ComparisonItem for each
 * object that exists on only one side or differs. Equal objects are collected too when the options
 * ask for it. Compare runs the enabled categories in a fixed order. Tables use their own loop, and
 * CompareTable breaks each table into column, constraint and index PropertyDifference entries.
 * Views, indexes, routines, triggers and sequences share CompareCollection, with a per-kind
 * delegate that lists their differences. Every category matches names case-insensitively and first
 * passes them through IsIncluded, which reads the name filter and exclusions from the options held
 * for the instance's lifetime.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using MibeTo.Core.Model;
using MibeTo.DdlGenerator;

namespace MibeTo.Compare;

/// <summary>
/// Compara el modelo de dos librerías (origen vs destino) y produce la lista de
/// diferencias para mostrar al DBA y para generar la secuencia ALTER/CREATE/DROP.
/// </summary>
public sealed partial class LibraryComparer
{
    /// <summary>
    /// Read-only for the instance's lifetime; every comparison step reads its flags and filters
    /// from here, so one comparer applies the same rules to every object kind.
    /// </summary>
    private readonly CompareOptions _options;

    public LibraryComparer(CompareOptions? options = null)
    {
        // A null argument means a fresh CompareOptions with its own defaults, so callers can omit
        // options entirely.
        _options = options ?? new CompareOptions();
    }

    /// <summary>
    /// Categories run in order: tables, views, indexes, routines, triggers, sequences, and their
    /// items are appended to the result in that order. A cancellation throws out of the current
    /// category, and no partial result is returned.
    /// </summary>
    public LibraryComparisonResult Compare(
        LibraryModel source,
        LibraryModel target,
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(target);

        // One result object is shared by all category methods; each one only appends to its Items
        // list.
        var result = new LibraryComparisonResult { Source = source, Target = target };

        if (_options.CompareTables)
        {
            progress?.Report("Comparando tablas...");
            CompareTables(source, target, result, cancellationToken);
        }
        if (_options.CompareViews)
        {
            progress?.Report("Comparando vistas...");
            CompareViews(source, target, result, cancellationToken);
        }
        if (_options.CompareIndexes)
        {
            progress?.Report("Comparando índices...");
            CompareIndexes(source, target, result, cancellationToken);
        }
        if (_options.CompareRoutines)
        {
            progress?.Report("Comparando procedimientos y funciones...");
            CompareRoutines(source, target, result, cancellationToken);
        }
        if (_options.CompareTriggers)
        {
            progress?.Report("Comparando triggers...");
            CompareTriggers(source, target, result, cancellationToken);
        }
        if (_options.CompareSequences)
        {
            progress?.Report("Comparando secuencias...");
            CompareSequences(source, target, result, cancellationToken);
        }

        // Reported only after every enabled category has added its items, so the summary covers
        // the whole comparison.
        progress?.Report(result.Summary);
        return result;
    }

    #region Tablas

    private void CompareTables(LibraryModel source, LibraryModel target, LibraryComparisonResult result,
        CancellationToken cancellationToken)
    {
        // ToDictionary throws ArgumentException if the target holds two tables whose names differ
        // only by letter case.
        var targetByName = target.Tables.ToDictionary(t => t.Name, StringComparer.OrdinalIgnoreCase);
        // Holds every included source table name, whether or not it was found in the target, so
        // the second loop never reports those names as target-only.
        var matchedTargets = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var sourceTable in source.Tables)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!IsIncluded(sourceTable.Name))
            {
                continue;
            }
            // Recorded before the lookup, so a table that is missing from the target still keeps a
            // same-named target table out of the second loop.
            matchedTargets.Add(sourceTable.Name);

            if (!targetByName.TryGetValue(sourceTable.Name, out var targetTable))
            {
                result.Items.Add(new ComparisonItem
                {
                    ObjectType = Db2ObjectType.Table,
                    Name = sourceTable.Name,
                    Status = ComparisonStatus.OnlyInSource,
                    SourceObject = sourceTable,
                    IsSelected = true
                });
                continue;
            }

            var differences = CompareTable(sourceTable, targetTable);
            // An identical table produces no item unless IncludeEqualObjects is set; when it is,
            // the item gets Status Equal and IsSelected false.
            if (differences.Count == 0 && !_options.IncludeEqualObjects)
            {
                continue;
            }

            result.Items.Add(new ComparisonItem
            {
                ObjectType = Db2ObjectType.Table,
                Name = sourceTable.Name,
                Status = differences.Count == 0 ? ComparisonStatus.Equal : ComparisonStatus.Changed,
                Differences = differences,
                SourceObject = sourceTable,
                TargetObject = targetTable,
                IsSelected = differences.Count > 0
            });
        }

        // Second pass: target tables with no included source counterpart become OnlyInTarget.
        // IsIncluded is applied again because these names never went through the filter in the
        // first loop.
        foreach (var targetTable in target.Tables)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (matchedTargets.Contains(targetTable.Name) || !IsIncluded(targetTable.Name))
            {
                continue;
            }

            result.Items.Add(new ComparisonItem
            {
                ObjectType = Db2ObjectType.Table,
                Name = targetTable.Name,
                Status = ComparisonStatus.OnlyInTarget,
                TargetObject = targetTable
            });
        }
    }

    /// <summary>
    /// Compara dos definiciones de tabla y devuelve la lista de diferencias detectadas.
    /// </summary>
    public List<PropertyDifference> CompareTable(TableDefinition source, TableDefinition target)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(target);

        // Differences come out in a stable order: table-level properties first, then columns, then
        // constraints, then indexes.
        var differences = new List<PropertyDifference>();

        // System names are compared only when CompareSystemNames is on, and letter case is
        // ignored. Text and comment use TextEquals, so trailing blanks and null versus empty make
        // no difference.
        if (_options.CompareSystemNames && !string.Equals(source.EffectiveSystemName, target.EffectiveSystemName, StringComparison.OrdinalIgnoreCase))
        {
            differences.Add(new PropertyDifference("Nombre de sistema", source.EffectiveSystemName, target.EffectiveSystemName));
        }
        if (_options.CompareTexts && !TextEquals(source.Text, target.Text))
        {
            differences.Add(new PropertyDifference("Texto", source.Text, target.Text));
        }
        if (_options.CompareTexts && !TextEquals(source.Comment, target.Comment))
        {
            differences.Add(new PropertyDifference("Comentario", source.Comment, target.Comment));
        }

        CompareColumns(source, target, differences);
        CompareTableConstraints(source, target, differences);
        CompareTableIndexes(source, target, differences);

        return differences;
    }

    private void CompareColumns(TableDefinition source, TableDefinition target, List<PropertyDifference> differences)
    {
        // The same case-insensitive dictionary rule applies here: two columns whose names differ
        // only by case make ToDictionary throw.
        var targetByName = target.Columns.ToDictionary(c => c.Name, StringComparer.OrdinalIgnoreCase);
        var processed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var sourceColumn in source.Columns)
        {
            processed.Add(sourceColumn.Name);

            if (!targetByName.TryGetValue(sourceColumn.Name, out var targetColumn))
            {
                // A column missing from the target is described with its full type, CCSID always
                // included, so the listed difference stays informative whatever CompareCcsid says.
                // The target value is null.
                differences.Add(new PropertyDifference("Columna", $"existe ({SqlFormatting.RenderDataType(sourceColumn, alwaysRenderCcsid: true)})", null, sourceColumn.Name));
                continue;
            }

            CompareColumn(sourceColumn, targetColumn, differences);
        }

        foreach (var targetColumn in target.Columns)
        {
            if (!processed.Contains(targetColumn.Name))
            {
                differences.Add(new PropertyDifference("Columna", null, $"existe ({SqlFormatting.RenderDataType(targetColumn, alwaysRenderCcsid: true)})", targetColumn.Name));
            }
        }

        // Order is compared only over columns present on both sides, so added or dropped columns
        // never trigger it. For example, source A,B,C against target B,A,D gives "A, B" versus "B,
        // A" and one difference.
        if (_options.CompareColumnOrder)
        {
            var sourceOrder = source.Columns.Where(c => targetByName.ContainsKey(c.Name)).Select(c => c.Name).ToList();
            var targetOrder = target.Columns.Where(c => source.FindColumn(c.Name) is not null).Select(c => c.Name).ToList();
            if (!sourceOrder.SequenceEqual(targetOrder, StringComparer.OrdinalIgnoreCase))
            {
                differences.Add(new PropertyDifference("Orden de columnas", string.Join(", ", sourceOrder), string.Join(", ", targetOrder)));
            }
        }
    }

    private void CompareColumn(ColumnDefinition source, ColumnDefinition target, List<PropertyDifference> differences)
    {
        var columnName = source.Name;
        // Types are compared as rendered SQL text, ignoring case. CompareCcsid is passed as
        // alwaysRenderCcsid, so CCSID counts only as far as the rendered text includes it.
        var sourceType = SqlFormatting.RenderDataType(source, alwaysRenderCcsid: _options.CompareCcsid);
        var targetType = SqlFormatting.RenderDataType(target, alwaysRenderCcsid: _options.CompareCcsid);
        if (!string.Equals(sourceType, targetType, StringComparison.OrdinalIgnoreCase))
        {
            differences.Add(new PropertyDifference("Tipo", sourceType, targetType, columnName));
        }

        // Nullability, default, identity and generated status are always compared; only system
        // names and texts depend on option flags.
        if (source.IsNullable != target.IsNullable)
        {
            differences.Add(new PropertyDifference("Admite nulos", source.IsNullable ? "NULL" : "NOT NULL", target.IsNullable ? "NULL" : "NOT NULL", columnName));
        }

        if (!DefaultsEqual(source, target))
        {
            differences.Add(new PropertyDifference("Valor por defecto", DescribeDefault(source), DescribeDefault(target), columnName));
        }

        if (source.Identity != target.Identity)
        {
            differences.Add(new PropertyDifference("Identidad", source.Identity.ToString(), target.Identity.ToString(), columnName));
        }

        if (source.Generated != target.Generated)
        {
            differences.Add(new PropertyDifference("Columna generada", source.Generated.ToString(), target.Generated.ToString(), columnName));
        }

        if (_options.CompareSystemNames && !string.Equals(source.EffectiveSystemName, target.EffectiveSystemName, StringComparison.OrdinalIgnoreCase))
        {
            differences.Add(new PropertyDifference("Nombre de sistema", source.EffectiveSystemName, target.EffectiveSystemName, columnName));
        }

        if (_options.CompareTexts)
        {
            if (!TextEquals(source.ColumnHeading, target.ColumnHeading))
            {
                differences.Add(new PropertyDifference("Encabezado", source.ColumnHeading, target.ColumnHeading, columnName));
            }
            if (!TextEquals(source.Text, target.Text))
            {
                differences.Add(new PropertyDifference("Texto", source.Text, target.Text, columnName));
            }
            if (!TextEquals(source.Comment, target.Comment))
            {
                differences.Add(new PropertyDifference("Comentario", source.Comment, target.Comment, columnName));
            }
        }
    }

    private void CompareTableConstraints(TableDefinition source, TableDefinition target, List<PropertyDifference> differences)
    {
        // A missing primary key on either side is described as "(ninguna)" by DescribeKey, so
        // adding or dropping a key shows up as a change from or to that text.
        if (!AlterTableGenerator.ConstraintsEqual(source.PrimaryKey, target.PrimaryKey))
        {
            differences.Add(new PropertyDifference(
                "Llave primaria",
                DescribeKey(source.PrimaryKey?.Columns),
                DescribeKey(target.PrimaryKey?.Columns)));
        }

        CompareConstraintCollection(
            source.UniqueConstraints,
            target.UniqueConstraints,
            "Restricción única",
            differences,
            c => DescribeKey(c.Columns));

        // Foreign keys are normalized first, so a reference qualified with the table's own library
        // matches an unqualified one. The description reads as columns, an arrow, an optionally
        // qualified parent table, and an ON DELETE clause only when the action is not NoAction.
        CompareConstraintCollection(
            NormalizeForeignKeys(source),
            NormalizeForeignKeys(target),
            "Llave foránea",
            differences,
            f => $"{DescribeKey(f.Columns)} → {(f.ReferencedLibrary is { Length: > 0 } lib ? lib + "." : string.Empty)}{f.ReferencedTable}{(f.OnDelete != ReferentialAction.NoAction ? " ON DELETE " + SqlFormatting.RenderReferentialAction(f.OnDelete) : string.Empty)}");

        CompareConstraintCollection(
            source.CheckConstraints,
            target.CheckConstraints,
            "Restricción CHECK",
            differences,
            c => c.Expression);
    }

    /// <summary>Omite el calificador de la tabla padre cuando apunta a la misma librería (forma canónica).</summary>
    private static List<ForeignKeyDefinition> NormalizeForeignKeys(TableDefinition table)
    {
        // A ReferencedLibrary equal to the table's own library, compared ignoring case, is set to
        // null on the value CloneConstraint returns. References to other libraries keep their
        // qualifier.
        return table.ForeignKeys.Select(fk =>
        {
            var clone = (ForeignKeyDefinition)fk.CloneConstraint();
            if (string.Equals(clone.ReferencedLibrary, table.Library, StringComparison.OrdinalIgnoreCase))
            {
                clone.ReferencedLibrary = null;
            }
            return clone;
        }).ToList();
    }

    /// <summary>
    /// Constraints are matched by name first and by definition second. Only named targets go into
    /// the dictionary, and two target names differing only by case make ToDictionary throw.
    /// </summary>
    private static void CompareConstraintCollection<T>(
        List<T> source,
        List<T> target,
        string label,
        List<PropertyDifference> differences,
        Func<T, string> describe) where T : ConstraintDefinition
    {
        var namedTarget = target.Where(c => !string.IsNullOrWhiteSpace(c.Name))
            .ToDictionary(c => c.Name!, StringComparer.OrdinalIgnoreCase);
        var matchedTarget = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Restricciones del origen: ausentes, o con el mismo nombre pero definición distinta.
        foreach (var sourceItem in source)
        {
            // For unnamed constraints the display name falls back to the constraint's own
            // description.
            var name = sourceItem.Name ?? describe(sourceItem);

            // A same-named constraint counts as matched even if its definition differs. The change
            // is reported here once, and the second loop then skips that target.
            if (sourceItem.Name is not null && namedTarget.TryGetValue(sourceItem.Name, out var sameName))
            {
                matchedTarget.Add(sourceItem.Name);
                if (!AlterTableGenerator.ConstraintsEqual(sourceItem, sameName))
                {
                    differences.Add(new PropertyDifference(label, describe(sourceItem), describe(sameName), name));
                }
            }
            else
            {
                // With no name match, any target constraint with an equal definition counts,
                // whatever its name. For example, a source CHECK named C1 and a target CHECK named
                // C2 with the same expression give no difference. Unnamed equivalents are not
                // recorded; the second loop's own definition check covers them.
                var equivalent = target.FirstOrDefault(t => AlterTableGenerator.ConstraintsEqual(sourceItem, t));
                if (equivalent is null)
                {
                    differences.Add(new PropertyDifference(label, describe(sourceItem), null, name));
                }
                else if (equivalent.Name is not null)
                {
                    matchedTarget.Add(equivalent.Name);
                }
            }
        }

        // Target constraints not matched by name are reported as extra only if no source
        // constraint has an equal definition.
        foreach (var targetItem in target)
        {
            if (targetItem.Name is not null && matchedTarget.Contains(targetItem.Name))
            {
                continue;
            }

            var sourceMatch = source.Any(s => AlterTableGenerator.ConstraintsEqual(s, targetItem));
            if (!sourceMatch)
            {
                differences.Add(new PropertyDifference(label, null, describe(targetItem), targetItem.Name ?? describe(targetItem)));
            }
        }
    }

    /// <summary>
    /// Table indexes are matched strictly by name, and IndexesEqual decides whether a same-named
    /// pair differs. Duplicate names differing only by case make ToDictionary throw.
    /// </summary>
    private static void CompareTableIndexes(TableDefinition source, TableDefinition target, List<PropertyDifference> differences)
    {
        var targetByName = target.Indexes.ToDictionary(i => i.Name, StringComparer.OrdinalIgnoreCase);
        var processed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var sourceIndex in source.Indexes)
        {
            processed.Add(sourceIndex.Name);

            if (!targetByName.TryGetValue(sourceIndex.Name, out var targetIndex))
            {
                differences.Add(new PropertyDifference("Índice", DescribeIndex(sourceIndex), null, sourceIndex.Name));
                continue;
            }

            if (!AlterTableGenerator.IndexesEqual(sourceIndex, targetIndex))
            {
                differences.Add(new PropertyDifference("Índice", DescribeIndex(sourceIndex), DescribeIndex(targetIndex), sourceIndex.Name));
            }
        }

        foreach (var targetIndex in target.Indexes)
        {
            if (!processed.Contains(targetIndex.Name))
            {
                differences.Add(new PropertyDifference("Índice", null, DescribeIndex(targetIndex), targetIndex.Name));
            }
        }
    }

    #endregion

    #region Otros objetos

    private void CompareViews(LibraryModel source, LibraryModel target, LibraryComparisonResult result, CancellationToken cancellationToken)
    {
        // Views are keyed by Name and go through the shared CompareCollection path with
        // CompareView as the per-pair comparer.
        CompareCollection(source.Views, target.Views, Db2ObjectType.View, v => v.Name, CompareView, result, cancellationToken);
    }

    private List<PropertyDifference> CompareView(ViewDefinition source, ViewDefinition target)
    {
        var differences = new List<PropertyDifference>();
        // Queries are compared after NormalizeSql, so indentation, line breaks and keyword case
        // are ignored. Shorten only limits the displayed text, not what is compared.
        if (!NormalizeSql(source.SelectStatement).Equals(NormalizeSql(target.SelectStatement), StringComparison.Ordinal))
        {
            differences.Add(new PropertyDifference("Consulta", Shorten(source.SelectStatement), Shorten(target.SelectStatement)));
        }
        if (_options.CompareSystemNames && !string.Equals(source.SystemName, target.SystemName, StringComparison.OrdinalIgnoreCase))
        {
            differences.Add(new PropertyDifference("Nombre de sistema", source.SystemName, target.SystemName));
        }
        if (_options.CompareTexts && !TextEquals(source.Text, target.Text))
        {
            differences.Add(new PropertyDifference("Texto", source.Text, target.Text));
        }
        // WITH CHECK OPTION is compared ignoring case and regardless of any option flag.
        if (!string.Equals(source.CheckOption, target.CheckOption, StringComparison.OrdinalIgnoreCase))
        {
            differences.Add(new PropertyDifference("WITH CHECK OPTION", source.CheckOption, target.CheckOption));
        }
        return differences;
    }

    private void CompareIndexes(LibraryModel source, LibraryModel target, LibraryComparisonResult result, CancellationToken cancellationToken)
    {
        // Library-level indexes also report a change of owning table, which the table-level index
        // comparison does not check.
        CompareCollection(source.Indexes, target.Indexes, Db2ObjectType.Index, i => i.Name, (a, b) =>
        {
            var differences = new List<PropertyDifference>();
            if (!AlterTableGenerator.IndexesEqual(a, b))
            {
                differences.Add(new PropertyDifference("Definición", DescribeIndex(a), DescribeIndex(b)));
            }
            if (!string.Equals(a.TableName, b.TableName, StringComparison.OrdinalIgnoreCase))
            {
                differences.Add(new PropertyDifference("Tabla", a.TableName, b.TableName));
            }
            if (_options.CompareTexts && !TextEquals(a.Text, b.Text))
            {
                differences.Add(new PropertyDifference("Texto", a.Text, b.Text));
            }
            return differences;
        }, result, cancellationToken);
    }

    private void CompareRoutines(LibraryModel source, LibraryModel target, LibraryComparisonResult result, CancellationToken cancellationToken)
    {
        // Routines are keyed by SpecificName, falling back to Name when it is null, so routines
        // sharing a Name with different specific names stay separate items. Each item's type comes
        // from typeSelector: Function or Procedure, based on the routine's Kind.
        CompareCollection(source.Routines, target.Routines, Db2ObjectType.Procedure, r => r.SpecificName ?? r.Name, (a, b) =>
        {
            var differences = new List<PropertyDifference>();
            if (a.Kind != b.Kind)
            {
                differences.Add(new PropertyDifference("Tipo", a.Kind.ToString(), b.Kind.ToString()));
            }
            // Parameter signatures are compared as plain text ignoring case, not parsed, so any
            // textual difference in the signature is reported.
            if (!string.Equals(a.ParameterSignature, b.ParameterSignature, StringComparison.OrdinalIgnoreCase))
            {
                differences.Add(new PropertyDifference("Parámetros", a.ParameterSignature, b.ParameterSignature));
            }
            if (!string.Equals(a.Language, b.Language, StringComparison.OrdinalIgnoreCase))
            {
                differences.Add(new PropertyDifference("Lenguaje", a.Language, b.Language));
            }
            // Bodies use the same NormalizeSql comparison as views; only the display is shortened.
            if (!NormalizeSql(a.Body).Equals(NormalizeSql(b.Body), StringComparison.Ordinal))
            {
                differences.Add(new PropertyDifference("Cuerpo", Shorten(a.Body), Shorten(b.Body)));
            }
            if (!string.Equals(a.ExternalName, b.ExternalName, StringComparison.OrdinalIgnoreCase))
            {
                differences.Add(new PropertyDifference("Nombre externo", a.ExternalName, b.ExternalName));
            }
            return differences;
        }, result, cancellationToken, typeSelector: r => r.Kind == RoutineKind.Function ? Db2ObjectType.Function : Db2ObjectType.Procedure);
    }

    private void CompareTriggers(LibraryModel source, LibraryModel target, LibraryComparisonResult result, CancellationToken cancellationToken)
    {
        // Triggers are keyed by Name. Table, timing, event and granularity are compared as text
        // ignoring case, and the enabled flag is compared directly.
        CompareCollection(source.Triggers, target.Triggers, Db2ObjectType.Trigger, t => t.Name, (a, b) =>
        {
            var differences = new List<PropertyDifference>();
            if (!string.Equals(a.TableName, b.TableName, StringComparison.OrdinalIgnoreCase))
            {
                differences.Add(new PropertyDifference("Tabla", a.TableName, b.TableName));
            }
            if (!string.Equals(a.ActionTiming, b.ActionTiming, StringComparison.OrdinalIgnoreCase))
            {
                differences.Add(new PropertyDifference("Momento", a.ActionTiming, b.ActionTiming));
            }
            if (!string.Equals(a.Event, b.Event, StringComparison.OrdinalIgnoreCase))
            {
                differences.Add(new PropertyDifference("Evento", a.Event, b.Event));
            }
            if (!string.Equals(a.Granularity, b.Granularity, StringComparison.OrdinalIgnoreCase))
            {
                differences.Add(new PropertyDifference("Granularidad", a.Granularity, b.Granularity));
            }
            if (a.IsEnabled != b.IsEnabled)
            {
                differences.Add(new PropertyDifference("Habilitado", a.IsEnabled ? "Sí" : "No", b.IsEnabled ? "Sí" : "No"));
            }
            if (!NormalizeSql(a.Body).Equals(NormalizeSql(b.Body), StringComparison.Ordinal))
            {
                differences.Add(new PropertyDifference("Cuerpo", Shorten(a.Body), Shorten(b.Body)));
            }
            return differences;
        }, result, cancellationToken);
    }

    private void CompareSequences(LibraryModel source, LibraryModel target, LibraryComparisonResult result, CancellationToken cancellationToken)
    {
        // Sequences compare data type, increment, limits and cycling; the descriptive text is
        // compared only when CompareTexts is on.
        CompareCollection(source.Sequences, target.Sequences, Db2ObjectType.Sequence, s => s.Name, (a, b) =>
        {
            var differences = new List<PropertyDifference>();
            if (a.DataType != b.DataType)
            {
                differences.Add(new PropertyDifference("Tipo", a.DataType.ToString(), b.DataType.ToString()));
            }
            CompareNullable(differences, "Incremento", a.Increment, b.Increment);
            CompareNullable(differences, "Valor mínimo", a.MinValue, b.MinValue);
            CompareNullable(differences, "Valor máximo", a.MaxValue, b.MaxValue);
            if (a.Cycle != b.Cycle)
            {
                differences.Add(new PropertyDifference("Cíclica", a.Cycle ? "Sí" : "No", b.Cycle ? "Sí" : "No"));
            }
            if (_options.CompareTexts && !TextEquals(a.Text, b.Text))
            {
                differences.Add(new PropertyDifference("Texto", a.Text, b.Text));
            }
            return differences;
        }, result, cancellationToken);
    }

    private void CompareCollection<T>(
        List<T> source,
        List<T> target,
        Db2ObjectType type,
        Func<T, string> keySelector,
        Func<T, T, List<PropertyDifference>> comparer,
        LibraryComparisonResult result,
        CancellationToken cancellationToken,
        Func<T, Db2ObjectType>? typeSelector = null) where T : class
    {
        // Unlike the table dictionaries, the indexer assignment here does not throw on duplicate
        // keys. When two target items share a key, ignoring case, the later one wins.
        var targetByName = new Dictionary<string, T>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in target)
        {
            targetByName[keySelector(item)] = item;
        }

        // Holds only included source names. An excluded source name therefore does not hide a
        // same-named target item, but that target item is filtered out by IsIncluded anyway.
        var processed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var sourceItem in source)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var name = keySelector(sourceItem);
            if (!IsIncluded(name))
            {
                continue;
            }
            // Recorded before the lookup, so a source-only item also keeps any same-named target
            // item out of the second loop.
            processed.Add(name);

            if (!targetByName.TryGetValue(name, out var targetItem))
            {
                result.Items.Add(new ComparisonItem
                {
                    ObjectType = typeSelector?.Invoke(sourceItem) ?? type,
                    Name = name,
                    Status = ComparisonStatus.OnlyInSource,
                    SourceObject = sourceItem,
                    IsSelected = true
                });
                continue;
            }

            // The per-kind comparer decides what counts as a difference; an empty list means the
            // pair is equal.
            var differences = comparer(sourceItem, targetItem);
            if (differences.Count == 0 && !_options.IncludeEqualObjects)
            {
                continue;
            }

            result.Items.Add(new ComparisonItem
            {
                ObjectType = typeSelector?.Invoke(sourceItem) ?? type,
                Name = name,
                Status = differences.Count == 0 ? ComparisonStatus.Equal : ComparisonStatus.Changed,
                Differences = differences,
                SourceObject = sourceItem,
                TargetObject = targetItem,
                IsSelected = differences.Count > 0
            });
        }

        // Second pass: target items whose key was not processed from the source become
        // OnlyInTarget, after the same name filtering.
        foreach (var targetItem in target)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var name = keySelector(targetItem);
            if (processed.Contains(name) || !IsIncluded(name))
            {
                continue;
            }

            result.Items.Add(new ComparisonItem
            {
                ObjectType = typeSelector?.Invoke(targetItem) ?? type,
                Name = name,
                Status = ComparisonStatus.OnlyInTarget,
                TargetObject = targetItem
            });
        }
    }

    /// <summary>
    /// Two nulls are equal, while null against a value differs. For example, a null against 5 is
    /// reported as null versus "5", formatted with the invariant culture.
    /// </summary>
    private static void CompareNullable(List<PropertyDifference> differences, string property, long? a, long? b)
    {
        if (a != b)
        {
            differences.Add(new PropertyDifference(property, a?.ToString(CultureInfo.InvariantCulture), b?.ToString(CultureInfo.InvariantCulture)));
        }
    }

    #endregion

    #region Filtro de objetos

    /// <summary>
    /// A non-blank NameFilter must match first, then no exclusion pattern may match. For example,
    /// filter "CLI*" with exclusion "*_BAK" keeps CLIENTES, but rejects CLIENTES_BAK and PEDIDOS.
    /// </summary>
    private bool IsIncluded(string name)
    {
        if (!string.IsNullOrWhiteSpace(_options.NameFilter) && !MatchesPattern(name, _options.NameFilter))
        {
            return false;
        }

        return !_options.ExcludePatterns.Any(p => MatchesPattern(name, p));
    }

    /// <summary>
    /// Compara un nombre con un patrón tipo comodín ('*' y '?') sin distinguir mayúsculas.
    /// </summary>
    internal static bool MatchesPattern(string name, string pattern)
    {
        // The whole pattern is escaped, and then the escaped * and ? are turned back into
        // wildcards. For example, "CLI?_*" becomes "^CLI._.*$". The anchors force the entire name
        // to match.
        var regex = "^" + Regex.Escape(pattern).Replace("\\*", ".*", StringComparison.Ordinal).Replace("\\?", ".", StringComparison.Ordinal) + "$";
        // Matching ignores case and has a one-second timeout; if the timeout is exceeded, Regex
        // throws RegexMatchTimeoutException.
        return Regex.IsMatch(name, regex, RegexOptions.IgnoreCase, TimeSpan.FromSeconds(1));
    }

    #endregion

    #region Utilidades

    private static bool TextEquals(string? a, string? b)
    {
        // Null, empty and trailing blanks are treated alike, so "ABC  " equals "ABC" and null
        // equals "". Leading blanks and letter case still count.
        return string.Equals(a?.TrimEnd() ?? string.Empty, b?.TrimEnd() ?? string.Empty, StringComparison.Ordinal);
    }

    private static bool DefaultsEqual(ColumnDefinition source, ColumnDefinition target)
    {
        // Defaults are equal only when both columns agree on UseSystemDefault and their normalized
        // values match.
        return source.UseSystemDefault == target.UseSystemDefault
               && string.Equals(NormalizeDefault(source.DefaultValue), NormalizeDefault(target.DefaultValue), StringComparison.OrdinalIgnoreCase);
    }

    private static string NormalizeDefault(string? value)
    {
        // The value is trimmed, trailing dots are removed and the result is uppercased. For
        // example, " 5. " becomes "5" and null becomes "", while "0.00" is left unchanged.
        return (value ?? string.Empty).Trim().TrimEnd('.').ToUpperInvariant();
    }

    private static string DescribeDefault(ColumnDefinition column)
    {
        // Used only for display: WITH DEFAULT wins over any explicit value, and "(ninguno)" marks
        // a missing value.
        return column.UseSystemDefault ? "WITH DEFAULT" : (column.DefaultValue ?? "(ninguno)");
    }

    private static string DescribeKey(IReadOnlyList<KeyColumn>? columns)
    {
        // Null and empty column lists are both shown as "(ninguna)", so a missing key and an empty
        // key look the same.
        return columns is null || columns.Count == 0
            ? "(ninguna)"
            : string.Join(", ", columns.Select(c => c.ToString()));
    }

    private static string DescribeIndex(IndexDefinition index)
    {
        // The encoded-vector flag takes precedence over uniqueness. Any uniqueness other than the
        // two unique kinds gives no prefix, producing forms such as "UNIQUE (cols) WHERE cond".
        var unique = index.IsEncodedVector ? "EVI " : index.Uniqueness switch
        {
            IndexUniqueness.Unique => "UNIQUE ",
            IndexUniqueness.UniqueWhereNotNull => "UNIQUE WHERE NOT NULL ",
            _ => string.Empty
        };
        var where = string.IsNullOrWhiteSpace(index.WhereClause) ? string.Empty : " WHERE " + index.WhereClause;
        return $"{unique}({string.Join(", ", index.Columns.Select(c => c.ToString()))}){where}";
    }

    /// <summary>
    /// Reduce una consulta o cuerpo SQL a su forma canónica para compararlos: sin indentación
    /// ni espacios repetidos y con los tokens en mayúsculas. Los literales entre comillas se
    /// respetan tal cual.
    /// </summary>
    internal static string NormalizeSql(string? sql)
    {
        if (string.IsNullOrWhiteSpace(sql))
        {
            return string.Empty;
        }

        // Whitespace runs are collapsed over the whole text first, before quotes are tracked.
        var collapsed = WhitespaceRegex().Replace(sql, " ").Trim();
        var builder = new StringBuilder(collapsed.Length);
        var inLiteral = false;
        foreach (var c in collapsed)
        {
            // Each quote toggles the literal state, so a doubled quote inside a literal toggles
            // twice and the literal continues. For example, "select  'ab'\n from t" becomes
            // "SELECT 'ab' FROM T".
            if (c == '\'')
            {
                inLiteral = !inLiteral;
            }
            builder.Append(inLiteral ? c : char.ToUpperInvariant(c));
        }
        return builder.ToString();
    }

    /// <summary>
    /// Null or blank text is returned unchanged. Anything longer than maxLength after collapsing is
    /// cut to that many characters plus "...", so the result is at most 203 characters by default.
    /// </summary>
    private static string? Shorten(string? text, int maxLength = 200)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return text;
        }
        var collapsed = WhitespaceRegex().Replace(text, " ").Trim();
        return collapsed.Length <= maxLength ? collapsed : collapsed[..maxLength] + "...";
    }

    #endregion

    /// <summary>
    /// Matches any run of one or more whitespace characters, tabs and newlines included;
    /// NormalizeSql and Shorten both use it.
    /// </summary>
    [GeneratedRegex(@"\s+")]
    private static partial Regex WhitespaceRegex();
}
