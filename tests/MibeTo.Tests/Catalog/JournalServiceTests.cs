using System.Globalization;
using MibeTo.Catalog;
using MibeTo.Core.Abstractions;
using MibeTo.DataEditor;
using MibeTo.Tests.Data;

namespace MibeTo.Tests.Catalog;

/// <summary>Las entradas del diario de un archivo del IBM i, con cada campo de la imagen del registro.</summary>
public class JournalServiceTests(LibraryFixture fixture) : IClassFixture<LibraryFixture>
{
    private IDb2Connection Db => fixture.Connection;
    private string Lib => fixture.Library;

    /// <summary>
    /// The journal reader also needs the catalog reader and the physical file metadata, so each
    /// test builds the full set on the fixture connection.
    /// </summary>
    private JournalService Service() => new(Db, new Db2CatalogReader(Db), new PhysicalFileMetadataService(Db));

    [Fact]
    public async Task LeeLasAltasCambiosYBajas_ConSusCamposYLaFilaParaReinsertar()
    {
        await Db.ExecuteAsync($"CREATE TABLE {Lib}.MOVIM (ID INTEGER NOT NULL PRIMARY KEY, CONCEPTO CHAR(10) NOT NULL, IMPORTE DECIMAL(7, 2) NOT NULL, " +
            "FECHA DATE, NOTA VARCHAR(20))");
        await Db.ExecuteAsync("INSERT INTO QSYS2.JOURNALED_OBJECTS (OBJECT_LIBRARY, OBJECT_NAME, JOURNAL_LIBRARY, JOURNAL_NAME) " +
            "VALUES (?, 'MOVIM', 'DIARIOS', 'JRNMOV')", [Lib]);
        // ID 16 is inserted first, so it gets RRN 1, and it is deleted later. 16 is also chosen
        // because its binary image in hexadecimal does not read as the number 16.
        await Db.ExecuteAsync($"INSERT INTO {Lib}.MOVIM VALUES (16, 'Uno', 10.5, '2024-03-01', 'Nota uno'), (2, 'Dos', -20, '2024-03-02', 'Otra')");
        await Db.ExecuteAsync($"UPDATE {Lib}.MOVIM SET IMPORTE = 22.25 WHERE ID = 2");
        await Db.ExecuteAsync($"DELETE FROM {Lib}.MOVIM WHERE ID = 16");
        var service = Service();

        var (plan, layout) = await service.LoadPlanAsync(Lib, "MOVIM");
        var fields = RecordEditorPlan.Build((await new Db2CatalogReader(Db).GetTableAsync(Lib, "MOVIM"))!, layout).Fields;
        // Entry types are passed as one space-separated list of raw codes. A null start and a null
        // end read the whole journal.
        var entries = await service.ReadAsync(plan, layout!, fields, null, null, "PT UP DL");
        // A start one hour in the future must give no entries, not an error.
        var futuras = await service.ReadAsync(plan, layout!, fields, DateTimeOffset.Now.AddHours(1), null, "PT UP DL");

        Assert.True(plan.CanRead, plan.ProblemMessage);
        Assert.Equal(new SystemDateSettings("*MDY", "/", ":"), await service.ReadDateSettingsAsync());
        // Entries come newest first: the delete of 16, the update of 2, then the two inserts in
        // reverse order. So entries[2] is the insert of ID 2.
        Assert.Equal(["DL", "UP", "PT", "PT"], entries.Select(e => e.RawType));
        Assert.True(entries.Select(e => e.Sequence).SequenceEqual(entries.Select(e => e.Sequence).OrderDescending()));
        Assert.Equal(1L, entries[0].Rrn);
        Assert.All(entries, e => Assert.Equal("MOVIM", e.Member));
        // Skip(1) leaves out ID, field 0.
        Assert.Equal(["CONCEPTO", "IMPORTE", "FECHA", "NOTA"], entries[1].Fields.Skip(1).Select(f => f.Name));
        // The update entry carries the after image, 22.25. The insert of the same row still shows
        // the original -20.
        Assert.Equal(("Dos", 22.25m), (entries[1].Fields[1].Text, decimal.Parse(entries[1].Fields[2].Text!, CultureInfo.InvariantCulture)));
        Assert.Equal(-20m, decimal.Parse(entries[2].Fields[2].Text!, CultureInfo.InvariantCulture));
        Assert.All(entries.SelectMany(e => e.Fields), f => Assert.Null(f.Problem));
        Assert.Empty(futuras);

        // ToRow rebuilds the deleted row from the delete entry's image, so it can be inserted
        // again.
        var borrada = JournalService.ToRow(entries[0], fields);
        Assert.Equal(("Uno", 10.5m), (borrada.Current(1), Convert.ToDecimal(borrada.Current(2), CultureInfo.InvariantCulture)));
        // The date text stays in ISO form, although the system date format above is *MDY.
        Assert.Equal(("2024-03-01", "Nota uno", "Nota uno"), (entries[0].Fields[3].Text, entries[0].Fields[4].Text, borrada.Current(4)));
        Assert.Equal(16L, Convert.ToInt64(borrada.Current(0)));   // el binario se ve en hexadecimal (00000010), no es el número 10
    }

    [Fact]
    public async Task UnArchivoSinDiarioNoSeLee()
    {
        await Db.ExecuteAsync($"CREATE TABLE {Lib}.SINDIARIO (ID INTEGER NOT NULL)");
        var service = Service();

        var (plan, layout) = await service.LoadPlanAsync(Lib, "SINDIARIO");
        // A missing file gives a plan that cannot read instead of throwing.
        // RecordEditorService.LoadPlanAsync throws in the same case.
        var (noExiste, _) = await service.LoadPlanAsync(Lib, "NOEXISTE");

        Assert.False(plan.CanRead);
        Assert.False(noExiste.CanRead);
        // Reading with a plan that cannot read throws rather than returning an empty list.
        await Assert.ThrowsAsync<Db2Exception>(() => service.ReadAsync(plan, layout!, [], null, null));
    }
}
