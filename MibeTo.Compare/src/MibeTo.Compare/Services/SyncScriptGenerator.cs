/*
 * Turns a comparison between a source and a target library into a DdlScript of SQL statements and
 * explanatory comments, and executes none of them. Generate filters the comparison items, writes
 * the header comments, and then calls the phase methods in a fixed order, from foreign key drops
 * through to foreign key creation. Every phase appends to the same DdlScript and receives the same
 * cloned options, on which OverrideLibrary is set to the target library. Tables that are created
 * or altered have their foreign keys stripped from the definition. Those keys are handled only in
 * the first and last phases, so the order in which tables are created cannot trip over references
 * to tables that do not exist yet.
 */
using System.Text;
using MibeTo.Core.Model;
using MibeTo.Core.Naming;
using MibeTo.DdlGenerator;

namespace MibeTo.Compare;

/// <summary>
/// Toma el resultado de una comparación y genera el script SQL para llevar el
/// entorno de destino a coincidir con el de origen.
///
/// El orden de las operaciones es deliberado:
///   1. Soltar llaves foráneas que sobren o vayan a cambiar.
///   2. Eliminar objetos que están de más en el destino (triggers, vistas, índices, tablas).
///   3. Crear tablas nuevas y modificar las que ya existen.
///   4. Crear índices, vistas, secuencias, procedimientos y triggers.
///   5. Volver a crear las llaves foráneas.
///
/// Nunca se ejecuta nada: el resultado se entrega como DdlScript para revisarse.
/// </summary>
public sealed class SyncScriptGenerator
{
    /// <summary>
    /// Created once per SyncScriptGenerator and reused by the table, index and view phases, which
    /// are the only instance methods. The drop statements use the generators' static builders
    /// instead.
    /// </summary>
    private readonly TableDdlGenerator _tableGenerator = new();
    private readonly AlterTableGenerator _alterGenerator = new();
    private readonly IndexDdlGenerator _indexGenerator = new();
    private readonly ViewDdlGenerator _viewGenerator = new();

    /// <summary>
    /// Returns a script in every case: with only the header comments when nothing differs, or with
    /// every phase's statements in order. The only argument that is checked is comparison, and a
    /// null value throws ArgumentNullException.
    /// </summary>
    public DdlScript Generate(
        LibraryComparisonResult comparison,
        SyncOptions? syncOptions = null,
        DdlGeneratorOptions? ddlOptions = null)
    {
        ArgumentNullException.ThrowIfNull(comparison);

        // Missing options fall back to defaults. The target library comes from
        // SyncOptions.TargetLibrary when it is set, otherwise from the comparison's target name.
        var sync = syncOptions ?? new SyncOptions();
        var targetLibrary = sync.TargetLibrary ?? comparison.Target.Name;
        var opt = (ddlOptions ?? DdlGeneratorOptions.Default).Clone();
        // Every Add* call below receives this opt, so the library override reaches all phases.
        opt.OverrideLibrary = targetLibrary;

        var script = new DdlScript();
        script.AddComment("Script de sincronización generado por MibeTo");
        // SystemName is appended only when it is not null. For example, source LIBA with
        // SystemName SYS1 gives "Origen:  LIBA en SYS1", and with a null SystemName it gives just
        // "Origen:  LIBA".
        script.AddComment($"Origen:  {comparison.Source.Name}{(comparison.Source.SystemName is { } sa ? " en " + sa : string.Empty)}");
        script.AddComment($"Destino: {targetLibrary}{(comparison.Target.SystemName is { } ta ? " en " + ta : string.Empty)}");
        script.AddComment(comparison.Summary);
        script.AddComment(string.Empty);

        // Equal items are never scripted. When OnlySelected is on, only items with IsSelected
        // remain. For example, items {Equal, Different selected, OnlyInSource unselected} with
        // OnlySelected on leave only the Different one.
        var items = comparison.Items
            .Where(i => i.Status != ComparisonStatus.Equal)
            .Where(i => !sync.OnlySelected || i.IsSelected)
            .ToList();

        // Counted over all comparison.Items rather than the filtered list, so the warning also
        // counts target-only objects that were left unselected.
        var extraInTarget = comparison.Items.Count(i => i.Status == ComparisonStatus.OnlyInTarget);
        if (extraInTarget > 0 && !sync.DropObjectsOnlyInTarget)
        {
            script.AddComment(
                $"Hay {extraInTarget} objeto(s) que solo existen en el destino. " +
                "No se eliminan porque la opción «Eliminar objetos que sobran en el destino» está desactivada.");
            script.AddComment(string.Empty);
        }

        // Returns before any phase runs, so in this case no COMMIT is added even when
        // IncludeCommit is on.
        if (items.Count == 0)
        {
            script.AddComment("No hay nada que sincronizar con los filtros actuales.");
            return script;
        }

        // Runs regardless of DropObjectsOnlyInTarget. The method itself skips OnlyInTarget tables
        // when that option is off.
        AddForeignKeyDrops(script, items, sync, opt);

        // The drop phase is gated here as a whole. The remaining phases check the create, alter
        // and drop flags item by item.
        if (sync.DropObjectsOnlyInTarget)
        {
            AddDrops(script, items, opt);
        }

        AddTableChanges(script, items, sync, opt);
        AddIndexChanges(script, items, sync, opt);
        AddViewChanges(script, items, sync, opt);
        AddSequenceChanges(script, items, sync, opt);
        AddRoutineChanges(script, items, sync, opt);
        AddTriggerChanges(script, items, sync, opt);
        AddForeignKeyCreates(script, items, sync, opt);

        // COMMIT goes last, after the foreign keys are recreated, so one commit covers the whole
        // script.
        if (sync.IncludeCommit)
        {
            script.Add("COMMIT", DdlStatementKind.Other, DdlRisk.None, "Confirma la transacción.");
        }

        return script;
    }

