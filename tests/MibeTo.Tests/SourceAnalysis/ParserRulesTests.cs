/*
 * Exercises single rules of the RPG, CL and COBOL parsers, mostly through SourceParsers.Parse,
 * which picks a parser from the member type and the text; one test builds RpgSourceParser
 * directly. Each test parses a few lines and checks the resulting usages, symbols, files, copies
 * or SQL statements. Usages are looked up with SourceParsersTests.Uso, which demands exactly one
 * match by name and 1-based line, and optionally by kind. Tests share only constant strings.
 */
using MibeTo.SourceAnalysis;
using Xunit;
using static MibeTo.Tests.SourceAnalysis.SourceParsersTests;

namespace MibeTo.Tests.SourceAnalysis;

/// <summary>Las reglas de los parsers RPG, CL y COBOL en las que descansa el análisis de un miembro fuente.</summary>
public class ParserRulesTests
{
    // ---------- RPG ----------

    [Theory]
    [InlineData("**FREE\nif total = 0;\ntotal = saldo;\ndow fin = '0';", "RPGLE")]
    [InlineData("     C* comparar\n     C                   IF        Total = 0\n     C                   EVAL      Total = Saldo\n" +
                "     C                   DOW       Fin = '0'", "RPGLE")]
    public void Rpg_ElIgualDeUnaComparacionNoEscribe(string texto, string tipo)
    {
        var r = SourceParsers.Parse(texto, tipo);

        Assert.Equal(UsageKind.Read, Uso(r, "total", 2).Usage);
        Assert.Equal(UsageKind.Write, Uso(r, "total", 3).Usage);
        Assert.Equal(UsageKind.Read, Uso(r, "saldo", 3).Usage);
        Assert.Equal(UsageKind.Read, Uso(r, "fin", 4).Usage);
    }

    [Fact]
    public void Rpg_Mixto_LeeLasLineasLibresSinFree()
    {
        var r = SourceParsers.Parse("""
                 FCLIENTES  IF   E           K DISK
                 D Total           S              9P 2
                   Total = Saldo + 1;
                   chain Clave CLIENTES;
            """, "RPGLE");

        Assert.Equal(SourceLanguage.RpgIvMixed, r.Language);
        Assert.Equal(UsageKind.Write, Uso(r, "Total", 3).Usage);
        Assert.Equal(UsageKind.Read, Uso(r, "CLIENTES", 4, SymbolKind.File).Usage);
    }

    [Fact]
    public void RpgSourceParser_Fijo_SoloLeeComoLibreElBloqueFree()
    {
        var r = new RpgSourceParser(SourceLanguage.RpgIvFixed).Parse(
            "     C                   EVAL      A = 1\n      /FREE\n        b = 2;\n      /END-FREE\n        c = 3;");

        Assert.Equal(UsageKind.Write, Uso(r, "A", 1).Usage);
        Assert.Equal(UsageKind.Write, Uso(r, "b", 3).Usage);
        Assert.DoesNotContain(r.Usages, u => u.Name == "c");
    }

    [Fact]
    public void Rpg_Iii_LeeSusPropiasColumnas()
    {
        var relleno = new string(' ', 11);
        var r = SourceParsers.Parse(string.Join('\n',
            "     FCLIENTESIF  E           K        DISK",
            "     C" + relleno + "CLAVE     CHAINCLIENTES",
            "     C" + relleno + new string(' ', 10) + "MOVE 'A'       CAMPO"), "RPG");

        Assert.Equal(SourceLanguage.RpgIii, r.Language);
        Assert.Equal(("CLIENTES", "I"), Assert.Single(r.Files) is var f ? (f.Name, f.DeclaredType) : default);
        Assert.Equal(UsageKind.Read, Uso(r, "CLIENTES", 2, SymbolKind.File).Usage);
        Assert.Equal(UsageKind.Read, Uso(r, "CLAVE", 2).Usage);
        Assert.Equal(UsageKind.Write, Uso(r, "CAMPO", 3).Usage);
    }

    [Fact]
    public void Rpg_Libre_SubcamposYParametrosSinPalabraClaveYProductoSinBlancos()
    {
        var r = SourceParsers.Parse("**FREE\ndcl-ds cli qualified;\n  nombre char(30);\nend-ds;\ndcl-pr getCli likeds(cli_t);\n" +
                                    "  codigo packed(7:0);\nend-pr;\ntotal = precio*cantidad;", "RPGLE");

        Assert.Equal([("nombre", SymbolKind.Subfield), ("codigo", SymbolKind.Parameter)],
            r.Symbols.Where(s => s.Name is "nombre" or "codigo").Select(s => (s.Name, s.Kind)));
        Assert.Equal(UsageKind.Read, Uso(r, "cantidad", 8).Usage);
    }

