using System.Text;
using MibeTo.SourceAnalysis.Sql;

namespace MibeTo.SourceAnalysis;

/// <summary>
/// Analiza fuente CL: variables (DCL), archivos (DCLF y los mandatos que los nombran), etiquetas y
/// subrutinas, llamadas a programas y procedimientos, INCLUDE y el SQL de RUNSQL.
/// </summary>
public sealed class ClSourceParser
{
    /// <summary>Orden de los parámetros que se pueden escribir sin palabra clave.</summary>
    private static readonly Dictionary<string, string[]> Posicionales = new(StringComparer.Ordinal)
    {
        ["PGM"] = ["PARM"],
        ["DCL"] = ["VAR", "TYPE", "LEN", "VALUE"],
        ["DCLF"] = ["FILE", "RCDFMT", "ALWVARLEN", "ALWGRAPH", "OPNID"],
        ["CHGVAR"] = ["VAR", "VALUE"],
        ["CALL"] = ["PGM", "PARM"],
        ["TFRCTL"] = ["PGM", "PARM"],
        ["CALLPRC"] = ["PRC", "PARM", "RTNVAL"],
        ["SUBR"] = ["SUBR"],
        ["CALLSUBR"] = ["SUBR", "RTNVAL"],
        ["GOTO"] = ["CMDLBL"],
        ["IF"] = ["COND", "THEN"],
        ["ELSE"] = ["CMD"],
        ["WHEN"] = ["COND", "THEN"],
        ["OTHERWISE"] = ["CMD"],
        ["MONMSG"] = ["MSGID", "CMPDTA", "EXEC"],
        ["SBMJOB"] = ["CMD"],
        ["DOFOR"] = ["VAR", "FROM", "TO", "BY"],
        ["RCVF"] = ["DEV", "RCDFMT", "OPNID", "WAIT"],
        ["SNDF"] = ["DEV", "RCDFMT", "OPNID"],
        ["SNDRCVF"] = ["DEV", "RCDFMT", "OPNID", "WAIT"],
        ["OVRDBF"] = ["FILE", "TOFILE", "MBR"],
        ["CPYF"] = ["FROMFILE", "TOFILE", "FROMMBR", "TOMBR", "MBROPT"],
        ["CLRPFM"] = ["FILE", "MBR"],
        ["OPNQRYF"] = ["FILE"],
        ["OPNDBF"] = ["FILE", "OPTION"],
        ["INCLUDE"] = ["SRCMBR", "SRCFILE"],
        ["RUNSQL"] = ["SQL"],
    };

    /// <summary>Parámetros que nombran un archivo y qué hace con él el mandato.</summary>
    private static readonly Dictionary<string, (string Clave, UsageKind Uso)[]> ParametrosDeArchivo = new(StringComparer.Ordinal)
    {
        ["OVRDBF"] = [("FILE", UsageKind.Unknown), ("TOFILE", UsageKind.Unknown)],
        ["CPYF"] = [("FROMFILE", UsageKind.Read), ("TOFILE", UsageKind.Write)],
        ["CLRPFM"] = [("FILE", UsageKind.Write)],
        ["OPNQRYF"] = [("FILE", UsageKind.Read)],
        ["OPNDBF"] = [("FILE", UsageKind.Unknown)],
    };

    /// <summary>Parámetros cuyo valor es otro mandato.</summary>
    private static readonly HashSet<string> ConMandato = new(StringComparer.Ordinal) { "THEN", "CMD", "EXEC" };

    /// <summary>
    /// Filled while Parse runs and assigned to the ParseResult's lists at the end.
    /// </summary>
    private readonly List<SourceSymbol> _simbolos = [];
    private readonly List<SourceUsage> _usos = [];
    private readonly List<CopyDirective> _copias = [];
    private readonly List<SqlStatement> _sentencias = [];