    // ------------------------------------------------------------------
    // Fase 1: llaves foráneas
    // ------------------------------------------------------------------

    private static void AddForeignKeyDrops(DdlScript script, List<ComparisonItem> items, SyncOptions sync, DdlGeneratorOptions opt)
    {
        // Set on the first statement emitted, so the phase heading is written once, and only if at
        // least one constraint is actually dropped.
        var any = false;

        // Only table items that have a target definition are considered. OnlyInSource tables have
        // none, so they fall through at the next check.
        foreach (var item in items.Where(i => i.ObjectType == Db2ObjectType.Table))
        {
            if (item.TargetObject is not TableDefinition targetTable)
            {
                continue;
            }
            // A Different table is processed only when AlterDifferentObjects is on, and an
            // OnlyInTarget table only when DropObjectsOnlyInTarget is on.
            if (item.Status is not (ComparisonStatus.Different or ComparisonStatus.OnlyInTarget))
            {
                continue;
            }
            if (item.Status == ComparisonStatus.Different && !sync.AlterDifferentObjects)
            {
                continue;
            }
            if (item.Status == ComparisonStatus.OnlyInTarget && !sync.DropObjectsOnlyInTarget)
            {
                continue;
            }

            // DROP CONSTRAINT needs a name, so unnamed keys cannot be dropped here. Every named
            // key of a changed table is dropped, not just the changed ones; AddForeignKeyCreates
            // later re-adds every key from the source definition.
            var named = targetTable.ForeignKeys.Where(f => !string.IsNullOrWhiteSpace(f.Name)).ToList();
            if (named.Count == 0)
            {
                continue;
            }

            if (!any)
            {
                script.AddComment("--- Fase 1: quitar llaves foráneas ---");
                any = true;
            }

            foreach (var fk in named)
            {
                script.Add(
                    $"ALTER TABLE {SqlFormatting.QualifiedName(targetTable.Library, targetTable.Name, opt)} " +
                    $"DROP CONSTRAINT {Db2Identifier.Quote(fk.Name)}",
                    DdlStatementKind.DropConstraint, DdlRisk.None,
                    $"Quita temporalmente la llave foránea '{fk.Name}' de {targetTable.Name}.",
                    targetTable.Name);
            }
        }
    }

    // ------------------------------------------------------------------
    // Fase 2: objetos que sobran en el destino
    // ------------------------------------------------------------------

