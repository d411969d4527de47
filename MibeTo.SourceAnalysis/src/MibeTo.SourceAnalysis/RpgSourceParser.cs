/*
 * Scans RPG source text line by line and gathers declared symbols, name usages, copy directives
 * and embedded SQL statements into one ParseResult. Parse sorts each line in turn: blank and
 * comment lines are skipped, and slash directives switch free-format mode or record copies. Lines
 * with a specification letter go to a fixed-column reader chosen by that letter. Other lines are
 * joined into semicolon-terminated free-format statements when the language or an open /FREE block
 * allows it. Readers that consume several lines return the index of the last one, so the main loop
 * resumes after it. Every reader appends to the same instance lists and draws from one running
 * symbol id counter.
 */
using System.Text;
using MibeTo.SourceAnalysis.Sql;

namespace MibeTo.SourceAnalysis;

public sealed class RpgSourceParser
{
    /// <summary>
    /// Decides two things: the column layout used by the fixed readers (RpgIii against every other
    /// language) and whether lines without a specification letter are read as free format.
    /// </summary>
    private readonly SourceLanguage _lenguaje;
    private readonly List<SourceSymbol> _simbolos = [];
    private readonly List<SourceUsage> _usos = [];
    private readonly List<CopyDirective> _copias = [];
    private readonly List<SqlStatement> _sentencias = [];
    /// <summary>
    /// Pre-incremented before use, so the first symbol gets Id 1. Declaration usages carry the new
    /// Id as SymbolId; references found elsewhere are recorded without one.
    /// </summary>
    private int _siguienteId;
    /// <summary>
    /// Set by /FREE and cleared by /END-FREE, so unlettered lines between them are read as free
    /// format even when the language is fixed.
    /// </summary>
    private bool _enBloqueLibre;
    /// <summary>
    /// Holds "DCL-SUBF" or "DCL-PARM" while a multi-line DS, PR or PI declaration is open. When it
    /// is set, the statements that follow are read as subfield or parameter declarations. Null
    /// otherwise.
    /// </summary>
    private string? _declaracionAbierta;
    /// <summary>
    /// Only SentenciaLibre sets these two fields. Then the result reports Partial, and the message
    /// describes the first cut statement.
    /// </summary>
    private bool _parcial;
    private string? _mensaje;

    public RpgSourceParser(SourceLanguage language)
    {
        _lenguaje = language;
    }

    /// <summary>
    /// No field is reset here, and the result hands out the instance lists themselves. A second
    /// call on the same parser therefore keeps appending to the lists already returned and keeps
    /// counting Ids upward.
    /// </summary>
    public ParseResult Parse(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        var lineas = SourceText.Lines(text);
        var esFormatoLibre = _lenguaje == SourceLanguage.RpgIvFree;

        for (var i = 0; i < lineas.Count; i++)
        {
            var linea = lineas[i];
            // numero is the 1-based line number stored in symbols and usages. i stays the 0-based
            // index into lineas.
            var numero = i + 1;

            if (SourceText.IsBlankOrComment(linea))
            {
                continue;
            }

            // Directives are tested before the specification letter. Because of this, a line with
            // '/' in column 7 is handled as a directive even if column 6 holds a letter. The
            // exception is /EXEC SQL, which Directiva rejects so that it reaches the 'C' branch
            // below.
            if (Directiva(linea, numero, ref i, lineas))
            {
                continue;
            }

            var letraEspecificacion = SourceText.SpecLetter(linea);

            if (letraEspecificacion != '\0')
            {
                // Fixed-form SQL spans several lines. LeerSqlFijo returns the index of the last
                // line it consumed, and the loop's i++ moves past it.
                if (letraEspecificacion == 'C' && EsSqlFijo(linea))
                {
                    i = LeerSqlFijo(lineas, i);
                    continue;
                }

                EspecificacionFija(letraEspecificacion, linea, numero);
                continue;
            }

            // For any other language combination, an unlettered line outside a /FREE block is
            // ignored.
            if (esFormatoLibre || _enBloqueLibre || _lenguaje == SourceLanguage.RpgIvMixed ||
                _lenguaje == SourceLanguage.SqlRpgLe)
            {
                // Assigning the returned index skips every continuation line the statement used.
                i = SentenciaLibre(lineas, i);
            }
        }

        return new ParseResult
        {
            Language = _lenguaje,
            Status = _parcial ? ParseStatus.Partial : ParseStatus.Parsed,
            Message = _mensaje,
            Symbols = _simbolos,
            Usages = _usos,
            Copies = _copias,
            Statements = _sentencias
        };
    }

    /// <summary>Resuelve /FREE /END-FREE, /COPY /INCLUDE y las directivas con / en la columna 7.</summary>
    private bool Directiva(string linea, int numero, ref int indice, IReadOnlyList<string> lineas)
    {
        var contenido = linea.TrimStart();

        if (contenido.Length == 0)
        {
            return false;
        }

        var esBarra = contenido.StartsWith('/');
        // A '/' in column 7 counts even when the columns before it hold sequence numbers or a
        // letter. Lines that EsSqlFijo recognises are left for the SQL reader.
        var esComentarioFijo = !esBarra && linea.Length > 6 && linea[6] == '/' && !EsSqlFijo(linea);

        if (!esBarra && !esComentarioFijo)
        {
            return false;
        }

        // TrimStart('/') removes every leading slash. For example, "      /COPY QRPGLESRC,MBR"
        // gives cuerpo "COPY QRPGLESRC,MBR".
        var cuerpo = (esBarra ? contenido : linea[6..]).TrimStart('/').Trim();

        if (cuerpo.StartsWith("FREE", StringComparison.OrdinalIgnoreCase))
        {
            _enBloqueLibre = true;
            return true;
        }

        if (cuerpo.StartsWith("END-FREE", StringComparison.OrdinalIgnoreCase))
        {
            _enBloqueLibre = false;
            return true;
        }

        if (EmpiezaPorPalabra(cuerpo, "COPY") || EmpiezaPorPalabra(cuerpo, "INCLUDE"))
        {
            // With cuerpo "INCLUDE LIB/SRC,MBR", palabra is "INCLUDE" and destino is
            // "LIB/SRC,MBR".
            var palabra = cuerpo.Split(' ', 2)[0];
            var destino = cuerpo[palabra.Length..].Trim();
            var copia = LeerCopia(destino, numero);

            // When LeerCopia finds no member, the line is still consumed as a directive and
            // nothing is recorded.
            if (copia is not null)
            {
                _copias.Add(copia);
            }

            return true;
        }

        return true; // EJECT, TITLE, SPACE, BEGIN y END no declaran nada a partir de aquí.
    }

