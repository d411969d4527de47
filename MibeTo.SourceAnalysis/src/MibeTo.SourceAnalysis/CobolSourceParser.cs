/*
 * Reads fixed-format COBOL into the symbols, usages, COPY directives and SQL statements of a
 * ParseResult. First, Piezas cuts the code area of every non-comment line into pieces and folds
 * each EXEC SQL ... END-EXEC block into one piece. Parse then walks the pieces a sentence at a
 * time. It runs SQL and COPY wherever they occur, and otherwise dispatches on the current
 * division; each handler returns the index of the next piece to read. The ENVIRONMENT handler
 * fills _archivos from SELECT, the DATA handler links FD records to their file through _fd and
 * _registros, and the PROCEDURE handler uses both maps to tie I/O verbs back to the declared file,
 * so a SELECT must come before the code that uses it for the link to form.
 */
using System.Text;
using MibeTo.SourceAnalysis.Sql;

namespace MibeTo.SourceAnalysis;

/// <summary>
/// Analiza fuente COBOL en formato de referencia (secuencia en las columnas 1-6, indicador en la 7,
/// código de la 8 a la 72): archivos (SELECT ... ASSIGN, FD y los verbos de E/S), datos de la DATA
/// DIVISION, párrafos y secciones, CALL, PERFORM, COPY y el SQL de EXEC SQL ... END-EXEC.
/// </summary>
public sealed class CobolSourceParser
{
    /// <summary>Verbos que empiezan una sentencia de la PROCEDURE DIVISION.</summary>
    private static readonly HashSet<string> Verbos = new(StringComparer.Ordinal)
    {
        "ACCEPT", "ADD", "ALTER", "CALL", "CANCEL", "CLOSE", "COMPUTE", "CONTINUE", "DELETE", "DISPLAY",
        "DIVIDE", "ELSE", "EVALUATE", "EXIT", "GO", "GOBACK", "IF", "INITIALIZE", "INSPECT", "MERGE", "MOVE",
        "MULTIPLY", "OPEN", "PERFORM", "READ", "RELEASE", "RETURN", "REWRITE", "SEARCH", "SET", "SORT",
        "START", "STOP", "STRING", "SUBTRACT", "UNSTRING", "WHEN", "WRITE", "COMMIT", "ROLLBACK",
    };

    /// <summary>Una palabra, un literal, un punto, un signo, la cadena de un PIC o una sentencia SQL entera.</summary>
    private readonly record struct Pieza(string Texto, int Linea, int Columna, char Clase, int LineaFin = 0)
    {
        /// <summary>
        /// Piece classes: P is a word, L a literal, . a sentence period, S a single sign, C a
        /// picture string and Q a whole SQL statement. LineaFin is set only on SQL pieces.
        /// </summary>
        public const char Palabra = 'P', Literal = 'L', Punto = '.', Signo = 'S', Picture = 'C', Sql = 'Q';
    }

    private readonly List<SourceSymbol> _simbolos = [];
    private readonly List<SourceUsage> _usos = [];
    private readonly List<CopyDirective> _copias = [];
    private readonly List<SqlStatement> _sentencias = [];

    /// <summary>Archivos del SELECT por su nombre en el programa.</summary>
    private readonly Dictionary<string, SourceSymbol> _archivos = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Registros de nivel 01 de cada FD: WRITE y REWRITE nombran el registro, no el archivo.</summary>
    private readonly Dictionary<string, string> _registros = new(StringComparer.OrdinalIgnoreCase);

    private IReadOnlyList<string> _lineas = [];
    private List<Pieza> _piezas = [];
    /// <summary>
    /// Uppercase name of the last division header seen; it is empty before the first header.
    /// </summary>
    private string _division = string.Empty;
    /// <summary>
    /// Name of the FD or SD being described; the next SECTION header clears it.
    /// </summary>
    private string? _fd;
    /// <summary>
    /// Pre-incremented in Declarar, so the first symbol gets id 1.
    /// </summary>
    private int _siguienteId;
    /// <summary>
    /// Set, with _mensaje, when an EXEC SQL block lacks END-EXEC.
    /// </summary>
    private bool _parcial;
    private string? _mensaje;

