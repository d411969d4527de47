using System.Runtime.CompilerServices;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using MibeTo.Compare.DataComparison;
using MibeTo.Core.Abstractions;
using MibeTo.Core.Model;

namespace MibeTo.Catalog;

/// <summary>
/// Compara el contenido de dos archivos físicos DB2 for i registro por registro.
///
/// Todo el trabajo lo hace el servidor: aquí no se baja ningún registro para
/// compararlo. Las sentencias las arma <see cref="DataComparisonSqlBuilder"/>, y los
/// resultados quedan en tablas de trabajo de QTEMP que se leen por páginas.
///
/// Para los archivos grandes la comparación se parte en <b>tramos por la llave</b>: se leen
/// los límites de la llave (<see cref="DataComparisonSqlBuilder.KeyBoundsSql"/>) y
/// se parten en tramos (<see cref="KeyRange.Split"/>).
/// </summary>
public sealed class DataComparisonEngine
{
    private readonly IDb2Connection _connection;
    private readonly IPhysicalFileMetadataService _metadata;
    private readonly ILogger _logger;
    private DataComparisonSqlBuilder _sql;

    public DataComparisonEngine(
        IDb2Connection connection,
        IPhysicalFileMetadataService? metadata = null,
        ILogger<DataComparisonEngine>? logger = null)
    {
        ArgumentNullException.ThrowIfNull(connection);
        _connection = connection;
        _metadata = metadata ?? new PhysicalFileMetadataService(connection);
        _logger = logger ?? NullLogger<DataComparisonEngine>.Instance;
    }

    /// <summary>Cuántos tramos usó la última comparación (0 = sin partir).</summary>
    public int ChunkCount { get; private set; }

    /// <summary>
    /// Pregunta al sistema concreto qué puede hacer.
    /// </summary>
    public async Task<ServerCapabilities> ProbeAsync(
        bool includeHash = false,
        CancellationToken cancellationToken = default)
    {
        bool distinct = await FuncionaAsync(
            "VALUES (CASE WHEN 1 IS DISTINCT FROM 2 THEN 1 ELSE 0 END)", cancellationToken).ConfigureAwait(false);

        bool hash = includeHash && await FuncionaAsync(
            "VALUES (HEX(HASH_SHA256(CAST('x' AS VARCHAR(10)))))", cancellationToken).ConfigureAwait(false);

        _logger.LogInformation(
            "Capacidades del servidor: IS DISTINCT FROM={Distinct}, HASH_SHA256={Hash} (sondeado: {Sondeado})",
            distinct, hash, includeHash);

        return new ServerCapabilities(distinct, hash);
    }