    /// <summary>
    /// Case-insensitive prefix test that also requires the next character not to be a letter or
    /// digit. "COPY X" and "COPY" match, "COPYX" does not.
    /// </summary>
    private static bool EmpiezaPorPalabra(string texto, string palabra)
    {
        return texto.StartsWith(palabra, StringComparison.OrdinalIgnoreCase)
               && (texto.Length == palabra.Length || !char.IsLetterOrDigit(texto[palabra.Length]));
    }

    private static CopyDirective? LeerCopia(string destino, int linea)
    {
        // Forma antigua:  COPY origen,miembro   /   COPY desde
        // Forma nueva:    /COPY PROYECTO/MIEMBRO,miembro
        var sinOpciones = destino.Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();

        if (sinOpciones is null || sinOpciones.Length == 0)
        {
            return null;
        }

        // Quotes around the target are removed, so 'SRC,MBR' reads like SRC,MBR.
        sinOpciones = sinOpciones.Trim('\'', '"');
        string? origen = null;
        string? miembro = null;
        string miembroCopia;

        // Worked example: "LIB/FILE,MBR" has its comma at 8, which gives izquierda "LIB/FILE" and
        // member "MBR". The slash then splits izquierda into origin "LIB" and file "FILE".
        var coma = sinOpciones.IndexOf(',', StringComparison.Ordinal);

        // Because the test is coma > 0, a comma in the first position falls through to the else
        // branch, and the whole token becomes the member.
        if (coma > 0)
        {
            var izquierda = sinOpciones[..coma];
            miembroCopia = sinOpciones[(coma + 1)..];
            var barra = izquierda.IndexOf('/', StringComparison.Ordinal);

            if (barra > 0)
            {
                origen = izquierda[..barra];
                miembro = izquierda[(barra + 1)..];
            }
            else
            {
                // Without a slash, "SRC,MBR" gives file "SRC", member "MBR" and a null origin.
                miembro = izquierda;
            }
        }
        else
        {
            // A bare "MBR" leaves origin and file null.
            miembroCopia = sinOpciones;
        }

        // Origin and file go through Normalizar (trimmed, upper-cased, empty becomes null). The
        // member is trimmed and upper-cased, and an empty member produces no directive.
        return miembroCopia.Length == 0
            ? null
            : new CopyDirective(linea, Normalizar(origen), Normalizar(miembro), miembroCopia.Trim().ToUpperInvariant());
    }

    /// <summary>
    /// Letters other than these six are ignored without recording anything.
    /// </summary>
    private void EspecificacionFija(char letra, string linea, int numero)
    {
        switch (letra)
        {
            case 'F': EspecificacionF(linea, numero); break;
            case 'D': EspecificacionD(linea, numero); break;
            case 'C': EspecificacionC(linea, numero); break;
            case 'P': EspecificacionP(linea, numero); break;
            case 'I': EspecificacionI(linea, numero); break;
            case 'O': EspecificacionO(linea, numero); break;
        }
    }

    private void EspecificacionF(string linea, int numero)
    {
        // RpgIii keeps the file name in columns 7–14; other layouts use columns 7–16.
        var nombre = _lenguaje == SourceLanguage.RpgIii
            ? SourceText.Columns(linea, 7, 14)
            : SourceText.Columns(linea, 7, 16);

        if (nombre.Length == 0)
        {
            return;
        }

        // RpgIii lines have no keyword area. Otherwise keywords run from column 44 to the end, and
        // Math.Max keeps the end column from falling below 44 on a short line.
        var palabras = _lenguaje == SourceLanguage.RpgIii
            ? string.Empty
            : SourceText.Columns(linea, 44, Math.Max(44, linea.Length));

        // The single usage column: 15 in RpgIii, 17 otherwise. It is stored as DeclaredType.
        var usage = _lenguaje == SourceLanguage.RpgIii
            ? SourceText.Columns(linea, 15, 15)
            : SourceText.Columns(linea, 17, 17);

        // When the keywords name no external file, ExternalSource falls back to the file's own
        // name.
        var simbolo = new SourceSymbol
        {
            Id = ++_siguienteId,
            Kind = SymbolKind.File,
            Name = nombre,
            Line = numero,
            DeclaredType = usage,
            Prefix = Palabras.Prefijo(palabras),
            ExternalSource = Palabras.ArchivoExterno(palabras) ?? nombre,
            Aliases = Palabras.Renombres(palabras)
        };

        _simbolos.Add(simbolo);
        _usos.Add(new SourceUsage
        {
            SymbolId = simbolo.Id,
            Name = nombre,
            Kind = SymbolKind.File,
            Line = numero,
            Column = 7,
            LineText = linea,
            Usage = UsageKind.Declaration,
            Confidence = UsageConfidence.Exact
        });
    }