    public ParseResult Parse(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        _lineas = SourceText.Lines(text);
        _piezas = Piezas();

        // The loop has no increment: every branch returns an index past i, and TrasLaFrase never
        // returns less than one piece ahead.
        for (var i = 0; i < _piezas.Count;)
        {
            var pieza = _piezas[i];

            if (pieza.Clase == Pieza.Sql)
            {
                AnotarSql(pieza);
                i++;
                continue;
            }

            if (Es(i, "COPY"))
            {
                i = Copia(i);
                continue;
            }

            if (EsCabeceraDeDivision(i))
            {
                _division = pieza.Texto.ToUpperInvariant();
                // Skips the name and DIVISION. The period after them then forms an empty sentence,
                // which the division handler steps over.
                i += 2;
                continue;
            }

            // In the IDENTIFICATION division, or before any header, sentences are skipped whole.
            i = _division switch
            {
                "ENVIRONMENT" => FraseDeEntorno(i),
                "DATA" => FraseDeDatos(i),
                "PROCEDURE" => FraseDeProcedimiento(i),
                _ => TrasLaFrase(i, FinDeFrase(i)),
            };
        }

        return new ParseResult
        {
            Language = SourceLanguage.Cobol,
            Status = _parcial ? ParseStatus.Partial : ParseStatus.Parsed,
            Message = _mensaje,
            Symbols = _simbolos,
            Usages = _usos,
            Copies = _copias,
            Statements = _sentencias
        };
    }

    // ---------- piezas ----------

