using MibeTo.Core.Abstractions;
using Xunit;

namespace MibeTo.Tests.Ibmi;

/// <summary>Los mandatos CL por QCMDEXC: archivos de salida en QTEMP, bibliotecas, áreas de datos y diario.</summary>
public class MandatosTests(BibliotecaDePrueba b) : IClassFixture<BibliotecaDePrueba>
{
    [Fact]
    public async Task DspfdYDspffd_DescribenFormatosViasMiembrosYCampos()
    {
        string l = b.Lib;
        // Each row becomes an array keyed by file name: [0] RFFILE, [1] RFNAME, [2] RFID, [3]
        // RFLEN, [4] RFFLDN.
        var formatos = (await b.SalidaAsync($"DSPFD FILE({l}/*ALL) TYPE(*RCDFMT)", "ODBARF", "RFFILE, RFNAME, RFID, RFLEN, RFFLDN"))
            .Select(f => f.Split(' ')).ToDictionary(f => f[0]);

        // The logical PEDCLI uses PEDIDOS's record format, so the format name, level ID, length
        // and field count all match.
        Assert.Equal(formatos["PEDIDOS"][1..], formatos["PEDCLI"][1..]);
        // The length 66 follows from the field buffers listed below: ID runs 1–4, NOMBRE 5–46,
        // SALDO 47–51, ALTA 52–61 and the last field 62–66.
        Assert.Equal("CLIENTES 66 5", string.Join(' ', formatos["CLIENTES"][1], formatos["CLIENTES"][3], formatos["CLIENTES"][4]));
        // A marks an arrival-sequence path and K a keyed one. PEDCLI has one row per key field:
        // CLIENTE ascending and IMPORTE descending.
        Assert.Equal(["APUNTES A N  0", "CLIENTES A N  0", "PEDCLI K N CLIENTE 1 A", "PEDCLI K N IMPORTE 2 D", "PEDIDOS A N  0",
                      "QRPGLESRC A N  0", "VCLIENTES A N  0", "VENTAS A N  0"],
            await b.SalidaAsync($"DSPFD FILE({l}/*ALL) TYPE(*ACCPTH)", "ODBAAP", "APFILE, APACCP, APUNIQ, APKEYF, APKEYN, APKSEQ"));
        // Only APUNTES is journaled (to QSQJRN). QRPGLESRC is a source file (S), and VENTAS
        // carries two members.
        Assert.Equal(["APUNTES D 1 1 Y QSQJRN T", "CLIENTES D 1 1 N  T Clientes", "PEDIDOS D 1 1 N  T", "QRPGLESRC S 1 0 N  T",
                      "VENTAS D 2 0 N  T"], await b.SalidaAsync($"DSPFD FILE({l}/*ALL) TYPE(*ATR) FILEATR(*PF)", "ODBAPF",
                      "PHFILE, PHDTAT, PHNOMB, PHMAXM, PHJRNL, PHJRNM, PHSQLT, PHTXT"));
        // PEDCLI is an SQL index over PEDIDOS, and the view VCLIENTES leaves the based-on column
        // empty.
        Assert.Equal(["PEDCLI 1 I PEDIDOS", "VCLIENTES 1 V"], await b.SalidaAsync(
            $"DSPFD FILE({l}/*ALL) TYPE(*ATR) FILEATR(*LF)", "ODBALF", "LGFILE, LGNOFM, LGSQLT, LGBOF"));
        var miembros = await b.SalidaAsync($"DSPFD FILE({l}/*ALL) TYPE(*MBRLIST)", "ODBAML", "MLFILE, MLNAME, MLNRCD, MLCHGC, MLSEU, MLMTXT");
        Assert.Contains("QRPGLESRC PGMA 2 1 RPGLE Programa A", miembros);
        Assert.Contains("VENTAS FEBRERO 1 1", miembros);
        // Every DSPFFD row starts with the file, the format level ID taken from DSPFD, the record
        // length 66 and the SQL type, then the field data. CODIGO_POSTAL_LARGO appears under the
        // system name CODIG00001.
        Assert.Equal(new[] { "ID  1 4 9 0 B N 0", "NOMBRE  5 42 0 0 A N 1208", "SALDO  47 5 9 2 P Y 0", "ALTA  52 10 0 0 L Y 0",
                      "CODIG00001 CODIGO_POSTAL_LARGO 62 5 0 0 A Y 1208" }.Select(c => $"CLIENTES {formatos["CLIENTES"][2]} 66 T {c}"),
            await b.SalidaAsync($"DSPFFD FILE({l}/CLIENTES)", "ODBFFD",
                "WHNAME, WHSEQ, WHRLEN, WHSQLT, WHFLDE, WHALIS, WHIBO, WHFLDB, WHFLDD, WHFLDP, WHFLDT, WHNULL, WHCSID"));
    }

