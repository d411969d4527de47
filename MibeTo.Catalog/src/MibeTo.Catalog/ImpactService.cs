using System.Diagnostics;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using MibeTo.Core.Abstractions;
using MibeTo.Impact;
using MibeTo.Impact.Abstractions;
using MibeTo.Impact.Model;

namespace MibeTo.Catalog;

/// <summary>
/// Analiza el impacto de cambiar el formato de una tabla.
///
/// <para>Junta los cuatro puertos de <c>Impact.Abstractions</c> —lectura del formato y de
/// los objetos dependientes, simulación de la huella y localización de los fuentes— y se
/// lo da al <see cref="ImpactAnalyzer"/>, que mezcla los <i>hechos</i> con las
/// <i>intenciones</i> y decide qué se rompe.</para>
///
/// <para>Cada hueco es opcional: el lector y el localizador tienen por defecto la
/// implementación «de verdad», y sin simulador la huella se estima por reglas. Eso permite
/// dos cosas: en producción, crear el servicio con sólo la conexión; y
/// en las pruebas, derribar exactamente un hueco —normalmente el simulador, que necesita
/// una tabla temporal— y comprobar que el resto del análisis sigue de pie.</para>
///
/// <para><see cref="ImpactService"/> vive en <c>Catalog</c>, igual que
/// <c>DataEditorService</c>, porque el paquete <c>Impact</c> no referencia a <c>Catalog</c>
/// y por tanto no puede darse por flujo de dependencias.</para>
/// </summary>
public sealed class ImpactService
{
    private readonly IDb2Connection _connection;
    private readonly IImpactInfoReader _reader;
    private readonly ISourceLocator _locator;
    private readonly IFormatSimulator? _simulator;
    private readonly ImpactReferenceCache? _cache;
    private readonly ILogger _logger;

    /// <summary>Crea el servicio.</summary>
    /// <param name="connection">Conexión Db2 for i ya abierta.</param>
    /// <param name="reader">Lector del formato y de los dependientes. Por defecto <see cref="ImpactInfoReader"/>.</param>
    /// <param name="locator">Localizador de fuentes. Por defecto <see cref="SourceLocator"/>.</param>
    /// <param name="simulator">
    /// Simulador de la huella nueva. Si es <c>null</c>, el análisis sigue en pie y la
    /// huella se estima por reglas en vez de simularse.
    /// </param>
    /// <param name="cache">Caché en disco de las referencias. Si es <c>null</c>, no se lee ni se guarda nada.</param>
    /// <param name="logger">Registro. Opcional.</param>
    public ImpactService(
        IDb2Connection connection,
        IImpactInfoReader? reader = null,
        ISourceLocator? locator = null,
        IFormatSimulator? simulator = null,
        ImpactReferenceCache? cache = null,
        ILogger<ImpactService>? logger = null)
    {
        ArgumentNullException.ThrowIfNull(connection);
        _connection = connection;
        // Only the reader and locator get defaults. The simulator and cache stay null unless
        // given.
        _reader     = reader ?? new ImpactInfoReader(connection);
        _locator    = locator ?? new SourceLocator(connection);
        _simulator  = simulator;
        _cache      = cache;
        _logger     = logger ?? NullLogger<ImpactService>.Instance;
    }