    private async Task<bool> FuncionaAsync(string sql, CancellationToken cancellationToken)
    {
        try
        {
            await _connection.QueryAsync(sql, maxRows: 1, cancellationToken: cancellationToken).ConfigureAwait(false);
            return true;
        }
        catch (Db2Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Todo lo que comprueba antes de lanzar una comparación larga.
    /// </summary>
    public async Task<DataComparisonPreflight> PreflightAsync(
        DataComparisonRequest request,
        ServerCapabilities? known = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);

        var capacidades = known ?? await ProbeAsync(request.UseHashFastCompare, cancellationToken).ConfigureAwait(false);

        var checkOrigen = await _metadata.CheckAsync(request.SourceLibrary, request.FileName, cancellationToken).ConfigureAwait(false);
        if (!checkOrigen.IsValid) return Bloqueado(request, capacidades, checkOrigen.Message);

        var checkDestino = await _metadata.CheckAsync(request.TargetLibrary, request.EffectiveTargetFileName, cancellationToken).ConfigureAwait(false);
        if (!checkDestino.IsValid) return Bloqueado(request, capacidades, checkDestino.Message);

        var miembroQueFalta = await MiembroQueFaltaAsync(request, cancellationToken).ConfigureAwait(false);
        if (miembroQueFalta is not null) return Bloqueado(request, capacidades, miembroQueFalta);

        var origen = await _metadata.ReadAsync(request.SourceLibrary, request.FileName, cancellationToken).ConfigureAwait(false);
        var destino = await _metadata.ReadAsync(request.TargetLibrary, request.EffectiveTargetFileName, cancellationToken).ConfigureAwait(false);

        var plan = DataComparisonPlan.Build(request, origen, destino);

        long registrosOrigen = await _metadata.CountRecordsAsync(request.SourceLibrary, request.FileName, request.Member, cancellationToken).ConfigureAwait(false);
        long registrosDestino = await _metadata.CountRecordsAsync(request.TargetLibrary, request.EffectiveTargetFileName, request.Member, cancellationToken).ConfigureAwait(false);

        if (plan.CanRun)
        {
            AvisarSiNoHayIndice(plan);

            if (request.UseHashFastCompare && !capacidades.SupportsHashSha256)
            {
                plan.Warnings.Add("Este sistema no tiene la función HASH_SHA256, así que la comparación rápida por hash quedó desactivada. Se compara campo por campo, que da el mismo resultado y solo es algo más lento.");
            }
            if (plan.ComparedFields.Count > 60)
            {
                plan.Warnings.Add($"Se van a comparar {plan.ComparedFields.Count} campos. La tabla de trabajo " +
                                  "de QTEMP guarda los dos valores de cada campo, así que con muchas diferencias puede ocupar bastante almacenamiento temporal.");
            }
        }

        return new DataComparisonPreflight(plan, registrosOrigen, registrosDestino, capacidades, null);
    }

    private static DataComparisonPreflight Bloqueado(
        DataComparisonRequest request, ServerCapabilities capacidades, string? motivo) =>
        new DataComparisonPreflight(
            DataComparisonPlan.Build(
                request,
                new PhysicalFileMetadata { Library = request.SourceLibrary, Name = request.FileName },
                new PhysicalFileMetadata { Library = request.TargetLibrary, Name = request.EffectiveTargetFileName }),
            0, 0, capacidades, motivo);

    private async Task<string?> MiembroQueFaltaAsync(DataComparisonRequest request, CancellationToken cancellationToken)
    {
        if (!request.HasExplicitMember) return null;

        foreach (var (biblioteca, archivo) in new[]
        {
            (request.SourceLibrary, request.FileName),
            (request.TargetLibrary, request.EffectiveTargetFileName),
        })
        {
            var miembros = await _metadata.ListMembersAsync(biblioteca, archivo, cancellationToken).ConfigureAwait(false);
            if (miembros.Any(m => string.Equals(m.Name, request.Member, StringComparison.OrdinalIgnoreCase)))
                continue;
            return $"El miembro {request.Member} no existe en {biblioteca}/{archivo}. " +
                   $"Miembros disponibles: {string.Join(", ", miembros.Select(m => m.Name))}";
        }
        return null;
    }

    /// <summary>
    /// Comprueba que cada archivo tenga una vía de acceso que empiece por la llave de la
    /// comparación y, si no la tiene, <b>avisa antes de la reunión</b>.
    /// </summary>
    private static void AvisarSiNoHayIndice(DataComparisonPlan plan)
    {
        if (plan.UseRrn || plan.KeyFields.Count == 0) return;

        foreach (var archivo in new[] { plan.Source, plan.Target })
        {
            var llave = archivo.AccessPath.KeyFields.OrderBy(k => k.Position).Select(k => k.Name).ToList();
            if (llave.Take(plan.KeyFields.Count).SequenceEqual(plan.KeyFields, StringComparer.OrdinalIgnoreCase))
                continue;

            plan.Warnings.Add($"{archivo.QualifiedName} no tiene una vía de acceso que empiece por " +
                              $"{string.Join(", ", plan.KeyFields)}. La comparación funciona igual, pero el servidor " +
                              "tendrá que construir el camino y la etapa de diferencias tardará más.");
        }
    }

    /// <summary>
    /// Ejecuta toda la comparación y guarda los resultados en QTEMP: las diferencias, los
    /// registros solo en uno de los archivos y las diferencias agrupadas por campo.
    /// </summary>
    public async Task<DataComparisonResult> RunAsync(
        DataComparisonPlan plan,
        DataComparisonPreflight preflight,
        IProgress<DataComparisonProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(preflight);

        _sql = new DataComparisonSqlBuilder(plan, preflight.Capabilities);

        var reloj = System.Diagnostics.Stopwatch.StartNew();
        var etapas = new List<StageTiming>();
        var avisos = new List<string>(plan.Warnings);

        // Todo el trabajo corre bajo el máximo que admite la configuración.
        using var _ = _connection.UseQueryTimeout(plan.Request.CommandTimeoutSeconds);

        try
        {
            // Los mismos nombres de objeto de una corrida anterior (misma conexión, mismo trabajo)
            // no chocan: se borran antes de empezar.
            await LimpiarAsync().ConfigureAwait(false);

            await EtapaAsync(DataComparisonStage.Validation, "Validación", reloj, etapas, progress, async () =>
            {
                await PrepararAsync(plan, cancellationToken).ConfigureAwait(false);
            }, cancellationToken).ConfigureAwait(false);

            // Los tramos se leen UNA vez y se usan en las tres cargas.
            var tramos = await CalcularTramosAsync(plan, cancellationToken).ConfigureAwait(false);
            ChunkCount = tramos.Count;

            await EtapaAsync(DataComparisonStage.Differences, "Diferencias campo por campo", reloj, etapas, progress, async () =>
            {
                await LlenarDiferenciasAsync(tramos, progress, reloj, cancellationToken).ConfigureAwait(false);
            }, cancellationToken).ConfigureAwait(false);

            await EtapaAsync(DataComparisonStage.OnlyInSource, "Solo en origen", reloj, etapas, progress, async () =>
            {
                await LlenarSoloEnAsync(true, tramos, progress, reloj, cancellationToken).ConfigureAwait(false);
            }, cancellationToken).ConfigureAwait(false);

            await EtapaAsync(DataComparisonStage.OnlyInTarget, "Solo en destino", reloj, etapas, progress, async () =>
            {
                await LlenarSoloEnAsync(false, tramos, progress, reloj, cancellationToken).ConfigureAwait(false);
            }, cancellationToken).ConfigureAwait(false);

            long diferentes = 0, soloOrigen = 0, soloDestino = 0, comparadosOrigen = preflight.SourceRecords;
            var porCampo = new List<FieldDifferenceCount>();

            await EtapaAsync(DataComparisonStage.Totals, "Totales", reloj, etapas, progress, async () =>
            {
                diferentes = await ContarAsync("ODBDDIF", cancellationToken).ConfigureAwait(false);
                soloOrigen = await ContarAsync("ODBDSRC", cancellationToken).ConfigureAwait(false);
                soloDestino = await ContarAsync("ODBDTGT", cancellationToken).ConfigureAwait(false);
                porCampo = await ContarPorCampoAsync(plan, cancellationToken).ConfigureAwait(false);
                // Con filtro, los iguales salen de los registros del origen que entran en él.
                if (!string.IsNullOrWhiteSpace(plan.Request.WhereFilter))
                    comparadosOrigen = (await _connection.QueryAsync(_sql.CountSql(true), maxRows: 1, cancellationToken: cancellationToken).ConfigureAwait(false)).Rows[0].TryGetLong("N") ?? 0;
            }, cancellationToken).ConfigureAwait(false);

            IReadOnlyList<DataDifferenceRow> muestra = await ReadPageAsync(DataDifferenceKind.Difference, 0, 200, cancellationToken).ConfigureAwait(false);

            progress?.Report(new DataComparisonProgress(DataComparisonStage.Completed, 0, 0, reloj.Elapsed));

            return new DataComparisonResult
            {
                SystemName = _connection.SystemName,
                UserName = _connection.UserName,
                Request = plan.Request,
                KeyFields = plan.KeyFields.ToList(),
                ComparedFields = plan.ComparedFields.Select(c => c.Name).ToList(),
                ExcludedFields = plan.Excluded.ToList(),
                SourceRecords = preflight.SourceRecords,
                TargetRecords = preflight.TargetRecords,
                EqualCount = Math.Max(0, comparadosOrigen - soloOrigen - diferentes),
                OnlyInSourceCount = soloOrigen,
                OnlyInTargetCount = soloDestino,
                DifferentCount = diferentes,
                ByField = porCampo,
                Stages = etapas,
                Sample = muestra.ToList(),
                Warnings = avisos,
            };
        }
        catch (Db2Exception ex) when (EsDatoDecimalInvalido(ex))
        {
            // Se convierte en un mensaje que dice el porqué y qué hacer, sin ocultarlo.
            throw new Db2Exception(
                "Un campo numérico empaquetado o zoneado contiene datos que no son un número válido, y el " +
                "servidor no puede leerlo. Pasa en archivos antiguos con registros escritos fuera de SQL. " +
                $"Excluya de la comparación los campos numéricos sospechosos, o acote con el filtro WHERE la zona " +
                $"del archivo que sí es legible.{Environment.NewLine}{Environment.NewLine}Mensaje del sistema: {ex.Message}",
                ex);
        }
    }

    /// <summary>Reconoce los errores que el servidor lanza al leer un campo numérico no válido.</summary>
    private static bool EsDatoDecimalInvalido(Db2Exception ex) =>
        ex.VendorCode is -7008 or -802 or -304
        || (ex.Message?.Contains("decimal", StringComparison.OrdinalIgnoreCase) ?? false)
           && ex.Message.Contains("data", StringComparison.OrdinalIgnoreCase);

    private async Task PrepararAsync(DataComparisonPlan plan, CancellationToken cancellationToken)
    {
        if (_sql.NeedsAliases)
        {
            await _connection.ExecuteAsync(_sql.CreateSourceAliasSql(), cancellationToken: cancellationToken).ConfigureAwait(false);
            await _connection.ExecuteAsync(_sql.CreateTargetAliasSql(), cancellationToken: cancellationToken).ConfigureAwait(false);
        }

        // Un WHERE mal escrito solo se notaba al comparar, ya muy avanzado.
        var validacion = _sql.ValidateFilterSql();
        if (validacion is not null)
        {
            try
            {
                await _connection.QueryAsync(validacion, maxRows: 1, cancellationToken: cancellationToken).ConfigureAwait(false);
            }
            catch (Db2Exception ex)
            {
                throw new Db2Exception($"El filtro WHERE no es válido: {ex.Message}", ex);
            }
        }
    }

    private async Task<IReadOnlyList<KeyRange>> CalcularTramosAsync(DataComparisonPlan plan, CancellationToken cancellationToken)
    {
        if (!_sql.SupportsRangeChunking ||
            plan.Warnings.Any(a => a.Contains("vía de acceso", StringComparison.Ordinal)))
        {
            return [];
        }

        var sql = _sql.KeyBoundsSql();
        if (sql is null) return [];

        try
        {
            var bounds = await _connection.QueryAsync(sql, maxRows: 1, cancellationToken: cancellationToken).ConfigureAwait(false);
            if (bounds.Rows.Count == 0) return [];

            long? lo = bounds.Rows[0].TryGetLong("LO");
            long? hi = bounds.Rows[0].TryGetLong("HI");
            if (lo is null || hi is null) return [];

            var tramos = KeyRange.Split(
                lo.Value,
                hi.Value,
                plan.Request.ChunkSize,
                500);

            // Un único tramo abarca todo: trocear no aporta nada y cuesta las cargas adicionales.
            return tramos.Count <= 1 ? [] : tramos;
        }
        catch (Db2Exception ex)
        {
            _logger.LogWarning(ex, "No se pudieron calcular los tramos; se hace una sola pasada.");
            return [];
        }
    }

    private async Task LlenarDiferenciasAsync(
        IReadOnlyList<KeyRange> tramos, IProgress<DataComparisonProgress>? progress,
        System.Diagnostics.Stopwatch reloj, CancellationToken cancellationToken)
    {
        if (tramos.Count == 0)
        {
            await _connection.ExecuteAsync(_sql.CreateDifferencesTable(), cancellationToken: cancellationToken).ConfigureAwait(false);
            return;
        }

        await _connection.ExecuteAsync(_sql.CreateDifferencesTable(tramos[0]), cancellationToken: cancellationToken).ConfigureAwait(false);
        for (int i = 1; i < tramos.Count; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            progress?.Report(new DataComparisonProgress(DataComparisonStage.Differences, i + 1, tramos.Count, reloj.Elapsed));
            await _connection.ExecuteAsync(_sql.InsertDifferences(tramos[i]), cancellationToken: cancellationToken).ConfigureAwait(false);
        }
    }

    private async Task LlenarSoloEnAsync(
        bool enOrigen, IReadOnlyList<KeyRange> tramos, IProgress<DataComparisonProgress>? progress,
        System.Diagnostics.Stopwatch reloj, CancellationToken cancellationToken)
    {
        var etapa = enOrigen ? DataComparisonStage.OnlyInSource : DataComparisonStage.OnlyInTarget;

        if (tramos.Count == 0)
        {
            await _connection.ExecuteAsync(_sql.CreateOnlyInTable(enOrigen), cancellationToken: cancellationToken).ConfigureAwait(false);
            return;
        }

        await _connection.ExecuteAsync(_sql.CreateOnlyInTable(enOrigen, tramos[0]), cancellationToken: cancellationToken).ConfigureAwait(false);
        for (int i = 1; i < tramos.Count; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            progress?.Report(new DataComparisonProgress(etapa, i + 1, tramos.Count, reloj.Elapsed));
            await _connection.ExecuteAsync(_sql.InsertOnlyIn(enOrigen, tramos[i]), cancellationToken: cancellationToken).ConfigureAwait(false);
        }
    }

    private async Task<long> ContarAsync(string tabla, CancellationToken cancellationToken)
    {
        var r = await _connection.QueryAsync(DataComparisonSqlBuilder.CountQtempSql(tabla), maxRows: 1, cancellationToken: cancellationToken).ConfigureAwait(false);
        return r.Rows.Count == 0 ? 0 : r.Rows[0].TryGetLong("N") ?? 0;
    }

    private async Task<List<FieldDifferenceCount>> ContarPorCampoAsync(DataComparisonPlan plan, CancellationToken cancellationToken)
    {
        if (plan.ComparedFields.Count == 0) return [];

        var r = await _connection.QueryAsync(_sql.FieldCountsSql(), maxRows: 1, cancellationToken: cancellationToken).ConfigureAwait(false);
        if (r.Rows.Count == 0) return [];

        var lista = new List<FieldDifferenceCount>();
        for (int i = 0; i < plan.ComparedFields.Count; i++)
        {
            long n = r.Rows[0].TryGetLong($"C{i + 1}") ?? 0;
            if (n > 0) lista.Add(new FieldDifferenceCount(plan.ComparedFields[i].Name, n));
        }
        return lista.OrderByDescending(c => c.Count).ToList();
    }

    /// <summary>
    /// Lee una página de las tablas de trabajo: las diferencias, o los registros solo en
    /// un lado. Sin una comparación previa devuelve una lista vacía.
    /// </summary>
    public async Task<IReadOnlyList<DataDifferenceRow>> ReadPageAsync(
        DataDifferenceKind kind,
        long offset,
        int count,
        CancellationToken cancellationToken = default)
    {
        if (_sql is null) return [];

        var pasivas = _sql.KeyColumns;

        if (kind == DataDifferenceKind.Difference)
        {
            var detalle = await _connection.QueryAsync(_sql.DifferencesDetailSql(offset, count), maxRows: 0, cancellationToken: cancellationToken).ConfigureAwait(false);
            var filas = new List<DataDifferenceRow>();
            DataDifferenceRow? actual = null;
            string ultimaLlave = string.Empty;

            foreach (Db2Row f in detalle.Rows)
            {
                var llave = pasivas.Select(c => new KeyPart(c, f.GetTrimmedString(c) ?? "(nulo)")).ToList();
                string texto = string.Join("|", llave.Select(p => p.Value));

                if (actual is null || texto != ultimaLlave)
                {
                    actual = new DataDifferenceRow { Kind = DataDifferenceKind.Difference, Key = llave };
                    filas.Add(actual);
                    ultimaLlave = texto;
                }

                actual.Fields.Add(new FieldValueDifference
                {
                    Field = f.GetTrimmedString("ODBFLD") ?? string.Empty,
                    SourceValue = f.TryGetString("ODBSRC"),
                    TargetValue = f.TryGetString("ODBTGT"),
                });
            }

            return filas;
        }

        bool enOrigen = kind == DataDifferenceKind.OnlyInSource;
        var solo = await _connection.QueryAsync(_sql.OnlyInDetailSql(enOrigen, offset, count), maxRows: 0, cancellationToken: cancellationToken).ConfigureAwait(false);
        var contexto = _sql.ContextFieldNames;

        return solo.Rows.Select(f => new DataDifferenceRow
        {
            Kind = kind,
            Key = pasivas.Select(c => new KeyPart(c, f.GetTrimmedString(c) ?? "(nulo)")).ToList(),
            Fields = contexto.Select((nombre, i) => new FieldValueDifference
            {
                Field = nombre,
                SourceValue = enOrigen ? f.TryGetString($"S{i + 1}") : null,
                TargetValue = enOrigen ? null : f.TryGetString($"S{i + 1}"),
            }).ToList(),
        }).ToList();
    }

    /// <summary>
    /// Recorre los resultados por páginas, sin traerlos todos a la vez. Un registro cuyos
    /// campos quedan partidos entre dos páginas se completa con la siguiente antes de
    /// entregarlo. El límite cuenta registros entregados; 0 es sin límite.
    /// </summary>
    public async IAsyncEnumerable<DataDifferenceRow> StreamAsync(
        DataDifferenceKind kind,
        long limit = 0,
        int blockSize = 500,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        long devueltas = 0;
        long offset = 0;
        DataDifferenceRow? incompleta = null;

        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var pagina = await ReadPageAsync(kind, offset, blockSize, cancellationToken).ConfigureAwait(false);
            if (pagina.Count == 0)
            {
                // El registro guardado de la página anterior no tiene más campos: se entrega.
                if (incompleta is not null) yield return incompleta;
                yield break;
            }

            var entrega = new List<DataDifferenceRow>(pagina);
            if (incompleta is not null)
            {
                // Si la página empieza por la misma llave, son los campos que le faltaban.
                if (entrega[0].KeyText == incompleta.KeyText)
                {
                    incompleta.Fields.AddRange(entrega[0].Fields);
                    entrega[0] = incompleta;
                }
                else
                {
                    entrega.Insert(0, incompleta);   // todos sus campos estaban en la página
                }
                incompleta = null;
            }

            // Cobertura y avance en FILAS LEÍDAS, no en registros entregados.
            bool cubierto = pagina.Count > 0 && (kind == DataDifferenceKind.Difference
                ? pagina.Sum(f => f.Fields.Count > 0 ? f.Fields.Count : 1) >= blockSize
                : pagina.Count >= blockSize);

            if (cubierto && kind == DataDifferenceKind.Difference)
            {
                // Sus campos pueden seguir en la página siguiente.
                incompleta = entrega[entrega.Count - 1];
                entrega.RemoveAt(entrega.Count - 1);
            }

            foreach (var fila in entrega)
            {
                yield return fila;
                if (limit > 0 && ++devueltas >= limit) yield break;
            }

            offset += kind == DataDifferenceKind.Difference
                ? pagina.Sum(f => f.Fields.Count > 0 ? f.Fields.Count : 1)
                : pagina.Count;

            if (!cubierto) break;   // la página vino corta
        }
    }

