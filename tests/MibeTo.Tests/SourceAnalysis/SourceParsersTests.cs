/*
 * Checks SourceParsers as a whole. DetectLanguage picks a SourceLanguage from the member type and,
 * for RPG types, from the text. Parse runs the matching parser and returns a ParseResult with
 * status, message, symbols, files, usages, SQL statements and copies. Four sample members (fixed
 * RPG with SQL, free RPG, CL and COBOL) are each parsed once and checked at given line numbers.
 * Other tests cover detection, members with no parser, truncated sources and null text. Uso is the
 * lookup shared with ParserRulesTests.
 */
using MibeTo.SourceAnalysis;
using Xunit;

namespace MibeTo.Tests.SourceAnalysis;

/// <summary>Analizar un miembro fuente RPG, CL o COBOL y detectar su lenguaje.</summary>
public class SourceParsersTests
{
    /// <summary>
    /// Names are compared without regard to case and lines are 1-based. Assert.Single fails when no
    /// usage or several usages match, so callers pass the kind where the same name may appear on
    /// that line as another kind.
    /// </summary>
    internal static SourceUsage Uso(ParseResult r, string nombre, int linea, SymbolKind? clase = null) =>
        Assert.Single(r.Usages, u => u.Name.Equals(nombre, StringComparison.OrdinalIgnoreCase) && u.Line == linea
                                     && (clase is null || u.Kind == clase));

    private const string RpgFijo = """
             H DFTACTGRP(*NO)
             FCLIENTES  IF   E           K DISK    PREFIX(CL_)
             FFACTURAS  UF A E           K DISK    RENAME(FACREC:FACR)
              /COPY QRPGLESRC,CPYCLI
             D Total           S              9P 2
             D ClienteDs     E DS                  EXTNAME(CLIENTES)
             D Buscar          PR                  EXTPGM('PGMBUS')
             C     *ENTRY        PLIST
             C                   PARM                    PCLI             10
             C     PCLI          CHAIN     CLIENTES
             C                   IF        %FOUND(CLIENTES)
             C                   EVAL      Total = Total + CL_SALDO
             C                   EXSR      GRABAR
             C                   ENDIF
             C/EXEC SQL
             C+ UPDATE FACTURAS SET ESTADO = 'P'
             C+  WHERE CLIENTE = :PCLI
             C/END-EXEC
             C                   SETON                                        LR
             C     GRABAR        BEGSR
             C                   WRITE     FACR
             C                   ENDSR
        """;

    [Fact]
    public void Parse_RpgFijoConSqlYCopy_DevuelveSimbolosArchivosSqlYCopias()
    {
        var r = SourceParsers.Parse(RpgFijo, "SQLRPGLE");

        Assert.Equal(SourceLanguage.SqlRpgLe, r.Language);
        Assert.Equal(ParseStatus.Parsed, r.Status);
        // PREFIX(CL_) becomes the prefix of CLIENTES, and RENAME(FACREC:FACR) keeps the new record
        // name FACR among the aliases of FACTURAS.
        Assert.Equal(["CLIENTES", "FACTURAS"], r.Files.Select(f => f.Name));
        Assert.Equal("CL_", r.Files.First().Prefix);
        Assert.Contains("FACR", r.Files.Last().Aliases);
        // The externally described DS is the only data structure, and EXTNAME gives it CLIENTES as
        // its external source.
        Assert.Equal("CLIENTES", Assert.Single(r.Symbols, s => s.Kind == SymbolKind.DataStructure).ExternalSource);
        Assert.Contains(r.Symbols, s => s is { Kind: SymbolKind.Subroutine, Name: "GRABAR", Line: 20 });

        Assert.Equal(UsageKind.Read, Uso(r, "CLIENTES", 10, SymbolKind.File).Usage);
        Assert.Equal(UsageKind.Write, Uso(r, "FACR", 21).Usage);
        Assert.Equal([UsageKind.Write, UsageKind.Read], r.Usages.Where(u => u is { Name: "Total", Line: 12 }).Select(u => u.Usage));
        Assert.Equal(UsageKind.Call, Uso(r, "GRABAR", 13).Usage);

        var sql = Assert.Single(r.Statements);
        Assert.Equal((15, 18, "UPDATE"), (sql.StartLine, sql.EndLine, sql.Verb));
        Assert.Equal(["FACTURAS"], sql.Tables);
        Assert.Equal(["ESTADO"], sql.Columns);
        Assert.Equal(UsageOrigin.EmbeddedSql, Uso(r, "PCLI", 15, SymbolKind.Variable).Origin);

        var copia = Assert.Single(r.Copies);
        Assert.Equal((4, "QRPGLESRC", "CPYCLI"), (copia.Line, copia.File, copia.Member));
    }

