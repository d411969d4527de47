/*
 * Answers where-used queries against one snapshot by loading its analysed members and keeping one
 * per hash. It then builds, per member, the set of names that count there: the normalized name
 * plus, for field queries, that name behind each prefix declared by the member's file symbols. All
 * names go to the repository in a single usage lookup. Each raw usage is kept only if it belongs
 * to a known member, passes the member filter, is in that member's own name set, fits the
 * requested kind and meets the confidence rule; survivors are sorted.
 */
namespace MibeTo.AppAnalysis.WhereUsed;

using MibeTo.AppAnalysis.Repository;
using MibeTo.SourceAnalysis;

/// <summary>
/// Consultas where-used sobre un snapshot del repositorio: dónde se usa un objeto o un
/// procedimiento.
///
/// Busca los usos por nombre normalizado y, para los campos, también con los prefijos
/// declarados en cada archivo.
/// </summary>
public sealed class WhereUsedService(AnalysisRepository repository)
{
    private readonly AnalysisRepository _repositorio =
        repository ?? throw new ArgumentNullException(nameof(repository));

    /// <summary>Busca los usos del objeto en el snapshot indicado.</summary>
    public async Task<WhereUsedResult> FindAsync(
        long snapshotId, WhereUsedRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentException.ThrowIfNullOrWhiteSpace(request.Name);

        // Trimmed and uppercased invariantly, so " cliente " becomes "CLIENTE"; prefixed variants
        // are built from this form.
        string nombre = request.Name.Trim().ToUpperInvariant();

        IReadOnlyList<AnalysedMember> miembros =
            await _repositorio.GetAnalysedMembersAsync(snapshotId, cancellationToken).ConfigureAwait(false);

        // Members sharing a hash collapse to the first one; the hash is the key used for both file
        // symbols and raw usages below.
        Dictionary<string, AnalysedMember> porHash = miembros
            .GroupBy(m => m.Hash, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);

        // Los símbolos de cada miembro: con un prefijo declarado, el nombre se busca
        // también como "<prefijo><nombre>".
        IReadOnlyDictionary<string, IReadOnlyList<SourceSymbol>> porArchivo =
            request.Kind == WhereUsedKind.Field
                ? await _repositorio.GetFileSymbolsAsync(snapshotId, cancellationToken)
                    .ConfigureAwait(false)
                : new Dictionary<string, IReadOnlyList<SourceSymbol>>(StringComparer.Ordinal);

        // Per member hash, the names that count there and why; the plain name maps to a null
        // reason.
        Dictionary<string, Dictionary<string, Motivo?>> nombresPorArchivo = new(StringComparer.Ordinal);
        // Union of every name across all members, sent in one lookup; case-insensitive, so repeats
        // collapse.
        HashSet<string> consultados = new(StringComparer.OrdinalIgnoreCase) { nombre };
        foreach ((string hash, AnalysedMember _) in porHash)
        {
            Dictionary<string, Motivo?> nombres = new(StringComparer.OrdinalIgnoreCase) { [nombre] = null };
            if (request.Kind == WhereUsedKind.Field && porArchivo.TryGetValue(hash, out IReadOnlyList<SourceSymbol>? archivo))
            {
                foreach (SourceSymbol símbolo in archivo)
                {
                    // With a File in the request, only symbols matching it by name, external
                    // source or alias contribute prefixes.
                    if (!CorrespondeAlArchivo(símbolo, request.File))
                        continue;

                    if (string.IsNullOrEmpty(símbolo.Prefix))
                        continue;

                    // With prefix "X" and name "CAMPO", "XCAMPO" is searched; a later symbol with
                    // the same prefix overwrites the earlier reason.
                    string prefijado = símbolo.Prefix + nombre;
                    nombres[prefijado] = new Motivo("Don.Motivo.Prefijo", [símbolo.Prefix, símbolo.Name]);
                    consultados.Add(prefijado);
                }
            }

            nombresPorArchivo[hash] = nombres;
            consultados.UnionWith(nombres.Keys);
        }

        IReadOnlyList<(string file, SourceUsage usage)> crudos = await _repositorio
            .FindUsagesAsync(consultados.ToArray(), cancellationToken)
            .ConfigureAwait(false);

        List<WhereUsedHit> aciertos = [];
        foreach ((string archivo, SourceUsage uso) in crudos)
        {
            // Usages in files that are not among the snapshot's analysed members are dropped.
            if (!porHash.TryGetValue(archivo, out AnalysedMember? miembro))
                continue;

            // Si se pide un miembro concreto, sólo cuentan sus usos.
            if (!string.IsNullOrEmpty(request.Member)
                && !miembro.Name.Equals(request.Member, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // The name must be in this member's own set, so a prefixed name declared in one file
            // never matches in another.
            if (!nombresPorArchivo.TryGetValue(archivo, out Dictionary<string, Motivo?>? nombres)
                || !nombres.TryGetValue(uso.NormalizedName, out Motivo? motivo)
                || !Corresponde(request.Kind, uso))
            {
                continue;
            }

            // Guessed usages count only when the request includes guesses.
            if (!request.IncludeGuesses && uso.Confidence == UsageConfidence.Guessed)
                continue;

            aciertos.Add(new WhereUsedHit
            {
                Member = miembro,
                Line = uso.Line,
                Column = uso.Column,
                LineText = uso.LineText,
                Usage = uso.Usage,
                Origin = uso.Origin,
                Confidence = uso.Confidence,
                MatchedName = uso.Name,
                NoteKey = motivo?.Key,
                NoteArguments = motivo?.Arguments ?? [],
            });
        }

        // Ordinal sort by file, member, line, column; NotAnalysed reads the full list, so
        // duplicate hashes can appear there.
        return new WhereUsedResult
        {
            Request = request,
            Hits = [.. aciertos
                .OrderBy(h => h.Member.File, StringComparer.Ordinal)
                .ThenBy(h => h.Member.Name, StringComparer.Ordinal)
                .ThenBy(h => h.Line)
                .ThenBy(h => h.Column)],
            SearchedNames = [.. consultados.Order(StringComparer.Ordinal)],
            NotAnalysed = [.. miembros.Where(m => m.Status is ParseStatus.NotParsed or ParseStatus.ParserError)],
        };
    }

    /// <summary>
    /// A null or empty target matches every symbol; otherwise name, external source or any alias
    /// must match, ignoring case.
    /// </summary>
    internal static bool CorrespondeAlArchivo(SourceSymbol archivo, string? buscado) =>
        string.IsNullOrEmpty(buscado)
        || archivo.Name.Equals(buscado, StringComparison.OrdinalIgnoreCase)
        || (archivo.ExternalSource?.Equals(buscado, StringComparison.OrdinalIgnoreCase) ?? false)
        || archivo.Aliases.Any(a => a.Equals(buscado, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Objects accept data-structure, file-usage or program symbols or any declaration; procedures
    /// accept calls, declarations, or program, format-call or procedures-pointer symbols; fields
    /// and any other kind accept every usage.
    /// </summary>
    private static bool Corresponde(WhereUsedKind clase, SourceUsage uso)
    {
        if (clase == WhereUsedKind.Object)
        {
            return uso.Kind is
                SymbolKind.DataStructure or SymbolKind.FileUsage or SymbolKind.Program
                || uso.Usage == UsageKind.Declaration;
        }

        if (clase == WhereUsedKind.Procedure)
        {
            return uso.Usage is UsageKind.Call or UsageKind.Declaration
                || uso.Kind is SymbolKind.Program or SymbolKind.FormatCall or SymbolKind.ProceduresPointer;
        }

        return true;
    }
}