    private List<Pieza> Piezas()
    {
        var piezas = new List<Pieza>();
        // Non-null while inside EXEC SQL; the collected text can run over several lines.
        StringBuilder? sql = null;
        var sqlLinea = 0;
        var sqlColumna = 0;
        // True right after PIC or PICTURE, so the next token is read whole as a picture string.
        var trasPic = false;

        for (var i = 0; i < _lineas.Count; i++)
        {
            var linea = _lineas[i];

            // Columna 7: * o / es comentario. Las columnas 73-80 son de identificación.
            if (linea.Length < 8 || linea[6] is '*' or '/')
            {
                // Lines shorter than 8 characters have no code area.
                continue;
            }

            // Only columns 8 to 72 are read; k is the 0-based index of column 8.
            var fin = Math.Min(linea.Length, 72);
            var k = 7;

            while (k < fin)
            {
                if (sql is not null)
                {
                    var final = linea.IndexOf("END-EXEC", k, fin - k, StringComparison.OrdinalIgnoreCase);
                    // Copies up to END-EXEC or the end of the code area; the added blank keeps
                    // words on adjacent lines from fusing.
                    sql.Append(linea[k..(final < 0 ? fin : final)]).Append(' ');
                    if (final < 0)
                    {
                        break;
                    }

                    // The SQL piece keeps the EXEC position as its start and this line as its end.
                    piezas.Add(new Pieza(sql.ToString().Trim(), sqlLinea, sqlColumna, Pieza.Sql, i + 1));
                    sql = null;
                    // Scanning resumes after END-EXEC on the same line, so a period there becomes
                    // its own piece.
                    k = final + "END-EXEC".Length;
                    continue;
                }

                var c = linea[k];

                if (char.IsWhiteSpace(c))
                {
                    k++;
                    continue;
                }

                if (c == '*' && k + 1 < fin && linea[k + 1] == '>')
                {
                    break; // comentario de línea *>
                }

                var inicio = k;

                if (c is '\'' or '"')
                {
                    // La comilla doblada es una comilla dentro del literal.
                    for (k++; k < fin && (linea[k] != c || (k + 1 < fin && linea[k + 1] == c)); k++)
                    {
                        if (linea[k] == c)
                        {
                            k++;
                        }
                    }
                    piezas.Add(new Pieza(linea[(inicio + 1)..Math.Min(k, fin)], i + 1, inicio + 1, Pieza.Literal));
                    // Steps past the closing quote.
                    k++;
                    continue;
                }

                // A period is a terminator only when a blank or the end of the code area follows
                // it, so 1.5 stays inside a word.
                if (c == '.' && (k + 1 >= fin || char.IsWhiteSpace(linea[k + 1])))
                {
                    piezas.Add(new Pieza(".", i + 1, k + 1, Pieza.Punto));
                    k++;
                    continue;
                }

                if (trasPic)
                {
                    // La cadena del PIC va entera hasta el blanco: X(30), S9(7)V99...
                    while (k < fin && !char.IsWhiteSpace(linea[k]))
                    {
                        k++;
                    }
                    var picture = linea[inicio..k];
                    var conPunto = picture.EndsWith('.');
                    // For PIC IS X(10), IS is dropped and the flag kept, so X(10) is still read as
                    // the picture.
                    if (!picture.Equals("IS", StringComparison.OrdinalIgnoreCase))
                    {
                        trasPic = false;
                        piezas.Add(new Pieza(conPunto ? picture[..^1] : picture, i + 1, inicio + 1, Pieza.Picture));
                        // A picture that ends the sentence, as in X(30)., is split into the
                        // picture and a period piece at the period's column.
                        if (conPunto)
                        {
                            piezas.Add(new Pieza(".", i + 1, k, Pieza.Punto));
                        }
                    }
                    continue;
                }

                // Any other character, such as = or (, becomes a one-character sign piece.
                if (!char.IsLetterOrDigit(c))
                {
                    piezas.Add(new Pieza(c.ToString(), i + 1, k + 1, Pieza.Signo));
                    k++;
                    continue;
                }

                // Words take hyphens, underscores and a period followed by a digit, so WS-TOTAL
                // and 3.14 are single pieces.
                while (k < fin && (char.IsLetterOrDigit(linea[k]) || linea[k] is '-' or '_'
                                   || (linea[k] == '.' && k + 1 < fin && char.IsDigit(linea[k + 1]))))
                {
                    k++;
                }

                var palabra = linea[inicio..k];
                // Set on PIC or PICTURE and cleared by the next word.
                trasPic = palabra.ToUpperInvariant() is "PIC" or "PICTURE";

                // EXEC SQL: todo hasta END-EXEC es una sola pieza.
                if (palabra.Equals("SQL", StringComparison.OrdinalIgnoreCase) && piezas.Count > 0
                    && piezas[^1] is { Clase: Pieza.Palabra } exec && exec.Texto.Equals("EXEC", StringComparison.OrdinalIgnoreCase))
                {
                    // The EXEC piece is removed and the statement starts at its position; the rest
                    // of this line goes into the SQL buffer on the next pass.
                    piezas.RemoveAt(piezas.Count - 1);
                    sql = new StringBuilder();
                    (sqlLinea, sqlColumna) = (exec.Linea, exec.Columna);
                    continue;
                }

                piezas.Add(new Pieza(palabra, i + 1, inicio + 1, Pieza.Palabra));
            }
        }

        if (sql is not null)
        {
            // An unterminated block is still emitted, running to the last line, and the result
            // becomes Partial.
            _parcial = true;
            _mensaje ??= $"El EXEC SQL de la línea {sqlLinea} no termina en END-EXEC.";
            piezas.Add(new Pieza(sql.ToString().Trim(), sqlLinea, sqlColumna, Pieza.Sql, _lineas.Count));
        }

        return piezas;
    }

    /// <summary>Dónde acaba la frase que empieza en la pieza: en su punto, o antes de un COPY, un SQL o una división.</summary>
    private int FinDeFrase(int i)
    {
        // Returns the piece count when the source ends without a terminator.
        for (; i < _piezas.Count; i++)
        {
            if (_piezas[i].Clase is Pieza.Punto or Pieza.Sql || Es(i, "COPY") || EsCabeceraDeDivision(i))
            {
                return i;
            }
        }
        return i;
    }

    /// <summary>
    /// Consumes the period. Otherwise it leaves a COPY, SQL piece or division header for Parse's
    /// loop, yet still moves at least one piece so the loop always advances.
    /// </summary>
    private int TrasLaFrase(int inicio, int fin)
        => fin < _piezas.Count && _piezas[fin].Clase == Pieza.Punto ? fin + 1 : Math.Max(fin, inicio + 1);