    private const string H = "     H DFTACTGRP(*NO)\n";

    /// <summary>
    /// The expected strings show how a copy is normalised. Names are uppercased, a library becomes
    /// a LIB/ prefix, quotes and a trailing // comment are dropped, and a member with no source
    /// file gets QRPGLESRC.
    /// </summary>
    [Theory]
    [InlineData(H + "      /COPY QRPGLESRC,CPYCLI", "QRPGLESRC(CPYCLI)")]
    [InlineData(H + "      /copy mylib/qrpglesrc,cpycli", "MYLIB/QRPGLESRC(CPYCLI)")]
    [InlineData("     C/COPY QCPYSRC,CPYCLI", "QCPYSRC(CPYCLI)")]
    [InlineData("**FREE\n/include 'qrpglesrc,cpycli' // comentario", "QRPGLESRC(CPYCLI)")]
    [InlineData(H + "      /INCLUDE cpycli", "QRPGLESRC(CPYCLI)")]
    public void Rpg_CopyEInclude(string texto, string copia) =>
        Assert.Equal(copia, Assert.Single(SourceParsers.Parse(texto, "RPGLE").Copies).ToString());

    [Fact]
    public void Rpg_SqlFijoSinEndExec_AcabaEnElSiguienteCalculo()
    {
        var r = SourceParsers.Parse(
            "     C/EXEC SQL\n     C+ DELETE FROM TMP\n     C                   EVAL      X = 1", "SQLRPGLE");

        var sql = Assert.Single(r.Statements);
        Assert.Equal((1, 2, "DELETE"), (sql.StartLine, sql.EndLine, sql.Verb));
        Assert.Equal(UsageKind.Write, Uso(r, "X", 3).Usage);
    }

    [Theory]
    [InlineData("CALL")]
    [InlineData("CALLB")]
    public void Rpg_CallConLiteral_AnotaElProgramaSinComillas(string opcode)
    {
        // The "-10" alignment pads the opcode to ten characters, so it fills columns 26–35 and
        // factor 2 starts at 36 for both CALL and CALLB. A quoted name is reported without quotes
        // as a Program, and an unquoted WPGM is still a call.
        var r = SourceParsers.Parse($"     C                   {opcode,-10}'AVISAR'\n     C                   {opcode,-10}WPGM", "RPGLE");

        Assert.Equal((SymbolKind.Program, UsageKind.Call), (Uso(r, "AVISAR", 1).Kind, Uso(r, "AVISAR", 1).Usage));
        Assert.Equal(UsageKind.Call, Uso(r, "WPGM", 2).Usage);
    }

    /// <summary>
    /// Fixed D specs and free dcl-pr lines must give the same usages for the four prototypes.
    /// </summary>
    [Theory]
    [InlineData("     D Avisar          PR                  EXTPGM('AVISAR')\n     D Sumar           PR                  EXTPROC('SUMAR')\n" +
                "     D Ejecutar        PR                  EXTPROC(*CL:'QCMDEXC')\n     D Local           PR                  EXTPROC(*DCLCASE)")]
    [InlineData("**FREE\ndcl-pr Avisar extpgm('AVISAR');\ndcl-pr Sumar extproc('SUMAR');\n" +
                "dcl-pr Ejecutar extproc(*CL:'QCMDEXC');\ndcl-pr Local extproc(*dclcase);")]
    public void Rpg_ExtpgmYExtproc_ElProgramaOProcedimientoNombradoEsUnUso(string texto)
    {
        var r = SourceParsers.Parse(texto, "RPGLE");

        Assert.Equal(UsageKind.Read, r.Usages.Single(u => u.Name == "AVISAR").Usage);
        Assert.Equal(UsageKind.Read, r.Usages.Single(u => u.Name == "SUMAR").Usage);
        // Un valor especial no es un nombre: el procedimiento es el literal que le sigue.
        Assert.Equal(UsageKind.Read, r.Usages.Single(u => u.Name == "QCMDEXC").Usage);
        // *DCLCASE has no literal after it, so Local adds no usage, and no special value is taken
        // as a name.
        Assert.DoesNotContain(r.Usages, u => u.Name.StartsWith('*'));
    }