    private void EspecificacionD(string linea, int numero)
    {
        var nombre = SourceText.Columns(linea, 7, 21);
        // The definition type in columns 24–25 is upper-cased so the switch below matches any
        // case.
        var clase = SourceText.Columns(linea, 24, 25).ToUpperInvariant();
        var palabras = SourceText.Columns(linea, 44, Math.Max(44, linea.Length));

        if (nombre.Length == 0)
        {
            return;
        }

        // Anything not listed, including blank columns 24–25, becomes Subfield. This is what the
        // unlabelled D lines under a DS yield.
        var kind = clase switch
        {
            "DS" => SymbolKind.DataStructure,
            "S" => SymbolKind.Variable,
            "C" => SymbolKind.Constant,
            "PR" => SymbolKind.Prototype,
            "PI" => SymbolKind.Procedure,
            _ => SymbolKind.Subfield
        };

        // DeclaredType is the single column 40. Qualified is a plain substring test on the keyword
        // text.
        var simbolo = new SourceSymbol
        {
            Id = ++_siguienteId,
            Kind = kind,
            Name = nombre,
            Line = numero,
            DeclaredType = SourceText.Columns(linea, 40, 40),
            Prefix = Palabras.Prefijo(palabras),
            ExternalSource = Palabras.DefinicionExterna(palabras),
            Qualified = palabras.Contains("QUALIFIED", StringComparison.OrdinalIgnoreCase),
            Aliases = Palabras.Renombres(palabras)
        };

        _simbolos.Add(simbolo);
        _usos.Add(new SourceUsage
        {
            SymbolId = simbolo.Id,
            Name = nombre,
            Kind = kind,
            Line = numero,
            Column = 7,
            LineText = linea,
            Usage = UsageKind.Declaration,
            Confidence = UsageConfidence.Exact
        });

        // Prototipos y procedimientos externos remiten su fuente en las
        // palabras reservadas (EXTPROC, EXTPGM...): esa fuente es un uso.
        foreach (var referido in Palabras.Referidos(palabras))
        {
            // Names pulled from the keywords are recorded as reads with no SymbolId and an Unknown
            // kind. Resolving them against declarations is left to whoever reads the usages.
            _usos.Add(new SourceUsage
            {
                Name = referido,
                Kind = SymbolKind.Unknown,
                Line = numero,
                Column = 44,
                LineText = linea,
                Usage = UsageKind.Read,
                Confidence = UsageConfidence.Exact
            });
        }
    }

    private void EspecificacionP(string linea, int numero)
    {
        var nombre = SourceText.Columns(linea, 7, 21);
        var recorte = SourceText.Columns(linea, 24, 25);

        // Lines with 'E' in columns 24–25 mark the end of a procedure, so only the opening 'B'
        // line declares it.
        if (nombre.Length == 0 || recorte.Equals("E", StringComparison.OrdinalIgnoreCase))
        {
            return; // línea sin nombre o última ('E') de un procedimiento
        }

        // For procedures, DeclaredType holds the raw keyword text from column 44 onward rather
        // than a type code.
        var simbolo = new SourceSymbol
        {
            Id = ++_siguienteId,
            Kind = SymbolKind.Procedure,
            Name = nombre,
            Line = numero,
            DeclaredType = SourceText.Columns(linea, 44, Math.Max(44, linea.Length))
        };

        _simbolos.Add(simbolo);
        _usos.Add(new SourceUsage
        {
            SymbolId = simbolo.Id,
            Name = nombre,
            Kind = SymbolKind.Procedure,
            Line = numero,
            Column = 7,
            LineText = linea,
            Usage = UsageKind.Declaration,
            Confidence = UsageConfidence.Exact
        });
    }

    private void EspecificacionI(string linea, int numero)
    {
        // External field names sit in columns 53–58 for RpgIii and 49–62 otherwise.
        var nombre = _lenguaje == SourceLanguage.RpgIii
            ? SourceText.Columns(linea, 53, 58)
            : SourceText.Columns(linea, 49, 62);

        // Blank or non-identifier text in the name columns (for example an indicator area) adds
        // nothing.
        if (nombre.Length == 0 || !SourceText.IsIdentifier(nombre))
        {
            return;
        }

        var simbolo = new SourceSymbol
        {
            Id = ++_siguienteId,
            Kind = SymbolKind.ExternalField,
            Name = nombre,
            Line = numero
        };

        _simbolos.Add(simbolo);
        // The usage records column 53 for both layouts.
        _usos.Add(new SourceUsage
        {
            SymbolId = simbolo.Id,
            Name = nombre,
            Kind = SymbolKind.ExternalField,
            Line = numero,
            Column = 53,
            LineText = linea,
            Usage = UsageKind.Declaration,
            Confidence = UsageConfidence.Exact
        });
    }

    private void EspecificacionO(string linea, int numero)
    {
        // Output specs add only a Likely read usage and never a symbol, since the name refers to a
        // field declared elsewhere.
        var nombre = _lenguaje == SourceLanguage.RpgIii
            ? SourceText.Columns(linea, 32, 37)
            : SourceText.Columns(linea, 30, 43);

        // En salida el nombre puede llevar edición (DEL 'INFORME ...');
        // entonces no es un campo y no debe tratarse como tal.
        if (nombre.Length == 0 || !SourceText.IsIdentifier(nombre))
        {
            return;
        }

        _usos.Add(new SourceUsage
        {
            Name = nombre,
            Kind = SymbolKind.Unknown,
            Line = numero,
            Column = 30,
            LineText = linea,
            Usage = UsageKind.Read,
            Confidence = UsageConfidence.Likely
        });
    }