    /// <summary>
    /// Analiza el impacto de <paramref name="request"/>.
    ///
    /// <para>Los huecos no detienen el análisis: si no se puede simular el cambio, se
    /// apunta en <see cref="ImpactAnalysis.Warnings"/> y se sigue con una estimación.
    /// Un informe incompleto pero explicado es más útil que ninguno.</para>
    /// </summary>
    public async Task<ImpactAnalysis> AnalyzeAsync(
        ImpactRequest request,
        IProgress<ImpactProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        var reloj = Stopwatch.StartNew();
        var avisos = new List<string>();

        // 1. El formato actual de la tabla: sin él no se sabe de dónde se parte.
        progress?.Report(new ImpactProgress(ImpactStage.Format, 0, 0, request.QualifiedTable));
        var formatos = await _reader
            .ReadRecordFormatsAsync(request.Library, request.Table, cancellationToken)
            .ConfigureAwait(false);
        var formato = formatos.FirstOrDefault();
        // A missing format is only a warning. HuellaNuevaAsync then returns a null level id that
        // is not marked as estimated.
        if (formato is null)
            avisos.Add($"No se pudo leer el formato de registro de {request.QualifiedTable}. " +
                       "Sin la huella actual no se puede saber qué programas quedan rotos.");

        // 2. Los dependientes —lógicos, vistas e índices—, que también hay que simular.
        progress?.Report(new ImpactProgress(ImpactStage.Dependents, 0, 0, request.QualifiedTable));
        // This is copied into a list because HuellaNuevaAsync sets NewLevelId on these objects in
        // place, and the same objects end up in the facts.
        var dependientes = (await _reader
            .ReadDependentsAsync(request.Library, request.Table, cancellationToken)
            .ConfigureAwait(false)).ToList();

        // 3. La huella DESPUÉS del cambio, que en Db2 for i depende del orden de columnas.
        progress?.Report(new ImpactProgress(ImpactStage.Simulating, 0, 0, request.QualifiedTable));
        // This must run after the dependents are read and before the facts are built, since it
        // fills each dependent's NewLevelId.
        var (huellaNueva, estimada) = await HuellaNuevaAsync(request, formato, dependientes, avisos, cancellationToken)
            .ConfigureAwait(false);

        // 4. Las referencias de los programas de cada biblioteca analizada.
        var bibliotecas = await BibliotecasAsync(request, cancellationToken).ConfigureAwait(false);
        var referencias = new List<ProgramReference>();
        var revisados   = 0;
        for (var i = 0; i < bibliotecas.Count; i++)
        {
            // Cancellation is checked once per library, not inside a library's read.
            cancellationToken.ThrowIfCancellationRequested();
            var biblioteca = bibliotecas[i];
            progress?.Report(new ImpactProgress(ImpactStage.References, i + 1, bibliotecas.Count, biblioteca));
            var leidas = await ReferenciasAsync(biblioteca, request.RefreshReferences, cancellationToken)
                .ConfigureAwait(false);
            referencias.AddRange(leidas);
            // Programs are counted as distinct qualified names within each library, then summed.
            // For example, 3 references from 2 programs in LIB1 plus 1 from LIB2 gives 3.
            revisados += leidas.Select(r => r.QualifiedName).Distinct(StringComparer.Ordinal).Count();
        }

        // 4b. Las consultas guardadas: no acusan a ninguna de nada, pero quien las borre
        //     a lo loco se come el trabajo de alguien.
        var consultas = new List<SavedQuery>();
        // One call per library. The default reader returns an empty list on failure instead of
        // throwing.
        foreach (var biblioteca in bibliotecas)
            consultas.AddRange(await _reader
                .ReadSavedQueriesAsync(biblioteca, request.Table, cancellationToken)
                .ConfigureAwait(false));

        if (consultas.Count > 0)
            avisos.Add($"Hay {consultas.Count} consulta(s) guardada(s) (*QRYDFN) en las bibliotecas " +
                       "analizadas. Query/400 no expone a qué archivos apunta cada una por ningún " +
                       "servicio SQL, así que hay que revisarlas a mano.");

        // 5. Los fuentes, sólo de los que de verdad pueden importar: de entrada, los que
        //    tocan o se solapan con la tabla. La localización es lo caro y no se repite
        //    para el mismo objeto.
        var interesantes = Interesantes(request, dependientes, referencias);
        var fuentes  = new Dictionary<string, SourceLocation>(StringComparer.OrdinalIgnoreCase);
        var textos   = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Computed once: source text is only worth reading when some change names specific
        // columns.
        var columnasRotas = request.Changes.SelectMany(c => c.BreakingColumns).Any();
        for (var i = 0; i < interesantes.Count; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var referencia = interesantes[i];
            progress?.Report(new ImpactProgress(ImpactStage.Sources, i + 1, interesantes.Count, referencia.QualifiedName));

            // A program that references several targets is located only once.
            if (fuentes.ContainsKey(referencia.QualifiedName)) continue;

            var ruta = await _locator.LocateAsync(referencia.Library, referencia.Name, referencia.ObjectType,
                                                  cancellationToken).ConfigureAwait(false);
            fuentes[referencia.QualifiedName] = ruta;

            // El texto sólo si el daño está en columnas concretas y el fuente se puede
            // recompilar: así se afina de verdad, en vez de pedirlo sólo para marcarlo.
            if (columnasRotas && referencia.Access.HasFlag(FileAccessKind.Sql) && ruta.CanRecompile)
            {
                // Text is read only for SQL programs whose source can be recompiled, and only when
                // columns are broken. Empty text is not stored.
                var texto = await _locator.ReadSourceAsync(ruta, cancellationToken).ConfigureAwait(false);
                if (texto is { Length: > 0 }) textos[referencia.QualifiedName] = texto;
            }
        }

        // 6. Los hechos, al analizador.
        progress?.Report(new ImpactProgress(ImpactStage.Classifying, 0, 0, ""));
        var hechos = new ImpactFacts
        {
            Format            = formato,
            NewLevelId        = huellaNueva,
            LevelIdEstimated  = estimada,
            Dependents        = dependientes,
            References        = referencias,
            Queries           = consultas,
            Sources           = fuentes,
            SourceText        = textos,
            ProgramsScanned   = revisados,
            Warnings          = avisos,
        };

        // The clock stops before the analyzer runs, so the elapsed time covers the reads only.
        reloj.Stop();
        progress?.Report(new ImpactProgress(ImpactStage.Done, 0, 0, ""));
        // runAt is local time with its offset.
        return ImpactAnalyzer.Analyze(request, hechos,
            systemName:       _connection.SystemName,
            userName:         _connection.UserName,
            elapsed:          reloj.Elapsed,
            runAt:            DateTimeOffset.Now);
    }