    private static void AddDrops(DdlScript script, List<ComparisonItem> items, DdlGeneratorOptions opt)
    {
        // Called only when DropObjectsOnlyInTarget is on. Objects are then dropped by kind:
        // triggers, views, indexes, tables, sequences and finally routines. An item whose
        // TargetObject is not of the expected type is skipped without a statement.
        var drops = items.Where(i => i.Status == ComparisonStatus.OnlyInTarget).ToList();
        if (drops.Count == 0)
        {
            return;
        }

        script.AddComment("--- Fase 2: eliminar objetos que sobran en el destino ---");

        foreach (var item in drops.Where(i => i.ObjectType == Db2ObjectType.Trigger))
        {
            if (item.TargetObject is TriggerDefinition tr)
            {
                // Marked High risk, with a warning naming the table on which the trigger fires.
                script.Add(
                    $"DROP TRIGGER {SqlFormatting.QualifiedName(tr.Library, tr.Name, opt)}",
                    DdlStatementKind.Drop, DdlRisk.High,
                    $"Elimina el trigger {tr.Name}.", tr.Name,
                    new[] { $"El trigger {tr.Name} dejará de ejecutarse sobre {tr.TableName}." });
            }
        }

        foreach (var item in drops.Where(i => i.ObjectType == Db2ObjectType.View))
        {
            if (item.TargetObject is ViewDefinition view)
            {
                // The view drop is built entirely by ViewDdlGenerator, including its kind, risk
                // and description.
                script.Add(ViewDdlGenerator.BuildDropView(view, opt));
            }
        }

        foreach (var item in drops.Where(i => i.ObjectType == Db2ObjectType.Index))
        {
            if (item.TargetObject is IndexDefinition index)
            {
                script.Add(IndexDdlGenerator.BuildDropIndex(index, opt));
            }
        }

        // Las tablas se eliminan al reves del orden de dependencias, para que las
        // tablas hijas se vayan antes que las maestras.
        var targetTables = drops
            .Where(i => i.ObjectType == Db2ObjectType.Table)
            .Select(i => i.TargetObject)
            .OfType<TableDefinition>()
            .ToList();

        foreach (var table in DependencySorter.Sort(targetTables).AsEnumerable().Reverse())
        {
            // When RowCount is known, it is added to the warning formatted with N0 under the
            // current culture, such as 1234567 as "1,234,567" in an English culture. When it is
            // null, the sentence simply ends with a period.
            script.Add(
                $"DROP TABLE {SqlFormatting.QualifiedName(table.Library, table.Name, opt)}",
                DdlStatementKind.DropTable, DdlRisk.High,
                $"Elimina la tabla {table.Name} y todos sus datos.", table.Name,
                new[] { $"Se pierden definitivamente todos los datos de {table.Name}{(table.RowCount is { } rc ? $" ({rc:N0} fila(s))." : ".")}" });
        }

        foreach (var item in drops.Where(i => i.ObjectType == Db2ObjectType.Sequence))
        {
            if (item.TargetObject is SequenceDefinition seq)
            {
                // Uses RESTRICT rather than cascading.
                script.Add(
                    $"DROP SEQUENCE {SqlFormatting.QualifiedName(seq.Library, seq.Name, opt)} RESTRICT",
                    DdlStatementKind.Drop, DdlRisk.High,
                    $"Elimina la secuencia {seq.Name}.", seq.Name);
            }
        }

        foreach (var item in drops.Where(i =>
            i.ObjectType is Db2ObjectType.StoredProcedure or Db2ObjectType.Function))
        {
            if (item.TargetObject is not RoutineDefinition routine)
            {
                continue;
            }

            // With a SpecificName, name already holds "SPECIFIC FUNCTION LIB.SPEC1", so the
            // statement becomes "DROP SPECIFIC FUNCTION LIB.SPEC1". Without one, name holds only
            // the qualified name and the kind is prefixed, giving "DROP PROCEDURE LIB.PROC1".
            var kind = routine.Kind == RoutineKind.Function ? "FUNCTION" : "PROCEDURE";
            var name = routine.SpecificName is not null
                ? "SPECIFIC " + kind + " " + SqlFormatting.QualifiedName(routine.Library, routine.SpecificName, opt)
                : SqlFormatting.QualifiedName(routine.Library, routine.Name, opt);

            script.Add(
                $"DROP {(routine.SpecificName is not null ? name : kind + " " + name)}",
                DdlStatementKind.Drop, DdlRisk.High,
                $"Elimina {(routine.Kind == RoutineKind.Function ? "la función" : "el procedimiento")} {routine.Name}.",
                routine.Name);
        }
    }

    // ------------------------------------------------------------------
    // Fase 3: tablas
    // ------------------------------------------------------------------