    /// <summary>Archivos declarados con DCLF, por su OPNID (*NONE si no lo llevan).</summary>
    private readonly Dictionary<string, string> _archivos = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Kept so each usage can carry the text of its source line, read as _lineas[linea - 1] because
    /// recorded lines are 1-based.
    /// </summary>
    private IReadOnlyList<string> _lineas = [];
    /// <summary>
    /// Pre-incremented in Declarar, so the first symbol gets id 1.
    /// </summary>
    private int _siguienteId;
    /// <summary>
    /// Both are set when a comment is still open at the end of the source; the ??= keeps a message
    /// that is already there.
    /// </summary>
    private bool _parcial;
    private string? _mensaje;

    // La sentencia en curso, ya sin comentarios ni continuaciones, y la línea y columna de
    // cada uno de sus caracteres en el fuente.
    private string _texto = string.Empty;
    /// <summary>
    /// Entry n holds the 1-based line and column of character n of the statement being built. Parse
    /// appends one entry per appended character and Recortar trims both together, so both always
    /// have the same length.
    /// </summary>
    private readonly List<(int Linea, int Columna)> _posiciones = [];

    public ParseResult Parse(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        _lineas = SourceText.Lines(text);

        var sentencia = new StringBuilder();
        var enComentario = false;
        var saltarBlancos = false;

        for (var i = 0; i < _lineas.Count; i++)
        {
            var linea = _lineas[i];
            var enCadena = false;
            // Start of this line's characters in the statement, so the trailing-blank trim and the
            // continuation check below never reach back into earlier lines.
            var inicioDeLinea = sentencia.Length;

            for (var k = 0; k < linea.Length; k++)
            {
                var c = linea[k];

                if (enComentario)
                {
                    if (c == '*' && k + 1 < linea.Length && linea[k + 1] == '/')
                    {
                        enComentario = false;
                        k++;
                    }
                    continue;
                }

                if (!enCadena && c == '/' && k + 1 < linea.Length && linea[k + 1] == '*')
                {
                    enComentario = true;
                    k++;
                    continue;
                }

                // Tras una continuación con + los blancos del principio de la línea no cuentan.
                if (saltarBlancos && char.IsWhiteSpace(c))
                {
                    continue;
                }

                saltarBlancos = false;

                // Every quote toggles the string state, so a doubled '' inside a literal toggles
                // twice and leaves it unchanged.
                if (c == '\'')
                {
                    enCadena = !enCadena;
                }

                sentencia.Append(c);
                // Columns are 1-based positions in the physical line, so a statement joined from
                // several lines still points each character at its own line.
                _posiciones.Add((i + 1, k + 1));
            }

            // El último carácter no blanco de la línea, + o -, dice que la sentencia sigue en la siguiente.
            var fin = sentencia.Length;
            while (fin > inicioDeLinea && char.IsWhiteSpace(sentencia[fin - 1]))
            {
                fin--;
            }

            // A '+' also drops the next line's leading blanks and a '-' keeps them: with the lines
            // CHGVAR &X 'AB+ and    CD' the value becomes 'ABCD', while with - in place of + it
            // becomes 'AB   CD'.
            if (fin > inicioDeLinea && sentencia[fin - 1] is '+' or '-')
            {
                saltarBlancos = sentencia[fin - 1] == '+';
                // Cuts the mark and the blanks before it, together with their positions, and
                // leaves the statement open for the next line.
                Recortar(sentencia, fin - 1);
                continue;
            }

            saltarBlancos = false;
            Recortar(sentencia, fin);
            // A line without a continuation mark ends the statement.
            Cerrar(sentencia);
        }

        // Flushes a statement left open when the last line still ended in + or -.
        Cerrar(sentencia);

        // An unterminated comment makes the result Partial but keeps everything found before it.
        if (enComentario)
        {
            _parcial = true;
            _mensaje ??= "Un comentario /* no se cerró antes del final del fuente.";
        }

        return new ParseResult
        {
            Language = SourceLanguage.Cl,
            Status = _parcial ? ParseStatus.Partial : ParseStatus.Parsed,
            Message = _mensaje,
            Symbols = _simbolos,
            Usages = _usos,
            Copies = _copias,
            Statements = _sentencias
        };
    }