    private void EspecificacionC(string linea, int numero)
    {
        var esRpgIii = _lenguaje == SourceLanguage.RpgIii;
        // Each pair is the first and last column of a calculation field. The RpgIii layout is used
        // when the language is RpgIii; every other language uses the RPG IV layout.
        var (desdeFactor1, hastaFactor1) = esRpgIii ? (18, 27) : (12, 25);
        var (desdeOpcode, hastaOpcode) = esRpgIii ? (28, 32) : (26, 35);
        var (desdeFactor2, hastaFactor2) = esRpgIii ? (33, 42) : (36, 49);
        var (desdeResultado, hastaResultado) = esRpgIii ? (43, 48) : (50, 63);

        var opcode = SourceText.Columns(linea, desdeOpcode, hastaOpcode).ToUpperInvariant();

        if (opcode.Length == 0)
        {
            return;
        }

        // CHAIN(N), EVAL(H)...: la extensión entre paréntesis pegada al código
        // no forma parte del opcode.
        var parentesis = opcode.IndexOf('(', StringComparison.Ordinal);

        // Example: "CHAIN(N)" has its parenthesis at 5, so the opcode becomes "CHAIN". A
        // parenthesis at position 0 is left alone.
        if (parentesis > 0)
        {
            opcode = opcode[..parentesis];
        }

        var factor1 = SourceText.Columns(linea, desdeFactor1, hastaFactor1);
        var resultado = SourceText.Columns(linea, desdeResultado, hastaResultado);

        // These opcodes declare the name in factor 1 instead of using it, and no other field of
        // the line is read.
        if (opcode is "BEGSR" or "TAG" or "KLIST" or "PLIST")
        {
            DeclararEnFactor1(opcode, factor1, numero, linea, desdeFactor1);
            return;
        }

        // Los opcodes de factor 2 extendido llevan una expresión hasta el final de la línea.
        if (Opcodes.FactorExtendido.Contains(opcode))
        {
            // Extended factor 2 runs from the factor-2 start to the end of the line. Math.Max
            // keeps the range valid on short lines.
            var trozo = SourceText.Columns(linea, desdeFactor2, Math.Max(desdeFactor2, linea.Length));
            // The opcode is passed explicitly, so IF or DOW compare while EVAL assigns. See
            // Expresion.
            Expresion(trozo, numero, linea, desdeFactor2, opcode);

            if (opcode == "CALLP")
            {
                MarcarLlamada(trozo, numero, linea);
            }
            return;
        }

        var factor2 = SourceText.Columns(linea, desdeFactor2, hastaFactor2);
        // Example: CALL with factor 2 'PGMA' yields PGMA, which can then pass the identifier check
        // in Anotar.
        factor2 = opcode is "CALL" or "CALLB" ? factor2.Trim('\'') : factor2; // CALL 'PGM': el literal nombra el programa
        // Factor 1 is always a read. How factor 2 and the result field are used, and what kind
        // each is, comes from Opcodes by opcode.
        Anotar(factor1, numero, linea, desdeFactor1, UsageKind.Read, Opcodes.ClaseDeFactor1(opcode));
        Anotar(factor2, numero, linea, desdeFactor2, Opcodes.UsoDeFactor2(opcode), Opcodes.ClaseDeFactor2(opcode));
        Anotar(resultado, numero, linea, desdeResultado, Opcodes.UsoDeResultado(opcode),
            Opcodes.ClaseDeResultado(opcode));
    }

    private void DeclararEnFactor1(string opcode, string nombre, int numero, string linea, int columna)
    {
        if (nombre.Length == 0 || !SourceText.IsIdentifier(nombre))
        {
            return;
        }

        // Every opcode other than BEGSR and TAG lands here, so PLIST yields KeyList just as KLIST
        // does.
        var kind = opcode switch
        {
            "BEGSR" => SymbolKind.Subroutine,
            "TAG" => SymbolKind.Label,
            _ => SymbolKind.KeyList
        };

        var simbolo = new SourceSymbol { Id = ++_siguienteId, Kind = kind, Name = nombre, Line = numero };
        _simbolos.Add(simbolo);
        _usos.Add(new SourceUsage
        {
            SymbolId = simbolo.Id,
            Name = nombre,
            Kind = kind,
            Line = numero,
            Column = columna,
            LineText = linea,
            Usage = UsageKind.Declaration,
            Confidence = UsageConfidence.Exact
        });
    }

    // ---------- formato libre ----------

    private int SentenciaLibre(IReadOnlyList<string> lineas, int inicio)
    {
        // Joins physical lines, starting at inicio, into one logical statement. It stops at the
        // first line that contains a semicolon.
        var sentencia = new StringBuilder();
        var ultima = inicio;

        for (var j = inicio; j < lineas.Count; j++)
        {
            // Trailing comments are stripped before the semicolon test, so a semicolon inside a
            // comment does not end the statement. Pieces are joined with a single space.
            var trozo = SourceText.StripTrailingComment(lineas[j]);
            sentencia.Append(trozo.Trim()).Append(' ');
            ultima = j;

            if (trozo.Contains(';', StringComparison.Ordinal))
            {
                break;
            }

            // The cut happens once j is more than 60 past the start. It marks the result Partial
            // instead of swallowing the rest of the source.
            if (j - inicio > 60)
            {
                _parcial = true;
                // ??= keeps only the first such message.
                _mensaje ??= $"Una sentencia sin terminador en la línea {inicio + 1} se cortó a las 60 líneas.";
                break;
            }
        }

        // Example: the pieces "X = Y", "+ 1;" become "X = Y + 1 ; " and end up as "X = Y + 1".
        var texto = sentencia.ToString().Trim().TrimEnd(';').Trim();

        if (texto.Length > 0)
        {
            // The statement is reported at its first line, and the first physical line is kept as
            // LineText. ultima + 1 is only used as the SQL end line.
            Sentencia(texto, inicio + 1, lineas[inicio], ultima + 1);
        }

        return ultima;
    }

