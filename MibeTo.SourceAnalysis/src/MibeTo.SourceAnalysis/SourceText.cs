namespace MibeTo.SourceAnalysis;

/// <summary>
/// Medidas de fuente que comparten todos los parsers: posiciones fijas de RPG, palabras completas
/// y comentarios.
/// </summary>
public static class SourceText
{
    /// <summary>Las líneas del texto, con el fin de línea normalizado.</summary>
    public static IReadOnlyList<string> Lines(string text)
        => text.Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n').Split('\n');

    /// <summary>
    /// Letra de la columna 6 de una línea de fuente RPG —H, F, D, C, I, O, P—, o '\0'
    /// si la línea no es una especificación de columnas fijas.
    /// </summary>
    public static char SpecLetter(string line)
    {
        if (line.Length < 6)
            return '\0';
        // Las columnas 1-5 son de secuencia: si no están libres, no es una especificación.
        for (var i = 0; i < 5; i++)
            if (!char.IsWhiteSpace(line[i]))
                return '\0';
        return char.ToUpperInvariant(line[5]) is 'C' or 'D' or 'F' or 'H' or 'I' or 'O' or 'P'
            ? char.ToUpperInvariant(line[5])
            : '\0';
    }

    /// <summary>Una línea que no aporta nada: vacía o comentario.</summary>
    public static bool IsBlankOrComment(string line)
    {
        if (string.IsNullOrWhiteSpace(line))
            return true;
        // The column-7 asterisk only marks a comment on lines whose column 6 holds a spec letter.
        if (line.Length >= 7 && line[6] == '*' && SpecLetter(line) != '\0')
            return true;        // columna 7 con * = línea de comentario
        var trimmed = line.TrimStart();
        // A leading * marks a comment, but *IN indicators such as *INLR are code; "**FREE" also
        // counts as a comment here.
        return trimmed.StartsWith("//", StringComparison.Ordinal) || (trimmed.StartsWith('*') && !trimmed.StartsWith("*IN", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Campo de una especificación RPG por sus columnas, base 1 e inclusivo: <c>Columns(l, 7, 16)</c>
    /// es el factor 1 de una línea de cálculo. Recortado; cadena vacía si la línea es corta.
    /// </summary>
    public static string Columns(string line, int from, int to)
    {
        if (line.Length < from)
            return string.Empty;
        var end = Math.Min(to, line.Length);
        // Example: Columns("     C   X", 7, 16) clips the end to 10 and returns "X".
        return line[(from - 1)..end].Trim();
    }

    /// <summary>La línea sin el comentario de cola estilo libre, respetando las cadenas entrecomilladas.</summary>
    public static string StripTrailingComment(string line)
    {
        var inString = false;
        // Stops one short of the end so that line[i + 1] stays in range.
        for (var i = 0; i < line.Length - 1; i++)
        {
            // A doubled quote flips the flag twice, so an escaped quote leaves the scan inside the
            // string.
            if (line[i] == '\'') { inString = !inString; continue; }
            if (!inString && line[i] == '/' && line[i + 1] == '/') return line[..i];
        }
        return line;
    }

    /// <summary>Identificador válido en RPG y CL: letra, #, $, @ o _ al inicio; resto alfanumérico, esos signos o el punto.</summary>
    public static bool IsIdentifier(string name)
        => name.Length > 0
           && (char.IsLetter(name[0]) || name[0] is '#' or '$' or '@' or '_')
           && name.All(c => char.IsLetterOrDigit(c) || c is '_' or '$' or '@' or '#' or '.');
}
