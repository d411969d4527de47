namespace MibeTo.SourceAnalysis;

/// <summary>Punto de entrada del análisis: elige la implementación según el lenguaje del miembro.</summary>
public static class SourceParsers
{
    /// <summary>Versión del análisis. Sube este número al cambiar los parsers.</summary>
    public const int Version = 2;

    /// <summary>
    /// Analiza el texto del miembro. Solo lanza si el texto es nulo: un fuente que no se entiende devuelve
    /// <see cref="ParseStatus.Failed"/> con el motivo, y el llamador sigue operando.
    /// </summary>
    public static ParseResult Parse(string text, string memberType)
    {
        ArgumentNullException.ThrowIfNull(text);

        // Detection runs outside the try, so only exceptions from the parsers are turned into
        // Failed.
        var language = DetectLanguage(text, memberType);
        try
        {
            return language switch
            {
                SourceLanguage.Cl => new ClSourceParser().Parse(text),
                SourceLanguage.RpgIvFixed or SourceLanguage.RpgIvFree or SourceLanguage.RpgIvMixed or SourceLanguage.SqlRpgLe
                    => new RpgSourceParser(language).Parse(text),
                SourceLanguage.RpgIii => new RpgSourceParser(SourceLanguage.RpgIii).Parse(text),
                SourceLanguage.Cobol => new CobolSourceParser().Parse(text),
                SourceLanguage.Dds => ParseResult.NotAnalysed(SourceLanguage.Dds,
                    "El DDS se lee del catálogo —campos, formatos y claves—, no del fuente."),
                _ => ParseResult.NotAnalysed(language, "No se reconoció el lenguaje del miembro."),
            };
        }
        catch (Exception ex)
        {
            // Any exception thrown by a parser ends here as Failed with its message, so one
            // unreadable member never stops the caller.
            return new ParseResult { Language = language, Status = ParseStatus.Failed, Message = $"El análisis falló: {ex.Message}" };
        }
    }

    /// <summary>
    /// El tipo de miembro decide el lenguaje. En los miembros RPGLE, o sin tipo, el texto distingue
    /// el formato y si lleva SQL embebido.
    /// </summary>
    public static SourceLanguage DetectLanguage(string text, string? memberType)
    {
        // Trimmed and upper-cased, so " clle " matches CLLE; a blank type becomes "" and falls to
        // text detection like null.
        var type = memberType?.Trim().ToUpperInvariant();
        switch (type)
        {
            case "CLLE" or "CLP" or "CMD" or "CL" or "CLLE38" or "CLP38":
                return SourceLanguage.Cl;
            case "CBL" or "SQLCBL" or "CBLLE" or "CBL36" or "CBL38" or "SQLCBLLE":
                return SourceLanguage.Cobol;
            case "DSPF" or "PRTF" or "ICFF" or "PF" or "LF":
                return SourceLanguage.Dds;
            case "VIEW" or "SQL" or "TABLE":
                return SourceLanguage.Sql;
            case "RPG" or "RPT" or "SQLRPG" or "RPG36" or "RPG38" or "RPT36":
                return SourceLanguage.RpgIii;
            case "RPGLE" or "SQLRPGLE" or "RPGLEINC" or null or "":
                // For SQLRPGLE the result is SqlRpgLe even when the text gives no flavour; for the
                // other types an Unknown flavour stays Unknown.
                var flavour = DetectRpgFlavour(text);
                // Un miembro SQLRPGLE siempre es SQL embebido; el resto lo es si el texto trae EXEC SQL.
                return type == "SQLRPGLE" || (flavour != SourceLanguage.Unknown && TieneSqlEmbebido(text))
                    ? SourceLanguage.SqlRpgLe
                    : flavour;
            default:
                return SourceLanguage.Unknown;
        }
    }

    /// <summary>
    /// Distingue por lo que trae el texto si el RPGLE está en columnas fijas, en formato libre
    /// o mezcla ambos.
    /// </summary>
    public static SourceLanguage DetectRpgFlavour(string text)
    {
        var lines = SourceText.Lines(text);
        if (lines.Count == 0)
            return SourceLanguage.Unknown;

        // **FREE manda cuando es la primera línea del fuente.
        if (lines[0].TrimStart().StartsWith("**FREE", StringComparison.OrdinalIgnoreCase))
            return SourceLanguage.RpgIvFree;

        int spec = 0, frees = 0;
        foreach (var line in lines)
        {
            if (SourceText.IsBlankOrComment(line))
                continue;
            // A non-blank line with no spec letter counts as free-form, except directives starting
            // with '/' and lines starting with "**", which count for neither.
            if (SourceText.SpecLetter(line) != '\0')
                spec++;
            else if (line.TrimStart() is { Length: > 0 } trimmed && !trimmed.StartsWith('/') && !trimmed.StartsWith("**", StringComparison.Ordinal))
                frees++;
        }

        // Example: 3 spec lines and 1 free line give RpgIvMixed; a text with only blanks, comments
        // and directives gives Unknown.
        return (spec, frees) switch
        {
            (0, 0) => SourceLanguage.Unknown,
            (> 0, 0) => SourceLanguage.RpgIvFixed,
            (0, > 0) => SourceLanguage.RpgIvFree,
            _ => SourceLanguage.RpgIvMixed,
        };
    }

    /// <summary>Indica si el texto lleva sentencias EXEC SQL.</summary>
    private static bool TieneSqlEmbebido(string text)
        => text.Contains("EXEC SQL", StringComparison.OrdinalIgnoreCase)
            || text.Contains("/EXEC SQL", StringComparison.OrdinalIgnoreCase);
}