    private const string RpgLibre = """
        **FREE
        ctl-opt dftactgrp(*no);
        dcl-f CLIENTES usage(*input) keyed prefix(cl_);
        /copy qrpglesrc,cpycli
        dcl-s nombre varchar(40);
        dcl-s total packed(9:2) inz(0);
        dcl-ds cliente extname('CLIENTES') qualified end-ds;
        dcl-pr buscar extpgm('PGMBUS');
          codigo char(10) const;
        end-pr;

        chain (codigo) CLIENTES;
        if %found(CLIENTES);
          nombre = cl_nombre;
          exec sql select sum(importe) into :total
                   from facturas where cliente = :codigo;
          exsr grabar;
        endif;
        *inlr = *on;

        begsr grabar;
          exec sql insert into historico (cliente, importe) values(:codigo, :total);
        endsr;
        """;

    [Fact]
    public void Parse_RpgLibreConSqlYCopy_DevuelveSimbolosArchivosSqlYCopias()
    {
        // The member type is RPGLE, but the exec sql lines make the detected language SqlRpgLe.
        var r = SourceParsers.Parse(RpgLibre, "RPGLE");

        Assert.Equal(SourceLanguage.SqlRpgLe, r.Language);
        Assert.Equal(ParseStatus.Parsed, r.Status);
        var archivo = Assert.Single(r.Files);
        // prefix(cl_) comes back uppercased as CL_.
        Assert.Equal(("CLIENTES", "CL_"), (archivo.Name, archivo.Prefix));
        Assert.Contains(r.Symbols, s => s is { Kind: SymbolKind.Variable, Name: "nombre", Line: 5 });
        Assert.Contains(r.Symbols, s => s is { Kind: SymbolKind.Prototype, Name: "buscar" });

        Assert.Equal(UsageKind.Read, Uso(r, "CLIENTES", 12, SymbolKind.File).Usage);
        Assert.Equal(UsageKind.Write, Uso(r, "nombre", 14).Usage);
        // cl_nombre has no declaration of its own but is still recorded as a read.
        Assert.Equal(UsageKind.Read, Uso(r, "cl_nombre", 14).Usage);
        Assert.Equal(UsageKind.Call, Uso(r, "grabar", 17).Usage);

        Assert.Collection(r.Statements,
            s =>
            {
                Assert.Equal((15, 16, "SELECT"), (s.StartLine, s.EndLine, s.Verb));
                Assert.Equal(["FACTURAS"], s.Tables);
            },
            s =>
            {
                Assert.Equal((22, "INSERT"), (s.StartLine, s.Verb));
                Assert.Equal(["HISTORICO"], s.Tables);
                Assert.Equal(["CLIENTE", "IMPORTE"], s.Columns);
            });
        Assert.Equal(UsageKind.Write, Uso(r, "HISTORICO", 22).Usage);
        // The lowercase "/copy qrpglesrc,cpycli" prints uppercased as FILE(MEMBER).
        Assert.Equal("QRPGLESRC(CPYCLI)", Assert.Single(r.Copies).ToString());
    }

