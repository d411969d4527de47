/*
 * Covers helpers that build SQL and CL text without a connection. DiagnosticsSql and PackedDecimal
 * find and repair bad packed or zoned bytes, DataAreaCommand prepares CHGDTAARA, and JournalPlan
 * with JournalSqlBuilder reads a journal through a DSPJRN outfile in QTEMP. The models come from
 * EditorModelos, whose CLIENTES file has the packed fields CLICOD and CLISAL.
 */
using MibeTo.Core.Abstractions;
using MibeTo.DataEditor.Diagnostics;
using MibeTo.DataEditor.Journal;
using MibeTo.DataEditor.Objects;
using Xunit;
using static MibeTo.Tests.DataEditor.EditorModelos;

namespace MibeTo.Tests.DataEditor;

public class DiagnosticsTests
{
    [Fact]
    public void Diagnostico_LeeElHexDeLosEmpacadosYSenalaLosInvalidos()
    {
        var plan = Plan();

        // Only the numeric fields are hex-dumped, with aliases taken from the field index
        // (ODBD000, ODBD002). Rows are ordered by RRN and paged with OFFSET 1000 and FETCH 500.
        Assert.Equal("SELECT RRN(a) AS ODBRRN, HEX(a.CLICOD) AS ODBD000, HEX(a.CLISAL) AS ODBD002 FROM VENTAS.CLIENTES a " +
                     "ORDER BY RRN(a) OFFSET 1000 ROWS FETCH FIRST 500 ROWS ONLY FOR READ ONLY WITH NC",
            DiagnosticsSql.ScanSql("VENTAS", "CLIENTES", plan.Fields, 1000, 500));

        // CheckRow takes the hex text keyed by field index, plus the RRN. Only CLICOD is reported;
        // CLISAL's 00000012345D is valid and decodes to -123.45 at scale 2.
        var errores = DiagnosticsSql.CheckRow(plan.Fields, 7, new Dictionary<int, string> { [0] = "40404040", [2] = "00000012345D" });

        var error = Assert.Single(errores);
        Assert.Equal((7L, "CLICOD", "40404040"), (error.Rrn, error.Field, error.Hex));
        Assert.Equal(-123.45m, PackedDecimal.ReadPacked(PackedDecimal.FromHex("00 00 00 12 34 5D"), 2).Value);
        // The repair sets the field to zero in a single row, whose RRN is the ? parameter.
        Assert.Equal("UPDATE VENTAS.CLIENTES a SET CLICOD = 0 WHERE RRN(a) = ?", DiagnosticsSql.FixSql("VENTAS", "CLIENTES", error.Field));
        // DumpSql hex-dumps every field and picks the row by the plan's identity, the CLICOD key.
        Assert.Equal("SELECT RRN(a) AS ODBRRN, HEX(a.CLICOD) AS ODBD000, HEX(a.CLINOM) AS ODBD001, HEX(a.CLISAL) AS ODBD002, " +
                     "HEX(a.CLIALT) AS ODBD003 FROM VENTAS.CLIENTES a WHERE a.CLICOD = ? FOR READ ONLY WITH NC",
            DiagnosticsSql.DumpSql("VENTAS", "CLIENTES", plan.Fields, plan.Identity));
    }

