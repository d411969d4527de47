/*
 * Holds the COBOL vocabulary used when reading source: a case-insensitive set of reserved words, a
 * set of ASSIGN device prefixes, and helpers built on them. EsReservada checks a word against
 * Reserved. EsNombre checks the shape of a candidate variable name. ArchivoDelAssign reduces an
 * ASSIGN operand to an upper-case DD name, using Devices to strip a leading device word. The class
 * is static and all state is read-only sets created once.
 */
namespace MibeTo.SourceAnalysis;

/// <summary>
/// Palabras reservadas y reglas de nombres de COBOL.
/// </summary>
internal static class CobolWords
{
    /// <summary>
    /// Palabras que nunca pueden ser el nombre de una variable.
    /// </summary>
    internal static readonly IReadOnlySet<string> Reserved = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        // divisiones, secciones y estructura
        "IDENTIFICATION", "ID", "ENVIRONMENT", "DATA", "PROCEDURE", "DIVISION", "SECTION",
        "CONFIGURATION", "INPUT-OUTPUT", "FILE-CONTROL", "I-O-CONTROL", "SOURCE-COMPUTER",
        "OBJECT-COMPUTER", "SPECIAL-NAMES", "REPOSITORY", "PROGRAM-ID", "AUTHOR",
        "INSTALLATION", "DATE-WRITTEN", "DATE-COMPILED", "SECURITY", "REMARKS",
        "WORKING-STORAGE", "LOCAL-STORAGE", "LINKAGE", "FILE", "SCREEN", "REPORT",
        "DECLARATIVES", "END", "END-OF-PAGE",

        // descripcion de datos
        "FD", "SD", "RD", "CD", "PIC", "PICTURE", "IS", "ARE", "VALUE", "VALUES", "USAGE",
        "COMP", "COMP-1", "COMP-2", "COMP-3", "COMP-4", "COMP-5", "COMPUTATIONAL",
        "COMPUTATIONAL-1", "COMPUTATIONAL-2", "COMPUTATIONAL-3", "COMPUTATIONAL-4", "BINARY",
        "PACKED-DECIMAL", "DISPLAY", "DISPLAY-1", "INDEX", "POINTER", "PROCEDURE-POINTER",
        "OCCURS", "TIMES", "DEPENDING", "ASCENDING", "DESCENDING", "KEY", "INDEXED", "BY",
        "REDEFINES", "RENAMES", "THROUGH", "THRU", "SIGN", "LEADING", "TRAILING", "SEPARATE",
        "CHARACTER", "CHARACTERS", "JUSTIFIED", "JUST", "SYNCHRONIZED", "SYNC", "BLANK",
        "ZERO", "ZEROS", "ZEROES", "SPACE", "SPACES", "HIGH-VALUE", "HIGH-VALUES",
        "LOW-VALUE", "LOW-VALUES", "QUOTE", "QUOTES", "ALL", "NULL", "NULLS", "GLOBAL",
        "EXTERNAL", "FILLER", "BLOCK", "RECORD", "RECORDS", "CONTAINS", "LABEL", "STANDARD",
        "OMITTED", "RECORDING", "MODE", "DATA-RECORD", "DATA-RECORDS", "LINAGE", "FOOTING",
        "TOP", "BOTTOM", "CODE-SET",

        // SELECT y gestion de ficheros
        "SELECT", "OPTIONAL", "ASSIGN", "ORGANIZATION", "SEQUENTIAL", "RELATIVE", "ACCESS",
        "RANDOM", "DYNAMIC", "ALTERNATE", "DUPLICATES", "STATUS", "FILE-STATUS", "RESERVE",
        "AREA", "AREAS", "PASSWORD", "RERUN", "SAME", "MULTIPLE", "POSITION",
        "EXTERNALLY-DESCRIBED-KEY",

        // verbos
        "ACCEPT", "ADD", "ALTER", "CALL", "CANCEL", "CLOSE", "COMPUTE", "CONTINUE", "DELETE",
        "DISABLE", "DIVIDE", "ENABLE", "ENTRY", "EVALUATE", "EXIT", "GENERATE", "GO", "GOBACK",
        "IF", "INITIALIZE", "INITIATE", "INSPECT", "MERGE", "MOVE", "MULTIPLY", "OPEN",
        "PERFORM", "READ", "RECEIVE", "RELEASE", "RETURN", "REWRITE", "SEARCH", "SEND", "SET",
        "SORT", "SORT-MERGE", "START", "STOP", "STRING", "SUBTRACT", "SUPPRESS", "TERMINATE",
        "UNSTRING", "USE", "WRITE", "XML", "JSON", "ALLOCATE", "FREE",

        // conectores
        "TO", "FROM", "INTO", "GIVING", "REMAINDER", "ROUNDED", "ON", "OFF", "SIZE", "ERROR",
        "OVERFLOW", "EXCEPTION", "INVALID", "AT", "NOT", "AND", "OR", "ELSE", "WHEN", "OTHER",
        "THEN", "UNTIL", "VARYING", "AFTER", "BEFORE", "ADVANCING", "PAGE", "LINE", "LINES",
        "WITH", "NO", "LOCK", "REVERSED", "REWIND", "UNIT", "FOR", "OF", "IN", "USING",
        "RETURNING", "REFERENCE", "CONTENT", "LENGTH", "ADDRESS", "OMITTED", "CORRESPONDING",
        "CORR", "EQUAL", "GREATER", "LESS", "THAN", "NEXT", "PRIOR", "FIRST", "LAST", "RUN",
        "PROGRAM", "PROCEED",

