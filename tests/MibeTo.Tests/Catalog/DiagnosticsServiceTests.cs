/*
 * Plants an invalid packed value in one record, then checks that the diagnostics service finds it
 * by scanning, dumps that record's bytes, repairs it and scans clean afterwards. A second test
 * covers a file that does not exist and a record that is not there. The record layout comes from
 * the physical-file metadata combined with the catalog into a RecordEditorPlan, and the service
 * calls take that plan's fields and identity.
 */
using MibeTo.Catalog;
using MibeTo.Core.Abstractions;
using MibeTo.DataEditor;
using MibeTo.Tests.Data;

namespace MibeTo.Tests.Catalog;

/// <summary>Los decimales corruptos de un archivo del IBM i: barrido, volcado, arreglo y búsqueda de campos.</summary>
public class DiagnosticsServiceTests(LibraryFixture fixture) : IClassFixture<LibraryFixture>
{
    private IDb2Connection Db => fixture.Connection;
    private string Lib => fixture.Library;

    [Fact]
    public async Task ElBarridoEncuentraElEmpacadoRotoQueSeVuelcaYSeArregla()
    {
        await Db.ExecuteAsync($"CREATE TABLE {Lib}.SALDOS (CODIGO DECIMAL(7, 0) NOT NULL PRIMARY KEY, NOMBRE CHAR(20), SALDO DECIMAL(9, 2))");
        await Db.ExecuteAsync($"INSERT INTO {Lib}.SALDOS VALUES (1, 'Ana', 10.5), (2, 'Luis', -3), (3, 'Eva', 0)");
        // El registro 2 lleva blancos en SALDO, como los deja un programa que escribe el registro sin comprobarlo.
        await Db.ExecuteAsync($"INSERT INTO QSYS2.INVALID_DECIMAL_DATA VALUES ('{Lib}', 'SALDOS', 2, 'SALDO', ?)",
            [Convert.FromHexString("4040404040")]);
        // The file layout is read first because both the plan and the dump need byte positions.
        var disposicion = await new PhysicalFileMetadataService(Db).ReadAsync(Lib, "SALDOS");
        var plan = RecordEditorPlan.Build((await new Db2CatalogReader(Db).GetTableAsync(Lib, "SALDOS"))!, disposicion);
        var servicio = new DiagnosticsService(Db);

        // A page size of 2 over three records forces a second page; RowsRead of 3 shows the scan
        // went past the first one.
        var barrido = await servicio.ScanDecimalsAsync(Lib, "SALDOS", plan.Fields, pageSize: 2);
        // The record is located by its key value 2, passed as a decimal because CODIGO is
        // DECIMAL(7, 0).
        var volcado = await servicio.DumpRecordAsync(Lib, "SALDOS", plan.Fields, plan.Identity, [2m], disposicion);
        var escritos = await servicio.FixDecimalAsync(Lib, "SALDOS", barrido.Errors[0]);
        var despues = await servicio.ScanDecimalsAsync(Lib, "SALDOS", plan.Fields);
        var campos = await servicio.SearchFieldsAsync(Lib, "s*do");

        var error = Assert.Single(barrido.Errors);
        Assert.Equal((3L, false, 2L, "SALDO", "4040404040"), (barrido.RowsRead, barrido.Stopped, error.Rrn, error.Field, error.Hex));
        // Positions follow the packed sizes. DECIMAL(7, 0) takes 4 bytes, so NOMBRE starts at 5.
        // Its 20 bytes of CHAR put SALDO at 25, and DECIMAL(9, 2) takes 5 bytes.
        Assert.Equal([("CODIGO", 1, 4, "00 00 00 2F"), ("NOMBRE", 5, 20, null), ("SALDO", 25, 5, "40 40 40 40 40")],
            volcado.Select(d => (d.Name, d.BufferPosition, d.ByteLength, d.Name == "NOMBRE" ? null : d.Hex)));
        Assert.Equal(error.Problem, volcado[2].Decoded);
        // The repair writes one record, and the rescan still reads all three.
        Assert.Equal((1, 3L), (escritos, despues.RowsRead));
        Assert.Empty(despues.Errors);
        // The generic pattern "s*do" matches only SALDO among the fields in the library.
        Assert.Equal([("SALDOS", "SALDO", "DECIMAL")], campos.Select(c => (c.Table, c.Column, c.DataType)));
    }

    [Fact]
    public async Task UnArchivoQueNoSePuedeLeerParaElBarridoYUnRegistroQueNoEstaNoSeVuelca()
    {
        await Db.ExecuteAsync($"CREATE TABLE {Lib}.VACIO (ID DECIMAL(5, 0) NOT NULL PRIMARY KEY, IMPORTE DECIMAL(7, 2))");
        var plan = RecordEditorPlan.Build((await new Db2CatalogReader(Db).GetTableAsync(Lib, "VACIO"))!);
        var servicio = new DiagnosticsService(Db);

        // Scanning a file that does not exist stops with nothing read instead of throwing.
        var barrido = await servicio.ScanDecimalsAsync(Lib, "NOEXISTE", plan.Fields);

        Assert.Equal((true, 0L), (barrido.Stopped, barrido.RowsRead));
        // Key 1 is absent from the empty VACIO table, so the dump is empty.
        Assert.Empty(await servicio.DumpRecordAsync(Lib, "VACIO", plan.Fields, plan.Identity, [1m]));
    }
}