    private void AddTableChanges(
        DdlScript script,
        List<ComparisonItem> items,
        SyncOptions sync,
        DdlGeneratorOptions opt)
    {
        // Missing tables are created only under CreateMissingObjects, and changed tables are
        // altered only under AlterDifferentObjects. The heading is skipped when neither list has
        // entries.
        var tableItems = items.Where(i => i.ObjectType == Db2ObjectType.Table).ToList();

        // Tablas que solo existen en origen: se crean completas (sin llaves foráneas,
        // para que no falle por orden; se restauran más abajo).
        var missing = tableItems
            .Where(i => i.Status == ComparisonStatus.OnlyInSource && sync.CreateMissingObjects)
            .Select(i => i.SourceObject)
            .OfType<TableDefinition>()
            .ToList();

        // Tablas que cambiaron.
        var changed = tableItems
            .Where(i => i.Status == ComparisonStatus.Different && sync.AlterDifferentObjects)
            .ToList();

        if (missing.Count == 0 && changed.Count == 0)
        {
            return;
        }

        script.AddComment("--- Fase 3: crear y modificar tablas ---");

        // Cloned from opt, so the target library override is kept while the switches below apply
        // only to table creation. Labels and comments follow SynchronizeTexts.
        var createOptions = opt.Clone();
        createOptions.ForeignKeysAsAlter = true;        // se restauran al final
        createOptions.IncludeIndexes = false;           // índices en Fase 4
        createOptions.IncludeLabels = sync.SynchronizeTexts;
        createOptions.IncludeComments = sync.SynchronizeTexts;
        createOptions.IncludeHeaderComment = false;

        // Created in DependencySorter's order, which is the reverse of the order used for dropping
        // tables in AddDrops.
        foreach (var table in DependencySorter.Sort(missing))
        {
            // Las llaves foráneas se crean al final, así que la definición se
            // clona sin ellas para no repetirlas.
            var bare = table.Clone();
            bare.ForeignKeys.Clear();
            script.AddRange(_tableGenerator.Generate(bare, createOptions));
        }

        // The ALTER statements otherwise use the shared options, with only the header comment
        // turned off.
        var alterOptions = opt.Clone();
        alterOptions.IncludeHeaderComment = false;

        foreach (var item in changed)
        {
            // An item is skipped unless both sides are table definitions.
            if (item.SourceObject is not TableDefinition source || item.TargetObject is not TableDefinition target)
            {
                continue;
            }

            // Las llaves foráneas se quitan de ambas definiciones y se manejan en las
            // fases de eliminación y recreación de llaves foráneas.
            var current = target.Clone();
            current.ForeignKeys.Clear();

            // Both clones carry the target's library, so the two definitions handed to the alter
            // generator differ in structure rather than in library.
            var wanted = source.Clone();
            wanted.Library = target.Library;
            wanted.ForeignKeys.Clear();

            // AllowDropColumn is tied to DropObjectsOnlyInTarget, so columns that exist only in
            // the target are dropped only when removing extra objects is allowed.
            // SynchronizeIndexes is off because index work belongs to AddIndexChanges, and
            // RowCount passes the target's known row count along.
            var alterOptions2 = new AlterTableOptions
            {
                RowCount = target.RowCount,
                UpdateLabelsAndComments = sync.SynchronizeTexts,
                SynchronizeIndexes = false,
                AllowDropColumn = sync.DropObjectsOnlyInTarget,
            };

            script.AddRange(_alterGenerator.Generate(current, wanted, alterOptions, alterOptions2));
        }
    }

    // ------------------------------------------------------------------
    // Fase 4a: índices y vistas
    // ------------------------------------------------------------------