    private void Recortar(StringBuilder sentencia, int longitud)
    {
        sentencia.Length = longitud;
        // Removes the position entries of the cut characters; when nothing is cut the count is
        // zero.
        _posiciones.RemoveRange(longitud, _posiciones.Count - longitud);
    }

    /// <summary>Analiza la sentencia acumulada y deja preparada la siguiente.</summary>
    private void Cerrar(StringBuilder sentencia)
    {
        // Blank statements, such as a line holding only a comment, are skipped. _texto must be set
        // before Mandato because every helper reads it.
        if (sentencia.ToString().Trim().Length > 0)
        {
            _texto = sentencia.ToString();
            Mandato(0, _texto.Length);
        }

        // Both buffers are cleared even after a blank statement, so the next statement starts at
        // index zero in each.
        sentencia.Clear();
        _posiciones.Clear();
    }

    /// <summary>Un mandato entre las posiciones indicadas de la sentencia: etiqueta, nombre y parámetros.</summary>
    private void Mandato(int desde, int hasta)
    {
        var i = SaltarBlancos(desde, hasta);
        // A command wrapped whole in parentheses, such as the value (CHGVAR &A 1), is parsed again
        // without them.
        if (i < hasta && _texto[i] == '(' && _texto[hasta - 1] == ')')
        {
            Mandato(i + 1, hasta - 1);
            return;
        }
        var palabra = Palabra(i, hasta);
        var tras = SaltarBlancos(i + palabra.Length, hasta);

        // ETIQUETA: MANDATO ...
        if (palabra.Length > 0 && tras < hasta && _texto[tras] == ':')
        {
            // In FIN: ENDPGM the label FIN is declared at its own position, and ENDPGM becomes the
            // command word.
            Declarar(SymbolKind.Label, palabra, i, null);
            i = SaltarBlancos(tras + 1, hasta);
            palabra = Palabra(i, hasta);
        }

        if (palabra.Length == 0)
        {
            // A bare label or an empty range gives no command.
            return;
        }

        // Drops any qualifier up to the last '/', so QSYS/CALL is handled as CALL; the name is
        // uppercased because the tables compare ordinally.
        var mandato = palabra[(palabra.LastIndexOf('/') + 1)..].ToUpperInvariant();
        var parametros = Parametros(i + palabra.Length, hasta);

        // ELSE y OTHERWISE admiten el mandato sin la palabra clave CMD.
        if (mandato is "ELSE" or "OTHERWISE" && parametros.Count > 0 && parametros[0].Clave is null)
        {
            // The rest of the statement, from the first positional value on, is parsed as the
            // command, so that command's parameters are handled there and not here.
            Mandato(parametros[0].Desde, hasta);
            return;
        }

        // For a command missing from Posicionales, orden stays null and each positional value gets
        // an empty name.
        Posicionales.TryGetValue(mandato, out var orden);
        var posicion = 0;
        var valores = new Dictionary<string, (int Desde, int Hasta)>(StringComparer.Ordinal);
        var nombrados = new List<(string Clave, int Desde, int Hasta)>();

        foreach (var (clave, inicio, final) in parametros)
        {
            // Only positional values advance the counter: DCL &X *CHAR 10 maps &X to VAR, *CHAR to
            // TYPE and 10 to LEN.
            var nombre = clave ?? (orden is not null && posicion < orden.Length ? orden[posicion] : string.Empty);
            if (clave is null)
            {
                posicion++;
            }
            nombrados.Add((nombre, inicio, final));
            // TryAdd keeps the first value of a repeated name for Valor and Posicion, while
            // nombrados keeps every parameter in source order for the loop below.
            valores.TryAdd(nombre, (inicio, final));
        }

        string Valor(string clave) => valores.TryGetValue(clave, out var v) ? _texto[v.Desde..v.Hasta].Trim() : string.Empty;
        // Without the parameter, the position falls back to the command word, so Declarar and
        // Anotar still get a valid index.
        int Posicion(string clave) => valores.TryGetValue(clave, out var v) ? v.Desde : i;

        switch (mandato)
        {
            case "DCL":
                // The & is removed so the variable is declared by its bare name, the same form
                // Variables records for later references.
                Declarar(SymbolKind.Variable, Valor("VAR").TrimStart('&'), Posicion("VAR"), Valor("TYPE").ToUpperInvariant());
                break;

            case "DCLF":
                DeclararArchivo(Valor("FILE"), Posicion("FILE"), Valor("OPNID"));
                break;

            case "RCVF" or "SNDF" or "SNDRCVF":
                // Leen o escriben el archivo que declaró el DCLF de su OPNID.
                var opnid = Valor("OPNID");
                // A file declared without OPNID is stored under *NONE, which is also the key used
                // when the command gives no OPNID.
                if (_archivos.TryGetValue(opnid.Length > 0 ? opnid : "*NONE", out var archivo))
                {
                    Anotar(archivo, SymbolKind.File, UsoDeEntradaSalida(mandato), i, UsageConfidence.Exact);
                }
                // The record format is recorded with the same read or write kind as the file.
                Anotar(Valor("RCDFMT"), SymbolKind.RecordFormat, UsoDeEntradaSalida(mandato), Posicion("RCDFMT"),
                    UsageConfidence.Exact);
                break;

            case "INCLUDE":
                // SRCFILE(*INCFILE) o sin SRCFILE: el archivo lo decide la compilación.
                var fichero = Valor("SRCFILE");
                var barra = fichero.LastIndexOf('/');
                if (Valor("SRCMBR") is { Length: > 0 } miembro)
                {
                    // SRCFILE(MYLIB/QCLSRC) SRCMBR(INC1) gives library MYLIB, file QCLSRC and
                    // member INC1. A part starting with *, such as *LIBL, is left empty, and
                    // without SRCFILE both parts are empty. The directive takes the line of the
                    // INCLUDE word.
                    _copias.Add(new CopyDirective(_posiciones[i].Linea,
                        barra > 0 && !fichero.StartsWith('*') ? fichero[..barra].ToUpperInvariant() : string.Empty,
                        fichero[(barra + 1)..].StartsWith('*') ? string.Empty : fichero[(barra + 1)..].ToUpperInvariant(),
                        miembro.ToUpperInvariant()));
                }
                break;
        }

        // Every parameter, named or positional, is visited in order. Command-valued parameters are
        // parsed as commands, and the rest go to Parametro, which skips those the switch above
        // already handled.
        foreach (var (clave, inicio, final) in nombrados)
        {
            if (ConMandato.Contains(clave))
            {
                Mandato(inicio, final);
                continue;
            }

            Parametro(mandato, clave, inicio, final);
        }
    }

