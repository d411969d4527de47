using MibeTo.Impact.Model;

namespace MibeTo.Impact;

/// <summary>
/// Toda la inteligencia del análisis sobre datos que ya están en memoria.
/// No toca ni el disco ni la red, y por eso se prueba con facilidad en
/// los tests con datos fabricados, escenario por escenario.
///
/// Un programa que abre un físico con I/O nativo guarda en su objeto la
/// huella con la que se compiló. Si el físico cambia, esa huella deja de
/// coincidir y el runtime corta el programa con CPF4131 en el OPEN. No
/// es un aviso de calidad: es un programa caído.
/// </summary>
public static class ImpactAnalyzer
{
    public static ImpactAnalysis Analyze(
        ImpactRequest request,
        ImpactFacts facts,
        string systemName = "",
        string userName = "",
        TimeSpan elapsed = default,
        DateTimeOffset runAt = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(facts);

        // This copies the warnings, so appending here leaves facts.Warnings untouched.
        var warnings = new List<string>(facts.Warnings);
        var portadores = Portadores(request, facts);
        var columnasRotas = ColumnasRotas(request);
        var programas = new List<AffectedProgram>();

        foreach (var referencia in facts.References)
        {
            var portador = Buscar(portadores, referencia);
            if (portador is null)
                continue;

            var fuente = facts.Sources.TryGetValue(referencia.QualifiedName, out var encontrada)
                ? encontrada
                : SourceLocation.NotFound;

            programas.Add(Clasificar(referencia, portador, fuente, columnasRotas, facts));
        }

        // Level-check warnings go after the incoming warnings, and the shared-format warning goes
        // last.
        AvisarDeLevelCheck(programas, warnings);
        AvisarDeDependientesQueComparten(facts, warnings);

        return new ImpactAnalysis
        {
            Request = request,
            SystemName = systemName,
            UserName = userName,
            Format = facts.Format,
            NewLevelId = facts.NewLevelId,
            LevelIdEstimated = facts.LevelIdEstimated,
            Dependents = [.. facts.Dependents],
            Programs = programas
                .OrderBy(Orden)
                .ThenBy(p => p.QualifiedName, StringComparer.Ordinal)
                .ToList(),
            Queries = [.. facts.Queries],
            Warnings = warnings,
            ProgramsScanned = facts.ProgramsScanned,
            Elapsed = elapsed,
            RunAt = runAt == default ? DateTimeOffset.Now : runAt
        };
    }

    /// <summary>
    /// Cada objeto de la cascada que comparte formato recompila también,
    /// y los programas que lo abren fallan aunque no nombren la tabla.
    /// Sin esto el informe se queda corto justo en el caso más traicionero.
    /// </summary>
    private static Dictionary<string, Portador> Portadores(ImpactRequest request, ImpactFacts facts)
    {
        var portadores = new Dictionary<string, Portador>(StringComparer.OrdinalIgnoreCase);

        var principal = Clave(request.Library, request.Table);
        portadores[principal] = new Portador(
            request.Library, request.Table, facts.Format?.LevelId, facts.NewLevelId, null);

        foreach (var dependiente in facts.Dependents.Where(d => d.SharesFormat))
        {
            // Same key as an earlier entry overwrites it, including the main table's entry. A
            // dependent with no NewLevelId of its own takes the table's new level ID, because it
            // inherits the format.
            portadores[Clave(dependiente.Library, dependiente.Name)] = new Portador(
                dependiente.Library,
                dependiente.Name,
                dependiente.LevelId,
                dependiente.NewLevelId ?? facts.NewLevelId,
                dependiente);
        }

        return portadores;
    }

    /// <summary>
    /// Casa la referencia con su portador. Si el programa abre el nombre
    /// sin librería, con *LIBL o con *CURLIB, se acepta por nombre: eso lo
    /// resuelve el runtime y aquí no se puede saber qué librería gana la búsqueda.
    /// </summary>
    private static Portador? Buscar(
        Dictionary<string, Portador> portadores, ProgramReference referencia)
    {
        if (portadores.TryGetValue(Clave(referencia.FileLibrary, referencia.FileName), out var exacto))
            return exacto;

        var libreria = referencia.FileLibrary.Trim();
        var libreriaImplicita = libreria.Length == 0
            || libreria.Equals("*LIBL", StringComparison.OrdinalIgnoreCase)
            || libreria.Equals("*CURLIB", StringComparison.OrdinalIgnoreCase);
        if (!libreriaImplicita)
            return null;

        var nombre = referencia.FileName.Trim().ToUpperInvariant();
        // When the library is implicit, the match is by name alone. If several carriers share that
        // name in different libraries, only one of them is returned.
        return portadores.Values.FirstOrDefault(p => string.Equals(p.Name, nombre, StringComparison.OrdinalIgnoreCase));
    }