    /// <summary>
    /// Counting from the PGM line: DCLF is on 6, INCLUDE on 7, RTVJOBA on 8 and OVRDBF on 9–10. The
    /// label LEER is on 11, MONMSG on 12, CALL on 15, RUNSQL on 17–18, CPYF on 19–20, SUBR on 22
    /// and CLRPFM on 23.
    /// </summary>
    private const string Cl = """
                     PGM        PARM(&CLIENTE &RESULT)
        /* Programa de prueba: lee el archivo de clientes */
                     DCL        VAR(&CLIENTE) TYPE(*CHAR) LEN(10)
                     DCL        &RESULT *CHAR 1
                     DCL        VAR(&FECHA) TYPE(*CHAR) LEN(6)
                     DCLF       FILE(*LIBL/CLIENTES) OPNID(CLI)
                     INCLUDE    SRCMBR(CPYERR) SRCFILE(MYLIB/QCLSRC)
                     RTVJOBA    DATE(&FECHA)
                     OVRDBF     FILE(CLIENTES) TOFILE(PRODLIB/CLIENTES) +
                                  SHARE(*YES)
         LEER:       RCVF       OPNID(CLI)
                     MONMSG     MSGID(CPF0864) EXEC(GOTO CMDLBL(FIN))
                     IF         COND(&CLI_NOMBRE *EQ ' ') THEN(GOTO LEER)
                     CHGVAR     VAR(&RESULT) VALUE('S')
                     CALL       PGM(MYLIB/PGMCLI) PARM(&CLIENTE &RESULT)
                     CALLSUBR   SUBR(LIMPIAR)
                     RUNSQL     SQL('DELETE FROM TMPCLI WHERE ID = 1') +
                                  COMMIT(*NONE)
                     CPYF       FROMFILE(CLIENTES) TOFILE(QTEMP/CLICOPIA) +
                                  MBROPT(*REPLACE)
         FIN:        RETURN
                     SUBR       SUBR(LIMPIAR)
                     CLRPFM     FILE(QTEMP/CLICOPIA)
                     ENDSUBR
                     ENDPGM
        """;

    [Fact]
    public void Parse_Cl_DevuelveSimbolosArchivosSqlYCopias()
    {
        var r = SourceParsers.Parse(Cl, "CLLE");

        Assert.Equal((SourceLanguage.Cl, ParseStatus.Parsed), (r.Language, r.Status));
        // Keyword and positional DCL forms both yield variables, listed in declaration order.
        Assert.Equal(["CLIENTE", "RESULT", "FECHA"], r.Symbols.Where(s => s.Kind == SymbolKind.Variable).Select(s => s.Name));
        Assert.Equal("*CHAR", r.Symbols[1].DeclaredType);
        var archivo = Assert.Single(r.Files);
        // The *LIBL/ qualifier is dropped from the name, and OPNID(CLI) gives the prefix CLI_.
        Assert.Equal(("CLIENTES", "CLI_", 6), (archivo.Name, archivo.Prefix, archivo.Line));
        Assert.Contains(r.Symbols, s => s is { Kind: SymbolKind.Label, Name: "LEER", Line: 11 });
        Assert.Contains(r.Symbols, s => s is { Kind: SymbolKind.Subroutine, Name: "LIMPIAR", Line: 22 });

        Assert.Equal(UsageKind.Read, Uso(r, "CLIENTES", 11).Usage);           // RCVF del OPNID CLI
        Assert.Equal(UsageKind.Read, Uso(r, "CLIENTES", 19).Usage);           // CPYF FROMFILE
        Assert.Equal(UsageKind.Write, Uso(r, "CLICOPIA", 19).Usage);          // CPYF TOFILE
        Assert.Equal(UsageKind.Write, Uso(r, "CLICOPIA", 23).Usage);          // CLRPFM
        Assert.Equal(2, r.Usages.Count(u => u is { Name: "CLIENTES", Line: 9, Kind: SymbolKind.File }));
        Assert.Equal(UsageKind.Write, Uso(r, "FECHA", 8).Usage);
        Assert.Equal(UsageKind.Write, Uso(r, "RESULT", 14).Usage);
        // &CLI_NOMBRE carries the CLI_ prefix of the OPNID file and is read in the IF condition.
        Assert.Equal(UsageKind.Read, Uso(r, "CLI_NOMBRE", 13).Usage);
        Assert.Equal((SymbolKind.Program, UsageKind.Call), (Uso(r, "PGMCLI", 15).Kind, Uso(r, "PGMCLI", 15).Usage));
        // &CLIENTE passed to CALL counts as ReadWrite, and PGMCLI is recorded without its MYLIB/
        // qualifier.
        Assert.Equal(UsageKind.ReadWrite, Uso(r, "CLIENTE", 15).Usage);
        Assert.Equal(UsageKind.Call, Uso(r, "LIMPIAR", 16).Usage);
        Assert.Equal(SymbolKind.Label, Uso(r, "FIN", 12).Kind);

        var sql = Assert.Single(r.Statements);
        Assert.Equal((17, "DELETE"), (sql.StartLine, sql.Verb));
        // The table named inside the RUNSQL string becomes a Write usage marked as embedded SQL,
        // on the line where RUNSQL starts.
        Assert.Equal((UsageKind.Write, UsageOrigin.EmbeddedSql), (Uso(r, "TMPCLI", 17).Usage, Uso(r, "TMPCLI", 17).Origin));

        var copia = Assert.Single(r.Copies);
        // SRCFILE(MYLIB/QCLSRC) is split into library and source file, and SRCMBR gives the
        // member.
        Assert.Equal((7, "MYLIB", "QCLSRC", "CPYERR"), (copia.Line, copia.Library, copia.File, copia.Member));
    }