    private void Sentencia(string sentencia, int numero, string lineaOriginal, int ultimaLinea)
    {
        // PrimeraPalabra stops at '(' or ';', so "EXEC SQL ..." dispatches on "EXEC" and "CHAIN(E)
        // ..." on "CHAIN".
        var palabra = PrimeraPalabra(sentencia).ToUpperInvariant();

        switch (palabra)
        {
            case "EXEC":
                LeerSqlLibre(sentencia, numero, ultimaLinea);
                return;

            case "DCL-F":
                DeclararArchivoLibre(sentencia, numero, lineaOriginal);
                return;

            case "DCL-S" or "DCL-C" or "DCL-DS" or "DCL-PR" or "DCL-PI" or "DCL-SUBF" or "DCL-PARM":
                DeclararLibre(palabra, sentencia, numero, lineaOriginal);
                // A DS, PR or PI opens a block unless the statement itself contains "END-", as in
                // the one-liner "DCL-PR P END-PR". A DS defined through LIKEDS or LIKEREC does not
                // open one either. Its unlabelled statements that follow are then subfields or
                // parameters.
                if ((palabra is "DCL-PR" or "DCL-PI"
                     || (palabra == "DCL-DS"
                         && !sentencia.Contains("LIKEDS", StringComparison.OrdinalIgnoreCase)
                         && !sentencia.Contains("LIKEREC", StringComparison.OrdinalIgnoreCase)))
                    && !sentencia.Contains("END-", StringComparison.OrdinalIgnoreCase))
                {
                    _declaracionAbierta = palabra == "DCL-DS" ? "DCL-SUBF" : "DCL-PARM";
                }
                return;

            case "DCL-PROC":
                DeclararSimple(SymbolKind.Procedure, sentencia, numero, lineaOriginal);
                return;

            case "BEGSR":
                DeclararSimple(SymbolKind.Subroutine, sentencia, numero, lineaOriginal);
                return;

            case "ENDSR" or "END-DS" or "END-PR" or "END-PI" or "END-PROC" or "CTL-OPT":
                // Any of these closes the open block. CTL-OPT also clears it.
                _declaracionAbierta = null;
                return;

            default:
                // This check comes first. While a block is open, every default-case statement is
                // taken as a declaration, even one whose first word is a file opcode.
                if (_declaracionAbierta is not null)
                {
                    // Example: inside a DS, "CUSTNO CHAR(10)" is read as "DCL-SUBF CUSTNO
                    // CHAR(10)". The result is a Subfield named CUSTNO with DeclaredType "CHAR".
                    DeclararLibre(_declaracionAbierta, _declaracionAbierta + " " + sentencia, numero, lineaOriginal);
                }
                else if (Opcodes.ConArchivo.Contains(palabra))
                {
                    OperacionDeArchivo(palabra, sentencia, numero, lineaOriginal);
                }
                else if (palabra == "EXSR")
                {
                    // Resto drops "EXSR", so the first remaining word is the subroutine name.
                    MarcarLlamada(Resto(sentencia), numero, lineaOriginal, SymbolKind.Subroutine);
                }
                else if (palabra == "CALLP")
                {
                    // The CALLP arguments are scanned as an expression, and the procedure name is
                    // recorded as a call.
                    var tras = Resto(sentencia);
                    Expresion(tras, numero, lineaOriginal, 1);
                    MarcarLlamada(tras, numero, lineaOriginal);
                }
                else
                {
                    Expresion(sentencia, numero, lineaOriginal, 1);
                }

                return;
        }
    }

    private void DeclararArchivoLibre(string sentencia, int numero, string lineaOriginal)
    {
        // Example: "DCL-F CUSTFILE USAGE(*INPUT) KEYED" gives tras "CUSTFILE USAGE(*INPUT) KEYED"
        // and name CUSTFILE.
        var tras = Resto(sentencia);
        var nombre = PrimeraPalabra(tras);

        if (nombre.Length == 0)
        {
            return;
        }

        // DeclaredType is only the literal marker "USAGE" when that keyword appears, and null
        // otherwise. ExternalSource falls back to the file name.
        var simbolo = new SourceSymbol
        {
            Id = ++_siguienteId,
            Kind = SymbolKind.File,
            Name = nombre,
            Line = numero,
            DeclaredType = tras.Contains("USAGE", StringComparison.OrdinalIgnoreCase) ? "USAGE" : null,
            Prefix = Palabras.Prefijo(tras),
            ExternalSource = Palabras.ArchivoExterno(tras) ?? nombre,
            Aliases = Palabras.Renombres(tras)
        };

        _simbolos.Add(simbolo);
        _usos.Add(new SourceUsage
        {
            SymbolId = simbolo.Id,
            Name = nombre,
            Kind = SymbolKind.File,
            Line = numero,
            Column = 1,
            LineText = lineaOriginal,
            Usage = UsageKind.Declaration,
            Confidence = UsageConfidence.Exact
        });
    }

    /// <summary>
    /// palabra picks the kind. For an open block it is the synthetic "DCL-SUBF" or "DCL-PARM" that
    /// Sentencia prepended.
    /// </summary>
    private void DeclararLibre(string palabra, string sentencia, int numero, string lineaOriginal)
    {
        var tras = Resto(sentencia);
        var nombre = PrimeraPalabra(tras);

        if (nombre.Length == 0)
        {
            return;
        }

        // The fallback arm covers DCL-SUBF.
        var kind = palabra switch
        {
            "DCL-S" => SymbolKind.Variable,
            "DCL-C" => SymbolKind.Constant,
            "DCL-DS" => SymbolKind.DataStructure,
            "DCL-PR" => SymbolKind.Prototype,
            "DCL-PI" => SymbolKind.Procedure,
            "DCL-PARM" => SymbolKind.Parameter,
            _ => SymbolKind.Subfield
        };

        // SegundaPalabra takes the word after the name and stops at '('. For "AMT PACKED(9:2)"
        // that gives "PACKED".
        var simbolo = new SourceSymbol
        {
            Id = ++_siguienteId,
            Kind = kind,
            Name = nombre,
            Line = numero,
            DeclaredType = SegundaPalabra(tras),
            Prefix = Palabras.Prefijo(tras),
            ExternalSource = Palabras.DefinicionExterna(tras),
            Qualified = tras.Contains("QUALIFIED", StringComparison.OrdinalIgnoreCase),
            Aliases = Palabras.Renombres(tras)
        };

        _simbolos.Add(simbolo);
        _usos.Add(new SourceUsage
        {
            SymbolId = simbolo.Id,
            Name = nombre,
            Kind = kind,
            Line = numero,
            Column = 1,
            LineText = lineaOriginal,
            Usage = UsageKind.Declaration,
            Confidence = UsageConfidence.Exact
        });

        // Names pulled from the keywords become reads with no SymbolId and no kind set here.
        foreach (var referido in Palabras.Referidos(tras))
        {
            _usos.Add(new SourceUsage
            {
                Name = referido,
                Line = numero,
                Column = 1,
                LineText = lineaOriginal,
                Usage = UsageKind.Read,
                Confidence = UsageConfidence.Exact
            });
        }
    }