    private void Parametro(string mandato, string clave, int desde, int hasta)
    {
        var valor = _texto[desde..hasta].Trim();

        switch (mandato, clave)
        {
            // Parameters already recorded by Mandato's switch stop here so they are not counted
            // twice; other DCL parameters such as VALUE still have their variables scanned.
            case ("DCL", "VAR") or ("DCLF", _) or ("RCVF" or "SNDF" or "SNDRCVF", "OPNID" or "RCDFMT") or ("INCLUDE", _):
                return;

            // A target held in a variable fails the guard, falls past the switch and is recorded
            // below only as a variable read.
            case ("CALL" or "TFRCTL", "PGM") when !valor.StartsWith('&'):
                Anotar(Objeto(valor), SymbolKind.Program, UsageKind.Call, desde, UsageConfidence.Exact);
                return;

            case ("CALLPRC", "PRC") when !valor.StartsWith('&'):
                Anotar(valor.Trim('\''), SymbolKind.Procedure, UsageKind.Call, desde, UsageConfidence.Exact);
                return;

            case ("SUBR", "SUBR"):
                Declarar(SymbolKind.Subroutine, valor, desde, null);
                return;

            case ("CALLSUBR", "SUBR"):
                Anotar(valor, SymbolKind.Subroutine, UsageKind.Call, desde, UsageConfidence.Exact);
                return;

            case ("GOTO", "CMDLBL"):
                Anotar(valor, SymbolKind.Label, UsageKind.Read, desde, UsageConfidence.Exact);
                return;

            case ("RUNSQL", "SQL"):
                // Uses break so that variables written outside the quoted SQL text are still
                // recorded by the scan at the end.
                AnotarSql(valor, desde);
                break;
        }

        // Looks the keyword up in ParametrosDeArchivo. A missing keyword yields the default tuple,
        // whose null Clave fails the pattern. Values held in a variable, even inside parentheses,
        // are not files. CPYF FROMFILE(A) TOFILE(LIB/B) records A as read and B as write.
        if (ParametrosDeArchivo.TryGetValue(mandato, out var deArchivo)
            && deArchivo.FirstOrDefault(p => p.Clave == clave) is { Clave: not null } archivoDelMandato
            && !valor.TrimStart('(').StartsWith('&'))
        {
            Anotar(Objeto(valor), SymbolKind.File, archivoDelMandato.Uso, desde, UsageConfidence.Exact);
        }

        // Los RTV* devuelven sus datos en variables sueltas: se supone que las escriben.
        var rtv = mandato.StartsWith("RTV", StringComparison.Ordinal) && valor.StartsWith('&')
                  && SourceText.IsIdentifier(valor[1..]);
        // The RTV* rule applies only when the whole value is one &variable, and that usage is
        // marked Likely; otherwise UsoDeVariables decides and the usage is Exact.
        Variables(desde, hasta, rtv ? UsageKind.Write : UsoDeVariables(mandato, clave),
            rtv ? UsageConfidence.Likely : UsageConfidence.Exact);
    }