    private static HashSet<string> ColumnasRotas(ImpactRequest request)
        => request.Changes.SelectMany(c => c.BreakingColumns).ToHashSet(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Primero se mira si el programa ya está roto. Un programa cuya huella
    /// ya no casa con su físico no depende de lo que se haga ahora: falla hoy
    /// mismo.
    /// </summary>
    private static AffectedProgram Clasificar(
        ProgramReference referencia,
        Portador portador,
        SourceLocation fuente,
        HashSet<string> columnasRotas,
        ImpactFacts facts)
    {
        var atraves = portador.Dependent;

        // This check runs before the format-change check. A program that is stale today and also
        // hit by the change is reported only as AlreadyBroken.
        if (EstaRotoHoy(referencia, portador))
        {
            return new AffectedProgram
            {
                Reference = referencia,
                Source = fuente,
                Action = ProgramAction.AlreadyBroken,
                Through = atraves,
                Explanation =
                    $"Se compiló con la huella {referencia.CompiledLevelId}, pero {portador.Library}/{portador.Name} " +
                    $"tiene hoy {portador.CurrentLevelId}. " +
                    "Ya está roto antes de este cambio: falla con CPF4131 cada vez que se ejecuta, " +
                    "salvo que esté sobrescrito con LVLCHK(*NO)."
            };
        }

        var columnasUsadas = ColumnasUsadas(referencia, columnasRotas, facts);
        bool nativo = referencia.Access.HasFlag(FileAccessKind.Native);
        bool sql = referencia.Access.HasFlag(FileAccessKind.Sql);

        // A program that is both native and SQL takes this branch when the format changes. The SQL
        // column review is not reported separately for it.
        if (portador.FormatChanges && nativo)
        {
            if (!fuente.CanRecompile)
            {
                return new AffectedProgram
                {
                    Reference = referencia,
                    Source = fuente,
                    Action = ProgramAction.CannotRecompile,
                    Through = atraves,
                    UsedBreakingColumns = columnasUsadas,
                    Explanation = Porque(referencia, portador, atraves) +
                        " Haría falta recompilarlo y no se encontró su fuente, así que o se localiza, " +
                        "o se usa la alternativa del lógico sustituto."
                };
            }

            return new AffectedProgram
            {
                Reference = referencia,
                Source = fuente,
                Action = ProgramAction.Recompile,
                Through = atraves,
                UsedBreakingColumns = columnasUsadas,
                Explanation = Porque(referencia, portador, atraves) + (fuente.State == SourceState.Modified
                    ? " Aviso: el fuente se modificó después de compilar, así que al recompilar " +
                      "entrarán también esos cambios."
                    : string.Empty)
            };
        }

        // This applies even when the format does not change. A shortened or renamed column breaks
        // SQL by name, not by level ID.
        if (sql && columnasUsadas.Count > 0)
        {
            return new AffectedProgram
            {
                Reference = referencia,
                Source = fuente,
                Action = ProgramAction.Review,
                Through = atraves,
                UsedBreakingColumns = columnasUsadas,
                Explanation =
                    "Usa SQL, así que no sufre el level check, pero nombra " +
                    string.Join(", ", columnasUsadas) + " y esas columnas se quitan, renombran o acortan. " +
                    "Hay que revisarlo a mano: el SQL embebido no avisa hasta que se ejecuta."
            };
        }

        // This is reached only when no breaking column was found in the text. The program is
        // reported with no action, with the SQL-specific reason.
        if (sql && portador.FormatChanges)
        {
            return new AffectedProgram
            {
                Reference = referencia,
                Source = fuente,
                Action = ProgramAction.None,
                Through = atraves,
                Explanation =
                    "Accede por SQL, que resuelve las columnas por nombre al ejecutarse: " +
                    "el cambio de formato no le afecta y no hay que recompilarlo."
            };
        }

        return new AffectedProgram
        {
            Reference = referencia,
            Source = fuente,
            Action = ProgramAction.None,
            Through = atraves,
            Explanation = "El cambio no afecta al formato que este programa usa."
        };
    }

    /// <summary>
    /// Huella ya rota antes del cambio. Si cualquiera de las dos partes no
    /// se conoce, no se concluye nada: no se puede afirmar que esté roto.
    /// </summary>
    private static bool EstaRotoHoy(ProgramReference referencia, Portador portador)
    {
        // Only native access is checked for the level ID. An SQL-only reference is never
        // AlreadyBroken.
        if (!referencia.Access.HasFlag(FileAccessKind.Native))
            return false;

        var compilada = referencia.CompiledLevelId;
        var actual = portador.CurrentLevelId;
        // An unknown level ID on either side means "not proven broken", never "broken".
        if (compilada is null || compilada.Length == 0)
            return false;
        if (actual is null || actual.Length == 0)
            return false;

        return !string.Equals(compilada, actual, StringComparison.OrdinalIgnoreCase);
    }

    private static List<string> ColumnasUsadas(
        ProgramReference referencia, HashSet<string> columnasRotas, ImpactFacts facts)
    {
        // With no breaking columns, or with no SQL access, the list is empty. Native-only programs
        // therefore report no used columns, even when they must be recompiled.
        if (columnasRotas.Count == 0 || !referencia.Access.HasFlag(FileAccessKind.Sql))
            return [];

        // Sin el texto del fuente no se puede descartar ninguna columna,
        // así que se dan por usadas todas las que se rompen.
        if (!facts.SourceText.TryGetValue(referencia.QualifiedName, out var texto) || string.IsNullOrWhiteSpace(texto))
            return [.. columnasRotas.OrderBy(c => c, StringComparer.Ordinal)];

        return columnasRotas
            .Where(c => NombraLaColumna(texto, c))
            .OrderBy(c => c, StringComparer.Ordinal)
            .ToList();
    }

    private static bool NombraLaColumna(string texto, string columna)
    {
        int pos = 0;
        while (pos < texto.Length)
        {
            int hallada = texto.IndexOf(columna, pos, StringComparison.OrdinalIgnoreCase);
            if (hallada < 0)
                return false;

            // A match counts only if both neighbours are outside a name. For example, column CLI
            // inside "CLIENTE" starts free at 0 but ends before 'E', so it is rejected.
            bool inicioLibre = hallada == 0 || !EsParteDeNombre(texto[hallada - 1]);
            int fin = hallada + columna.Length;
            bool finLibre = fin >= texto.Length || !EsParteDeNombre(texto[fin]);
            if (inicioLibre && finLibre)
                return true;

            // The search moves on by one character, not by the column length, so an overlapping
            // later occurrence is still found.
            pos = hallada + 1;
        }
        return false;
    }

    private static bool EsParteDeNombre(char c)
        => char.IsLetterOrDigit(c) || c == '_' || c == '$' || c == '@' || c == '#';

    private static string Porque(ProgramReference referencia, Portador portador, DependentObject? atraves)
    {
        if (atraves is null)
        {
            return $"Abre {referencia.QualifiedFile} con I/O nativo ({referencia.UsageText}). " +
                   "Al cambiar el formato, su huella deja de coincidir y fallará con CPF4131.";
        }

        return $"No usa {portador.Library}/{portador.Name} directamente, pero abre " +
               $"{referencia.QualifiedFile}, que {atraves.SharesFormatReason ?? "hereda el formato del físico"}, " +
               "así que su formato también cambia y fallará con CPF4131.";
    }

    /// <summary>
    /// LVLCHK(*NO) apaga el disparo de CPF4131, pero no perdona nada más:
    /// el programa sigue leyendo los campos por su posición en el registro.
    /// </summary>
    private static void AvisarDeLevelCheck(List<AffectedProgram> programas, List<string> avisos)
    {
        // The warning is added for every such program, whatever its action, including None.
        foreach (var programa in programas.Where(p => p.Reference.LevelCheckDisabled))
        {
            avisos.Add(
                $"LVLCHK(*NO) detectado en {programa.QualifiedName}: no fallará con CPF4131, " +
                "pero leerá los campos por su posición en el registro. Si el cambio desplaza las columnas, " +
                "ese programa leerá datos desplazados sin dar ningún error, que es bastante peor que caerse.");
        }
    }

    private static void AvisarDeDependientesQueComparten(ImpactFacts facts, List<string> avisos)
    {
        var comparten = facts.Dependents.Where(d => d.SharesFormat).ToList();
        if (comparten.Count == 0)
            return;

        var lista = string.Join(", ", comparten.Select(d => d.QualifiedName));
        avisos.Add(
            $"Estos objetos heredan el formato del físico y cambian con él: {lista}. " +
            "Los programas que los abren también fallarán, aunque no mencionen la tabla.");
    }

    /// <summary>
    /// None and any unlisted action share the last rank.
    /// </summary>
    private static int Orden(AffectedProgram programa) => programa.Action switch
    {
        ProgramAction.AlreadyBroken => 0,
        ProgramAction.CannotRecompile => 1,
        ProgramAction.Recompile => 2,
        ProgramAction.Review => 3,
        _ => 4
    };

    /// <summary>
    /// Trimmed and upper-cased, so " qgpl" and "clientes " give "QGPL/CLIENTES".
    /// </summary>
    private static string Clave(string library, string file)
        => $"{library.Trim().ToUpperInvariant()}/{file.Trim().ToUpperInvariant()}";

    private sealed record Portador(
        string Library,
        string Name,
        string? CurrentLevelId,
        string? NewLevelId,
        DependentObject? Dependent)
    {
        /// <summary>
        /// El level ID nuevo se conoce y es distinto del actual, así que el
        /// formato cambia y la huella de los programas nativos deja de casar.
        /// </summary>
        public bool FormatChanges =>
            NewLevelId is { Length: > 0 } nuevo
            && CurrentLevelId is { Length: > 0 } actual
            && !string.Equals(nuevo, actual, StringComparison.OrdinalIgnoreCase);
    }
}