    private void DeclararSimple(SymbolKind clase, string sentencia, int numero, string lineaOriginal)
    {
        // A bare "BEGSR" or "DCL-PROC" leaves Resto empty, so nothing is declared.
        var nombre = PrimeraPalabra(Resto(sentencia));

        if (nombre.Length == 0)
        {
            return;
        }

        var simbolo = new SourceSymbol { Id = ++_siguienteId, Kind = clase, Name = nombre, Line = numero };
        _simbolos.Add(simbolo);
        _usos.Add(new SourceUsage
        {
            SymbolId = simbolo.Id,
            Name = nombre,
            Kind = clase,
            Line = numero,
            Column = 1,
            LineText = lineaOriginal,
            Usage = UsageKind.Declaration,
            Confidence = UsageConfidence.Exact
        });
    }

    /// <summary>
    /// En las operaciones de archivo del formato libre, el archivo es el primer
    /// operando tras el opcode, o el segundo cuando el opcode lleva antes una clave.
    /// </summary>
    private void OperacionDeArchivo(string opcode, string sentencia, int numero, string lineaOriginal)
    {
        // Operands are split on blanks. For "CHAIN (K1 : K2) CUSTFILE" the tokens are "(K1", ":",
        // "K2)" and "CUSTFILE".
        var tokens = Resto(sentencia).Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .ToList();

        if (tokens.Count == 0)
        {
            return;
        }

        // CHAIN/SETLL/SETGT/READE/READPE llevan primero la clave o el RRN y luego el archivo.
        var posicion = opcode is "CHAIN" or "SETLL" or "SETGT" or "READE" or "READPE" ? 1 : 0;

        // Una lista de claves entre paréntesis ocupa varios tokens: el archivo va tras el que la cierra.
        var abiertos = 0;
        // abiertos accumulates the open-minus-close parenthesis balance of each token passed. On
        // the tokens above it goes 1, 1, 0, so posicion moves from 1 to 3 and lands on CUSTFILE.
        // Non-keyed opcodes start at 0 and skip the loop.
        while (posicion > 0 && posicion < tokens.Count
               && (abiertos += tokens[posicion - 1].Count(c => c == '(') - tokens[posicion - 1].Count(c => c == ')')) > 0)
        {
            posicion++;
        }

        for (var i = 0; i < tokens.Count; i++)
        {
            // Bracket, colon, semicolon and comma characters are trimmed. Tokens that are then not
            // identifiers are skipped, but they still keep their index.
            var limpio = tokens[i].Trim('(', ')', ':', ';', ',');

            if (!SourceText.IsIdentifier(limpio))
            {
                continue;
            }

            // Only the token at posicion is the file. Every other identifier is recorded as a
            // Likely read, such as a key field. If posicion is past the last token, no file usage
            // is recorded.
            var esElArchivo = i == posicion;

            _usos.Add(new SourceUsage
            {
                Name = limpio,
                Kind = esElArchivo ? SymbolKind.File : SymbolKind.Unknown,
                Line = numero,
                Column = 1,
                LineText = lineaOriginal,
                Usage = esElArchivo ? Opcodes.UsoDeArchivo(opcode) : UsageKind.Read,
                Confidence = esElArchivo ? UsageConfidence.Exact : UsageConfidence.Likely
            });
        }
    }

    /// <summary>
    /// columnaBase is the column the expression text starts at. Usage columns are computed relative
    /// to it.
    /// </summary>
    private void Expresion(string expresion, int numero, string lineaOriginal, int columnaBase, string? opcode = null)
    {
        if (expresion.Length == 0)
        {
            return;
        }

        // Una asignación escribe lo que hay a su izquierda y lee el resto. En IF, DOW, WHEN... el = compara.
        opcode ??= PrimeraPalabra(expresion).ToUpperInvariant();
        // Conditions and RETURN never assign. For any other opcode the first top-level '=' is
        // searched.
        var asignacion = opcode is "IF" or "ELSEIF" or "DOW" or "DOU" or "WHEN" or "RETURN" ? -1 : PosicionDeAsignacion(expresion);

        // Example: "TOTAL = A + B" has its '=' at 6. "TOTAL " is recorded as written, and " A + B"
        // as read. A result of 0 or -1 means everything is read.
        if (asignacion > 0)
        {
            Nombres(expresion[..asignacion], numero, lineaOriginal, columnaBase, UsageKind.Write);
            Nombres(expresion[(asignacion + 1)..], numero, lineaOriginal, columnaBase + asignacion, UsageKind.Read);
            return;
        }

        Nombres(expresion, numero, lineaOriginal, columnaBase, UsageKind.Read);
    }