    /// <summary>Lo que hace el mandato con las variables de un parámetro.</summary>
    private static UsageKind UsoDeVariables(string mandato, string clave)
        => (mandato, clave) switch
        {
            ("CHGVAR" or "DOFOR", "VAR") => UsageKind.Write,
            (_, "RTNVAL") => UsageKind.Write,
            ("CALL" or "CALLPRC" or "TFRCTL", "PARM") => UsageKind.ReadWrite,
            _ => UsageKind.Read,
        };

    /// <summary>
    /// Only the RCVF, SNDF and SNDRCVF branch calls this, so the fallback covers SNDRCVF, which
    /// both sends and receives.
    /// </summary>
    private static UsageKind UsoDeEntradaSalida(string mandato)
        => mandato switch
        {
            "RCVF" => UsageKind.Read,
            "SNDF" => UsageKind.Write,
            _ => UsageKind.ReadWrite,
        };

    /// <summary>DCLF: el archivo y, con OPNID, el prefijo de sus variables (&amp;OPNID_CAMPO).</summary>
    private void DeclararArchivo(string valor, int posicion, string opnid)
    {
        var nombre = Objeto(valor);
        // An OPNID starting with * gives no prefix; OPNID(IN) gives the prefix IN_ for the file's
        // field variables.
        var conOpnid = opnid.Length > 0 && !opnid.StartsWith('*');

        // A name that is not an identifier is neither declared nor mapped to its OPNID.
        if (!Declarar(SymbolKind.File, nombre, posicion, "DCLF", conOpnid ? opnid.ToUpperInvariant() + "_" : null))
        {
            return;
        }

        // TryAdd keeps the first file declared for an OPNID. A later DCLF with the same OPNID is
        // still declared, but RCVF lookups do not use it.
        _archivos.TryAdd(conOpnid ? opnid : "*NONE", nombre);
    }

