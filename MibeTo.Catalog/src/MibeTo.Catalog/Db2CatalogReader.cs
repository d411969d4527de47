/*
 * Reads the Db2 for i catalog views in QSYS2, plus OBJECT_STATISTICS, through an IDb2Connection
 * and turns the rows into the model types: library lists, object lists, table, view, index,
 * routine, trigger and sequence definitions, and whole-library models. Each public method that
 * takes a library or object name first normalises it with CatalogName. A caller may pass an
 * ordinary name in any case, or a quoted name that keeps its case. When one public method calls
 * another, it passes names already in catalog form through Db2Identifier.Quote, because the callee
 * applies CatalogName again. ReadLibraryModelAsync runs the per-kind readers in a fixed order, and
 * GenerateSqlAsync feeds what GetTableAsync, GetViewAsync or GetIndexesAsync read into the DDL
 * generators.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using MibeTo.Core.Abstractions;
using MibeTo.Core.Model;
using MibeTo.Core.Naming;
using MibeTo.DdlGenerator;

namespace MibeTo.Catalog;

/// <summary>
/// Implementación de <see cref="IDb2CatalogReader"/> sobre el catálogo SQL del sistema: las vistas
/// <c>SYSSCHEMAS</c>, <c>SYSTABLES</c>, <c>SYSCOLUMNS</c>, <c>SYSCST</c>, <c>SYSKEYCST</c>, <c>SYSREFCST</c>,
/// <c>SYSCHKCST</c>, <c>SYSINDEXES</c>, <c>SYSKEYS</c>, <c>SYSVIEWS</c>, <c>SYSROUTINES</c>, <c>SYSPARMS</c>,
/// <c>SYSTRIGGERS</c>, <c>SYSSEQUENCES</c> y <c>SYSPARTITIONSTAT</c> de <c>QSYS2</c>, más
/// <c>OBJECT_STATISTICS</c> para el diario y los objetos sin vista SQL.
/// </summary>
/// <remarks>
/// Un nombre se busca como lo guarda el catálogo: un nombre ordinario en mayúsculas y uno entre
/// comillas tal cual. Una tabla se encuentra por su nombre SQL o por su nombre de sistema. El SQL de
/// un objeto se genera con los generadores de DDL a partir de lo que se lee aquí.
/// </remarks>
public sealed class Db2CatalogReader : IDb2CatalogReader
{
    /// <summary>
    /// The only route to the database: every query in the class, including the private QueryAsync
    /// helper, goes through this connection.
    /// </summary>
    private readonly IDb2Connection _connection;
    /// <summary>
    /// Falls back to NullLogger.Instance in the constructor, so logging calls never need a null
    /// check.
    /// </summary>
    private readonly ILogger _logger;

    /// <summary>
    /// A null connection throws here instead of failing on the first query; the logger is optional.
    /// </summary>
    public Db2CatalogReader(IDb2Connection connection, ILogger? logger = null)
    {
        _connection = connection ?? throw new ArgumentNullException(nameof(connection));
        _logger = logger ?? NullLogger.Instance;
    }

    /// <inheritdoc />
    /// <remarks>En el patrón, <c>*</c> vale por cualquier texto.</remarks>
    public async Task<IReadOnlyList<LibraryInfo>> GetLibrariesAsync(string? filter = null, CancellationToken cancellationToken = default)
    {
        // Pattern turns a filter such as "ab*" into "AB%". A null or blank filter gives null, and
        // then both the WHERE clause and its parameter are left out, so the parameter list always
        // matches the placeholders.
        var pattern = Pattern(filter);
        var result = await _connection.QueryAsync(
            "SELECT SCHEMA_NAME, SCHEMA_TEXT, SCHEMA_OWNER, CREATION_TIMESTAMP\n" +
            "  FROM QSYS2.SYSSCHEMAS\n" +
            (pattern is null ? string.Empty : " WHERE SCHEMA_NAME LIKE ?\n") +
            " ORDER BY SCHEMA_NAME",
            pattern is null ? null : [pattern], 0, cancellationToken).ConfigureAwait(false);

        // A row with a null SCHEMA_NAME yields an empty name rather than null; text, owner and
        // creation time stay null when the catalog has none.
        return result.Rows.Select(row => new LibraryInfo
        {
            Name = row.GetTrimmedString("SCHEMA_NAME") ?? string.Empty,
            Text = row.GetTrimmedString("SCHEMA_TEXT"),
            Owner = row.GetTrimmedString("SCHEMA_OWNER"),
            CreatedAt = row.TryGetDateTime("CREATION_TIMESTAMP")
        }).ToList();
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<Db2ObjectInfo>> GetObjectsAsync(
        string library, Db2ObjectType type, CancellationToken cancellationToken = default)
    {
        // lib is in catalog form, and every returned Db2ObjectInfo carries it as its library,
        // whatever spelling the caller used.
        var lib = CatalogName(library);
        switch (type)
        {
            case Db2ObjectType.Table or Db2ObjectType.View or Db2ObjectType.Alias:
            {
                // T tabla SQL, P archivo físico; V vista, L archivo lógico; A alias.
                var types = type switch { Db2ObjectType.Table => "'T', 'P'", Db2ObjectType.View => "'V', 'L'", _ => "'A'" };
                // The TABLE_TYPE codes go into the SQL text straight from the fixed switch above,
                // and the library is the only bound parameter.
                var rows = await QueryAsync(
                    "SELECT TABLE_NAME, SYSTEM_TABLE_NAME, TABLE_TEXT, TABLE_TYPE, BASE_TABLE_NAME, LAST_ALTERED_TIMESTAMP\n" +
                    "  FROM QSYS2.SYSTABLES\n" +
                    $" WHERE TABLE_SCHEMA = ? AND TABLE_TYPE IN ({types}) AND FILE_TYPE = 'D'\n" +
                    " ORDER BY TABLE_NAME", cancellationToken, lib).ConfigureAwait(false);
                // OriginOf turns the type code into Sql or Dds, so each listed entry tells whether
                // it came from an SQL object or a DDS file.
                return rows.Select(r => new Db2ObjectInfo(type, lib, r.GetTrimmedString("TABLE_NAME") ?? string.Empty,
                    r.GetTrimmedString("SYSTEM_TABLE_NAME"), r.GetTrimmedString("TABLE_TEXT"))
                {
                    Origin = OriginOf(r.GetTrimmedString("TABLE_TYPE")),
                    BaseTableName = r.GetTrimmedString("BASE_TABLE_NAME"),
                    ModifiedAt = r.TryGetDateTime("LAST_ALTERED_TIMESTAMP")
                }).ToList();
            }

            // Indexes, routines, triggers and sequences reuse the detailed readers and project
            // their results down. The catalog-form library is passed through Db2Identifier.Quote
            // because those readers apply CatalogName to it again.
            case Db2ObjectType.Index:
                return (await GetIndexesAsync(Db2Identifier.Quote(lib), null, cancellationToken).ConfigureAwait(false))
                    .Select(i => new Db2ObjectInfo(type, lib, i.Name, i.SystemName, i.Text) { BaseTableName = i.TableName }).ToList();

            case Db2ObjectType.Procedure or Db2ObjectType.Function:
                // GetRoutinesAsync returns both kinds. The filter keeps functions when Function is
                // asked for, and every non-function routine when Procedure is asked for. The
                // specific name fills the system-name slot of each entry.
                return (await GetRoutinesAsync(Db2Identifier.Quote(lib), cancellationToken).ConfigureAwait(false))
                    .Where(r => (r.Kind == RoutineKind.Function) == (type == Db2ObjectType.Function))
                    .Select(r => new Db2ObjectInfo(type, lib, r.Name, r.SpecificName)).ToList();

            case Db2ObjectType.Trigger:
                // A trigger with several events is already merged into one entry by
                // GetTriggersAsync, so each trigger is listed once, with its table as
                // BaseTableName.
                return (await GetTriggersAsync(Db2Identifier.Quote(lib), cancellationToken).ConfigureAwait(false))
                    .Select(t => new Db2ObjectInfo(type, lib, t.Name) { BaseTableName = t.TableName }).ToList();

            case Db2ObjectType.Sequence:
                return (await GetSequencesAsync(Db2Identifier.Quote(lib), cancellationToken).ConfigureAwait(false))
                    .Select(s => new Db2ObjectInfo(type, lib, s.Name, s.SystemName)).ToList();

            case Db2ObjectType.Command or Db2ObjectType.Package or Db2ObjectType.Message or Db2ObjectType.UserDefinedType:
            {
                // Objetos sin vista en el catálogo SQL: la lista de objetos del sistema, por tipo.
                var objectType = type switch
                {
                    Db2ObjectType.Command => "*CMD",
                    Db2ObjectType.Package => "*SQLPKG",
                    Db2ObjectType.Message => "*MSGF",
                    _ => "*SQLUDT"
                };
                // OBJECT_STATISTICS takes the library and an object type such as *CMD. These
                // objects have only one name, so OBJNAME fills both the name and the system name
                // below.
                var rows = await QueryAsync(
                    "SELECT OBJNAME, OBJTEXT, OBJSIZE, OBJCREATED, CHANGE_TIMESTAMP\n" +
                    "  FROM TABLE(QSYS2.OBJECT_STATISTICS(?, ?)) X ORDER BY OBJNAME",
                    cancellationToken, lib, objectType).ConfigureAwait(false);
                // Only this branch fills SizeInBytes and CreatedAt; the catalog-view branches
                // leave them unset.
                return rows.Select(r => new Db2ObjectInfo(type, lib, r.GetTrimmedString("OBJNAME") ?? string.Empty,
                    r.GetTrimmedString("OBJNAME"), r.GetTrimmedString("OBJTEXT"))
                {
                    SizeInBytes = r.TryGetLong("OBJSIZE"),
                    CreatedAt = r.TryGetDateTime("OBJCREATED"),
                    ModifiedAt = r.TryGetDateTime("CHANGE_TIMESTAMP")
                }).ToList();
            }

            default:
                // Any other object type throws instead of returning an empty list, so an
                // unsupported kind is not mistaken for an empty library.
                throw new NotSupportedException($"El catálogo no lista objetos de tipo {type}.");
        }
    }

    /// <inheritdoc />
    /// <returns>La definición, o <c>null</c> si la tabla no existe o no se puede ver.</returns>
    public async Task<TableDefinition?> GetTableAsync(string library, string table, CancellationToken cancellationToken = default)
    {
        var lib = CatalogName(library);
        // Both names go through CatalogName, so orders and ORDERS find the same table, while a
        // quoted "orders" looks for the lower-case name as written.
        var name = CatalogName(table);

        // The table is matched by its SQL name or by its system name, so the same name is bound to
        // both placeholders.
        var found = await QueryAsync(
            "SELECT TABLE_NAME, SYSTEM_TABLE_NAME, TABLE_SCHEMA, TABLE_TEXT, LONG_COMMENT, TABLE_TYPE\n" +
            "  FROM QSYS2.SYSTABLES\n" +
            " WHERE TABLE_SCHEMA = ? AND (TABLE_NAME = ? OR SYSTEM_TABLE_NAME = ?)",
            cancellationToken, lib, name, name).ConfigureAwait(false);
        if (found.Count == 0)
        {
            // An empty result means the table is absent or not visible to this connection; the
            // caller gets null rather than an exception.
            return null;
        }

        // Only the first matching row is used.
        var row = found[0];
        var definition = new TableDefinition
        {
            Library = lib,
            Name = row.GetTrimmedString("TABLE_NAME") ?? name,
            SystemName = row.GetTrimmedString("SYSTEM_TABLE_NAME"),
            Text = row.GetTrimmedString("TABLE_TEXT"),
            Comment = row.GetTrimmedString("LONG_COMMENT"),
            Origin = OriginOf(row.GetTrimmedString("TABLE_TYPE"))
        };

        // Columns are looked up by the TABLE_NAME the catalog returned, not by the caller's name,
        // so a lookup by system name still reads the right columns. ORDER BY keeps them in ordinal
        // order.
        var columns = await QueryAsync(
            "SELECT COLUMN_NAME, SYSTEM_COLUMN_NAME, ORDINAL_POSITION, DATA_TYPE, LENGTH, NUMERIC_SCALE,\n" +
            "       NUMERIC_PRECISION, CCSID, IS_NULLABLE, HAS_DEFAULT, COLUMN_DEFAULT, IS_IDENTITY,\n" +
            "       IDENTITY_GENERATION, COLUMN_TEXT, COLUMN_HEADING, LONG_COMMENT, HIDDEN\n" +
            "  FROM QSYS2.SYSCOLUMNS\n" +
            " WHERE TABLE_SCHEMA = ? AND TABLE_NAME = ?\n" +
            " ORDER BY ORDINAL_POSITION",
            cancellationToken, lib, definition.Name).ConfigureAwait(false);
        // ToColumn throws Db2Exception for a DATA_TYPE that DataTypeOf does not know, so a single
        // such column makes the whole table read fail.
        definition.Columns = columns.Select(ToColumn).ToList();

        // ReadConstraintsAsync fills the primary key and constraint lists of this definition in
        // place, using definition.Library and definition.Name.
        await ReadConstraintsAsync(definition, cancellationToken).ConfigureAwait(false);
        // Indexes are read only for this table. Both catalog-form names go through
        // Db2Identifier.Quote because GetIndexesAsync applies CatalogName again.
        definition.Indexes = [.. await GetIndexesAsync(Db2Identifier.Quote(lib), Db2Identifier.Quote(definition.Name), cancellationToken).ConfigureAwait(false)];
        return definition;
    }

    /// <inheritdoc />
    /// <returns>La definición, o <c>null</c> si la vista no existe o no se puede ver.</returns>
    public async Task<ViewDefinition?> GetViewAsync(string library, string view, CancellationToken cancellationToken = default)
        => (await ReadViewsAsync(CatalogName(library), CatalogName(view), cancellationToken).ConfigureAwait(false))
            .FirstOrDefault();

    /// <inheritdoc />
    public async Task<IReadOnlyList<IndexDefinition>> GetIndexesAsync(
        string library, string? table = null, CancellationToken cancellationToken = default)
    {
        var lib = CatalogName(library);
        // The list starts with the library and gains the table only when one is given. Both
        // queries below add the TABLE_NAME placeholder under that same condition, so one list
        // serves both.
        var parameters = new List<object?> { lib };
        if (table is not null)
        {
            parameters.Add(CatalogName(table));
        }

        // Las columnas de la clave, una fila por columna y en su orden dentro del índice.
        var keys = await _connection.QueryAsync(
            "SELECT K.INDEX_NAME, K.COLUMN_NAME, K.ORDERING\n" +
            "  FROM QSYS2.SYSKEYS K\n" +
            "  JOIN QSYS2.SYSINDEXES I ON I.INDEX_SCHEMA = K.INDEX_SCHEMA AND I.INDEX_NAME = K.INDEX_NAME\n" +
            " WHERE K.INDEX_SCHEMA = ?" + (table is null ? string.Empty : " AND I.TABLE_NAME = ?") + "\n" +
            " ORDER BY K.INDEX_NAME, K.ORDINAL_POSITION",
            parameters, 0, cancellationToken).ConfigureAwait(false);
        // Key rows are grouped per index. Because the query ordered by ORDINAL_POSITION, each list
        // keeps the key column order. ORDERING "D" means descending; any other value, including
        // null, counts as ascending.
        var columns = keys.Rows
            .GroupBy(k => k.GetTrimmedString("INDEX_NAME") ?? string.Empty)
            .ToDictionary(g => g.Key, g => g.Select(k => new KeyColumn(
                k.GetTrimmedString("COLUMN_NAME") ?? string.Empty,
                k.GetTrimmedString("ORDERING") is "D" ? KeyOrder.Descending : KeyOrder.Ascending)).ToList());

        // The index list is a second query. An index with no key rows gets an empty column list
        // from the GetValueOrDefault fallback below.
        var indexes = await _connection.QueryAsync(
            "SELECT INDEX_NAME, SYSTEM_INDEX_NAME, TABLE_SCHEMA, TABLE_NAME, IS_UNIQUE, INDEX_TEXT, LONG_COMMENT\n" +
            "  FROM QSYS2.SYSINDEXES\n" +
            " WHERE INDEX_SCHEMA = ?" + (table is null ? string.Empty : " AND TABLE_NAME = ?") + "\n" +
            " ORDER BY INDEX_NAME",
            parameters, 0, cancellationToken).ConfigureAwait(false);

        return indexes.Rows.Select(row =>
        {
            // The trimmed INDEX_NAME is the same key used for grouping the key columns, which is
            // what ties each index to its columns. TableLibrary falls back to the index's own
            // library.
            var name = row.GetTrimmedString("INDEX_NAME") ?? string.Empty;
            return new IndexDefinition
            {
                Library = lib,
                Name = name,
                SystemName = row.GetTrimmedString("SYSTEM_INDEX_NAME"),
                TableLibrary = row.GetTrimmedString("TABLE_SCHEMA") ?? lib,
                TableName = row.GetTrimmedString("TABLE_NAME") ?? string.Empty,
                Columns = columns.GetValueOrDefault(name) ?? [],
                // U única, V única salvo nulos, D admite duplicados.
                Uniqueness = row.GetTrimmedString("IS_UNIQUE") switch
                {
                    "U" => IndexUniqueness.Unique,
                    "V" => IndexUniqueness.UniqueWhereNotNull,
                    _ => IndexUniqueness.NonUnique
                },
                Text = row.GetTrimmedString("INDEX_TEXT"),
                Comment = row.GetTrimmedString("LONG_COMMENT")
            };
        }).ToList();
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<RoutineDefinition>> GetRoutinesAsync(string library, CancellationToken cancellationToken = default)
    {
        var lib = CatalogName(library);

        // La firma: los parámetros de cada rutina, en orden, como «modo nombre tipo».
        var parameters = await QueryAsync(
            "SELECT SPECIFIC_NAME, PARAMETER_MODE, PARAMETER_NAME, DATA_TYPE\n" +
            "  FROM QSYS2.SYSPARMS\n" +
            " WHERE SPECIFIC_SCHEMA = ?\n" +
            " ORDER BY SPECIFIC_NAME, ORDINAL_POSITION",
            cancellationToken, lib).ConfigureAwait(false);
        // For each parameter, the non-null parts are joined by spaces, and a routine's parameters
        // are joined by ", " in ordinal order. For example, IN P1 INTEGER and OUT P2 VARCHAR give
        // "IN P1 INTEGER, OUT P2 VARCHAR". A parameter with no name gives just "IN INTEGER".
        var signatures = parameters
            .GroupBy(p => p.GetTrimmedString("SPECIFIC_NAME") ?? string.Empty)
            .ToDictionary(g => g.Key, g => string.Join(", ", g.Select(p => string.Join(' ', new[]
            {
                p.GetTrimmedString("PARAMETER_MODE"), p.GetTrimmedString("PARAMETER_NAME"), p.GetTrimmedString("DATA_TYPE")
            }.Where(s => s is not null)))));

        // Ordering by name and then by specific name keeps the overloads of one routine name
        // together.
        var rows = await QueryAsync(
            "SELECT ROUTINE_NAME, SPECIFIC_NAME, ROUTINE_TYPE, ROUTINE_BODY, ROUTINE_DEFINITION,\n" +
            "       EXTERNAL_NAME, EXTERNAL_LANGUAGE\n" +
            "  FROM QSYS2.SYSROUTINES\n" +
            " WHERE ROUTINE_SCHEMA = ?\n" +
            " ORDER BY ROUTINE_NAME, SPECIFIC_NAME",
            cancellationToken, lib).ConfigureAwait(false);

        return rows.Select(row =>
        {
            // The specific name is the key into the signatures built from SYSPARMS.
            var specific = row.GetTrimmedString("SPECIFIC_NAME");
            // A routine with a specific name but no parameter rows gets an empty signature; one
            // without a specific name gets null. Any ROUTINE_TYPE other than FUNCTION is a
            // procedure. The language is EXTERNAL_LANGUAGE if present, else "SQL" for an SQL body,
            // else null.
            return new RoutineDefinition
            {
                Library = lib,
                Name = row.GetTrimmedString("ROUTINE_NAME") ?? string.Empty,
                SpecificName = specific,
                Kind = row.GetTrimmedString("ROUTINE_TYPE") is "FUNCTION" ? RoutineKind.Function : RoutineKind.Procedure,
                Language = row.GetTrimmedString("EXTERNAL_LANGUAGE")
                           ?? (row.GetTrimmedString("ROUTINE_BODY") is "SQL" ? "SQL" : null),
                ParameterSignature = specific is null ? null : signatures.GetValueOrDefault(specific) ?? string.Empty,
                Body = row.TryGetString("ROUTINE_DEFINITION"),
                ExternalName = row.GetTrimmedString("EXTERNAL_NAME")
            };
        }).ToList();
    }

    /// <inheritdoc />
    /// <remarks>
    /// El catálogo da una fila por disparador y evento: un disparador de varios eventos se junta
    /// en uno, con los eventos en <see cref="TriggerDefinition.Event"/> («INSERT OR UPDATE»).
    /// </remarks>
    public async Task<IReadOnlyList<TriggerDefinition>> GetTriggersAsync(string library, CancellationToken cancellationToken = default)
    {
        var lib = CatalogName(library);
        // Ordering by event within each trigger means the merged events come out alphabetically,
        // for example "DELETE OR INSERT" for a trigger on both events.
        var rows = await QueryAsync(
            "SELECT TRIGGER_NAME, EVENT_MANIPULATION, EVENT_OBJECT_SCHEMA, EVENT_OBJECT_TABLE, ACTION_TIMING,\n" +
            "       ACTION_ORIENTATION, ACTION_STATEMENT, ENABLED\n" +
            "  FROM QSYS2.SYSTRIGGERS\n" +
            " WHERE TRIGGER_SCHEMA = ?\n" +
            " ORDER BY TRIGGER_NAME, EVENT_MANIPULATION",
            cancellationToken, lib).ConfigureAwait(false);

        // Table, timing, granularity, enabled state and body come from the first row of each
        // group, since only the event differs between rows. Distinct drops a repeated event. A
        // null ENABLED counts as enabled, because only "N" disables.
        return rows.GroupBy(r => r.GetTrimmedString("TRIGGER_NAME") ?? string.Empty).Select(g =>
        {
            var row = g.First();
            return new TriggerDefinition
            {
                Library = lib,
                Name = g.Key,
                TableLibrary = row.GetTrimmedString("EVENT_OBJECT_SCHEMA") ?? lib,
                TableName = row.GetTrimmedString("EVENT_OBJECT_TABLE") ?? string.Empty,
                ActionTiming = row.GetTrimmedString("ACTION_TIMING"),
                Event = string.Join(" OR ", g.Select(r => r.GetTrimmedString("EVENT_MANIPULATION")).Distinct()),
                Granularity = row.GetTrimmedString("ACTION_ORIENTATION"),
                IsEnabled = row.GetTrimmedString("ENABLED") is not "N",
                Body = row.TryGetString("ACTION_STATEMENT")
            };
        }).ToList();
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<SequenceDefinition>> GetSequencesAsync(string library, CancellationToken cancellationToken = default)
    {
        var lib = CatalogName(library);
        var rows = await QueryAsync(
            "SELECT SEQUENCE_NAME, SYSTEM_SEQ_NAME, DATA_TYPE, NUMERIC_PRECISION, START, INCREMENT,\n" +
            "       MINIMUM_VALUE, MAXIMUM_VALUE, CYCLE_OPTION, CACHE\n" +
            "  FROM QSYS2.SYSSEQUENCES\n" +
            " WHERE SEQUENCE_SCHEMA = ?\n" +
            " ORDER BY SEQUENCE_NAME",
            cancellationToken, lib).ConfigureAwait(false);

        // DataTypeOf gets no length here, so a FLOAT sequence is read as Double. A missing
        // CYCLE_OPTION counts as no cycle, and the limits, start, increment and cache stay null
        // when the catalog has none.
        return rows.Select(row => new SequenceDefinition
        {
            Library = lib,
            Name = row.GetTrimmedString("SEQUENCE_NAME") ?? string.Empty,
            SystemName = row.GetTrimmedString("SYSTEM_SEQ_NAME"),
            DataType = DataTypeOf(row.GetTrimmedString("DATA_TYPE"), null),
            Precision = row.TryGetInt("NUMERIC_PRECISION"),
            Start = row.TryGetLong("START"),
            Increment = row.TryGetLong("INCREMENT"),
            MinValue = row.TryGetLong("MINIMUM_VALUE"),
            MaxValue = row.TryGetLong("MAXIMUM_VALUE"),
            Cycle = row.TryGetFlag("CYCLE_OPTION") ?? false,
            Cache = row.TryGetInt("CACHE")
        }).ToList();
    }

    /// <inheritdoc />
    public async Task<LibraryModel> ReadLibraryModelAsync(
        string library, LibraryReadOptions? options = null,
        IProgress<CatalogReadProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        var lib = CatalogName(library);
        // A null options object means the defaults of LibraryReadOptions.
        options ??= new LibraryReadOptions();
        // CapturedAt is taken from the local clock when the read starts, not when it ends.
        var model = new LibraryModel { Name = lib, SystemName = _connection.SystemName, CapturedAt = DateTimeOffset.Now };

        if (options.IncludeTables)
        {
            // The filter applies only to tables. Views, indexes, routines, triggers and sequences
            // are read for the whole library whenever they are included.
            var filter = Pattern(options.TableFilter);
            // The filter is applied in memory with Like, against both the SQL name and the
            // effective system name. For example, "cust*" becomes "CUST%" and matches a table
            // whenever either name starts with CUST, in any case.
            var tables = (await GetObjectsAsync(Db2Identifier.Quote(lib), Db2ObjectType.Table, cancellationToken).ConfigureAwait(false))
                .Where(t => filter is null || Like(t.Name, filter) || Like(t.EffectiveSystemName, filter))
                .ToList();
            for (var i = 0; i < tables.Count; i++)
            {
                // Cancellation is checked before each table, so a long read stops between tables.
                // Progress reports a one-based position, such as 3 of 40.
                cancellationToken.ThrowIfCancellationRequested();
                progress?.Report(new CatalogReadProgress("Tablas", i + 1, tables.Count, tables[i].Name));
                // Each table is re-read in full (columns, constraints and indexes), which costs
                // several catalog queries per table.
                var table = await GetTableAsync(Db2Identifier.Quote(lib), Db2Identifier.Quote(tables[i].Name), cancellationToken).ConfigureAwait(false);
                if (table is null)
                {
                    // Borrada entre la lista y la lectura.
                    continue;
                }

                if (options.IncludeStatistics)
                {
                    // Statistics add two more queries per table: the row count and the journal
                    // state.
                    await LoadStatisticsAsync(table, cancellationToken).ConfigureAwait(false);
                }

                model.Tables.Add(table);
            }
        }

        if (options.IncludeViews)
        {
            // The remaining sections report 0 of 0, because each is read in a single call with no
            // per-item count.
            progress?.Report(new CatalogReadProgress("Vistas", 0, 0));
            // ReadViewsAsync does not apply CatalogName, so it gets lib as it stands; a null name
            // reads every view.
            model.Views = await ReadViewsAsync(lib, null, cancellationToken).ConfigureAwait(false);
        }

        if (options.IncludeIndexes)
        {
            progress?.Report(new CatalogReadProgress("Índices", 0, 0));
            model.Indexes = [.. await GetIndexesAsync(Db2Identifier.Quote(lib), null, cancellationToken).ConfigureAwait(false)];
        }

        if (options.IncludeRoutines)
        {
            progress?.Report(new CatalogReadProgress("Rutinas", 0, 0));
            model.Routines = [.. await GetRoutinesAsync(Db2Identifier.Quote(lib), cancellationToken).ConfigureAwait(false)];
            if (!options.IncludeRoutineBodies)
            {
                // Bodies are read with the routines and cleared afterwards, so leaving them out
                // shrinks the model but not the query.
                model.Routines.ForEach(r => r.Body = null);
            }
        }

        if (options.IncludeTriggers)
        {
            progress?.Report(new CatalogReadProgress("Triggers", 0, 0));
            model.Triggers = [.. await GetTriggersAsync(Db2Identifier.Quote(lib), cancellationToken).ConfigureAwait(false)];
        }

        if (options.IncludeSequences)
        {
            progress?.Report(new CatalogReadProgress("Secuencias", 0, 0));
            model.Sequences = [.. await GetSequencesAsync(Db2Identifier.Quote(lib), cancellationToken).ConfigureAwait(false)];
        }

        // The summary log counts only tables, views and indexes.
        _logger.LogInformation("Leída la biblioteca {Biblioteca}: {Tablas} tablas, {Vistas} vistas, {Indices} índices",
            lib, model.Tables.Count, model.Views.Count, model.Indexes.Count);
        return model;
    }

    /// <inheritdoc />
    /// <remarks>Tablas, vistas e índices: el DDL se genera de la definición leída del catálogo.</remarks>
    public async Task<string> GenerateSqlAsync(
        string library, string name, Db2ObjectType type, GenerateSqlOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        options ??= new GenerateSqlOptions();
        // IncludeComments drives both labels and comments in the generator; there is no separate
        // option for labels.
        var ddl = new DdlGeneratorOptions
        {
            IncludeLabels = options.IncludeComments,
            IncludeComments = options.IncludeComments,
            QualifyNames = options.QualifyNames,
            IncludeSystemNames = options.IncludeSystemNames,
            IncludeDropBeforeCreate = options.IncludeDrop,
            OverrideLibrary = options.ReplaceLibraryWith
        };
        // The not-found message is built first from the catalog-form names, so it shows each name
        // as it was searched for.
        var missing = $"No existe {CatalogName(library)}.{CatalogName(name)}.";

        DdlScript script;
        switch (type)
        {
            case Db2ObjectType.Table:
                // GetTableAsync receives the caller's library and name unchanged and applies
                // CatalogName itself.
                var table = await GetTableAsync(library, name, cancellationToken).ConfigureAwait(false)
                            ?? throw new Db2Exception(missing);
                if (!options.IncludeConstraints)
                {
                    // Without constraints, the definition just read is stripped before generation.
                    // GetTableAsync built it for this call alone, so nothing else sees the change.
                    table.PrimaryKey = null;
                    table.UniqueConstraints.Clear();
                    table.ForeignKeys.Clear();
                    table.CheckConstraints.Clear();
                }

                script = new TableDdlGenerator().Generate(table, ddl);
                break;
            case Db2ObjectType.View:
                script = new ViewDdlGenerator().Generate(
                    await GetViewAsync(library, name, cancellationToken).ConfigureAwait(false) ?? throw new Db2Exception(missing), ddl);
                break;
            case Db2ObjectType.Index:
                // The index is found by listing every index of the library and comparing the
                // catalog-form name ordinally with each SQL name and system name. So "idx1" finds
                // IDX1, and a system name works as well.
                var index = (await GetIndexesAsync(library, null, cancellationToken).ConfigureAwait(false))
                    .FirstOrDefault(i => string.Equals(i.Name, CatalogName(name), StringComparison.Ordinal)
                                         || string.Equals(i.SystemName, CatalogName(name), StringComparison.Ordinal))
                    ?? throw new Db2Exception(missing);
                script = new IndexDdlGenerator().Generate(index, ddl);
                break;
            default:
                // Only tables, views and indexes have a generator here; every other type throws.
                throw new NotSupportedException($"El SQL de un objeto de tipo {type} no se genera.");
        }

        // The same generator options are passed again when the script is turned into text.
        return script.ToScript(ddl);
    }

    /// <inheritdoc />
    public async Task<Db2Release> GetReleaseAsync(CancellationToken cancellationToken = default)
    {
        // The release comes from the QRELEASE system value through SYSTOOLS, with SYSDUMMY1
        // supplying a single row.
        var rows = await QueryAsync(
            "SELECT SYSTOOLS.GET_SYSTEM_VALUE('QRELEASE') AS RELEASE FROM SYSIBM.SYSDUMMY1",
            cancellationToken).ConfigureAwait(false);
        // When no row comes back, null goes to the parser.
        return Db2ReleaseExtensions.Parse(rows.FirstOrDefault()?.GetTrimmedString("RELEASE"));
    }

    /// <inheritdoc />
    public Task<Db2QueryResult> PreviewDataAsync(
        string library, string table, int maxRows = 1000, CancellationToken cancellationToken = default)
        => _connection.QueryAsync(
            "SELECT * FROM " + Db2Identifier.QualifyAndQuote(CatalogName(library), CatalogName(table)),
            null, maxRows, cancellationToken);

    /// <inheritdoc />
    /// <remarks>Filas de todos los miembros y el diario en el que está registrada, si lo está.</remarks>
    public async Task LoadStatisticsAsync(TableDefinition table, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(table);

        // NUMBER_ROWS is summed over every partition row of the table. COALESCE gives 0 when there
        // are none, so RowCount is 0 rather than null in that case.
        var rows = await QueryAsync(
            "SELECT COALESCE(SUM(NUMBER_ROWS), 0) AS N\n" +
            "  FROM QSYS2.SYSPARTITIONSTAT\n" +
            " WHERE TABLE_SCHEMA = ? AND TABLE_NAME = ?",
            cancellationToken, table.Library, table.Name).ConfigureAwait(false);
        table.RowCount = rows.FirstOrDefault()?.TryGetLong("N");

        // The journal lookup goes by the table's effective system name and the *FILE object type.
        var journal = await QueryAsync(
            "SELECT JOURNALED, JOURNAL_LIBRARY, JOURNAL_NAME\n" +
            "  FROM TABLE(QSYS2.OBJECT_STATISTICS(?, '*FILE', ?)) X",
            cancellationToken, table.Library, table.EffectiveSystemName).ConfigureAwait(false);
        // If OBJECT_STATISTICS returns no row, the journal fields keep whatever they held before.
        if (journal.Count > 0)
        {
            table.IsJournaled = journal[0].TryGetFlag("JOURNALED") ?? false;
            // A missing JOURNALED flag counts as not journaled. The journal library and name are
            // kept only for a journaled file and are reset to null otherwise.
            table.JournalLibrary = table.IsJournaled == true ? journal[0].GetTrimmedString("JOURNAL_LIBRARY") : null;
            table.JournalName = table.IsJournaled == true ? journal[0].GetTrimmedString("JOURNAL_NAME") : null;
        }
    }

    // ------------------------------------------------------------------
    // Partes de la lectura.
    // ------------------------------------------------------------------

    /// <summary>
    /// Las restricciones de la tabla: llave primaria, únicas, foráneas (con su tabla padre, sus columnas
    /// y sus reglas) y de comprobación.
    /// </summary>
    private async Task ReadConstraintsAsync(TableDefinition table, CancellationToken cancellationToken)
    {
        // OfTable joins each detail view to SYSCST and keeps only constraints of this table. It
        // ends with two placeholders, which args fills in the same order for all three detail
        // queries.
        const string OfTable =
            " JOIN QSYS2.SYSCST C ON C.CONSTRAINT_SCHEMA = K.CONSTRAINT_SCHEMA AND C.CONSTRAINT_NAME = K.CONSTRAINT_NAME\n" +
            " WHERE C.TABLE_SCHEMA = ? AND C.TABLE_NAME = ?";
        object?[] args = [table.Library, table.Name];

        var constraints = await QueryAsync(
            "SELECT CONSTRAINT_NAME, CONSTRAINT_TYPE, ENABLED FROM QSYS2.SYSCST\n" +
            " WHERE TABLE_SCHEMA = ? AND TABLE_NAME = ? ORDER BY CONSTRAINT_NAME",
            cancellationToken, args).ConfigureAwait(false);
        // A table with no constraints costs a single query, because the three detail queries are
        // skipped.
        if (constraints.Count == 0)
        {
            return;
        }

        // Key columns are grouped per constraint in ordinal order. Primary, unique and foreign
        // keys all take their columns from here.
        var keyColumns = (await QueryAsync(
                "SELECT K.CONSTRAINT_NAME, K.COLUMN_NAME FROM QSYS2.SYSKEYCST K\n" + OfTable +
                "\n ORDER BY K.CONSTRAINT_NAME, K.ORDINAL_POSITION", cancellationToken, args).ConfigureAwait(false))
            .GroupBy(k => k.GetTrimmedString("CONSTRAINT_NAME") ?? string.Empty)
            .ToDictionary(g => g.Key, g => g.Select(k => new KeyColumn(k.GetTrimmedString("COLUMN_NAME") ?? string.Empty)).ToList());

        // References are keyed by constraint name. The left join to SYSCST finds the table that
        // owns the referenced key; PARENT_SCHEMA and PARENT_TABLE stay null when that constraint
        // is not found.
        var references = (await QueryAsync(
                "SELECT K.CONSTRAINT_NAME, K.UPDATE_RULE, K.DELETE_RULE, K.UNIQUE_CONSTRAINT_SCHEMA, K.UNIQUE_CONSTRAINT_NAME,\n" +
                "       P.TABLE_SCHEMA AS PARENT_SCHEMA, P.TABLE_NAME AS PARENT_TABLE\n" +
                "  FROM QSYS2.SYSREFCST K\n" +
                "  LEFT JOIN QSYS2.SYSCST P ON P.CONSTRAINT_SCHEMA = K.UNIQUE_CONSTRAINT_SCHEMA\n" +
                "                          AND P.CONSTRAINT_NAME = K.UNIQUE_CONSTRAINT_NAME\n" + OfTable,
                cancellationToken, args).ConfigureAwait(false))
            .ToDictionary(r => r.GetTrimmedString("CONSTRAINT_NAME") ?? string.Empty);

        // Check clauses are keyed by constraint name; a null clause is kept as null here.
        var checks = (await QueryAsync(
                "SELECT K.CONSTRAINT_NAME, K.CHECK_CLAUSE FROM QSYS2.SYSCHKCST K\n" + OfTable,
                cancellationToken, args).ConfigureAwait(false))
            .ToDictionary(r => r.GetTrimmedString("CONSTRAINT_NAME") ?? string.Empty, r => r.TryGetString("CHECK_CLAUSE"));

        foreach (var row in constraints)
        {
            var name = row.GetTrimmedString("CONSTRAINT_NAME") ?? string.Empty;
            // A null ENABLED flag counts as enabled. A constraint with no key-column rows gets an
            // empty list.
            var enabled = row.TryGetFlag("ENABLED") ?? true;
            var columns = keyColumns.GetValueOrDefault(name) ?? [];
            // Constraint types other than the four handled below are skipped.
            switch (row.GetTrimmedString("CONSTRAINT_TYPE"))
            {
                case "PRIMARY KEY":
                    table.PrimaryKey = new PrimaryKeyDefinition { Name = name, IsEnabled = enabled, Columns = columns };
                    break;
                case "UNIQUE":
                    table.UniqueConstraints.Add(new UniqueConstraintDefinition { Name = name, IsEnabled = enabled, Columns = columns });
                    break;
                // A foreign key is added only when it has a SYSREFCST row; without one it matches
                // no case and is left out.
                case "FOREIGN KEY" when references.TryGetValue(name, out var reference):
                    // The parent key's columns need one extra query per foreign key, read from the
                    // referenced constraint's own SYSKEYCST rows in ordinal order.
                    var parentKey = await QueryAsync(
                        "SELECT COLUMN_NAME FROM QSYS2.SYSKEYCST\n" +
                        " WHERE CONSTRAINT_SCHEMA = ? AND CONSTRAINT_NAME = ? ORDER BY ORDINAL_POSITION",
                        cancellationToken, reference.GetTrimmedString("UNIQUE_CONSTRAINT_SCHEMA"),
                        reference.GetTrimmedString("UNIQUE_CONSTRAINT_NAME")).ConfigureAwait(false);
                    // If the parent constraint was not found, ReferencedTable falls back to an
                    // empty string and ReferencedLibrary stays null. Rules that ActionOf does not
                    // list map to NoAction.
                    table.ForeignKeys.Add(new ForeignKeyDefinition
                    {
                        Name = name,
                        IsEnabled = enabled,
                        Columns = columns,
                        ReferencedLibrary = reference.GetTrimmedString("PARENT_SCHEMA"),
                        ReferencedTable = reference.GetTrimmedString("PARENT_TABLE") ?? string.Empty,
                        ReferencedColumns = parentKey.Select(k => k.GetTrimmedString("COLUMN_NAME") ?? string.Empty).ToList(),
                        OnDelete = ActionOf(reference.GetTrimmedString("DELETE_RULE")),
                        OnUpdate = ActionOf(reference.GetTrimmedString("UPDATE_RULE"))
                    });
                    break;
                case "CHECK":
                    // A check constraint with no SYSCHKCST row, or with a null clause, gets an
                    // empty expression.
                    table.CheckConstraints.Add(new CheckConstraintDefinition
                    {
                        Name = name,
                        IsEnabled = enabled,
                        Expression = checks.GetValueOrDefault(name) ?? string.Empty
                    });
                    break;
            }
        }
    }

    /// <summary>Las vistas SQL de la biblioteca, o solo la que se nombra.</summary>
    private async Task<List<ViewDefinition>> ReadViewsAsync(string lib, string? name, CancellationToken cancellationToken)
    {
        // With a name, the view is matched by its SQL name or its system name, and the name is
        // bound twice. Without one, only the library is bound and every view comes back.
        var rows = await QueryAsync(
            "SELECT V.TABLE_NAME, V.SYSTEM_VIEW_NAME, V.VIEW_DEFINITION, V.CHECK_OPTION, T.TABLE_TEXT, T.LONG_COMMENT\n" +
            "  FROM QSYS2.SYSVIEWS V\n" +
            "  LEFT JOIN QSYS2.SYSTABLES T ON T.TABLE_SCHEMA = V.TABLE_SCHEMA AND T.TABLE_NAME = V.TABLE_NAME\n" +
            " WHERE V.TABLE_SCHEMA = ?" + (name is null ? string.Empty : " AND (V.TABLE_NAME = ? OR V.SYSTEM_VIEW_NAME = ?)") + "\n" +
            " ORDER BY V.TABLE_NAME",
            cancellationToken, name is null ? [lib] : [lib, name, name]).ConfigureAwait(false);

        // Because of the left join, a view without a SYSTABLES row still comes back, with null
        // text and comment. The SELECT text is trimmed and never null.
        return rows.Select(row => new ViewDefinition
        {
            Library = lib,
            Name = row.GetTrimmedString("TABLE_NAME") ?? string.Empty,
            SystemName = row.GetTrimmedString("SYSTEM_VIEW_NAME"),
            SelectStatement = row.TryGetString("VIEW_DEFINITION")?.Trim() ?? string.Empty,
            Text = row.GetTrimmedString("TABLE_TEXT"),
            Comment = row.GetTrimmedString("LONG_COMMENT"),
            // N sin comprobación, L local, C en cascada.
            CheckOption = row.GetTrimmedString("CHECK_OPTION") switch { "L" => "LOCAL", "C" => "CASCADED", _ => null }
        }).ToList();
    }

    /// <summary>Una columna de <c>SYSCOLUMNS</c>.</summary>
    private static ColumnDefinition ToColumn(Db2Row row)
    {
        // Only "Y" counts as nullable; any other value, including null, means NOT NULL.
        var nullable = row.GetTrimmedString("IS_NULLABLE") is "Y";
        // LENGTH is passed so that a 4-byte FLOAT becomes REAL. The type's info then decides which
        // catalog column holds its length, and whether scale and CCSID apply.
        var type = DataTypeOf(row.GetTrimmedString("DATA_TYPE"), row.TryGetInt("LENGTH"));
        var info = Db2Types.Get(type);
        var hasDefault = row.GetTrimmedString("HAS_DEFAULT") is "Y";
        // Take a nullable column with HAS_DEFAULT "Y" and COLUMN_DEFAULT "NULL": it gets no
        // DefaultValue and no system default. HAS_DEFAULT "Y" with a null COLUMN_DEFAULT sets
        // UseSystemDefault instead. HAS_DEFAULT other than "Y" drops any default text.
        var defaultValue = row.TryGetString("COLUMN_DEFAULT");

        // The ordinal is 0 when missing. A CCSID is kept only for types that take one, and only
        // when positive. Identity is None unless IS_IDENTITY is set; then it is ALWAYS, or BY
        // DEFAULT for any other generation value. HIDDEN "I" or "P" marks the column hidden.
        return new ColumnDefinition
        {
            Name = row.GetTrimmedString("COLUMN_NAME") ?? string.Empty,
            SystemName = row.GetTrimmedString("SYSTEM_COLUMN_NAME"),
            Ordinal = row.TryGetInt("ORDINAL_POSITION") ?? 0,
            DataType = type,
            // La precisión de un TIMESTAMP es su escala en el catálogo; la de DECFLOAT, su precisión.
            Length = info.LengthKind switch
            {
                Db2LengthKind.None => null,
                Db2LengthKind.Precision => row.TryGetInt("NUMERIC_SCALE"),
                Db2LengthKind.DigitPrecision => row.TryGetInt("NUMERIC_PRECISION"),
                _ => row.TryGetInt("LENGTH")
            },
            Scale = info.SupportsScale ? row.TryGetInt("NUMERIC_SCALE") : null,
            Ccsid = info.SupportsCcsid && row.TryGetInt("CCSID") is > 0 and var ccsid ? ccsid : null,
            IsNullable = nullable,
            // Una columna con nulos sin valor por omisión propio informa «NULL»: no es un valor.
            DefaultValue = hasDefault && !(nullable && defaultValue == "NULL") ? defaultValue : null,
            UseSystemDefault = hasDefault && defaultValue is null,
            Identity = row.TryGetFlag("IS_IDENTITY") != true
                ? IdentityGeneration.None
                : row.GetTrimmedString("IDENTITY_GENERATION") is "ALWAYS" ? IdentityGeneration.Always : IdentityGeneration.ByDefault,
            IsHidden = row.GetTrimmedString("HIDDEN") is "I" or "P",
            Text = row.GetTrimmedString("COLUMN_TEXT"),
            ColumnHeading = row.GetTrimmedString("COLUMN_HEADING"),
            Comment = row.GetTrimmedString("LONG_COMMENT")
        };
    }

    /// <summary>El tipo de <c>DATA_TYPE</c>: el catálogo abrevia TIMESTMP, VARG y VARBIN; FLOAT de 4 bytes es REAL.</summary>
    private static Db2DataType DataTypeOf(string? type, int? length) => type switch
    {
        "CHAR" or "CHARACTER" => Db2DataType.Char,
        "VARCHAR" => Db2DataType.Varchar,
        "CLOB" => Db2DataType.Clob,
        "GRAPHIC" => Db2DataType.Graphic,
        "VARG" or "VARGRAPHIC" => Db2DataType.VarGraphic,
        "DBCLOB" => Db2DataType.DbClob,
        "BINARY" => Db2DataType.Binary,
        "VARBIN" or "VARBINARY" => Db2DataType.VarBinary,
        "BLOB" => Db2DataType.Blob,
        "SMALLINT" => Db2DataType.SmallInt,
        "INTEGER" or "INT" => Db2DataType.Integer,
        "BIGINT" => Db2DataType.BigInt,
        "DECIMAL" => Db2DataType.Decimal,
        "NUMERIC" => Db2DataType.Numeric,
        "DECFLOAT" => Db2DataType.DecFloat,
        "REAL" => Db2DataType.Real,
        "FLOAT" => length == 4 ? Db2DataType.Real : Db2DataType.Double,
        "DOUBLE" => Db2DataType.Double,
        "DATE" => Db2DataType.Date,
        "TIME" => Db2DataType.Time,
        "TIMESTMP" or "TIMESTAMP" => Db2DataType.Timestamp,
        "ROWID" => Db2DataType.RowId,
        "XML" => Db2DataType.Xml,
        "BOOLEAN" => Db2DataType.Boolean,
        "DATALINK" => Db2DataType.DataLink,
        _ => throw new Db2Exception($"El tipo de datos {type} no se puede representar.")
    };

    /// <summary>T tabla SQL y V vista son SQL; P archivo físico y L lógico, DDS.</summary>
    private static TableOrigin OriginOf(string? tableType) => tableType switch
    {
        "T" or "V" => TableOrigin.Sql,
        "P" or "L" => TableOrigin.Dds,
        _ => TableOrigin.Unknown
    };

    /// <summary>
    /// Any rule not listed, including null, maps to NoAction.
    /// </summary>
    private static ReferentialAction ActionOf(string? rule) => rule switch
    {
        "CASCADE" => ReferentialAction.Cascade,
        "SET NULL" => ReferentialAction.SetNull,
        "SET DEFAULT" => ReferentialAction.SetDefault,
        "RESTRICT" => ReferentialAction.Restrict,
        _ => ReferentialAction.NoAction
    };

    /// <summary>Un nombre como lo guarda el catálogo: entre comillas, tal cual; si no, en mayúsculas.</summary>
    private static string CatalogName(string name)
    {
        // A null, empty or blank name throws ArgumentException before any query is built.
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        var trimmed = name.Trim();
        // A quoted name loses its outer quotes, each doubled quote becomes one, and the case is
        // kept, so "My""Tab" becomes My"Tab. Any other name is trimmed and upper-cased, so "
        // orders " becomes ORDERS. A lone quote is too short to count as quoted and is upper-cased
        // as it stands.
        return trimmed.Length > 1 && trimmed[0] == '"' && trimmed[^1] == '"'
            ? trimmed[1..^1].Replace("\"\"", "\"", StringComparison.Ordinal)
            : trimmed.ToUpperInvariant();
    }

    /// <summary>Patrón LIKE de un filtro de nombres, con <c>*</c> por cualquier texto; null si no hay filtro.</summary>
    private static string? Pattern(string? filter)
        => string.IsNullOrWhiteSpace(filter) ? null : filter.Trim().ToUpperInvariant().Replace('*', '%');

    /// <summary>
    /// The pattern is escaped for Regex, then % becomes any text and _ one character, anchored at
    /// both ends and case-insensitive. So "CUST%" becomes ^CUST.*$. Regex.Escape leaves % and _
    /// untouched, so the replacements still find them.
    /// </summary>
    private static bool Like(string value, string pattern)
        => System.Text.RegularExpressions.Regex.IsMatch(value,
            "^" + System.Text.RegularExpressions.Regex.Escape(pattern).Replace("%", ".*").Replace("_", ".") + "$",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);

    /// <summary>
    /// An empty parameter array is sent as null. The helper always passes 0 in the slot where
    /// PreviewDataAsync passes its maxRows.
    /// </summary>
    private async Task<IReadOnlyList<Db2Row>> QueryAsync(string sql, CancellationToken cancellationToken, params object?[] parameters)
        => (await _connection.QueryAsync(sql, parameters.Length == 0 ? null : parameters, 0, cancellationToken).ConfigureAwait(false)).Rows;
}