    /// <summary>
    /// Calcula la huella del fichero una vez aplicado el cambio.
    ///
    /// <para>La única forma fiable de saberla es simularlo y releer: en Db2 for i la huella
    /// sale de la DDS interna, que depende del orden de las columnas y del tipo exacto,
    /// no de "medio" formato.</para>
    ///
    /// <para>Si no hay cambios, el formato no cambia y la huella no se mueve. Si no hay
    /// simulador, se estima por reglas.</para>
    /// </summary>
    private async Task<(string? LevelId, bool Estimated)> HuellaNuevaAsync(
        ImpactRequest request,
        RecordFormatInfo? formato,
        List<DependentObject> dependientes,
        List<string> avisos,
        CancellationToken cancellationToken)
    {
        var hayCambios = request.Changes.Any(c => c.Severity != ImpactSeverity.None);
        // With no real change, or no current format, the current level id is returned as exact. A
        // null format gives (null, false).
        if (!hayCambios || formato is null) return (formato?.LevelId, false);

        if (_simulator is null)
        {
            // No warning is added on this path; the Estimated flag carries it. Estimar returns
            // fixed text, not a real level id, and an empty string when the current id is empty.
            MarcarDependientes(dependientes, Estimar(formato));
            return (Estimar(formato), true);
        }

        try
        {
            if (!await _simulator.CanSimulateAsync(cancellationToken).ConfigureAwait(false))
            {
                avisos.Add("No hay autoridad para crear la biblioteca temporal de simulación, " +
                           "así que la huella nueva es una ESTIMACIÓN por reglas: basta para saber " +
                           "si el formato cambia, pero no para afirmar cuál será.");
                MarcarDependientes(dependientes, Estimar(formato));
                return (Estimar(formato), true);
            }

            var simulacion = await _simulator
                .SimulateAsync(request.Library, request.Table, dependientes, request.Changes, cancellationToken)
                .ConfigureAwait(false);

            // The table's id is looked up by request.Table as given. An empty id counts as
            // missing.
            var huella = simulacion.LevelIds.TryGetValue(request.Table, out var h) && h.Length > 0 ? h : null;

            if (!simulacion.IsComplete)
                avisos.Add($"No se pudieron simular {simulacion.Failed.Count} de " +
                           $"{simulacion.Failed.Count + simulacion.Applied.Count} cambios, porque el " +
                           "sistema pide confirmación antes de aplicarlos (CPA32B2) y una conexión " +
                           "cliente no puede dársela. La huella que se muestra corresponde a los " +
                           "cambios que sí se simularon, así que la definitiva será otra; lo que no " +
                           "cambia es que el formato cambia y hay que recompilar.");

            // Sin huella simulada se usa la estimación por reglas.
            var final = huella ?? Estimar(formato);
            // The result is estimated when the table's id was not simulated or some changes
            // failed, even if a partial id exists.
            var estimada = huella is null || !simulacion.IsComplete;

            // La huella de cada dependiente: la suya propia (lo simulado del objeto) y, si
            // no, la del fichero si comparte formato.
            foreach (var dependiente in dependientes)
            {
                // A dependent's own simulated id wins. Otherwise it takes the table's only when it
                // shares the format; others keep their NewLevelId.
                if (simulacion.LevelIds.TryGetValue(dependiente.Name, out var predia) && predia.Length > 0)
                    dependiente.NewLevelId = predia;
                else if (dependiente.SharesFormat)
                    dependiente.NewLevelId = final;
            }

            return (final, estimada);
        }
        catch (Exception e) when (e is Db2Exception or InvalidOperationException)
        {
            // Only Db2Exception and InvalidOperationException fall back to the estimate. Anything
            // else, including cancellation, propagates.
            _logger.LogWarning(e, "Falló la simulación de la huella.");
            // A la interfaz sólo va un resumen del mensaje, no el texto entero.
            avisos.Add($"No se pudo simular el cambio para leer la huella nueva " +
                       $"({Resumir(e.Message)}). Se usa una estimación por reglas.");
            MarcarDependientes(dependientes, Estimar(formato));
            return (Estimar(formato), true);
        }
    }