    // ------------------------------------------------------------------
    // Sincronización.
    // ------------------------------------------------------------------

    /// <summary>
    /// Qué se va a añadir al destino antes de añadir nada: cuántos registros, qué columnas
    /// especiales no se pueden rellenar y si lo que se guarda queda registrado en el journal.
    /// </summary>
    public async Task<DataSyncPlan> BuildSyncPlanAsync(
        DataComparisonPlan plan,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(plan);

        long faltantes = await ContarAsync("ODBDSRC", cancellationToken).ConfigureAwait(false);

        var (generadas, obligatorias) = await ColumnasEspecialesAsync(
            plan.Request.TargetLibrary, plan.Request.EffectiveTargetFileName, cancellationToken).ConfigureAwait(false);

        bool journalizado = await EstaJournalizadoAsync(
            plan.Request.TargetLibrary, plan.Request.EffectiveTargetFileName, cancellationToken).ConfigureAwait(false);

        return DataSyncPlan.Build(plan, faltantes, generadas, obligatorias, journalizado, _connection.IsReadOnly);
    }

    /// <summary>
    /// Columnas identity <c>ALWAYS</c>, que rechazan un valor explícito, y columnas que no
    /// admiten nulos y no tienen valor predeterminado.
    /// </summary>
    private async Task<(List<string> Generadas, List<string> Obligatorias)> ColumnasEspecialesAsync(
        string library, string file, CancellationToken cancellationToken)
    {
        var generadas = new List<string>();
        var obligatorias = new List<string>();
        try
        {
            var columnas = await _connection.QueryAsync(
                """
                SELECT COLUMN_NAME, IS_IDENTITY, IDENTITY_GENERATION, IS_NULLABLE, HAS_DEFAULT
                  FROM QSYS2.SYSCOLUMNS
                 WHERE TABLE_SCHEMA = ? AND TABLE_NAME = ?
                """,
                parameters: [library, file],
                cancellationToken: cancellationToken).ConfigureAwait(false);

            foreach (Db2Row c in columnas.Rows)
            {
                string? nombre = c.GetTrimmedString("COLUMN_NAME");
                if (nombre is not { Length: > 0 }) continue;

                bool identidad = c.TryGetFlag("IS_IDENTITY") is true;
                bool always = string.Equals(c.TryGetString("IDENTITY_GENERATION"), "ALWAYS", StringComparison.OrdinalIgnoreCase);
                if (identidad && always) { generadas.Add(nombre); continue; }

                bool permiteNulos = c.TryGetFlag("IS_NULLABLE") is true;

                // Sin dato sobre el valor predeterminado se da por hecho que lo tiene.
                bool predeterminada = c.TryGetFlag("HAS_DEFAULT") is not false;

                if (!permiteNulos && !predeterminada) obligatorias.Add(nombre);
            }
        }
        catch (Db2Exception ex)
        {
            _logger.LogWarning(ex, "No se pudieron leer las columnas especiales de {Lib}/{Archivo}.", library, file);
        }

        return (generadas, obligatorias);
    }