    /// <summary>
    /// Any word followed by DIVISION counts, such as DATA DIVISION.
    /// </summary>
    private bool EsCabeceraDeDivision(int i)
        => _piezas[i].Clase == Pieza.Palabra && Es(i + 1, "DIVISION");

    /// <summary>
    /// An index out of range gives false, so callers can look ahead without checking bounds.
    /// </summary>
    private bool Es(int i, string palabra)
        => i < _piezas.Count && _piezas[i].Clase == Pieza.Palabra && _piezas[i].Texto.Equals(palabra, StringComparison.OrdinalIgnoreCase);

    /// <summary>La pieza, si es un nombre de dato, párrafo o archivo (no una palabra reservada).</summary>
    private Pieza? Nombre(int i, int fin)
        => i < fin && _piezas[i] is { Clase: Pieza.Palabra } pieza && CobolWords.EsNombre(pieza.Texto)
           && !CobolWords.EsReservada(pieza.Texto)
            ? pieza
            : null;

    // ---------- COPY ----------

    /// <summary>
    /// <c>COPY miembro [OF|IN [biblioteca-]archivo]</c>. Los COPY DDS-… traen la descripción de un
    /// archivo de base de datos: son un uso del archivo, no un miembro que se incluya.
    /// </summary>
    private int Copia(int i)
    {
        // The COPY statement runs to the next period, SQL piece, COPY or division header.
        var fin = FinDeFrase(i + 1);
        var miembro = i + 1 < fin ? _piezas[i + 1] : (Pieza?)null;

        if (miembro is { } texto && texto.Clase is Pieza.Palabra or Pieza.Literal)
        {
            // The origin is read only when OF or IN, plus one more piece, lie inside the
            // statement.
            var origen = i + 3 < fin && (Es(i + 2, "OF") || Es(i + 2, "IN")) ? _piezas[i + 3].Texto : string.Empty;
            var guion = origen.IndexOf('-', StringComparison.Ordinal);
            // The origin is split at its first hyphen: MYLIB-QCBLSRC gives library MYLIB and file
            // QCBLSRC. Without a hyphen, guion is -1, so the library is empty and the file is the
            // whole origin.
            var biblioteca = guion > 0 ? origen[..guion] : string.Empty;
            var archivo = origen[(guion + 1)..];
            var nombre = texto.Texto.ToUpperInvariant();

            if (nombre.StartsWith("DD-", StringComparison.Ordinal) || nombre.StartsWith("DDR-", StringComparison.Ordinal)
                || nombre.StartsWith("DDS-", StringComparison.Ordinal) || nombre.StartsWith("DDSR-", StringComparison.Ordinal))
            {
                if (archivo.Length > 0)
                {
                    // Without OF or IN no file is known and nothing is recorded.
                    Anotar(archivo.ToUpperInvariant(), SymbolKind.File, UsageKind.Read, _piezas[i + 3], UsageConfidence.Exact);
                }
            }
            else
            {
                // The directive takes the line of the member piece; library and file are empty
                // when no origin was given.
                _copias.Add(new CopyDirective(texto.Linea, biblioteca.ToUpperInvariant(), archivo.ToUpperInvariant(), nombre));
            }
        }

        return TrasLaFrase(i, fin);
    }

    // ---------- ENVIRONMENT DIVISION ----------