    /// <summary>Pone la huella dada a los dependientes que comparten el formato del fichero.</summary>
    private static void MarcarDependientes(List<DependentObject> dependientes, string huella)
    {
        // Dependents with their own format are left untouched.
        foreach (var dependiente in dependientes.Where(d => d.SharesFormat))
            dependiente.NewLevelId = huella;
    }

    /// <summary>Reduce el mensaje de una excepción a lo que va antes de la causa, como mucho 300 caracteres.</summary>
    private static string Resumir(string mensaje)
    {
        // "Causa" at index 0 keeps the whole message. A 350-character message without it becomes
        // its first 300 characters plus "…".
        var corte = mensaje.IndexOf("Causa", StringComparison.OrdinalIgnoreCase);
        var limpio = corte > 0 ? mensaje[..corte] : mensaje;
        return limpio.Length <= 300 ? limpio.Trim() : limpio[..300].TrimEnd() + "…";
    }

    /// <summary>
    /// La huella del fichero cuando no se ha podido simular: sólo permite saber SI cambia.
    /// Db2 calcula sus huellas internamente (DDS interna), lo que importa para el orden de
    /// columnas o un cambio de tipo muy concreto, y eso no es derivable a mano.
    /// </summary>
    private static string Estimar(RecordFormatInfo formato)
        => formato.LevelId.Length > 0 ? "(cambia, sin simular)" : string.Empty;

    /// <summary>
    /// Bibliotecas a recorrer: todas las de usuario si se pide y, si no, la de la tabla
    /// más las indicadas, sin repetir.
    /// </summary>
    private async Task<List<string>> BibliotecasAsync(ImpactRequest request, CancellationToken cancellationToken)
    {
        // With AllUserLibraries set, request.Library and request.Libraries are ignored.
        if (request.AllUserLibraries)
            return (await _reader.ListUserLibrariesAsync(cancellationToken).ConfigureAwait(false)).ToList();

        var lista = new List<string> { request.Library.Trim().ToUpperInvariant() };
        foreach (var extra in request.Libraries)
        {
            var nombre = extra.Trim().ToUpperInvariant();
            // The table's library always comes first. For example, " lib1 " with extras ["LIB1",
            // "lib2", ""] gives ["LIB1", "LIB2"].
            if (nombre.Length > 0 && !lista.Contains(nombre, StringComparer.Ordinal))
                lista.Add(nombre);
        }
        return lista;
    }