    /// <summary>Los parámetros: <c>CLAVE(valor)</c> o, sin clave, un valor posicional.</summary>
    private List<(string? Clave, int Desde, int Hasta)> Parametros(int desde, int hasta)
    {
        var resultado = new List<(string? Clave, int Desde, int Hasta)>();
        var i = desde;

        // Each pass reads one parameter, from its first non-blank character up to a blank outside
        // parentheses.
        while ((i = SaltarBlancos(i, hasta)) < hasta)
        {
            var inicio = i;
            var profundidad = 0;
            var enCadena = false;
            string? clave = null;
            var valor = i;

            for (; i < hasta; i++)
            {
                var c = _texto[i];
                if (c == '\'')
                {
                    // Quotes toggle string mode, so parentheses and blanks inside a literal
                    // neither nest nor split.
                    enCadena = !enCadena;
                }
                else if (enCadena)
                {
                    continue;
                }
                else if (c == '(')
                {
                    // Only the first '(' at depth zero that isn't the parameter's first character
                    // makes the text before it a keyword; a value starting with ( stays
                    // positional.
                    if (profundidad++ == 0 && i > inicio && clave is null)
                    {
                        clave = _texto[inicio..i].Trim().ToUpperInvariant();
                        valor = i + 1;
                    }
                }
                else if (c == ')')
                {
                    profundidad--;
                }
                else if (char.IsWhiteSpace(c) && profundidad <= 0)
                {
                    // A blank outside parentheses, or after an unbalanced ')', ends the parameter.
                    break;
                }
            }

            // CLAVE(valor): el valor es lo de dentro de los paréntesis. %SST(...) y (...) son valores posicionales.
            resultado.Add(clave is not null && SourceText.IsIdentifier(clave)
                ? (clave, valor, i > valor && _texto[i - 1] == ')' ? i - 1 : i)
                : (null, inicio, i));
        }

        return resultado;
    }

    /// <summary>Registra las variables (&amp;NOMBRE) del trozo, fuera de las cadenas.</summary>
    private void Variables(int desde, int hasta, UsageKind uso, UsageConfidence confianza)
    {
        // Quotes toggle the string state so ampersands inside literals are not taken as variables.
        var enCadena = false;

        for (var i = desde; i < hasta; i++)
        {
            var c = _texto[i];

            if (c == '\'')
            {
                enCadena = !enCadena;
                continue;
            }

            if (enCadena || c != '&')
            {
                continue;
            }

            var fin = i + 1;
            // A name runs over letters, digits and #, $, @, _; in &A *CAT &B the scan yields A and
            // B.
            while (fin < hasta && (char.IsLetterOrDigit(_texto[fin]) || _texto[fin] is '#' or '$' or '@' or '_'))
            {
                fin++;
            }

            Anotar(_texto[(i + 1)..fin], SymbolKind.Variable, uso, i, confianza);
            // Resumes just after the name, because the loop's i++ moves past fin - 1.
            i = fin - 1;
        }
    }

    /// <summary>
    /// Returns false without recording anything when the trimmed name is not an identifier, so
    /// callers can skip their follow-up work.
    /// </summary>
    private bool Declarar(SymbolKind clase, string nombre, int posicion, string? tipo, string? prefijo = null)
    {
        nombre = nombre.Trim();

        if (!SourceText.IsIdentifier(nombre))
        {
            return false;
        }

        // The declaration usage takes the line and column of the given statement index and is
        // linked to the new symbol's id.
        var (linea, columna) = _posiciones[posicion];
        var simbolo = new SourceSymbol
        {
            Id = ++_siguienteId,
            Kind = clase,
            Name = nombre,
            Line = linea,
            DeclaredType = tipo is { Length: > 0 } ? tipo : null,
            Prefix = prefijo,
            ExternalSource = clase == SymbolKind.File ? nombre : null
        };

        _simbolos.Add(simbolo);
        _usos.Add(new SourceUsage
        {
            SymbolId = simbolo.Id,
            Name = simbolo.Name,
            Kind = clase,
            Line = linea,
            Column = columna,
            LineText = _lineas[linea - 1],
            Usage = UsageKind.Declaration,
            Confidence = UsageConfidence.Exact
        });
        return true;
    }