    /// <summary><c>SELECT [OPTIONAL] nombre ASSIGN TO dispositivo-archivo ...</c> declara un archivo.</summary>
    private int FraseDeEntorno(int inicio)
    {
        var fin = FinDeFrase(inicio);
        // Index of SELECT in the sentence, or -1 when the sentence has none.
        var select = Enumerable.Range(inicio, fin - inicio).FirstOrDefault(k => Es(k, "SELECT"), -1);

        if (select >= 0)
        {
            var k = Es(select + 1, "OPTIONAL") ? select + 2 : select + 1;
            var assign = Enumerable.Range(k, Math.Max(0, fin - k)).FirstOrDefault(j => Es(j, "ASSIGN"), -1);
            // TO is optional; destino points at the assigned name, or is -1 when there is no
            // ASSIGN.
            var destino = assign < 0 ? -1 : Es(assign + 1, "TO") ? assign + 2 : assign + 1;
            var externo = destino >= 0 && destino < fin ? CobolWords.ArchivoDelAssign(_piezas[destino].Texto) : null;

            if (externo is not null && CobolWords.Devices.Contains(externo))
            {
                externo = null; // ASSIGN TO DISK: no nombra ningún archivo
            }

            // Without an external name, the file's own name, uppercased, stands as its external
            // source. A repeated SELECT name replaces the earlier symbol in _archivos.
            if (Nombre(k, fin) is { } nombre && Declarar(SymbolKind.File, nombre, null, externo ?? nombre.Texto.ToUpperInvariant()) is { } simbolo)
            {
                _archivos[nombre.Texto] = simbolo;

                if (externo is not null)
                {
                    // The external name gets a declaration usage linked to the file symbol just
                    // created.
                    Anotar(externo, SymbolKind.File, UsageKind.Declaration, _piezas[destino], UsageConfidence.Exact, simbolo.Id);
                }
            }

            // El resto (RECORD KEY, FILE STATUS...) nombra datos del programa.
            for (var j = k + 1; j < fin; j++)
            {
                if (j != destino && Nombre(j, fin) is { } dato)
                {
                    Anotar(dato.Texto, SymbolKind.Unknown, UsageKind.Read, dato, UsageConfidence.Likely);
                }
            }
        }

        return TrasLaFrase(inicio, fin);
    }

    // ---------- DATA DIVISION ----------

    private int FraseDeDatos(int inicio)
    {
        var fin = FinDeFrase(inicio);

        if (Es(inicio, "FD") || Es(inicio, "SD"))
        {
            if (Nombre(inicio + 1, fin) is { } archivo)
            {
                _fd = archivo.Texto;
                // An FD without a matching SELECT still gets its declaration usage, with no symbol
                // id.
                _archivos.TryGetValue(archivo.Texto, out var simbolo);
                Anotar(archivo.Texto, SymbolKind.File, UsageKind.Declaration, archivo, UsageConfidence.Exact, simbolo?.Id);
            }
        }
        else if (Es(inicio + 1, "SECTION"))
        {
            // A SECTION header ends the file context, so later 01 records are not mapped to the
            // last FD.
            _fd = null;
        }
        else if (_piezas[inicio].Clase == Pieza.Palabra && int.TryParse(_piezas[inicio].Texto, out var nivel))
        {
            Dato(nivel, inicio, fin);
        }

        return TrasLaFrase(inicio, fin);
    }

    /// <summary>Una entrada de datos: nivel, nombre, PIC y los nombres a los que remite.</summary>
    private void Dato(int nivel, int inicio, int fin)
    {
        // The default Pieza has a null Texto, so picture is null when the entry has no PIC.
        string? picture = Enumerable.Range(inicio, fin - inicio).Select(k => _piezas[k])
            .FirstOrDefault(p => p.Clase == Pieza.Picture).Texto;

        // 88 and 78 are constants and 77 a variable. An 01 is a group structure without PIC and a
        // variable with one. Every other level, 05 for example, is a subfield.
        var clase = nivel switch
        {
            88 or 78 => SymbolKind.Constant,
            77 => SymbolKind.Variable,
            1 => picture is null ? SymbolKind.DataStructure : SymbolKind.Variable,
            _ => SymbolKind.Subfield,
        };

        if (Nombre(inicio + 1, fin) is { } nombre)
        {
            // The picture string is stored as the declared type.
            Declarar(clase, nombre, picture, null);

            if (nivel == 1 && _fd is not null)
            {
                // Lets WRITE and REWRITE of this record count as writes to the file.
                _registros[nombre.Texto] = _fd;
            }
        }

        for (var k = inicio + 2; k < fin; k++)
        {
            var palabra = _piezas[k].Clase == Pieza.Palabra ? _piezas[k].Texto.ToUpperInvariant() : string.Empty;

            // The referred name is consumed by k++ so it is not scanned again.
            if (palabra is "REDEFINES" or "RENAMES" or "LIKE" or "THRU" or "THROUGH" or "ON" && Nombre(k + 1, fin) is { } referido)
            {
                Anotar(referido.Texto, SymbolKind.Unknown, UsageKind.Read, referido, UsageConfidence.Exact);
                k++;
            }
            else if (palabra == "BY" && Es(k - 1, "INDEXED"))
            {
                // INDEXED BY declara los índices de la tabla.
                while (Nombre(k + 1, fin) is { } indice)
                {
                    // Each consecutive name after INDEXED BY is declared, up to the first piece
                    // that is not a name.
                    Declarar(SymbolKind.Variable, indice, null, null);
                    k++;
                }
            }
        }
    }

