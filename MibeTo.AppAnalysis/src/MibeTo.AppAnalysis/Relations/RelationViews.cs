using MibeTo.AppAnalysis.Model;
using MibeTo.AppAnalysis.Repository;
using MibeTo.AppAnalysis.WhereUsed;
using MibeTo.SourceAnalysis;

namespace MibeTo.AppAnalysis.Relations;

/// <summary>
/// Vistas de relación sobre una instantánea del repositorio: qué programas abren cada archivo y
/// con qué uso, y cómo se usan en los fuentes los campos de un archivo.
/// </summary>
public sealed class RelationViews
{
    private readonly AnalysisRepository _repositorio;

    // Lo que se lee una vez por instantánea y sirve para todos los archivos.
    private readonly Dictionary<long, IReadOnlyList<KeyFieldInfo>> _claves = [];
    private readonly Dictionary<long, HashSet<string>> _contenidos = [];
    private readonly Dictionary<long, IReadOnlyDictionary<string, IReadOnlyList<SourceSymbol>>> _simbolos = [];

    public RelationViews(AnalysisRepository repository)
    {
        _repositorio = repository ?? throw new ArgumentNullException(nameof(repository));
    }

    /// <summary>
    /// Cada par programa-archivo de las referencias de los programas (DSPPGMREF), con el uso de
    /// todas las referencias del par sumado.
    /// </summary>
    public async Task<IReadOnlyList<ProgramFileUse>> ProgramFilesAsync(
        long snapshotId, CancellationToken cancellationToken = default)
    {
        IReadOnlyList<ProgramObjectReference> referencias =
            await _repositorio.GetReferencesAsync(snapshotId, cancellationToken).ConfigureAwait(false);

        return [.. referencias
            .Where(r => r.ObjectType is null or "*FILE")
            .GroupBy(r => (r.Program.ToUpperInvariant(), r.ObjectName.ToUpperInvariant()))
            .Select(g => new ProgramFileUse
            {
                Program = g.First().Program,
                File = g.First().ObjectName,
                Access = g.Aggregate(AccessKind.None, (uso, r) => uso | Acceso(r.Usage)),
            })
            .OrderBy(u => u.Program, StringComparer.Ordinal)
            .ThenBy(u => u.File, StringComparer.Ordinal)];
    }