    private void Anotar(string nombre, SymbolKind clase, UsageKind uso, int posicion, UsageConfidence confianza,
        UsageOrigin origen = UsageOrigin.Source)
    {
        nombre = nombre.Trim();

        if (!SourceText.IsIdentifier(nombre))
        {
            return;
        }

        // The index is capped at the last character, so a position just past the statement still
        // maps to a source place.
        var (linea, columna) = _posiciones[Math.Min(posicion, _posiciones.Count - 1)];
        _usos.Add(new SourceUsage
        {
            Name = nombre,
            Kind = clase,
            Line = linea,
            Column = columna,
            LineText = _lineas[linea - 1],
            Usage = uso,
            Origin = origen,
            Confidence = confianza
        });
    }

    /// <summary>RUNSQL: el SQL son los literales del valor, ya sin comillas.</summary>
    private void AnotarSql(string valor, int posicion)
    {
        var texto = new StringBuilder();
        // Splitting on quotes leaves literal contents at odd indexes: for the value 'DELETE FROM '
        // *CAT &T the parts are empty, DELETE FROM and *CAT &T, so only DELETE FROM is kept as
        // SQL.
        var partes = valor.Split('\'');

        for (var i = 1; i < partes.Length; i += 2)
        {
            texto.Append(partes[i]);
        }

        var linea = _posiciones[Math.Min(posicion, _posiciones.Count - 1)].Linea;
        // The statement spans from the line of the RUNSQL parameter to the line of the statement's
        // last character.
        var sentencia = EmbeddedSqlParser.Parse(texto.ToString(), linea, _posiciones[^1].Linea);

        if (sentencia is null)
        {
            return;
        }

        _sentencias.Add(sentencia);

        foreach (var tabla in sentencia.Tables)
        {
            // Tables are Exact and columns only Likely; both take their usage kind from the SQL
            // verb.
            Anotar(tabla, SymbolKind.File, EmbeddedSqlParser.UsoDelVerbo(sentencia.Verb), posicion,
                UsageConfidence.Exact, UsageOrigin.EmbeddedSql);
        }

        foreach (var campo in sentencia.Columns)
        {
            Anotar(campo, SymbolKind.ExternalField, EmbeddedSqlParser.UsoDelVerbo(sentencia.Verb), posicion,
                UsageConfidence.Likely, UsageOrigin.EmbeddedSql);
        }
    }

    // ---------- utilidades ----------

    /// <summary>El nombre de un objeto sin biblioteca: <c>*LIBL/CLIENTES</c> → <c>CLIENTES</c>.</summary>
    private static string Objeto(string valor)
    {
        // (*LIBL/CLIENTES) becomes CLIENTES and 'MYPGM' becomes MYPGM; the name is cut at the
        // first blank or ')' before the library is dropped.
        var limpio = valor.Trim('(', ')', ' ', '\'');
        var espacio = limpio.IndexOfAny([' ', ')']);
        if (espacio > 0)
        {
            limpio = limpio[..espacio];
        }
        return limpio[(limpio.LastIndexOf('/') + 1)..].ToUpperInvariant();
    }

    private int SaltarBlancos(int i, int hasta)
    {
        while (i < hasta && char.IsWhiteSpace(_texto[i]))
        {
            i++;
        }
        return i;
    }

    /// <summary>La palabra que empieza en la posición: hasta un blanco, un paréntesis o los dos puntos.</summary>
    private string Palabra(int i, int hasta)
    {
        var fin = i;
        // Stops at ':' so a label is split from its colon, and at parentheses so a keyword is
        // split from its value.
        while (fin < hasta && !char.IsWhiteSpace(_texto[fin]) && _texto[fin] is not '(' and not ':' and not ')')
        {
            fin++;
        }
        return _texto[i..fin];
    }
}