    /// <summary>
    /// Las referencias de una biblioteca: de la caché si sigue valiendo, y si no, se
    /// releen y se guardan.
    /// </summary>
    private async Task<IReadOnlyList<ProgramReference>> ReferenciasAsync(
        string library, bool refresh, CancellationToken cancellationToken)
    {
        // With refresh set, the cache is not read but is still rewritten with the fresh list.
        if (_cache is null || refresh)
        {
            var leidas = await _reader.ReadProgramReferencesAsync(library, cancellationToken).ConfigureAwait(false);
            if (_cache is not null)
                await _cache.SaveAsync(_connection.SystemName, library, leidas, cancellationToken).ConfigureAwait(false);
            return leidas;
        }

        // The cache is keyed by system name and library, so libraries with the same name on
        // different systems do not mix.
        var guardadas = await _cache.LoadAsync(_connection.SystemName, library, cancellationToken).ConfigureAwait(false);
        if (guardadas is not null && await SigueValiendoAsync(library, guardadas, cancellationToken).ConfigureAwait(false))
        {
            _logger.LogInformation("Referencias de {Lib} servidas de la caché.", library);
            return guardadas.References;
        }

        var frescas = await _reader.ReadProgramReferencesAsync(library, cancellationToken).ConfigureAwait(false);
        await _cache.SaveAsync(_connection.SystemName, library, frescas, cancellationToken).ConfigureAwait(false);
        return frescas;
    }

    /// <summary>
    /// La caché vale si los objetos objeto de la biblioteca son los mismos y tienen la
    /// misma fecha de creación que cuando se leyeron. Compilar cambia la fecha: en ese
    /// caso toca releer.
    /// </summary>
    private async Task<bool> SigueValiendoAsync(
        string library, CachedLibraryReferences guardadas, CancellationToken cancellationToken)
    {
        try
        {
            // Sólo PGM, SRVPGM y MODULE.
            var vivos = await _connection.QueryAsync(
                "SELECT OBJNAME, OBJCREATED\n" +
                "  FROM TABLE(QSYS2.OBJECT_STATISTICS(?, '*PGM *SRVPGM *MODULE')) X",
                [library], cancellationToken: cancellationToken).ConfigureAwait(false);

            // DistinctBy keeps the first row per name, so a program and a same-named module count
            // as one entry with the first row's date.
            var actuales = vivos.Rows
                .Select(f => (Nombre: f.GetTrimmedString("OBJNAME") ?? string.Empty,
                              Compilado: f.TryGetDateTime("OBJCREATED")))
                .Where(p => p.Nombre.Length > 0)
                .DistinctBy(p => p.Nombre, StringComparer.OrdinalIgnoreCase)   // un programa y su módulo se llaman igual
                .ToDictionary(p => p.Nombre, p => p.Compilado, StringComparer.OrdinalIgnoreCase);

            // Each cached program contributes the CompiledAt of its first reference.
            var guardados = guardadas.References
                .GroupBy(p => p.Name, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First().CompiledAt, StringComparer.OrdinalIgnoreCase);

            // Any difference in the set of names or in any date invalidates the cache.
            if (actuales.Count != guardados.Count) return false;
            foreach (var (nombre, compilado) in actuales)
            {
                if (!guardados.TryGetValue(nombre, out var guardado)) return false;
                if (compilado != guardado) return false;
            }
            return true;
        }
        catch (Db2Exception)
        {
            // If validation itself fails, the references are reread rather than trusted.
            return false;
        }
    }

    /// <summary>
    /// Los fuentes que de verdad hay que localizar: sólo los que apuntan a la tabla o a
    /// alguno de sus dependientes. Una biblioteca con cientos de programas suele tener
    /// muy pocos que lo hagan.
    /// </summary>
    private static List<ProgramReference> Interesantes(
        ImpactRequest request, IEnumerable<DependentObject> dependientes, IEnumerable<ProgramReference> referencias)
    {
        var objetivos = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            request.Table.Trim().ToUpperInvariant(),
        };
        // Targets are the table plus every dependent, compared ignoring case.
        foreach (var d in dependientes) objetivos.Add(d.Name.ToUpperInvariant());

        // A reference is kept when its file name is in the set; the file library is not compared.
        return referencias.Where(r => objetivos.Contains(r.FileName)).ToList();
    }
}
