namespace MibeTo.SourceAnalysis;

/// <summary>Lenguaje del miembro fuente.</summary>
public enum SourceLanguage
{
    /// <summary>
    /// First member, so it is the value of default(SourceLanguage) and of any field left unset.
    /// </summary>
    Unknown,
    /// <summary>RPGLE con especificaciones de columnas fijas.</summary>
    RpgIvFixed,
    /// <summary>RPGLE en formato libre.</summary>
    RpgIvFree,
    /// <summary>RPGLE mixto: especificaciones en columnas fijas y líneas en formato libre.</summary>
    RpgIvMixed,
    /// <summary>RPGLE con SQL embebido.</summary>
    SqlRpgLe,
    /// <summary>RPG III / RPG/400.</summary>
    RpgIii,
    /// <summary>CL.</summary>
    Cl,
    /// <summary>DDS de pantalla, informe o físico/lógico: sale del catálogo, no del fuente.</summary>
    Dds,
    /// <summary>Vista o tabla SQL.</summary>
    Sql,
    /// <summary>COBOL.</summary>
    Cobol,
}

/// <summary>Qué hizo el análisis con un fuente.</summary>
public enum ParseStatus
{
    /// <summary>Análisis completo.</summary>
    Parsed,
    /// <summary>Trozos reconocidos y algo que no se entendió.</summary>
    Partial,
    /// <summary>No hay parser para este lenguaje.</summary>
    NotAnalysed,
    /// <summary>El parser lanzó una excepción.</summary>
    Failed,
    /// <summary>
    /// These are aliases. NotParsed and NotImplemented equal NotAnalysed, and ParserError equals
    /// Failed, so a switch can list only one name per value and Enum.ToString may return any of
    /// them.
    /// </summary>
    NotParsed = NotAnalysed,
    NotImplemented = NotAnalysed,
    ParserError = Failed,
}

/// <summary>Qué tipo de dato o estructura es un símbolo del fuente.</summary>
public enum SymbolKind
{
    /// <summary>
    /// Unknown is zero, so a SymbolKind left unset reads as Unknown.
    /// </summary>
    Unknown,
    Variable,
    Constant,
    DataStructure,
    Subfield,
    File,
    RecordFormat,
    Procedure,
    Subroutine,
    Parameter,
    Prototype,
    KeyList,
    Label,
    ExternalField,
    /// <summary>Programa al que se llama (CALL).</summary>
    Program,
    FormatCall,
    ProceduresPointer,
    /// <summary>
    /// FileUsage has the same value as File, so a switch cannot list both.
    /// </summary>
    FileUsage = File,
}

/// <summary>Cómo de seguro es lo que se afirma del fuente: <see cref="Exact"/>, lo que dice el código; <see cref="Likely"/>, una lectura con un supuesto más; <see cref="Guess"/>, únicamente por aproximación.</summary>
public enum UsageConfidence
{
    /// <summary>
    /// Exact is zero, so a confidence left unset reads as the strongest one.
    /// </summary>
    Exact,
    Likely,
    Guess,
    /// <summary>
    /// Guessed is an alias of Guess, and the two compare equal.
    /// </summary>
    Guessed = Guess,
}

/// <summary>Naturaleza de cada referencia.</summary>
public enum UsageKind
{
    /// <summary>No se distingue lo que es.</summary>
    Unknown,
    /// <summary>Se lee.</summary>
    Read,
    /// <summary>Se escribe o asigna.</summary>
    Write,
    /// <summary>Se lee y se escribe.</summary>
    ReadWrite,
    /// <summary>Es la declaración.</summary>
    Declaration,
    /// <summary>Se invoca —subrutina o procedimiento.</summary>
    Call,
    /// <summary>Se borra.</summary>
    Delete,
}

/// <summary>De dónde sale una referencia.</summary>
public enum UsageOrigin
{
    Source,
    Copy,
    EmbeddedSql,
    /// <summary>Inferida, no observada en este fuente.</summary>
    Inferred,
}