    // ---------- PROCEDURE DIVISION ----------

    private int FraseDeProcedimiento(int inicio)
    {
        var fin = FinDeFrase(inicio);

        // Nombre de párrafo o de sección: una palabra sola, o seguida de SECTION, con su punto.
        if (Nombre(inicio, fin) is { } parrafo && (fin == inicio + 1 || (fin == inicio + 2 && Es(inicio + 1, "SECTION"))))
        {
            Declarar(SymbolKind.Subroutine, parrafo, null, null);
            return TrasLaFrase(inicio, fin);
        }

        var verbo = string.Empty;
        // modo is how the names that follow are used. It starts as a read and changes with verbs
        // and with the words Receptor knows.
        var modo = UsageKind.Read;

        for (var j = inicio; j < fin; j++)
        {
            var pieza = _piezas[j];

            // In COMPUTE X = Y, X is written under the verb's mode and everything after the = is
            // read.
            if (pieza.Clase == Pieza.Signo && pieza.Texto == "=" && verbo == "COMPUTE")
            {
                modo = UsageKind.Read; // COMPUTE destino = expresión
                continue;
            }

            if (pieza.Clase != Pieza.Palabra)
            {
                continue;
            }

            var palabra = pieza.Texto.ToUpperInvariant();

            if (Verbos.Contains(palabra))
            {
                verbo = palabra;
                // INITIALIZE, ACCEPT, SET and COMPUTE write their first operands; every other verb
                // reads until a word known to Receptor changes the mode.
                modo = palabra is "INITIALIZE" or "ACCEPT" or "SET" or "COMPUTE" ? UsageKind.Write : UsageKind.Read;
                // Verbo returns the last piece it consumed, and the loop's j++ then moves past it.
                j = Verbo(palabra, j, fin);
                continue;
            }

            // An END- scope word closes the statement, so the names after it are reads until a new
            // verb appears.
            if (palabra.StartsWith("END-", StringComparison.Ordinal))
            {
                (verbo, modo) = (string.Empty, UsageKind.Read);
                continue;
            }

            if (palabra == "FUNCTION")
            {
                j++; // el nombre de la función intrínseca no es un dato
                continue;
            }

            // OPEN INPUT A OUTPUT B records A as read and B as write; I-O gives read-write, and
            // OUTPUT and EXTEND give write.
            if (verbo == "OPEN" && palabra is "INPUT" or "OUTPUT" or "I-O" or "EXTEND")
            {
                modo = palabra switch { "INPUT" => UsageKind.Read, "I-O" => UsageKind.ReadWrite, _ => UsageKind.Write };
                continue;
            }

            // MOVE A TO B records A as read and B as write; ADD A TO B records B as read-write.
            if (Receptor(verbo, palabra) is { } cambio)
            {
                modo = cambio;
                continue;
            }

            if (Nombre(j, fin) is not { } nombre)
            {
                continue;
            }

            if (verbo is "OPEN" or "CLOSE")
            {
                // Names after OPEN or CLOSE are files; CLOSE records them with an unknown usage.
                AnotarArchivo(nombre, verbo == "CLOSE" ? UsageKind.Unknown : modo);
            }
            else
            {
                // Other names get an unknown kind and Likely confidence.
                Anotar(nombre.Texto, SymbolKind.Unknown, modo, nombre, UsageConfidence.Likely);
            }
        }

        return TrasLaFrase(inicio, fin);
    }