    /// <summary>
    /// Packed bytes hold two digits each, with the sign in the last nibble; zoned bytes hold one
    /// digit each, with the sign in the last zone. BadNibbleIndex is -1 when the value is valid, or
    /// else the zero-based failing nibble: 1 for the A in 1A345C, 5 for the trailing 0 in 123450, 2
    /// for the 7 zone in F172.
    /// </summary>
    [Theory]
    [InlineData(true, "12345C", 2, "123.45", -1)]
    [InlineData(true, "12345B", 0, "-12345", -1)]
    [InlineData(true, "00001F", 3, "0.001", -1)]
    [InlineData(true, "1A345C", 0, null, 1)]
    [InlineData(true, "123450", 0, null, 5)]
    [InlineData(false, "F1F2D3", 1, "-12.3", -1)]
    [InlineData(false, "F1F2", 0, "12", -1)]
    [InlineData(false, "F1FAF3", 0, null, 3)]
    [InlineData(false, "F172", 0, null, 2)]
    public void PackedDecimal_DecodificaEmpacadosYZoneados(bool packed, string hex, int scale, string? value, int badNibble)
    {
        var bytes = PackedDecimal.FromHex(hex)!;

        var check = packed ? PackedDecimal.ReadPacked(bytes, scale) : PackedDecimal.ReadZoned(bytes, scale);

        Assert.Equal(value is not null, check.Valid);
        // An invalid value must report 0 as its Value.
        Assert.Equal(value is null ? 0m : decimal.Parse(value, System.Globalization.CultureInfo.InvariantCulture), check.Value);
        Assert.Equal(badNibble, check.BadNibbleIndex);
    }

    [Fact]
    public void PackedDecimal_HexYTamanos()
    {
        // FromHex skips spaces and ignores case; an odd digit count or a non-hex character gives
        // null.
        Assert.Equal([0x1A, 0x2B], PackedDecimal.FromHex(" 1a 2B"));
        Assert.Null(PackedDecimal.FromHex("ABC"));
        Assert.Null(PackedDecimal.FromHex("ZZ"));
        // A packed field holds one digit per nibble plus a sign nibble, so 7 and 6 digits both
        // need 4 bytes and 1 digit needs 1.
        Assert.Equal((4, 4, 1), (PackedDecimal.PackedBytes(7), PackedDecimal.PackedBytes(6), PackedDecimal.PackedBytes(1)));
        // ScanSql throws when the only field given is CLINOM, the char field.
        Assert.Throws<InvalidOperationException>(() =>
            DiagnosticsSql.ScanSql("VENTAS", "CLIENTES", [Plan().Fields[1]], 0, 10));
        // The quote inside the text is doubled; with heading: false the label is a TEXT IS label.
        Assert.Equal("LABEL ON COLUMN VENTAS.CLIENTES (CLINOM TEXT IS 'D''Ana')",
            DiagnosticsSql.LabelSql("VENTAS", "CLIENTES", "CLINOM", "D'Ana", heading: false));
    }
}

public class DataAreaCommandTests
{
    [Fact]
    public void Prepare_MontaElChgdtaaraDeUnAreaDecimal()
    {
        var area = new DataAreaInfo { Library = "VENTAS", Name = "CONTADOR", RawType = "*DEC", Length = 5, Decimals = 2 };

        // A comma is accepted as the decimal separator, and the value is cut to 2 decimals: 12,345
        // becomes 12.34, not rounded.
        var prepared = DataAreaCommand.Prepare(area, "12,345");

        Assert.True(prepared.Ok);
        Assert.Equal("CHGDTAARA DTAARA(VENTAS/CONTADOR *ALL) VALUE(12.34)", prepared.Command);
    }

    /// <summary>
    /// *CHAR rejects text longer than Length. *DEC rejects non-numbers and too many integer digits:
    /// 1234 does not fit (5, 2), which leaves 3. *LGL turns sí into '1'. *LDA is refused even for
    /// one character.
    /// </summary>
    [Theory]
    [InlineData("*CHAR", 10, 0, "D'Ana", "VALUE('D''Ana')")]
    [InlineData("*CHAR", 3, 0, "ABCD", null)]
    [InlineData("*DEC", 5, 2, "-1", "VALUE(-1.00)")]
    [InlineData("*DEC", 5, 2, "1234", null)]
    [InlineData("*DEC", 5, 2, "abc", null)]
    [InlineData("*LGL", 1, 0, "sí", "VALUE('1')")]
    [InlineData("*LGL", 1, 0, "x", null)]
    [InlineData("*LDA", 1024, 0, "x", null)]
    public void Prepare_ValidaSegunElTipo(string type, int length, int decimals, string value, string? expected)
    {
        var area = new DataAreaInfo { Library = "VENTAS", Name = "AREA", RawType = type, Length = length, Decimals = decimals };

        var prepared = DataAreaCommand.Prepare(area, value);

        Assert.Equal(expected is not null, prepared.Ok);
        if (expected is null) Assert.NotNull(prepared.Error);
        else Assert.Equal("CHGDTAARA DTAARA(VENTAS/AREA *ALL) " + expected, prepared.Command);
    }
}