    [Theory]
    [InlineData("chain (pCliente: wTipo) CLIENTES;")]
    [InlineData("setll ( pCliente : wTipo ) CLIENTES;")]
    public void Rpg_ClaveCompuesta_ElArchivoVaTrasLaListaDeClaves(string sentencia)
    {
        var r = SourceParsers.Parse("**FREE\n" + sentencia, "RPGLE");

        Assert.Equal("CLIENTES", Assert.Single(r.Usages, u => u.Kind == SymbolKind.File).Name);
        Assert.Equal(UsageKind.Read, Uso(r, "wTipo", 2).Usage);
    }

    // ---------- CL ----------

    [Fact]
    public void Cl_ContinuacionesComentariosYParametrosPosicionales()
    {
        var r = SourceParsers.Parse("""
            PGM
            DCL &NOM *CHAR 10   /* posicional */
            RUNSQL SQL('DELETE FROM TMP+
                        CLI')
            /* comentario de varias líneas
               CALL PGM(NOCUENTA) */
            IF (&NOM *EQ 'X') THEN(CALL PGM(PGMA))
            ELSE CALL PGMB (&NOM)
            CHGVAR &NOM -
            'Y'
            IF (&NOM *EQ 'Y') (CALL PGMC)
            INCLUDE SRCMBR(INC1) SRCFILE(*LIBL/QCLSRC)
            ENDPGM
            """, "CLP");

        var nom = Assert.Single(r.Symbols);
        Assert.Equal(("NOM", SymbolKind.Variable, "*CHAR", 2), (nom.Name, nom.Kind, nom.DeclaredType, nom.Line));
        Assert.Equal(["TMPCLI"], Assert.Single(r.Statements).Tables);
        Assert.DoesNotContain(r.Usages, u => u.Name == "NOCUENTA");
        Assert.Equal(UsageKind.Call, Uso(r, "PGMA", 7).Usage);
        Assert.Equal(SymbolKind.Program, Uso(r, "PGMB", 8).Kind);
        // A variable passed as a CALL parameter counts as ReadWrite.
        Assert.Equal(UsageKind.ReadWrite, Uso(r, "NOM", 8).Usage);
        Assert.Equal(UsageKind.Write, Uso(r, "NOM", 9).Usage);
        Assert.Equal(UsageKind.Call, Uso(r, "PGMC", 11).Usage);
        // *LIBL leaves the copy's library empty.
        Assert.Equal((string.Empty, "QCLSRC", "INC1"), Assert.Single(r.Copies) is var c ? (c.Library, c.File, c.Member) : default);
    }

    [Fact]
    public void Cl_RcvfYSndfUsanElArchivoDeSuOpnid()
    {
        // OPNID(CLI) gives that file the prefix CLI_, and the file without OPNID has no prefix.
        // SNDRCVF and SNDF without OPNID act on PANTALLA, the file declared without one. SNDRCVF
        // counts as ReadWrite and SNDF as Write, while RCVF OPNID(CLI) reads CLIENTES.
        var r = SourceParsers.Parse(
            "DCLF FILE(CLIENTES) OPNID(CLI)\nDCLF FILE(PANTALLA)\nSNDRCVF RCDFMT(FMT01)\nRCVF OPNID(CLI)\nSNDF", "CLLE");

        Assert.Equal(["CLI_", null], r.Files.Select(f => f.Prefix));
        Assert.Equal(UsageKind.ReadWrite, Uso(r, "PANTALLA", 3).Usage);
        Assert.Equal(SymbolKind.RecordFormat, Uso(r, "FMT01", 3).Kind);
        Assert.Equal(UsageKind.Read, Uso(r, "CLIENTES", 4).Usage);
        Assert.Equal(UsageKind.Write, Uso(r, "PANTALLA", 5).Usage);
    }

    // ---------- COBOL ----------

    [Fact]
    public void Cobol_SoloLeeElAreaDeCodigo()
    {
        // Columns 1–6 hold sequence numbers, and "*" or "/" in column 7 marks a comment line. Text
        // from column 73, here IDENT123 after padding to 72, is ignored, and "*>" starts an inline
        // comment. That leaves only E, F, G and H.
        var r = SourceParsers.Parse(string.Join('\n',
            "000100 PROCEDURE DIVISION.",
            "000200*    MOVE A TO B.",
            "000300/    MOVE C TO D.",
            "000400     MOVE E TO F.".PadRight(72) + "IDENT123",
            "000500     MOVE G TO H. *> MOVE I TO J"), "CBL");

        Assert.Equal(["E", "F", "G", "H"], r.Usages.Select(u => u.Name));
    }