    /// <summary>
    /// Returns the index of the first '=' that is outside quotes and at parenthesis depth 0, or -1.
    /// If that first '=' belongs to a comparison, the answer is -1 and no later '=' is looked at.
    /// </summary>
    private static int PosicionDeAsignacion(string expresion)
    {
        var profundidad = 0;
        var enCadena = false;

        for (var i = 0; i < expresion.Length; i++)
        {
            var c = expresion[i];

            if (c == '\'')
            {
                // Each apostrophe toggles the in-string state, so a doubled apostrophe inside a
                // literal toggles it off and on again.
                enCadena = !enCadena;
                continue;
            }

            if (enCadena)
            {
                continue;
            }

            if (c == '(')
            {
                profundidad++;
                continue;
            }

            if (c == ')')
            {
                profundidad--;
                continue;
            }

            // El primer = fuera de paréntesis separa destino y origen.
            // Los comparadores (<=, >=, ==, !=) no cuentan como asignación.
            if (c == '=' && profundidad == 0)
            {
                // For "A <= B" the '=' follows '<', and for "A == B" the next character is '='.
                // Both return -1.
                var antes = i > 0 && expresion[i - 1] is '!' or '<' or '>' or '=';
                var despues = i + 1 < expresion.Length && expresion[i + 1] == '=';

                return antes || despues ? -1 : i;
            }
        }

        return -1;
    }

    /// <summary>Recorre una expresión y registra, uno por uno, los nombres de campo.</summary>
    private void Nombres(string trozo, int numero, string lineaOriginal, int columnaBase, UsageKind uso)
    {
        foreach (var (nombre, posicion) in Tokens(trozo))
        {
            // Names listed in Opcodes.Reservadas are skipped, so keywords such as the opcode
            // itself are not recorded as fields.
            if (Opcodes.Reservadas.Contains(nombre.ToUpperInvariant()))
            {
                continue;
            }

            // Usages from expressions carry no kind and no SymbolId and are only Likely.
            _usos.Add(new SourceUsage
            {
                Name = nombre,
                Line = numero,
                Column = columnaBase + posicion,
                LineText = lineaOriginal,
                Usage = uso,
                Confidence = UsageConfidence.Likely
            });
        }
    }

    /// <summary>
    /// Yields each name-like token with its 1-based position in texto.
    /// </summary>
    private static IEnumerable<(string Texto, int Posicion)> Tokens(string texto)
    {
        var i = 0;

        while (i < texto.Length)
        {
            var c = texto[i];

            // Las cadenas de texto no contienen nombres de campo.
            if (c == '\'')
            {
                // An unterminated literal is skipped to the end of the text.
                i++;
                while (i < texto.Length && texto[i] != '\'')
                {
                    i++;
                }
                i++;
                continue;
            }

            // Las funciones integradas (%SUBST, %TRIM...) no son campos.
            if (c == '%')
            {
                // The built-in's name after '%' is skipped. Its arguments are scanned normally,
                // because the loop continues at '('.
                i++;
                while (i < texto.Length && char.IsLetterOrDigit(texto[i]))
                {
                    i++;
                }
                continue;
            }

            // Los literales *ON, *BLANKS, *ALL no son campos.
            if (c == '*' && i + 1 < texto.Length && char.IsLetter(texto[i + 1])
                && (i == 0 || !(char.IsLetterOrDigit(texto[i - 1]) || texto[i - 1] is '#' or '$' or '@' or '_' or ')')))
            {
                // The star reaches this branch only when it does not follow an identifier
                // character or ')'. In A*B it is multiplication, so B is still read as a name. A
                // literal covers letters, digits and dashes, as in *ALL-X.
                i++;
                while (i < texto.Length && (char.IsLetterOrDigit(texto[i]) || texto[i] == '-'))
                {
                    i++;
                }
                continue;
            }

            // Characters that cannot start a name, including digits, are skipped one at a time.
            if (!char.IsLetter(c) && c != '#' && c != '$' && c != '@' && c != '_')
            {
                i++;
                continue;
            }

            var inicio = i;

            // Dots are part of a name so that qualified forms like DS.FIELD stay one token.
            while (i < texto.Length && (char.IsLetterOrDigit(texto[i]) || texto[i] == '#' || texto[i] == '$' ||
                                        texto[i] == '@' || texto[i] == '_' || texto[i] == '.'))
            {
                i++;
            }

            // A trailing dot is dropped, so "FIELD." yields "FIELD".
            var candidato = texto[inicio..i].TrimEnd('.');

            if (candidato.Length > 0)
            {
                yield return (candidato, inicio + 1);
            }
        }
    }

    private void Anotar(string nombre, int numero, string lineaOriginal, int columna, UsageKind uso, SymbolKind clase)
    {
        // Empty fields and non-identifiers (literals, numbers) add nothing.
        if (nombre.Length == 0 || !SourceText.IsIdentifier(nombre))
        {
            return;
        }

        // Muchos opcodes ponen en los campos de hecho palabras que no son campos
        // (EQ, LT, GT de la comparación...): se descartan antes de guardarlas.
        if (Opcodes.Reservadas.Contains(nombre.ToUpperInvariant()))
        {
            return;
        }

        // File usages from fixed calculations count as Exact. Everything else is Likely.
        _usos.Add(new SourceUsage
        {
            Name = nombre,
            Kind = clase,
            Line = numero,
            Column = columna,
            LineText = lineaOriginal,
            Usage = uso,
            Confidence = clase == SymbolKind.File ? UsageConfidence.Exact : UsageConfidence.Likely
        });
    }

    private void MarcarLlamada(string texto, int numero, string lineaOriginal, SymbolKind clase = SymbolKind.Procedure)
    {
        // Example: "MYPROC(X:Y)" yields "MYPROC". Names that fail the identifier check are not
        // recorded.
        var nombre = PrimeraPalabra(texto).Split('(')[0].Trim();

        if (nombre.Length == 0 || !SourceText.IsIdentifier(nombre))
        {
            return;
        }

        _usos.Add(new SourceUsage
        {
            Name = nombre,
            Kind = clase,
            Line = numero,
            Column = 1,
            LineText = lineaOriginal,
            Usage = UsageKind.Call,
            Confidence = UsageConfidence.Exact
        });
    }