public class JournalSqlTests
{
    [Fact]
    public void Diario_VuelcaConDspjrnAQtempYCortaLaImagenPorCampos()
    {
        // The lowercase library and file names come out uppercased in the command.
        var plan = JournalPlan.Build("ventas", "clientes", null, true, "DIARIOS", "QSQJRN", hasLayout: true);
        var builder = new JournalSqlBuilder(plan, Descripcion().Fields);

        // FROMTIME is written in the date format and separators passed in (*DMY, / and :), with a
        // two-digit year.
        var command = builder.DisplayJournalCommand(new DateTimeOffset(2024, 1, 31, 8, 5, 0, TimeSpan.Zero), null,
            "DL DR", "*DMY", "/", ":");

        Assert.Equal("DSPJRN JRN(DIARIOS/QSQJRN) FILE((VENTAS/CLIENTES *FIRST)) RCVRNG(*CURCHAIN) " +
                     "FROMTIME('31/01/24' '08:05:00') JRNCDE((R)) ENTTYP(DL DR) OUTPUT(*OUTFILE) OUTFILFMT(*TYPE5) " +
                     "OUTFILE(QTEMP/ODBJRN) ENTDTALEN(*CALC)", command);
        // EnsureReadOnlyCommand accepts both the DSPJRN and the DLTF of the outfile and returns
        // the command name.
        Assert.Equal("DSPJRN", TemporaryOperationGuard.EnsureReadOnlyCommand(command));
        Assert.Equal("DLTF", TemporaryOperationGuard.EnsureReadOnlyCommand(JournalSqlBuilder.DeleteOutFileCommand()));
        // JOESD is cut at each field's BufferPosition and ByteLength from Descripcion: 1/4, 5/30,
        // 35/6 and 41/10. The packed fields stay hex, CLINOM is cast with its CCSID 284, newest
        // entries come first, and the result is capped at 100 rows.
        Assert.Equal("SELECT JOSEQN, JOTSTP, JOENTT, JOUSER, JOJOB, JOCTRR, JOMBR, HEX(SUBSTR(JOESD, 1, 4)) AS ODBJ000, " +
                     "CAST(SUBSTR(JOESD, 5, 30) AS CHAR(30) CCSID 284) AS ODBJ001, HEX(SUBSTR(JOESD, 35, 6)) AS ODBJ002, " +
                     "CAST(SUBSTR(JOESD, 41, 10) AS CHAR(10)) AS ODBJ003 FROM QTEMP.ODBJRN ORDER BY JOSEQN DESC " +
                     "FETCH FIRST 100 ROWS ONLY", builder.SelectSql(100));
    }

    /// <summary>
    /// Each case leaves out one condition and expects its own problem; CanRead and a null
    /// ProblemMessage hold only when no problem is found.
    /// </summary>
    [Theory]
    [InlineData(false, "DIARIOS", true, JournalProblem.NotJournaled)]
    [InlineData(true, null, true, JournalProblem.JournalUnknown)]
    [InlineData(true, "DIARIOS", false, JournalProblem.LayoutUnknown)]
    [InlineData(true, "DIARIOS", true, null)]
    public void Plan_DiceSiSePuedeLeerElDiario(bool journaled, string? journalLibrary, bool layout, JournalProblem? problem)
    {
        var plan = JournalPlan.Build("VENTAS", "CLIENTES", null, journaled, journalLibrary, "QSQJRN", layout);

        Assert.Equal(problem, plan.Problem);
        Assert.Equal(problem is null, plan.CanRead);
        Assert.Equal(problem is null, plan.ProblemMessage is null);
    }
}