    /// <summary>
    /// Los campos de un archivo, en su orden, con si son clave y con cuántos miembros fuente de la
    /// instantánea los usan y si alguno los escribe.
    /// </summary>
    public async Task<IReadOnlyList<FieldUsageSummary>> FileFieldsAsync(
        long snapshotId, string file, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(file);

        IReadOnlyList<FieldInfo> campos =
            await _repositorio.GetFieldsAsync(snapshotId, file, cancellationToken).ConfigureAwait(false);
        if (campos.Count == 0)
        {
            return [];
        }

        if (!_claves.TryGetValue(snapshotId, out IReadOnlyList<KeyFieldInfo>? claves))
        {
            claves = await _repositorio.GetKeysAsync(snapshotId, cancellationToken).ConfigureAwait(false);
            _claves[snapshotId] = claves;
        }

        if (!_contenidos.TryGetValue(snapshotId, out HashSet<string>? contenidos))
        {
            IReadOnlyList<AnalysedMember> miembros =
                await _repositorio.GetAnalysedMembersAsync(snapshotId, cancellationToken).ConfigureAwait(false);
            contenidos = new HashSet<string>(miembros.Select(m => m.Hash), StringComparer.Ordinal);
            _contenidos[snapshotId] = contenidos;
        }

        if (!_simbolos.TryGetValue(snapshotId, out IReadOnlyDictionary<string, IReadOnlyList<SourceSymbol>>? simbolos))
        {
            simbolos = await _repositorio.GetFileSymbolsAsync(snapshotId, cancellationToken).ConfigureAwait(false);
            _simbolos[snapshotId] = simbolos;
        }

        // Como en WhereUsedService: en un miembro que declara el archivo con PREFIX, el campo se usa como "<prefijo><nombre>".
        var prefijos = simbolos
            .SelectMany(m => m.Value
                .Where(s => !string.IsNullOrEmpty(s.Prefix) && WhereUsedService.CorrespondeAlArchivo(s, file))
                .Select(s => (Hash: m.Key, Prefijo: s.Prefix!)))
            .Distinct()
            .ToList();

        HashSet<string> deClave = new(
            claves.Where(k => k.File.Equals(file, StringComparison.OrdinalIgnoreCase)).Select(k => k.Field),
            StringComparer.OrdinalIgnoreCase);

        string[] nombres = [.. campos.SelectMany(c => new[] { c.Name, c.SystemName })
            .OfType<string>().SelectMany(n => prefijos.Select(p => p.Prefijo + n).Prepend(n)).Distinct(StringComparer.OrdinalIgnoreCase)];
        IReadOnlyList<(string File, SourceUsage Usage)> usos =
            await _repositorio.FindUsagesAsync(nombres, cancellationToken).ConfigureAwait(false);

        // La declaración no es un uso del campo.
        ILookup<string, (string File, SourceUsage Usage)> porNombre = usos
            .Where(u => contenidos.Contains(u.File) && u.Usage.Usage != UsageKind.Declaration)
            .ToLookup(u => u.Usage.NormalizedName, StringComparer.OrdinalIgnoreCase);

        return [.. campos.Select(c =>
        {
            IEnumerable<(string File, SourceUsage Usage)> Usos(string nombre) => porNombre[nombre]
                .Concat(prefijos.SelectMany(p => porNombre[p.Prefijo + nombre].Where(u => u.File == p.Hash)));
            var delCampo = Usos(c.Name)
                .Concat(c.SystemName is { } sistema && !sistema.Equals(c.Name, StringComparison.OrdinalIgnoreCase)
                    ? Usos(sistema)
                    : [])
                .ToList();
            return new FieldUsageSummary
            {
                Field = c,
                IsKey = deClave.Contains(c.Name) || (c.SystemName is not null && deClave.Contains(c.SystemName)),
                Members = delCampo.Select(u => u.File).Distinct(StringComparer.Ordinal).Count(),
                Written = delCampo.Any(u => u.Usage.Usage is UsageKind.Write or UsageKind.ReadWrite or UsageKind.Delete),
            };
        })];
    }

    private static AccessKind Acceso(ObjectUsage uso) => uso switch
    {
        ObjectUsage.Input => AccessKind.Input,
        ObjectUsage.Output => AccessKind.Output,
        ObjectUsage.InputOutput => AccessKind.Input | AccessKind.Output,
        ObjectUsage.Update => AccessKind.Update,
        _ => AccessKind.None,
    };
}

/// <summary>Un programa que abre un archivo, con qué uso.</summary>
public sealed record ProgramFileUse
{
    public required string Program { get; init; }

    public required string File { get; init; }

    public AccessKind Access { get; init; }

    /// <summary>El uso en letras: E entrada, S salida, A actualización, B borrado.</summary>
    public string AccessText =>
        (Access.HasFlag(AccessKind.Input) ? "E" : string.Empty)
        + (Access.HasFlag(AccessKind.Output) ? "S" : string.Empty)
        + (Access.HasFlag(AccessKind.Update) ? "A" : string.Empty)
        + (Access.HasFlag(AccessKind.Delete) ? "B" : string.Empty);
}

/// <summary>Un campo de un archivo con su uso en los fuentes de la instantánea.</summary>
public sealed record FieldUsageSummary
{
    public required FieldInfo Field { get; init; }

    public bool IsKey { get; init; }

    /// <summary>Miembros fuente distintos que usan el campo.</summary>
    public int Members { get; init; }

    /// <summary>Si algún miembro escribe el campo.</summary>
    public bool Written { get; init; }
}