    // ---------- SQL incrustado ----------

    private static bool EsSqlFijo(string linea)
    {
        // Fixed SQL has '/' in column 7 followed, after optional blanks, by EXEC.
        return linea.Length > 7 && linea[6] == '/' && linea[7..].TrimStart().StartsWith("EXEC", StringComparison.OrdinalIgnoreCase);
    }

    private int LeerSqlFijo(IReadOnlyList<string> lineas, int inicio)
    {
        var texto = new StringBuilder();
        var ultima = inicio;

        // La parte útil está a partir de la columna 8 de cada línea de la sentencia.
        texto.Append(Resto(Resto(lineas[inicio][7..]))).Append(' ');

        // The first line's text after column 7 loses its first two words, so "/EXEC SQL SELECT A"
        // contributes "SELECT A". Later lines add text only when column 7 holds '+' or '-'; other
        // lines are passed over.
        for (var i = inicio + 1; i < lineas.Count; i++)
        {
            var linea = lineas[i];
            ultima = i;

            // An END-EXEC line ends the statement and is consumed as its last line.
            if (linea.Length > 7 && linea[6] == '/' && linea[7..].TrimStart()
                    .StartsWith("END-EXEC", StringComparison.OrdinalIgnoreCase))
            {
                break;
            }

            if (linea.Length > 7 && linea[6] is '+' or '-')
            {
                texto.Append(linea[7..].Trim()).Append(' ');
            }
            else if (SourceText.SpecLetter(linea) == 'C' && !EsSqlFijo(linea))
            {
                // This leaves the calculation line for the main loop to read.
                ultima = i - 1; // sin END-EXEC: la sentencia acaba donde empieza otro cálculo
                break;
            }
        }

        // When no END-EXEC is found before the end of the source, the statement runs to the last
        // line.
        AnotarSql(texto.ToString(), inicio + 1, ultima + 1, lineas[inicio]);
        return ultima;
    }

    /// <summary>En formato libre la sentencia llega ya delimitada por EXEC ... ;</summary>
    private void LeerSqlLibre(string sentencia, int inicio, int fin)
    {
        // Example: "EXEC SQL SELECT A INTO :X FROM T" becomes "SQL SELECT ..." and then "SELECT A
        // INTO :X FROM T". The second step happens only when the next word is SQL.
        var texto = Resto(sentencia);

        if (PrimeraPalabra(texto).Equals("SQL", StringComparison.OrdinalIgnoreCase))
        {
            texto = Resto(texto);
        }

        // In free format the LineText passed on is the joined statement, not the first physical
        // line.
        AnotarSql(texto, inicio, fin, sentencia);
    }

    private void AnotarSql(string texto, int inicio, int fin, string lineaOriginal)
    {
        // When EmbeddedSqlParser returns null, nothing is recorded for the statement.
        var sentencia = EmbeddedSqlParser.Parse(texto, inicio, fin);

        if (sentencia is null)
        {
            return;
        }

        _sentencias.Add(sentencia);

        // Tables are Exact file usages whose read or write kind follows the SQL verb. All SQL
        // usages are placed at the statement's first line, column 1.
        foreach (var tabla in sentencia.Tables)
        {
            _usos.Add(new SourceUsage
            {
                Name = tabla,
                Kind = SymbolKind.File,
                Line = inicio,
                Column = 1,
                LineText = lineaOriginal,
                Usage = EmbeddedSqlParser.UsoDelVerbo(sentencia.Verb),
                Origin = UsageOrigin.EmbeddedSql,
                Confidence = UsageConfidence.Exact
            });
        }

        // Columns follow the same verb-based usage but are only Likely.
        foreach (var campo in sentencia.Columns)
        {
            _usos.Add(new SourceUsage
            {
                Name = campo,
                Kind = SymbolKind.ExternalField,
                Line = inicio,
                Column = 1,
                LineText = lineaOriginal,
                Usage = EmbeddedSqlParser.UsoDelVerbo(sentencia.Verb),
                Origin = UsageOrigin.EmbeddedSql,
                Confidence = UsageConfidence.Likely
            });
        }

        // Host variables are recorded as ReadWrite, whatever side of the statement they appear on.
        foreach (var variable in EmbeddedSqlParser.VariablesAnfitrionas(texto))
        {
            _usos.Add(new SourceUsage
            {
                Name = variable,
                Kind = SymbolKind.Variable,
                Line = inicio,
                Column = 1,
                LineText = lineaOriginal,
                Usage = UsageKind.ReadWrite,
                Origin = UsageOrigin.EmbeddedSql,
                Confidence = UsageConfidence.Exact
            });
        }
    }

    // ---------- utilidades ----------

    private static string PrimeraPalabra(string texto)
    {
        var limpio = texto.TrimStart();
        // The word ends at a blank, '(', ';' or ':'. "CHAIN(E) KEY" gives "CHAIN", and text
        // without a separator is returned whole.
        var fin = limpio.IndexOfAny([' ', '\t', '(', ';', ':']);
        return fin < 0 ? limpio : limpio[..fin];
    }

    private static string SegundaPalabra(string texto) => PrimeraPalabra(Resto(texto));

    private static string Resto(string texto)
    {
        var limpio = texto.TrimStart();
        var espacio = limpio.IndexOfAny([' ', '\t']);
        // Drops the first blank-delimited word. "CHAIN(E) KEY FILE" gives "KEY FILE", and a single
        // word gives the empty string.
        return espacio < 0 ? string.Empty : limpio[(espacio + 1)..].TrimStart();
    }

    /// <summary>
    /// Non-empty values are trimmed and upper-cased. Null or empty input yields null.
    /// </summary>
    internal static string? Normalizar(string? valor) => valor is { Length: > 0 } ? valor.Trim().ToUpperInvariant() : null;
}
