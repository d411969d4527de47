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
        Hits.Where(h => h.Usage is UsageKind.Write or UsageKind.ReadWrite or UsageKind.Delete);
}

/// <summary>Consulta where-used: qué nombre se busca y cómo.</summary>
public sealed record WhereUsedRequest
{
    /// <summary>El nombre del campo, objeto, variable o procedimiento.</summary>
    public required string Name { get; init; }

    /// <summary>
    /// Field also searches the names built from declared prefixes. Object and Procedure narrow
    /// which usage kinds count, and any other value accepts every kind.
    /// </summary>
    public WhereUsedKind Kind { get; init; }

    /// <summary>Para un objeto, el archivo cuyos prefijos declarados también se buscan; null, todos.</summary>
    public string? File { get; init; }

    /// <summary>Sólo los usos de este miembro; null, todos.</summary>
    public string? Member { get; init; }

    /// <summary>Si cuentan los usos deducidos por aproximación.</summary>
    public bool IncludeGuesses { get; init; }
}

/// <summary>Un uso encontrado.</summary>
public sealed record WhereUsedHit
{
    /// <summary>
    /// Members with identical text share a hash, and the service keeps only the first of them, so
    /// hits on shared text name just that one member.
    /// </summary>
    public required AnalysedMember Member { get; init; }

    /// <summary>
    /// Line and Column come straight from the SourceUsage.
    /// </summary>
    public int Line { get; init; }

    public int Column { get; init; }

    public string? LineText { get; init; }

    public UsageKind Usage { get; init; }

    public UsageOrigin Origin { get; init; }

    public UsageConfidence Confidence { get; init; }

    /// <summary>El nombre tal como aparece en el fuente (con su prefijo, si lo lleva).</summary>
    public required string MatchedName { get; init; }

    /// <summary>Clave de texto que explica por qué cuenta el uso (por ejemplo, un prefijo); null si es el nombre tal cual.</summary>
    public string? NoteKey { get; init; }

    /// <summary>
    /// For the prefix note these are the prefix and the name of the symbol that declared it. The
    /// list is empty when NoteKey is null.
    /// </summary>
    public IReadOnlyList<object> NoteArguments { get; init; } = [];
}

/// <summary>Por qué un nombre distinto del buscado cuenta como uso: clave de texto y sus argumentos.</summary>
internal sealed record Motivo(string Key, IReadOnlyList<object> Arguments);