    private const string Cobol = """
        000100 IDENTIFICATION DIVISION.
        000200 PROGRAM-ID. CBLCLI.
        000300 ENVIRONMENT DIVISION.
        000400 INPUT-OUTPUT SECTION.
        000500 FILE-CONTROL.
        000600     SELECT CLIENTES-F ASSIGN TO DATABASE-CLIENTES
        000700            ORGANIZATION IS INDEXED
        000800            ACCESS MODE IS DYNAMIC
        000900            RECORD KEY IS EXTERNALLY-DESCRIBED-KEY
        001000            FILE STATUS IS WS-ESTADO.
        001100     SELECT INFORME ASSIGN TO PRINTER-QSYSPRT.
        001200 DATA DIVISION.
        001300 FILE SECTION.
        001400 FD  CLIENTES-F.
        001500 01  REG-CLIENTE.
        001600     COPY DDS-ALL-FORMATS OF CLIENTES.
        001700 FD  INFORME.
        001800 01  LINEA-INFORME           PIC X(132).
        001900 WORKING-STORAGE SECTION.
        002000 77  WS-ESTADO               PIC XX.
        002100 01  WS-TOTALES.
        002200     05 WS-TOTAL             PIC S9(9)V99 COMP-3 VALUE ZERO.
        002300     05 WS-CONTADOR          PIC 9(5).
        002400 01  WS-FIN                  PIC X VALUE 'N'.
        002500     88 FIN-DE-ARCHIVO       VALUE 'S'.
        002600     COPY CPYFECHA OF MYLIB-QCBLLESRC.
        002700 LINKAGE SECTION.
        002800 01  LK-CLIENTE              PIC X(10).
        002900 PROCEDURE DIVISION USING LK-CLIENTE.
        003000 0000-PRINCIPAL.
        003100     OPEN INPUT CLIENTES-F OUTPUT INFORME.
        003200     PERFORM 1000-LEER THRU 1000-FIN UNTIL FIN-DE-ARCHIVO.
        003300     EXEC SQL
        003400         SELECT COUNT(*) INTO :WS-CONTADOR
        003500           FROM FACTURAS WHERE CLIENTE = :LK-CLIENTE
        003600     END-EXEC.
        003700     CALL 'PGMAUD' USING WS-TOTAL.
        003800     CLOSE CLIENTES-F INFORME.
        003900     GOBACK.
        004000 1000-LEER.
        004100     READ CLIENTES-F NEXT RECORD
        004200         AT END SET FIN-DE-ARCHIVO TO TRUE
        004300     END-READ.
        004400     ADD CLISALDO TO WS-TOTAL.
        004500     MOVE CLINOMBRE TO LINEA-INFORME.
        004600     WRITE LINEA-INFORME.
        004700 1000-FIN.
        004800     EXIT.
        """;

