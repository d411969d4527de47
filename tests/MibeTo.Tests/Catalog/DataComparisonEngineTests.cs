using MibeTo.Catalog;
using MibeTo.Compare.DataComparison;
using MibeTo.Core.Abstractions;
using MibeTo.Tests.Data;

namespace MibeTo.Tests.Catalog;

/// <summary>Los datos de un archivo en dos bibliotecas, comparados en el IBM i y sincronizados.</summary>
public class DataComparisonEngineTests(DosBibliotecas libs) : IClassFixture<DosBibliotecas>
{
    private IDb2Connection Db => libs.Connection;

    private DataComparisonRequest Request(string file, string? filter = null, bool hash = false) => new()
    {
        SourceLibrary = libs.Origen, TargetLibrary = libs.Destino, FileName = file,
        KeyMode = KeyMode.ChosenFields, KeyFields = ["ID"], WhereFilter = filter, UseHashFastCompare = hash,
    };

    private async Task CrearAsync(string file, string origen, string destino)
    {
        foreach (var (lib, filas) in new[] { (libs.Origen, origen), (libs.Destino, destino) })
        {
            await Db.ExecuteAsync($"CREATE TABLE {lib}.{file} (ID INTEGER NOT NULL PRIMARY KEY, NOMBRE VARCHAR(30), SALDO DECIMAL(9, 2))");
            await Db.ExecuteAsync($"INSERT INTO {lib}.{file} VALUES {filas}");
        }
    }

    [Fact]
    public async Task ComparaLosRegistrosYAnadeAlDestinoLosQueFaltan()
    {
        await CrearAsync("CLIENTES", "(1, 'Ana', 10), (2, 'Luis', 20), (3, 'Eva', 30), (4, 'Pío', 40)",
            "(1, 'Ana', 10), (2, 'Luis', 25), (5, 'Sol', 50)");
        var engine = new DataComparisonEngine(Db);

        var preflight = await engine.PreflightAsync(Request("CLIENTES"));
        var result = await engine.RunAsync(preflight.Plan, preflight);
        var soloOrigen = await engine.ReadPageAsync(DataDifferenceKind.OnlyInSource, 0, 10);
        var soloDestino = await engine.ReadPageAsync(DataDifferenceKind.OnlyInTarget, 0, 10);
        var sync = await engine.BuildSyncPlanAsync(preflight.Plan);
        var added = await engine.SyncMissingAsync(sync);

        Assert.True(preflight.CanRun, preflight.Blocked ?? preflight.Plan.ProblemMessage);
        Assert.Equal((4L, 3L), (preflight.SourceRecords, preflight.TargetRecords));
        Assert.Equal((1L, 1L, 2L, 1L), (result.EqualCount, result.DifferentCount, result.OnlyInSourceCount, result.OnlyInTargetCount));
        Assert.Equal(["NOMBRE", "SALDO"], result.ComparedFields);
        Assert.Equal(("SALDO", 1L), Assert.Single(result.ByField) is var f ? (f.Field, f.Count) : default);
        var diferencia = Assert.Single(result.Sample);
        Assert.Equal("ID=2", diferencia.KeyText);
        var saldo = Assert.Single(diferencia.Fields);
        Assert.Equal(("SALDO", 20m, 25m), (saldo.Field, decimal.Parse(saldo.SourceValue!, System.Globalization.CultureInfo.InvariantCulture),
            decimal.Parse(saldo.TargetValue!, System.Globalization.CultureInfo.InvariantCulture)));
        Assert.Equal(["ID=3", "ID=4"], soloOrigen.Select(r => r.KeyText));
        Assert.Equal(["ID=5"], soloDestino.Select(r => r.KeyText));
        Assert.Equal((2L, true), (sync.RowCount, sync.CanRun));
        Assert.Contains("INSERT INTO", engine.SyncSql(sync), StringComparison.OrdinalIgnoreCase);
        Assert.Equal(2, added);
        var destino = await Db.QueryAsync($"SELECT ID, NOMBRE FROM {libs.Destino}.CLIENTES ORDER BY ID");
        Assert.Equal([1, 2, 3, 4, 5], destino.Rows.Select(r => r.Get<int>("ID")));
        Assert.Equal("Pío", destino.Rows[3].GetTrimmedString("NOMBRE"));
        var filtrado = await engine.PreflightAsync(Request("CLIENTES", "ID > 1"));
        Assert.Equal(2L, (await engine.RunAsync(filtrado.Plan, filtrado)).EqualCount);
        await engine.LimpiarAsync();
    }

    [Fact]
    public async Task EnUnaConexionDeSoloLecturaSeComparaDosVeces()
    {
        await CrearAsync("LECTURA", "(1, 'a', 1), (2, 'b', 2)", "(1, 'a', 1), (3, 'c', 3)");
        await using var lectura = await IbmiStandIn.OpenAsync(readOnly: true);
        var engine = new DataComparisonEngine(lectura);

        for (var vez = 0; vez < 2; vez++)
        {
            var preflight = await engine.PreflightAsync(Request("LECTURA"));
            var result = await engine.RunAsync(preflight.Plan, preflight);
            Assert.Equal((1L, 1L, 1L), (result.EqualCount, result.OnlyInSourceCount, result.OnlyInTargetCount));
        }
    }

    [Fact]
    public async Task PorHuella_UnNuloYUnBlancoDifieren()
    {
        await CrearAsync("HUELLA", "(1, NULL, 1), (2, 'b', 2)", "(1, '', 1), (2, 'b', 2)");
        var engine = new DataComparisonEngine(Db);
        var request = Request("HUELLA", hash: true);
        request.ExcludedFields.Add("SALDO");

        var preflight = await engine.PreflightAsync(request);
        var result = await engine.RunAsync(preflight.Plan, preflight);

        Assert.Equal((1L, 1L), (result.EqualCount, result.DifferentCount));
        await engine.LimpiarAsync();
    }

    [Fact]
    public async Task SinDestinoSeBloquea_YUnFiltroMalEscritoSeAvisaAntesDeComparar()
    {
        await Db.ExecuteAsync($"CREATE TABLE {libs.Origen}.SOLOAQUI (ID INTEGER NOT NULL PRIMARY KEY)");
        await CrearAsync("FILTRO", "(1, 'a', 1)", "(1, 'b', 1)");
        var engine = new DataComparisonEngine(Db);

        var bloqueado = await engine.PreflightAsync(Request("SOLOAQUI"));
        var preflight = await engine.PreflightAsync(Request("FILTRO", "NOEXISTE > 0"));
        var error = await Assert.ThrowsAsync<Db2Exception>(() => engine.RunAsync(preflight.Plan, preflight));

        Assert.False(bloqueado.CanRun);
        Assert.Contains(libs.Destino + "/SOLOAQUI", bloqueado.Blocked, StringComparison.Ordinal);
        Assert.StartsWith("El filtro WHERE no es válido", error.Message, StringComparison.Ordinal);
    }
}
