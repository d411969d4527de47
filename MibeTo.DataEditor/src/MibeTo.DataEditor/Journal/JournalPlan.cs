using MibeTo.Core.Localization;

namespace MibeTo.DataEditor.Journal;

/// <summary>
/// Si el diario de un archivo se puede leer: que esté en diario, a qué diario y que se
/// conozca la disposición de los campos para desarmar la imagen del registro.
/// </summary>
public sealed class JournalPlan
{
    /// <summary>
    /// Private, so every plan comes from Build with names already normalized and its problem
    /// already worked out.
    /// </summary>
    private JournalPlan(string library, string file, string? member)
    {
        Library = library;
        File = file;
        Member = member;
    }

    public string Library { get; }

    public string File { get; }

    /// <summary>Miembro, en mayúsculas; null para el primero.</summary>
    public string? Member { get; }

    public bool IsJournaled { get; private init; }

    public string? JournalLibrary { get; private init; }

    public string? JournalName { get; private init; }

    /// <summary>Por qué no se puede leer; null si se puede.</summary>
    public JournalProblem? Problem { get; private init; }

    public string? ProblemMessage { get; private init; }

    public bool CanRead => Problem is null;

    /// <summary>Cadena <c>BIBLIOTECA/ARCHIVO</c>.</summary>
    public string QualifiedName => Library + "/" + File;

    /// <summary>Cadena <c>BIBLIOTECA/DIARIO</c>.</summary>
    public string QualifiedJournal => JournalLibrary + "/" + JournalName;

    public static JournalPlan Build(
        string library,
        string file,
        string? member,
        bool journaled,
        string? journalLibrary,
        string? journalName,
        bool hasLayout)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(library);
        ArgumentException.ThrowIfNullOrWhiteSpace(file);

        // Trimmed and uppercased so QualifiedName and the DSPJRN command carry system-style names.
        var lib = library.Trim().ToUpperInvariant();
        var name = file.Trim().ToUpperInvariant();
        var qualified = lib + "/" + name;

        // The first failing check wins, in this order: not journaled, journal unknown, layout
        // unknown. A file that is not journaled and has no layout reports NotJournaled.
        JournalProblem? problem = !journaled
            ? JournalProblem.NotJournaled
            : string.IsNullOrWhiteSpace(journalLibrary) || string.IsNullOrWhiteSpace(journalName)
                ? JournalProblem.JournalUnknown
                : !hasLayout ? JournalProblem.LayoutUnknown : null;

        // A blank member becomes null, which DisplayJournalCommand writes as *FIRST.
        return new JournalPlan(lib, name, string.IsNullOrWhiteSpace(member) ? null : member.Trim().ToUpperInvariant())
        {
            IsJournaled = journaled,
            JournalLibrary = journalLibrary?.Trim().ToUpperInvariant(),
            JournalName = journalName?.Trim().ToUpperInvariant(),
            Problem = problem,
            ProblemMessage = problem switch
            {
                JournalProblem.NotJournaled => Textos.T("Jrn.SinDiario", qualified),
                JournalProblem.JournalUnknown => Textos.T("Jrn.DiarioDesconocido", qualified),
                JournalProblem.LayoutUnknown => Textos.T("Jrn.SinDisposicion", qualified),
                _ => null,
            },
        };
    }
}
