namespace MibeTo.AppAnalysis.WhereUsed;

using MibeTo.AppAnalysis.Repository;
using MibeTo.SourceAnalysis;

/// <summary>Resultado de una consulta where-used.</summary>
public sealed record WhereUsedResult
{
    /// <summary>La consulta que produjo este resultado.</summary>
    public required WhereUsedRequest Request { get; init; }

    /// <summary>Usos encontrados, ordenados por archivo, miembro, línea y columna.</summary>
    public IReadOnlyList<WhereUsedHit> Hits { get; init; } = [];

    /// <summary>Nombres que se buscaron (el nombre y sus variantes con prefijo).</summary>
    public IReadOnlyList<string> SearchedNames { get; init; } = [];

    /// <summary>Miembros que no se han podido analizar: su ausencia puede hacer que falten usos.</summary>
    public IReadOnlyList<AnalysedMember> NotAnalysed { get; init; } = [];

    /// <summary>Miembros distintos con al menos un uso.</summary>
    public int MemberCount => Hits.Select(h => h.Member.Hash).Distinct(StringComparer.Ordinal).Count();

    /// <summary>Usos que escriben o borran el objeto.</summary>
    public IEnumerable<WhereUsedHit> Writes =>
        Hits.Where(h => h.Usage is UsageKind.Write or UsageKind.Delete);
}