    [Fact]
    public void Cobol_DatosQueRemitenAOtros()
    {
        var r = SourceParsers.Parse("""
            000100 DATA DIVISION.
            000200 WORKING-STORAGE SECTION.
            000300 01  WS-FECHA        PIC 9(8).
            000400 01  WS-FECHA-R      REDEFINES WS-FECHA.
            000500     05 WS-ANIO      PIC 9(4).
            000600 01  WS-TABLA.
            000700     05 WS-N         PIC 99.
            000800     05 WS-ELEM      OCCURS 1 TO 50 DEPENDING ON WS-N
            000900                     INDEXED BY IX-ELEM PIC X(10).
            001000 01  FILLER          PIC X(5).
            """, "CBLLE");

        Assert.Equal(SymbolKind.DataStructure, r.Symbols.Single(s => s.Name == "WS-FECHA-R").Kind);
        Assert.Equal(UsageKind.Read, Uso(r, "WS-FECHA", 4).Usage);
        Assert.Equal(UsageKind.Read, Uso(r, "WS-N", 8).Usage);
        Assert.Equal((SymbolKind.Subfield, "X(10)"), r.Symbols.Where(s => s.Name == "WS-ELEM").Select(s => (s.Kind, s.DeclaredType)).Single());
        Assert.Equal((SymbolKind.Variable, 9), r.Symbols.Where(s => s.Name == "IX-ELEM").Select(s => (s.Kind, s.Line)).Single());
        Assert.Equal(7, r.Symbols.Count);
    }

    private const string Verbos = """
        000100 PROCEDURE DIVISION.
        000200     MOVE A TO B C.
        000300     ADD 1 TO D GIVING E.
        000400     COMPUTE F = G * 2.
        000500     SET H TO TRUE.
        000600     PERFORM I TIMES.
        000700     CALL PROCEDURE 'proc1' USING BY CONTENT J.
        000800     READ ARCH INTO K.
        000900     STRING L DELIMITED BY SIZE INTO M.
        """;

    /// <summary>
    /// Each row fixes one operand. MOVE writes every target after TO, COMPUTE writes its left side
    /// and reads its right side, and SET ... TO TRUE writes. PERFORM ... TIMES reads its count, and
    /// CALL PROCEDURE records a call to the literal. BY CONTENT reads, READ ... INTO reads the file
    /// and writes K, and STRING reads L and writes M.
    /// </summary>
    [Theory]
    [InlineData("A", UsageKind.Read)]
    [InlineData("C", UsageKind.Write)]
    [InlineData("D", UsageKind.ReadWrite)]
    [InlineData("E", UsageKind.Write)]
    [InlineData("F", UsageKind.Write)]
    [InlineData("G", UsageKind.Read)]
    [InlineData("H", UsageKind.Write)]
    [InlineData("I", UsageKind.Read)]
    [InlineData("proc1", UsageKind.Call)]
    [InlineData("J", UsageKind.Read)]
    [InlineData("ARCH", UsageKind.Read)]
    [InlineData("K", UsageKind.Write)]
    [InlineData("L", UsageKind.Read)]
    [InlineData("M", UsageKind.Write)]
    public void Cobol_LoQueHaceCadaVerboConSusDatos(string nombre, UsageKind uso) =>
        Assert.Equal(uso, Assert.Single(SourceParsers.Parse(Verbos, "CBL").Usages, u => u.Name == nombre).Usage);

    /// <summary>
    /// DATABASE- and FORMATFILE- prefixes and a quoted LIB/FILE name each give the name after the
    /// prefix or slash. A bare device such as DISK falls back to the internal name ARCH.
    /// </summary>
    [Theory]
    [InlineData("DATABASE-CLIENTES", "CLIENTES")]
    [InlineData("'MYLIB/CLIENTES'", "CLIENTES")]
    [InlineData("FORMATFILE-PANTALLA", "PANTALLA")]
    [InlineData("DISK", "ARCH")]
    public void Cobol_ElAssignNombraElArchivoExterno(string assign, string externo)
    {
        var r = SourceParsers.Parse(
            $"000100 ENVIRONMENT DIVISION.\n000200 FILE-CONTROL.\n000300     SELECT ARCH ASSIGN TO {assign}.", "CBLLE");

        Assert.Equal(("ARCH", externo), r.Files.Select(f => (f.Name, f.ExternalSource)).Single());
    }
}