    [Fact]
    public async Task DspdbrDsppgmrefYDspobjd_DanRelacionesReferenciasYDiario()
    {
        string l = b.Lib;
        // Maps each file to its current format level ID so the program references below can be
        // checked against it.
        var formatos = (await b.SalidaAsync($"DSPFD FILE({l}/*ALL) TYPE(*RCDFMT)", "ODBIRF", "RFFILE, RFID"))
            .Select(f => f.Split(' ')).ToDictionary(f => f[0], f => f[1]);

        var relaciones = await b.SalidaAsync($"DSPDBR FILE({l}/*ALL)", "ODBADB", "WHRFI, WHREFI, WHTYPE, WHCSTN");
        // Rows that hold only a file name are files without dependents. The filter keeps the real
        // relations: one C constraint from PEDIDOS and the D data dependencies.
        Assert.Equal(["CLIENTES PEDIDOS C PEDIDOS_CLIENTE_FKEY", "CLIENTES VCLIENTES D", "PEDIDOS PEDCLI D", "PEDIDOS VCLIENTES D"],
            relaciones.Where(r => r.Split(' ').Length > 1));
        Assert.Contains("VENTAS", relaciones);
        // The level IDs PGMA recorded equal the current format IDs, and sorting makes the check
        // independent of outfile row order. CLIENTES is named with its library, while PEDIDOS
        // resolves through *LIBL.
        Assert.Equal([$"PGMA CLIENTES {l} 1 CLIENTES {formatos["CLIENTES"]} 5 *FILE", $"PGMA PEDIDOS *LIBL 6 PEDIDOS {formatos["PEDIDOS"]} 3 *FILE"],
            (await b.SalidaAsync($"DSPPGMREF PGM({l}/*ALL) OBJTYPE(*ALL)", "ODBAPR",
                "WHPNAM, WHFNAM, WHLNAM, WHFUSG, WHRFNM, WHRFSN, WHRFFN, WHOTYP")).Order());
        var objetos = await b.SalidaAsync($"DSPOBJD OBJ({l}/*ALL) OBJTYPE(*ALL) DETAIL(*FULL)", "ODBAOD", "ODOBNM, ODOBTP, ODJRST, ODJRNM");
        Assert.Contains("APUNTES *FILE 1 QSQJRN", objetos);
        Assert.Contains("PGMA *PGM", objetos);

        // Un cambio en la tabla cambia su huella; la del programa sigue siendo la de cuando se compiló.
        await b.Db.ExecuteAsync($"ALTER TABLE {l}.PEDIDOS ADD COLUMN NOTA VARCHAR(60)");
        // The columns are RFID then RFFLDN, so [0] is the new level ID and [1] the field count,
        // which goes from 3 to 4 with the added NOTA column.
        var nuevo = (await b.SalidaAsync($"DSPFD FILE({l}/PEDIDOS) TYPE(*RCDFMT)", "ODBIRF", "RFID, RFFLDN")).Single().Split(' ');
        Assert.Equal("4", nuevo[1]);
        Assert.NotEqual(formatos["PEDIDOS"], nuevo[0]);
        Assert.Contains(formatos["PEDIDOS"], await b.SalidaAsync($"DSPPGMREF PGM({l}/PGMA) OBJTYPE(*PGM)", "ODBIPGR", "WHRFSN"));
    }

