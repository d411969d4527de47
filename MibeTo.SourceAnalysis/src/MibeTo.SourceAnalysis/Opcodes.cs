namespace MibeTo.SourceAnalysis;

/// <summary>
/// Operaciones de RPG: qué es cada factor y qué le hace cada operación.
/// </summary>
public static class Opcodes
{
    /// <summary>
    /// Operaciones que miran al factor 2 como un fichero.
    /// </summary>
    public static IReadOnlySet<string> ConArchivo { get; } = new HashSet<string>(StringComparer.Ordinal)
    {
        "CHAIN", "READ", "READE", "READP", "READPE", "READC", "SETLL", "SETGT",
        "WRITE", "UPDATE", "DELETE", "EXFMT", "OPEN", "CLOSE", "UNLOCK", "FEOD",
        "COMMIT", "ROLBK", "NEXT", "POST",
    };

    /// <summary>
    /// Qué hace la operación con el fichero del factor 2. Lo que no esté aquí
    /// queda como desconocido.
    /// </summary>
    public static UsageKind UsoDeArchivo(string opcode)
        => opcode switch
        {
            "WRITE" or "UPDATE" or "DELETE" => UsageKind.Write,
            "EXFMT" => UsageKind.ReadWrite,
            "CHAIN" or "READE" or "READP" or "READPE" or "READC" or "SETLL" or "SETGT"
                or "READ" or "NEXT" => UsageKind.Read,
            _ => UsageKind.Unknown,
        };

    /// <summary>
    /// Efecto sobre la variable del factor 2 según la operación.
    /// </summary>
    public static UsageKind UsoDeFactor2(string opcode)
        => opcode switch
        {
            "WRITE" or "UPDATE" or "DELETE" => UsageKind.Write,
            "EXFMT" => UsageKind.ReadWrite,
            "CALLB" or "CALL" or "EXSR" => UsageKind.Call,
            "PARM" => UsageKind.ReadWrite,
            _ => UsageKind.Read,
        };

    /// <summary>
    /// Efecto sobre la variable del campo Resultado. El resto de operaciones
    /// escriben en él.
    /// </summary>
    public static UsageKind UsoDeResultado(string opcode)
        => opcode switch
        {
            "TAG" or "BEGSR" or "KLIST" or "PLIST" or "DEFINE" => UsageKind.Declaration,
            "KFLD" => UsageKind.Read,
            "SETGT" or "SETLL" or "CABEQ" or "COMP" => UsageKind.Read,
            "CALLB" or "CALL" or "EXSR" => UsageKind.Unknown,
            _ => UsageKind.Write,
        };

    /// <summary>El factor 1 no se clasifica: siempre es desconocido.</summary>
    public static SymbolKind ClaseDeFactor1(string opcode)
        => opcode is "CHAIN" or "SETLL" or "SETGT" or "READE" or "READPE"
            ? SymbolKind.Unknown : SymbolKind.Unknown;

    /// <summary>
    /// Classifies the name in factor 2. ConArchivo is tested first, so a file opcode always yields
    /// File. CALL and CALLB yield Program, because their factor 2 names a program; the caller
    /// strips the quotes from a CALL literal before this. EXSR yields Subroutine, and anything else
    /// yields Unknown. Both the set and the comparisons are case-sensitive, so the opcode must
    /// already be in upper case. EspecificacionC upper-cases it before calling.
    /// </summary>
    public static SymbolKind ClaseDeFactor2(string opcode)
        => ConArchivo.Contains(opcode)
            ? SymbolKind.File
            : opcode is "CALL" or "CALLB"
                ? SymbolKind.Program
                : opcode == "EXSR" ? SymbolKind.Subroutine : SymbolKind.Unknown;

    /// <summary>
    /// Classifies the name in the result field. BEGSR and TAG yield Subroutine, KLIST yields
    /// KeyList, and every other opcode yields Unknown. Matching is ordinal, so the opcode must be
    /// upper case, as it is in UsoDeResultado. Anything added here should stay consistent with the
    /// usage returned for the same opcode.
    /// </summary>
    public static SymbolKind ClaseDeResultado(string opcode)
        => opcode switch
        {
            "BEGSR" or "TAG" => SymbolKind.Subroutine,
            "KLIST" => SymbolKind.KeyList,
            _ => SymbolKind.Unknown,
        };