    private void AddIndexChanges(
        DdlScript script,
        List<ComparisonItem> items,
        SyncOptions sync,
        DdlGeneratorOptions opt)
    {
        var indexItems = items.Where(i => i.ObjectType == Db2ObjectType.Index).ToList();
        // The heading is written even when there are no index items, as long as some table is
        // Different, because the indexes inside that table are examined below.
        if (indexItems.Count == 0 && !items.Any(i => i.ObjectType == Db2ObjectType.Table && i.Status == ComparisonStatus.Different))
        {
            return;
        }

        script.AddComment("--- Fase 4a: índices ---");

        foreach (var item in indexItems)
        {
            // A Different index is dropped and recreated from the source definition. An
            // OnlyInSource index is created. OnlyInTarget indexes are left to AddDrops, and any
            // status whose flag is off produces nothing.
            switch (item.Status)
            {
                case ComparisonStatus.Different when sync.AlterDifferentObjects:
                {
                    if (item.TargetObject is IndexDefinition old)
                    {
                        script.Add(IndexDdlGenerator.BuildDropIndex(old, opt));
                    }
                    if (item.SourceObject is IndexDefinition created)
                    {
                        script.AddRange(_indexGenerator.Generate(created, opt));
                    }
                    break;
                }
                case ComparisonStatus.OnlyInSource when sync.CreateMissingObjects:
                {
                    if (item.SourceObject is IndexDefinition created)
                    {
                        script.AddRange(_indexGenerator.Generate(created, opt));
                    }
                    break;
                }
            }
        }

        // Índices que sobran o cambian dentro de tablas modificadas (los que ya son elementos, arriba o en la fase 2).
        var listados = indexItems.Select(i => i.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Indexes that already appear as their own items are excluded by name, case-insensitively,
        // so they are not scripted twice. These tables are visited even when AlterDifferentObjects
        // is off; each individual action checks its own flag.
        foreach (var tableItem in items.Where(i => i.ObjectType == Db2ObjectType.Table && i.Status == ComparisonStatus.Different))
        {
            if (tableItem.SourceObject is not TableDefinition source ||
                tableItem.TargetObject is not TableDefinition target)
            {
                continue;
            }

            foreach (var index in source.Indexes.Where(i => !listados.Contains(i.Name)))
            {
                var existing = target.Indexes.FirstOrDefault(i =>
                    string.Equals(i.Name, index.Name, StringComparison.OrdinalIgnoreCase));

                // A source index with no same-named index in the target is created only when
                // CreateMissingObjects is on.
                if (existing is null)
                {
                    if (sync.CreateMissingObjects)
                    {
                        script.AddRange(_indexGenerator.Generate(index, opt));
                    }
                    continue;
                }

                // When both sides have the index but IndexesEqual reports a difference, the
                // target's index is dropped and the source's is recreated, provided
                // AlterDifferentObjects is on.
                if (!AlterTableGenerator.IndexesEqual(index, existing) && sync.AlterDifferentObjects)
                {
                    script.Add(IndexDdlGenerator.BuildDropIndex(existing, opt));
                    script.AddRange(_indexGenerator.Generate(index, opt));
                }
            }

            // For example, with target indexes IX_A and IX_B and source index IX_A, only IX_B is
            // dropped, and only when DropObjectsOnlyInTarget is on.
            if (sync.DropObjectsOnlyInTarget)
            {
                foreach (var index in target.Indexes.Where(i => !listados.Contains(i.Name)))
                {
                    var stillExists = source.Indexes.Any(i =>
                        string.Equals(i.Name, index.Name, StringComparison.OrdinalIgnoreCase));

                    if (!stillExists)
                    {
                        script.Add(IndexDdlGenerator.BuildDropIndex(index, opt));
                    }
                }
            }
        }
    }

    private void AddViewChanges(
        DdlScript script,
        List<ComparisonItem> items,
        SyncOptions sync,
        DdlGeneratorOptions opt)
    {
        // Follows the same pattern as indexes: a Different view is dropped and regenerated, and an
        // OnlyInSource view is created. Views are emitted in item order.
        var views = items.Where(i => i.ObjectType == Db2ObjectType.View).ToList();
        if (views.Count == 0)
        {
            return;
        }

        script.AddComment("--- Fase 4b: vistas ---");

        foreach (var item in views)
        {
            switch (item.Status)
            {
                case ComparisonStatus.Different when sync.AlterDifferentObjects:
                {
                    if (item.TargetObject is ViewDefinition old)
                    {
                        script.Add(ViewDdlGenerator.BuildDropView(old, opt));
                    }
                    if (item.SourceObject is ViewDefinition created)
                    {
                        script.AddRange(_viewGenerator.Generate(created, opt));
                    }
                    break;
                }
                case ComparisonStatus.OnlyInSource when sync.CreateMissingObjects:
                {
                    if (item.SourceObject is ViewDefinition created)
                    {
                        script.AddRange(_viewGenerator.Generate(created, opt));
                    }
                    break;
                }
            }
        }
    }

    // ------------------------------------------------------------------
    // Fase 5: secuencias, rutinas y triggers
    // ------------------------------------------------------------------

    private static void AddSequenceChanges(DdlScript script, List<ComparisonItem> items, SyncOptions sync, DdlGeneratorOptions opt)
    {
        // Only sequences that are missing from the target are handled. A Different sequence
        // produces no statement in this phase.
        var sequences = items
            .Where(i => i.ObjectType == Db2ObjectType.Sequence && i.Status == ComparisonStatus.OnlyInSource)
            .ToList();

        if (sequences.Count == 0 || !sync.CreateMissingObjects)
        {
            return;
        }

        script.AddComment("--- Fase 5a: secuencias ---");

        foreach (var item in sequences)
        {
            if (item.SourceObject is not SequenceDefinition seq)
            {
                continue;
            }

            script.Add(SequenceDdl.BuildCreateSequence(seq, opt), DdlStatementKind.CreateSequence, DdlRisk.None,
                $"Crea la secuencia {seq.Name}.", seq.Name);
        }
    }

    private static void AddRoutineChanges(DdlScript script, List<ComparisonItem> items, SyncOptions sync, DdlGeneratorOptions opt)
    {
        // Both new and changed routines are collected. The flags are checked per item further
        // down.
        var routines = items
            .Where(i => i.ObjectType is Db2ObjectType.StoredProcedure or Db2ObjectType.Function)
            .Where(i => i.Status is ComparisonStatus.OnlyInSource or ComparisonStatus.Different)
            .ToList();

        if (routines.Count == 0)
        {
            return;
        }

        script.AddComment("--- Fase 5b: procedimientos y funciones ---");

        foreach (var item in routines)
        {
            if (item.SourceObject is not RoutineDefinition routine)
            {
                continue;
            }

            // Without a body nothing can be recreated, so a manual-action comment is written
            // instead. This check comes before the flag checks, so the comment appears even when
            // the routine would otherwise be skipped.
            if (string.IsNullOrWhiteSpace(routine.Body))
            {
                script.AddComment(
                    $"No se pudo obtener el código de {routine.Name}. " +
                    "Genérelo con QSYS2.GENERATE_SQL y añádalo manualmente a este script.");
                continue;
            }

            // The old routine is dropped by its plain qualified name before it is recreated, at
            // Moderate risk.
            if (item.Status == ComparisonStatus.Different && sync.AlterDifferentObjects)
            {
                var kind = routine.Kind == RoutineKind.Function ? "FUNCTION" : "PROCEDURE";
                script.Add(
                    $"DROP {kind} {SqlFormatting.QualifiedName(routine.Library, routine.Name, opt)}",
                    DdlStatementKind.Drop, DdlRisk.Moderate,
                    $"Elimina la versión anterior de {routine.Name} antes de recrearla.", routine.Name);
            }

            // An OnlyInSource routine needs CreateMissingObjects and a Different one needs
            // AlterDifferentObjects. When the flag is off, neither a drop nor a create is emitted.
            if ((item.Status == ComparisonStatus.OnlyInSource && !sync.CreateMissingObjects) ||
                (item.Status == ComparisonStatus.Different && !sync.AlterDifferentObjects))
            {
                continue;
            }

            // The trimmed body is added as one whole statement, with a warning about its internal
            // semicolons.
            script.Add(routine.Body.Trim(), DdlStatementKind.Create, DdlRisk.None,
                $"Crea {(routine.Kind == RoutineKind.Function ? "la función" : "el procedimiento")} {routine.Name}.",
                routine.Name,
                new[] { "El cuerpo de la rutina contiene «;» internos: ejecútelo con un terminador " +
                        "alternativo o desde el editor SQL, no con RUNSQLSTM usando «;»." });
        }
    }

    private static void AddTriggerChanges(DdlScript script, List<ComparisonItem> items, SyncOptions sync, DdlGeneratorOptions opt)
    {
        // Mirrors AddRoutineChanges: a missing body yields a comment, a Different trigger is
        // dropped before it is recreated, and the same flags gate each step.
        var triggers = items
            .Where(i => i.ObjectType == Db2ObjectType.Trigger)
            .Where(i => i.Status is ComparisonStatus.OnlyInSource or ComparisonStatus.Different)
            .ToList();

        if (triggers.Count == 0)
        {
            return;
        }

        script.AddComment("--- Fase 5c: triggers ---");

        foreach (var item in triggers)
        {
            if (item.SourceObject is not TriggerDefinition trigger)
            {
                continue;
            }

            if (string.IsNullOrWhiteSpace(trigger.Body))
            {
                script.AddComment(
                    $"No se pudo obtener el código del trigger {trigger.Name}. " +
                    "Genérelo con QSYS2.GENERATE_SQL y añádalo manualmente.");
                continue;
            }

            if (item.Status == ComparisonStatus.Different && sync.AlterDifferentObjects)
            {
                script.Add(
                    $"DROP TRIGGER {SqlFormatting.QualifiedName(trigger.Library, trigger.Name, opt)}",
                    DdlStatementKind.Drop, DdlRisk.Moderate,
                    $"Elimina la versión anterior del trigger {trigger.Name}.", trigger.Name);
            }

            if ((item.Status == ComparisonStatus.OnlyInSource && !sync.CreateMissingObjects) ||
                (item.Status == ComparisonStatus.Different && !sync.AlterDifferentObjects))
            {
                continue;
            }

            script.Add(trigger.Body.Trim(), DdlStatementKind.CreateTrigger, DdlRisk.None,
                $"Crea el trigger {trigger.Name} sobre {trigger.TableName}.", trigger.Name);
        }
    }

    // ------------------------------------------------------------------
    // Fase 6: llaves foráneas
    // ------------------------------------------------------------------

    private static void AddForeignKeyCreates(DdlScript script, List<ComparisonItem> items, SyncOptions sync, DdlGeneratorOptions opt)
    {
        // As in the first phase, the heading is written only once, just before the first
        // constraint.
        var any = false;

        foreach (var item in items.Where(i => i.ObjectType == Db2ObjectType.Table))
        {
            // OnlyInTarget items have no source definition and end here, as do tables without
            // foreign keys.
            if (item.SourceObject is not TableDefinition source || source.ForeignKeys.Count == 0)
            {
                continue;
            }
            if (item.Status == ComparisonStatus.OnlyInSource && !sync.CreateMissingObjects)
            {
                continue;
            }
            if (item.Status == ComparisonStatus.Different && !sync.AlterDifferentObjects)
            {
                continue;
            }

            foreach (var fk in source.ForeignKeys)
            {
                if (!any)
                {
                    script.AddComment("--- Fase 6: volver a crear las llaves foráneas ---");
                    any = true;
                }

                // For example, a key named FK1 on ORDERS referencing CUSTOMERS, with OnDelete
                // Cascade and OnUpdate NoAction, gives "ALTER TABLE <orders>", a new line, then
                // the indent and "ADD CONSTRAINT <FK1> FOREIGN KEY <columns> REFERENCES
                // <customers> <columns> ON DELETE <cascade>", with no ON UPDATE clause.
                var sb = new StringBuilder();
                sb.Append("ALTER TABLE ").Append(SqlFormatting.QualifiedName(source.Library, source.Name, opt))
                  .Append(opt.NewLine).Append(opt.Indent).Append("ADD ");
                // An unnamed key gets no CONSTRAINT clause.
                if (!string.IsNullOrWhiteSpace(fk.Name))
                {
                    sb.Append("CONSTRAINT ").Append(Db2Identifier.Quote(fk.Name)).Append(' ');
                }
                sb.Append("FOREIGN KEY ").Append(SqlFormatting.RenderKeyColumns(fk.Columns));
                sb.Append(" REFERENCES ").Append(SqlFormatting.QualifiedName(fk.ReferencedLibrary, fk.ReferencedTable, opt));
                // When the list of referenced columns is empty, the column list is left out, so
                // the key refers to the referenced table's primary key.
                if (fk.ReferencedColumns.Count > 0)
                {
                    sb.Append(' ').Append(SqlFormatting.RenderColumnNames(fk.ReferencedColumns));
                }
                // NO ACTION is the SQL default, so it is not written out.
                if (fk.OnDelete != ReferentialAction.NoAction)
                {
                    sb.Append(" ON DELETE ").Append(SqlFormatting.RenderReferentialAction(fk.OnDelete));
                }
                if (fk.OnUpdate != ReferentialAction.NoAction)
                {
                    sb.Append(" ON UPDATE ").Append(SqlFormatting.RenderReferentialAction(fk.OnUpdate));
                }

                // Marked no risk in itself, but it carries a warning that existing rows violating
                // the key make the ALTER fail.
                script.Add(sb.ToString(), DdlStatementKind.AlterTable, DdlRisk.None,
                    $"Restaura la llave foránea de {source.Name} hacia {fk.ReferencedTable}.", source.Name,
                    new[] { "Si los datos existentes violan la integridad referencial, el ALTER fallará." });
            }
        }
    }
}