    [Fact]
    public async Task MandatosDeCambio_DuplicanLimpianYCambianAreas_OFallanComoElSistema()
    {
        string l = b.Lib, sim = Data.IbmiStandIn.NewLibrary();
        await b.Db.ExecuteCommandAsync($"CRTLIB LIB({sim}) TEXT('Simulacion')");
        // DATA(*NO) copies the file definitions and members without their rows, which the zero
        // counts below confirm for both VENTAS members.
        foreach (var archivo in new[] { "PEDIDOS", "PEDCLI", "VENTAS" })
            await b.Db.ExecuteCommandAsync($"CRTDUPOBJ OBJ({archivo}) FROMLIB({l}) OBJTYPE(*FILE) TOLIB({sim}) DATA(*NO)");
        Assert.Equal(["PEDCLI LF", "PEDIDOS PF", "VENTAS PF"], await b.FilasAsync(
            "SELECT OBJNAME, OBJATTRIBUTE FROM TABLE(QSYS2.OBJECT_STATISTICS(?, '*FILE')) X", sim));
        Assert.Equal(["PEDIDOS PEDIDOS 0", "VENTAS ENERO 0", "VENTAS FEBRERO 0"], await b.FilasAsync("SELECT SYSTEM_TABLE_NAME, " +
            "TABLE_PARTITION, NUMBER_ROWS FROM QSYS2.SYSPARTITIONSTAT WHERE SYSTEM_TABLE_SCHEMA = ? ORDER BY 1, 2", sim));
        // CLRLIB must remove every object but keep the library, leaving the catalog list empty
        // before DLTLIB removes the library itself.
        await b.Db.ExecuteCommandAsync($"CLRLIB LIB({sim})");
        Assert.Empty(await b.FilasAsync("SELECT OBJNAME FROM TABLE(QSYS2.OBJECT_STATISTICS(?, '*ALL')) X", sim));
        await b.Db.ExecuteCommandAsync($"DLTLIB LIB({sim})");

        await b.Db.ExecuteCommandAsync($"CHGDTAARA DTAARA({l}/CONTADOR *ALL) VALUE(123.45)");
        // Doubled single quotes inside the CL string stand for one quote, so the stored value is
        // Luis 'L'.
        await b.Db.ExecuteCommandAsync($"CHGDTAARA DTAARA({l}/NOMBRE *ALL) VALUE('Luis ''L''')");
        Assert.Equal(["123.45", "Luis 'L'"], await b.FilasAsync(
            "SELECT DATA_AREA_VALUE FROM QSYS2.DATA_AREA_INFO WHERE DATA_AREA_LIBRARY = ? ORDER BY DATA_AREA_NAME", l));
        // 123.45 was accepted into CONTADOR, but 1234.5, which has one more integer digit, must
        // fail with CPF1063 in the message.
        var largo = await Assert.ThrowsAsync<Db2Exception>(() => b.Db.ExecuteCommandAsync($"CHGDTAARA DTAARA({l}/CONTADOR *ALL) VALUE(1234.5)"));
        // An unknown command must fail with CPD0030 and vendor code -443. A missing file on the
        // read-only path must fail with CPF2105.
        var desconocido = await Assert.ThrowsAsync<Db2Exception>(() => b.Db.ExecuteCommandAsync("WRKACTJOB"));
        var sinArchivo = await Assert.ThrowsAsync<Db2Exception>(() => b.Db.ExecuteReadOnlyCommandAsync("DLTF FILE(QTEMP/NOESTA)"));
        Assert.Contains("CPF1063", largo.Message);
        Assert.Contains("CPD0030", desconocido.Message);
        Assert.Equal(-443, desconocido.VendorCode);
        Assert.Contains("CPF2105", sinArchivo.Message);
    }

    [Fact]
    public async Task Diario_GuardaLasImagenesYDspjrnLasFiltraPorFechaYTipo()
    {
        string l = b.Lib;
        await b.Db.ExecuteAsync($"INSERT INTO {l}.APUNTES VALUES (1, 'Alta', 10.50), (2, 'Cobro', -3.25)");
        // The record number is read before the delete because afterwards the row is gone, and the
        // journal entry is matched against this value.
        var rrn = await b.FilasAsync($"SELECT RRN(a) FROM {l}.APUNTES a WHERE a.ID = 2");
        await b.Db.ExecuteAsync($"DELETE FROM {l}.APUNTES WHERE ID = 2");
        // FROMTIME starts five minutes back, formatted as MM/dd/yy and HH:mm:ss, so the entries
        // just written fall inside the range.
        var desde = DateTime.Now.AddMinutes(-5);
        // JRNCDE R with ENTTYP DL DR limits the outfile to record deletions. The TYPE5 layout with
        // ENTDTALEN(*CALC) carries the deleted row in JOESD.
        await b.Db.ExecuteReadOnlyCommandAsync($"DSPJRN JRN({l}/QSQJRN) FILE(({l}/APUNTES *FIRST)) RCVRNG(*CURCHAIN) " +
            $"FROMTIME('{desde:MM/dd/yy}' '{desde:HH:mm:ss}') JRNCDE((R)) ENTTYP(DL DR) OUTPUT(*OUTFILE) OUTFILFMT(*TYPE5) " +
            "OUTFILE(QTEMP/ODBJRN) ENTDTALEN(*CALC)");

        // JOESD holds the deleted row: bytes 1–4 are ID 2 as a 4-byte integer, 5–14 the text
        // Cobro, and 15–18 IMPORTE -3.25 packed, with D as the negative sign nibble.
        Assert.Equal([$"DL {b.Db.UserName} {rrn.Single()} APUNTES 00000002 Cobro 0000325D"], await b.FilasAsync(
            "SELECT JOENTT, JOUSER, JOCTRR, JOMBR, HEX(SUBSTR(JOESD, 1, 4)) AS ODBJ000, CAST(SUBSTR(JOESD, 5, 10) AS CHAR(10) CCSID 1208) " +
            "AS ODBJ001, HEX(SUBSTR(JOESD, 15, 4)) AS ODBJ002 FROM QTEMP.ODBJRN ORDER BY JOSEQN DESC FETCH FIRST 500 ROWS ONLY"));
        await b.Db.ExecuteAsync($"UPDATE {l}.APUNTES SET IMPORTE = 11 WHERE ID = 1");
        // Counting every entry for the library gives two PT for the inserts, one DL for the
        // delete, and one UB and one UP for the before and after images of the update.
        Assert.Equal(["DL 1", "PT 2", "UB 1", "UP 1"], await b.FilasAsync("SELECT ENTRY_TYPE, COUNT(*) FROM QSYS2.JOURNAL_ENTRIES " +
            "WHERE OBJECT_LIBRARY = ? GROUP BY ENTRY_TYPE ORDER BY 1", l));
    }
}