    /// <summary>
    /// Operaciones que llevan una expresión en el factor 2 extendido.
    /// </summary>
    public static IReadOnlySet<string> FactorExtendido { get; } = new HashSet<string>(StringComparer.Ordinal)
    {
        "EVAL", "EVALR", "EVAL-CORR", "IF", "ELSEIF", "DOW", "DOU", "WHEN", "RETURN",
        "CALLP", "FOR", "ON-ERROR", "DSPLY", "SORTA", "XML-INTO", "XML-SAX", "DATA-INTO",
    };

    /// <summary>
    /// Palabras reservadas que no pueden usarse como nombre de una variable.
    /// Sirve para no tomar un verbo, una operación ni una palabra clave
    /// por un nombre de usuario.
    /// </summary>
    public static IReadOnlySet<string> Reservadas { get; } = new HashSet<string>(StringComparer.Ordinal)
    {
        // control de flujo y bloques
        "IF", "ELSE", "ELSEIF", "ENDIF",
        "DO", "DOW", "DOU", "ENDDO",
        "FOR", "ENDFOR",
        "SELECT", "WHEN", "OTHER", "ENDSL",
        "MONITOR", "ON-ERROR", "ENDMON",
        "LEAVE", "ITER", "RETURN",
        // subrutinas y llamadas
        "BEGSR", "ENDSR", "EXSR", "CALL", "CALLP", "CALLB",
        // asignación y control
        "GOTO", "TAG", "EVAL", "EVALR", "CLEAR", "RESET", "DSPLY",
        "SETON", "SETOFF", "MOVE", "MOVEL", "MOVEA", "Z-ADD", "Z-SUB",
        // calculo y cadenas
        "ADD", "SUB", "MULT", "DIV", "MVR", "CAT", "SUBST", "SCAN", "CHECK",
        "XLATE", "LOOKUP", "TIME", "PARM",
        // datos
        "PLIST", "KLIST", "KFLD", "DEFINE", "OCCUR", "SORTA", "TESTN", "TESTB", "TESTZ",
        "BITON", "BITOFF",
        // ficheros
        "CHAIN", "READ", "READE", "READP", "READPE", "READC", "SETLL", "SETGT",
        "WRITE", "UPDATE", "DELETE", "EXFMT", "OPEN", "CLOSE", "UNLOCK", "FEOD",
        "COMMIT", "ROLBK", "NEXT", "POST",
        // operadores y palabras de expresión
        "AND", "OR", "NOT", "IN", "LIKE", "BY", "TO", "DOWNTO",
        // palabras clave de declaración
        "CONST", "VALUE", "OPTIONS", "VARYING", "QUALIFIED", "INZ", "DIM", "BASED", "STATIC",
        "EXPORT", "IMPORT", "EXTPGM", "EXTPROC", "LIKEDS", "LIKEREC", "LIKEFILE", "EXTNAME",
        "EXTFILE", "EXTMBR", "EXTDESC", "EXTFLD", "PREFIX", "RENAME", "IGNORE", "INCLUDE",
        "USAGE", "KEYED", "USROPN", "BLOCK", "COMMIT", "INFDS", "INFSR", "RECNO", "SFILE",
        "PSDS", "OVERLAY", "POS", "ALIGN", "ALTSEQ", "CCSID", "DATFMT", "TIMFMT", "PACKEVEN",
        "PROCPTR", "NOOPT", "ASCEND", "DESCEND", "SAMEPOS",
        // tipos de dato
        "CHAR", "VARCHAR", "PACKED", "ZONED", "INT", "UNS", "FLOAT", "IND", "DATE", "TIME",
        "TIMESTAMP", "POINTER", "GRAPH", "UCS2", "OBJECT",
        // constantes y palabras sueltas
        "ON", "OFF", "BLANK", "BLANKS", "ZERO", "ZEROS", "HIVAL", "LOVAL", "NULL", "OMIT",
        "ALL", "END", "START",
        // formatos de fecha/hora
        "DATE", "ISO", "MDY", "DMY", "YMD", "JOBRUN",
        // indicadores
        "INLR", "INRT", "INOF", "INLO", "INMR", "INU1",
    };
}