    /// <summary>Lo que el verbo dice de las piezas que le siguen; devuelve la última pieza que consumió.</summary>
    private int Verbo(string verbo, int j, int fin)
    {
        switch (verbo)
        {
            case "READ" or "START" or "DELETE" or "RETURN":
                if (Nombre(j + 1, fin) is { } archivo)
                {
                    // DELETE counts as a write to the file; READ, START and RETURN count as reads.
                    AnotarArchivo(archivo, verbo is "READ" or "START" or "RETURN" ? UsageKind.Read : UsageKind.Write);
                    return j + 1;
                }
                break;

            case "WRITE" or "REWRITE" or "RELEASE":
                if (Nombre(j + 1, fin) is { } registro)
                {
                    Anotar(registro.Texto, SymbolKind.RecordFormat, UsageKind.Write, registro, UsageConfidence.Exact);
                    // When the record is an 01 under an FD, the owning file is also recorded as
                    // written, at the record's line and column.
                    if (_registros.TryGetValue(registro.Texto, out var delRegistro))
                    {
                        AnotarArchivo(registro with { Texto = delRegistro }, UsageKind.Write);
                    }
                    return j + 1;
                }
                break;

            case "CALL":
                // CALL 'PROGRAMA', CALL PROCEDURE 'proc' o CALL variable.
                var k = j + 1;
                var procedimiento = false;
                // Skips words such as LINKAGE, TYPE and IS; PROCEDURE or PRC among them makes the
                // target a procedure.
                while (k < fin && _piezas[k].Clase == Pieza.Palabra
                       && _piezas[k].Texto.ToUpperInvariant() is "LINKAGE" or "TYPE" or "IS" or "PROCEDURE" or "PROGRAM" or "PRC" or "PGM")
                {
                    procedimiento |= Es(k, "PROCEDURE") || Es(k, "PRC");
                    k++;
                }
                if (k < fin && _piezas[k].Clase == Pieza.Literal && _piezas[k].Texto.Trim().Length > 0)
                {
                    Anotar(_piezas[k].Texto.Trim(), procedimiento ? SymbolKind.Procedure : SymbolKind.Program,
                        UsageKind.Call, _piezas[k], UsageConfidence.Exact);
                    return k;
                }
                // A target that is not a literal is left unconsumed, so the main loop records it
                // as a read name.
                return k - 1;

            case "PERFORM":
                // PERFORM párrafo [THRU párrafo]; PERFORM n TIMES y los PERFORM en línea no llaman a nada.
                if (Nombre(j + 1, fin) is { } destino && !Es(j + 2, "TIMES"))
                {
                    Anotar(destino.Texto, SymbolKind.Subroutine, UsageKind.Call, destino, UsageConfidence.Exact);
                    // With THRU, both ends are recorded as calls; the paragraphs between them are
                    // not.
                    if ((Es(j + 2, "THRU") || Es(j + 2, "THROUGH")) && Nombre(j + 3, fin) is { } hasta)
                    {
                        Anotar(hasta.Texto, SymbolKind.Subroutine, UsageKind.Call, hasta, UsageConfidence.Exact);
                        return j + 3;
                    }
                    return j + 1;
                }
                break;

            case "GO":
                var g = Es(j + 1, "TO") ? j + 2 : j + 1;
                // GO TO A B C records every consecutive name as a jump target and returns the last
                // one.
                while (Nombre(g, fin) is { } parrafo)
                {
                    Anotar(parrafo.Texto, SymbolKind.Subroutine, UsageKind.Call, parrafo, UsageConfidence.Exact);
                    g++;
                }
                return g - 1;
        }

        // Other verbs consume nothing beyond themselves.
        return j;
    }

    /// <summary>Palabras que cambian lo que la sentencia hace con los datos que vienen detrás.</summary>
    private static UsageKind? Receptor(string verbo, string palabra)
        => (verbo, palabra) switch
        {
            ("MOVE", "TO") => UsageKind.Write,
            ("ADD", "TO") or ("SUBTRACT", "FROM") or ("MULTIPLY", "BY") or ("DIVIDE", "INTO") => UsageKind.ReadWrite,
            ("READ" or "RETURN" or "STRING" or "UNSTRING", "INTO") => UsageKind.Write,
            (_, "GIVING" or "REMAINDER") => UsageKind.Write,
            ("PERFORM", "VARYING" or "AFTER") => UsageKind.Write,
            ("CALL", "USING" or "REFERENCE") => UsageKind.ReadWrite,
            ("CALL", "CONTENT" or "VALUE") => UsageKind.Read,
            ("SET", "TO") or (_, "FROM" or "BY" or "UNTIL" or "DELIMITED") => UsageKind.Read,
            _ => null,
        };