    [Fact]
    public void Parse_Cobol_DevuelveSimbolosArchivosSqlYCopias()
    {
        var r = SourceParsers.Parse(Cobol, "CBLLE");

        Assert.Equal((SourceLanguage.Cobol, ParseStatus.Parsed), (r.Language, r.Status));
        // DATABASE- and PRINTER- prefixes are stripped from the ASSIGN targets to give the
        // external file names.
        Assert.Equal([("CLIENTES-F", "CLIENTES"), ("INFORME", "QSYSPRT")], r.Files.Select(f => (f.Name, f.ExternalSource)));
        Assert.Equal(
            [("REG-CLIENTE", SymbolKind.DataStructure, null), ("LINEA-INFORME", SymbolKind.Variable, "X(132)"),
             ("WS-ESTADO", SymbolKind.Variable, "XX"), ("WS-TOTALES", SymbolKind.DataStructure, null),
             ("WS-TOTAL", SymbolKind.Subfield, "S9(9)V99"), ("WS-CONTADOR", SymbolKind.Subfield, "9(5)"),
             ("WS-FIN", SymbolKind.Variable, "X"), ("FIN-DE-ARCHIVO", SymbolKind.Constant, null),
             ("LK-CLIENTE", SymbolKind.Variable, "X(10)")],
            r.Symbols.Where(s => s.Line is > 14 and < 29).Select(s => (s.Name, s.Kind, s.DeclaredType)));
        // Paragraph names in the PROCEDURE DIVISION become subroutines in source order.
        Assert.Equal(["0000-PRINCIPAL", "1000-LEER", "1000-FIN"],
            r.Symbols.Where(s => s.Kind == SymbolKind.Subroutine).Select(s => s.Name));

        // El COPY DDS trae la descripción del archivo: es un uso de CLIENTES, no un miembro copiado.
        Assert.Equal(UsageKind.Read, Uso(r, "CLIENTES", 16, SymbolKind.File).Usage);
        Assert.Equal(UsageKind.Read, Uso(r, "CLIENTES-F", 31).Usage);
        Assert.Equal(UsageKind.Write, Uso(r, "INFORME", 31).Usage);
        Assert.Equal(UsageKind.Read, Uso(r, "CLIENTES-F", 41).Usage);
        Assert.Equal(UsageKind.Write, Uso(r, "INFORME", 46, SymbolKind.File).Usage);  // WRITE del registro de su FD
        Assert.Equal(UsageKind.Call, Uso(r, "1000-LEER", 32).Usage);
        Assert.Equal(UsageKind.Call, Uso(r, "1000-FIN", 32).Usage);
        Assert.Equal((SymbolKind.Program, UsageKind.Call), (Uso(r, "PGMAUD", 37).Kind, Uso(r, "PGMAUD", 37).Usage));
        Assert.Equal(UsageKind.ReadWrite, Uso(r, "WS-TOTAL", 44).Usage);
        Assert.Equal(UsageKind.Write, Uso(r, "LINEA-INFORME", 45).Usage);
        Assert.Equal(UsageKind.Write, Uso(r, "FIN-DE-ARCHIVO", 42).Usage);

        var sql = Assert.Single(r.Statements);
        Assert.Equal((33, 36, "SELECT"), (sql.StartLine, sql.EndLine, sql.Verb));
        Assert.Equal(["FACTURAS"], sql.Tables);
        // Both host variables are marked as embedded SQL and listed in order of appearance.
        Assert.Equal(["WS-CONTADOR", "LK-CLIENTE"],
            r.Usages.Where(u => u is { Origin: UsageOrigin.EmbeddedSql, Kind: SymbolKind.Variable }).Select(u => u.Name));

        var copia = Assert.Single(r.Copies);
        Assert.Equal((26, "MYLIB", "QCBLLESRC", "CPYFECHA"), (copia.Line, copia.Library, copia.File, copia.Member));
    }

    /// <summary>
    /// These are minimal RPG texts for detection. Fijo is one C spec with the opcode at column 26.
    /// Libre is free code with no **FREE marker. Mixto pairs a fixed D spec with an indented free
    /// statement.
    /// </summary>
    private const string Fijo = "     C                   EVAL      X = 1";
    private const string Libre = "dcl-s x int(10);\nx = 1;";
    private const string Mixto = "     D X               S             10\n       x = 1;";