    private async Task<bool> EstaJournalizadoAsync(string library, string file, CancellationToken cancellationToken)
    {
        try
        {
            var r = await _connection.QueryAsync(
                "SELECT JOURNALED FROM TABLE(QSYS2.OBJECT_STATISTICS(?, '*FILE', ?)) x",
                [library, file], maxRows: 1, cancellationToken: cancellationToken).ConfigureAwait(false);
            return r.Rows.Count > 0 && r.Rows[0].TryGetFlag("JOURNALED") == true;
        }
        catch (Db2Exception ex)
        {
            _logger.LogWarning(ex, "No se pudo averiguar el journal de {Lib}/{Archivo}.", library, file);
            return false;
        }
    }

    /// <summary>
    /// Añade al destino las llaves que tiene el origen y no tiene el destino, con
    /// <c>INSERT … SELECT</c> y <b>sin ningún valor escrito a mano</b>: los datos no salen del
    /// servidor ni pasan por el cliente. En un archivo journalizado, todo va en una transacción.
    /// </summary>
    public async Task<int> SyncMissingAsync(
        DataSyncPlan plan,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(plan);

        if (!plan.CanRun)
            throw new InvalidOperationException(plan.ProblemMessage ?? "El plan de sincronización no se puede ejecutar.");
        if (_sql is null)
            throw new InvalidOperationException(
                "Hay que ejecutar la comparación antes de sincronizar: las llaves que faltan salen de la tabla de trabajo que esa comparación deja en QTEMP.");

        var sql = _sql.SyncMissingSql(plan.Columns);

        _logger.LogInformation(
            "Sincronizando {Filas} registro(s) hacia {Destino}.", plan.RowCount, plan.TargetName);

        using var _ = _connection.UseQueryTimeout(plan.Comparison.Request.CommandTimeoutSeconds);

        // Sin journal no hay control de compromiso: la sentencia va sola.
        if (!plan.TargetJournaled)
            return (await _connection.ExecuteAsync(sql, cancellationToken: cancellationToken).ConfigureAwait(false)).RowsAffected;

        await using var transaccion = await _connection.BeginTransactionAsync(
            System.Data.IsolationLevel.ReadCommitted, cancellationToken).ConfigureAwait(false);
        try
        {
            var resultado = await _connection.ExecuteAsync(sql, cancellationToken: cancellationToken).ConfigureAwait(false);
            await transaccion.CommitAsync(cancellationToken).ConfigureAwait(false);
            return resultado.RowsAffected;
        }
        catch
        {
            await transaccion.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>Solo el texto de la sentencia, para enseñarlo antes de ejecutarla.</summary>
    public string SyncSql(DataSyncPlan plan)
    {
        ArgumentNullException.ThrowIfNull(plan);
        return _sql is null || plan.Columns.Count == 0 ? string.Empty : _sql.SyncMissingSql(plan.Columns);
    }

    /// <summary>
    /// Borra las tablas de trabajo de QTEMP. No es obligatorio —los objetos de QTEMP
    /// desaparecen solos al acabar el trabajo— pero evita encontrarse los de una corrida anterior con
    /// los mismos nombres aún ocupados.
    /// </summary>
    public async Task LimpiarAsync(CancellationToken cancellationToken = default)
    {
        foreach (var objeto in DataComparisonSqlBuilder.QtempObjects)
        {
            try
            {
                // Solo si existe: un DLTF sobre un objeto inexistente deja mensajes de error en el trabajo.
                bool existe = (await _connection.QueryAsync(
                    "SELECT 1 FROM TABLE(QSYS2.OBJECT_STATISTICS('QTEMP', '*FILE', ?)) x",
                    [objeto], maxRows: 1, cancellationToken: cancellationToken).ConfigureAwait(false)).Rows.Count > 0;

                if (!existe) continue;

                await _connection.ExecuteReadOnlyCommandAsync($"DLTF FILE(QTEMP/{objeto})", cancellationToken).ConfigureAwait(false);
            }
            catch (Db2Exception ex)
            {
                _logger.LogDebug(ex, "No se pudo borrar QTEMP/{Objeto}.", objeto);
            }
        }
    }

    private static async Task EtapaAsync(
        DataComparisonStage etapa, string nombre,
        System.Diagnostics.Stopwatch reloj,
        List<StageTiming> etapas,
        IProgress<DataComparisonProgress>? progress,
        Func<Task> trabajo,
        CancellationToken cancellationToken)
    {
        // Antes de empezar la etapa, no solo al anunciarla.
        cancellationToken.ThrowIfCancellationRequested();

        progress?.Report(new DataComparisonProgress(etapa, 0, 0, reloj.Elapsed));
        var desde = reloj.Elapsed;
        await trabajo().ConfigureAwait(false);
        etapas.Add(new StageTiming(nombre, reloj.Elapsed - desde));
    }
}