    // ---------- anotaciones ----------

    private SourceSymbol? Declarar(SymbolKind clase, Pieza nombre, string? tipo, string? externo)
    {
        // Creates the symbol and a declaration usage at the name piece, linked by id, and returns
        // the symbol on every path.
        var simbolo = new SourceSymbol
        {
            Id = ++_siguienteId,
            Kind = clase,
            Name = nombre.Texto,
            Line = nombre.Linea,
            DeclaredType = tipo,
            ExternalSource = externo
        };

        _simbolos.Add(simbolo);
        Anotar(nombre.Texto, clase, UsageKind.Declaration, nombre, UsageConfidence.Exact, simbolo.Id);
        return simbolo;
    }

    private void AnotarArchivo(Pieza archivo, UsageKind uso)
    {
        // Files not declared by SELECT are still recorded, with no symbol id.
        _archivos.TryGetValue(archivo.Texto, out var simbolo);
        Anotar(archivo.Texto, SymbolKind.File, uso, archivo, UsageConfidence.Exact, simbolo?.Id);
    }

    private void Anotar(string nombre, SymbolKind clase, UsageKind uso, Pieza donde, UsageConfidence confianza,
        int? simbolo = null, UsageOrigin origen = UsageOrigin.Source)
    {
        // LineText is the whole source line of the piece; for SQL pieces that is the line of EXEC.
        _usos.Add(new SourceUsage
        {
            SymbolId = simbolo,
            Name = nombre,
            Kind = clase,
            Line = donde.Linea,
            Column = donde.Columna,
            LineText = _lineas[donde.Linea - 1],
            Usage = uso,
            Origin = origen,
            Confidence = confianza
        });
    }

    // ---------- SQL incrustado ----------

    private void AnotarSql(Pieza pieza)
    {
        // A statement the SQL parser rejects adds nothing, host variables included.
        var sentencia = EmbeddedSqlParser.Parse(pieza.Texto, pieza.Linea, pieza.LineaFin);

        if (sentencia is null)
        {
            return;
        }

        _sentencias.Add(sentencia);

        foreach (var tabla in sentencia.Tables)
        {
            // Tables are Exact and columns Likely; all take their usage kind from the SQL verb and
            // their position from EXEC.
            Anotar(tabla, SymbolKind.File, EmbeddedSqlParser.UsoDelVerbo(sentencia.Verb), pieza, UsageConfidence.Exact,
                origen: UsageOrigin.EmbeddedSql);
        }

        foreach (var campo in sentencia.Columns)
        {
            Anotar(campo, SymbolKind.ExternalField, EmbeddedSqlParser.UsoDelVerbo(sentencia.Verb), pieza,
                UsageConfidence.Likely, origen: UsageOrigin.EmbeddedSql);
        }

        // Las variables anfitrionas de COBOL llevan guiones (:WS-CLIENTE), que el SQL no admite en sus nombres.
        var texto = pieza.Texto;
        // Each host variable is recorded once per statement, names compared case-insensitively.
        var vistas = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < texto.Length - 1; i++)
        {
            // Only a colon directly followed by a letter starts a host variable.
            if (texto[i] != ':' || !char.IsLetter(texto[i + 1]))
            {
                continue;
            }

            var fin = i + 1;
            while (fin < texto.Length && (char.IsLetterOrDigit(texto[fin]) || texto[fin] is '-' or '_'))
            {
                fin++;
            }

            // Trailing hyphens are trimmed, so :WS-CLIENTE- and :WS-CLIENTE give the same name.
            var variable = texto[(i + 1)..fin].TrimEnd('-');
            if (CobolWords.EsNombre(variable) && vistas.Add(variable))
            {
                // Every host variable is recorded as read-write with Exact confidence.
                Anotar(variable, SymbolKind.Variable, UsageKind.ReadWrite, pieza, UsageConfidence.Exact,
                    origen: UsageOrigin.EmbeddedSql);
            }
            // Continues the scan after the name.
            i = fin - 1;
        }
    }
}