    /// <summary>
    /// For CL, COBOL, DDS and SQL members the type alone decides. For RPG types the text picks
    /// fixed, free or mixed, and embedded SQL turns any of them into SqlRpgLe. The type is matched
    /// ignoring case and surrounding blanks, clp38 counts as CL and RPG38 as RPG III. **FREE wins
    /// over a fixed-looking line, and a null type still lets the text decide. Comments alone or an
    /// unknown type such as TXT give Unknown.
    /// </summary>
    [Theory]
    [InlineData("CLLE", "", SourceLanguage.Cl)]
    [InlineData("clp38", "", SourceLanguage.Cl)]
    [InlineData("SQLCBLLE", "", SourceLanguage.Cobol)]
    [InlineData("DSPF", "", SourceLanguage.Dds)]
    [InlineData("VIEW", "", SourceLanguage.Sql)]
    [InlineData("RPG38", Fijo, SourceLanguage.RpgIii)]
    [InlineData(" rpgle ", Fijo, SourceLanguage.RpgIvFixed)]
    [InlineData("RPGLE", Libre, SourceLanguage.RpgIvFree)]
    [InlineData("RPGLE", "**FREE\n     C                   EVAL      X = 1", SourceLanguage.RpgIvFree)]
    [InlineData("RPGLE", Mixto, SourceLanguage.RpgIvMixed)]
    [InlineData("RPGLE", Fijo + "\n     C/EXEC SQL COMMIT\n     C/END-EXEC", SourceLanguage.SqlRpgLe)]
    [InlineData(null, "**FREE\nexec sql commit;", SourceLanguage.SqlRpgLe)]
    [InlineData("SQLRPGLE", Fijo, SourceLanguage.SqlRpgLe)]
    [InlineData("RPGLE", "     C* solo un comentario\n\n", SourceLanguage.Unknown)]
    [InlineData("TXT", Libre, SourceLanguage.Unknown)]
    public void DetectLanguage_PorTipoDeMiembroYTexto(string? tipo, string texto, SourceLanguage esperado) =>
        Assert.Equal(esperado, SourceParsers.DetectLanguage(texto, tipo));

    [Theory]
    [InlineData("     A          R FMT1", "DSPF", SourceLanguage.Dds, "catálogo")]
    [InlineData("hola", "TXT", SourceLanguage.Unknown, "No se reconoció")]
    public void Parse_SinParser_DevuelveNoAnalizadoConElMotivo(string texto, string tipo, SourceLanguage lenguaje, string motivo)
    {
        // A detected language with no parser and an unrecognised member both come back NotAnalysed
        // with their reason in the message and no symbols.
        var r = SourceParsers.Parse(texto, tipo);

        Assert.Equal((lenguaje, ParseStatus.NotAnalysed), (r.Language, r.Status));
        Assert.Contains(motivo, r.Message, StringComparison.Ordinal);
        Assert.Empty(r.Symbols);
    }

    [Theory]
    [InlineData("**FREE\ntotal = total +", "RPGLE", 70, "60 líneas")]
    [InlineData("PGM\n/* sin cerrar\nCALL PGM(X)", "CLP", 0, "no se cerró")]
    [InlineData("000100 PROCEDURE DIVISION.\n000200     EXEC SQL DELETE FROM TMP", "CBL", 0, "END-EXEC")]
    public void Parse_FuenteIncompleto_DevuelveParcialConElMotivo(string texto, string tipo, int lineasDeRelleno, string motivo)
    {
        // Each padding line appends "  total". In the RPG case it leaves the open assignment
        // unfinished for 70 more lines, and the message mentions 60 lines. The CL case, with an
        // unclosed comment, and the COBOL case, with EXEC SQL and no END-EXEC, need no padding to
        // be reported Partial.
        var r = SourceParsers.Parse(texto + string.Concat(Enumerable.Repeat("\n  total", lineasDeRelleno)), tipo);

        Assert.Equal(ParseStatus.Partial, r.Status);
        Assert.Contains(motivo, r.Message, StringComparison.Ordinal);
    }

    [Fact]
    public void Parse_TextoNulo_Lanza() =>
        Assert.Throws<ArgumentNullException>(() => SourceParsers.Parse(null!, "RPGLE"));
}