        // clausulas de verbo
        "DEPENDING", "DELIMITED", "DELIMITER", "COUNT", "POINTER", "TALLYING", "REPLACING",
        "CONVERTING", "SEQUENCE", "DUPLICATE", "END-IF", "END-EVALUATE", "END-PERFORM",
        "END-READ", "END-WRITE", "END-REWRITE", "END-DELETE", "END-START", "END-CALL",
        "END-ADD", "END-SUBTRACT", "END-MULTIPLY", "END-DIVIDE", "END-COMPUTE", "END-STRING",
        "END-UNSTRING", "END-SEARCH", "END-RETURN", "END-EXEC", "END-ACCEPT", "END-DISPLAY",
        "EXEC", "SQL", "COPY", "REPLACE",

        // clases y condiciones
        "TRUE", "FALSE", "NUMERIC", "ALPHABETIC", "POSITIVE", "NEGATIVE", "ANY", "THRU",
        "ALSO", "INPUT", "OUTPUT", "I-O", "EXTEND", "UPON", "CONSOLE", "SYSIN", "SYSOUT",
        "REQUEST-ID", "FORMAT", "TERMINAL", "STARTING", "ENDING", "SUBFILE", "ROLLING",
        "INDICATOR", "INDICATORS", "CONTROL-AREA", "TRANSACTION", "COMMITMENT", "ROLLBACK",
        "COMMIT", "SQLCODE", "SQLSTATE",
    };

    /// <summary>
    /// Dispositivos y modificadores del ASSIGN que, de otra forma, parecerían el
    /// nombre de un dd.
    /// </summary>
    internal static readonly IReadOnlySet<string> Devices = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "DATABASE", "DISK", "PRINTER", "FORMATFILE", "WORKSTATION", "TAPE", "DISKETTE",
        "TRANSACTION", "SEQUENTIAL", "CARD", "SPECIAL-INPUT",
    };

    /// <summary>Indica si la palabra es reservada de COBOL.</summary>
    internal static bool EsReservada(string word)
        => Reserved.Contains(word);

    /// <summary>
    /// Un nombre de variable COBOL es alfanumerico, puede llevar guiones y no
    /// puede acabar en guion.
    /// </summary>
    internal static bool EsNombre(string name)
    {
        // Only lengths 1 through 30 pass; an empty string is rejected here, before the loop.
        if (name.Length == 0 || name.Length > 30)
        {
            return false;
        }

        // A name must contain at least one letter, so all-digit or digit-and-hyphen strings such
        // as "123" or "1-2" are rejected even though each character is allowed.
        bool hayLetra = false;
        foreach (char c in name)
        {
            // char.IsLetter and char.IsDigit accept any Unicode letter or decimal digit, not just
            // ASCII.
            if (char.IsLetter(c))
            {
                hayLetra = true;
            }
            else if (!char.IsDigit(c) && c is not '-' and not '_')
            {
                // Any other character, such as a period, space or quote, rejects the whole name at
                // once.
                return false;
            }
        }

        // Hyphens may appear only inside the name, while underscores may appear anywhere. For
        // example, "A-1" and "_A" pass, but "-A" and "A-" fail.
        return hayLetra && name[0] != '-' && name[^1] != '-';
    }

    /// <summary>
    /// Extrae el nombre del fichero DD de una clausula ASSIGN. Admite las
    /// variantes comunes en el COBOL de IBM.i: TO / DA- / SYS012- y prefijos de
    /// dispositivo o formato.
    /// </summary>
    internal static string? ArchivoDelAssign(string assign)
    {
        // Whitespace is trimmed first and then surrounding quotes, so "'DISK-clientes(X)'" becomes
        // DISK-clientes(X). From there it goes to clientes(X), then clientes, and is returned as
        // CLIENTES.
        string trozo = assign.Trim().Trim('\'', '"');
        if (trozo.Length == 0)
        {
            // An operand that is blank or only quotes has no file name.
            return null;
        }

        // Everything up to the last slash is dropped, so LIB/FICH becomes FICH.
        int barra = trozo.LastIndexOf('/');
        if (barra >= 0)
        {
            trozo = trozo[(barra + 1)..];
        }

        // Only the text before the first hyphen is tested, and it is removed only if it is a word
        // in Devices, compared case-insensitively. DISK-FICH becomes FICH, but a prefix such as
        // SYS012 that is not in the set stays in place. Requiring the hyphen index to be above
        // zero means a leading hyphen is never treated as a prefix.
        int guion = trozo.IndexOf('-', StringComparison.Ordinal);
        if (guion > 0 && Devices.Contains(trozo[..guion]))
        {
            trozo = trozo[(guion + 1)..];
        }

        // A trailing parenthesised part, such as a member in FICH(MBR), is cut off. A '(' in the
        // first position is kept.
        int parentesis = trozo.IndexOf('(', StringComparison.Ordinal);
        if (parentesis > 0)
        {
            trozo = trozo[..parentesis];
        }

        // The result is normalised to upper case. If stripping left nothing, as with LIB/ or
        // DISK-, the result is null rather than an empty string.
        return trozo.Length == 0 ? null : trozo.ToUpperInvariant();
    }
}
