using MibeTo.Core.Abstractions;
using MibeTo.Core.Localization;
using MibeTo.Core.Model;
using Xunit;

namespace MibeTo.Tests.Data;

/// <summary>Una conexión de <c>OpenAsync</c> contra el IBM i, con su biblioteca propia.</summary>
public class JtOpenDb2ConnectionTests(LibraryFixture fixture) : IClassFixture<LibraryFixture>
{
    private IDb2Connection Db => fixture.Connection;
    private string Lib => fixture.Library;

    [Fact]
    public async Task UnaTabla_SeCreaSeLlenaYSeLeeConLosTiposDeNet()
    {
        await Db.ExecuteAsync($"CREATE TABLE {Lib}.TIPOS (ID INTEGER NOT NULL PRIMARY KEY, NOMBRE VARCHAR(30), " +
            "CODIGO CHAR(4), IMPORTE DECIMAL(9, 2), PESO DOUBLE, GRANDE BIGINT, ALTA DATE, HORA TIME, " +
            "MARCA TIMESTAMP, ACTIVO BOOLEAN, FOTO BLOB(1M), NOTAS CLOB(1M))");
        var marca = new DateTime(2024, 2, 29, 13, 45, 10, 125);
        var alta = await Db.ExecuteAsync($"INSERT INTO {Lib}.TIPOS VALUES (?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?)",
            [1, "Ana", "AB", 1234.56m, 72.5, 9_000_000_000L, DateOnly.FromDateTime(marca),
             TimeOnly.FromDateTime(marca), marca, true, new byte[] { 1, 2, 3 }, "nota"]);
        await Db.ExecuteAsync($"INSERT INTO {Lib}.TIPOS (ID) VALUES (?)", [2]);

        var result = await Db.QueryAsync($"SELECT * FROM {Lib}.TIPOS ORDER BY ID");

        Assert.Equal(1, alta.RowsAffected);
        Assert.Equal(["ID", "NOMBRE", "CODIGO", "IMPORTE", "PESO", "GRANDE", "ALTA", "HORA", "MARCA", "ACTIVO", "FOTO", "NOTAS"],
            result.Columns.Select(c => c.Name));
        Assert.Equal([typeof(int), typeof(string), typeof(string), typeof(decimal), typeof(double), typeof(long),
                      typeof(DateOnly), typeof(TimeOnly), typeof(DateTime), typeof(bool), typeof(byte[]), typeof(string)],
            result.Columns.Select(c => c.ClrType));
        Assert.Equal([1, "Ana", "AB  ", 1234.56m, 72.5, 9_000_000_000L, new DateOnly(2024, 2, 29), new TimeOnly(13, 45, 10),
                      marca, true, new byte[] { 1, 2, 3 }, "nota"],
            result.Rows[0].Values);
        Assert.Equal((9, 2), (result.Columns[3].Precision, result.Columns[3].Scale));
        Assert.All(result.Rows[1].Values.Skip(1), Assert.Null);
    }

    [Fact]
    public async Task StreamAsync_DaLasFilasDeUnaEnUna_YQueryAsyncCortaEnMaxRows()
    {
        await Db.ExecuteAsync($"CREATE TABLE {Lib}.NUMEROS (N INTEGER)");
        await Db.ExecuteAsync($"INSERT INTO {Lib}.NUMEROS VALUES (1), (2), (3), (4), (5)");

        var leidos = new List<int>();
        await foreach (var fila in Db.StreamAsync($"SELECT N FROM {Lib}.NUMEROS WHERE N > ? ORDER BY N", [1]))
            leidos.Add(fila.Get<int>("N"));
        var pagina = await Db.QueryAsync($"SELECT N FROM {Lib}.NUMEROS ORDER BY N", maxRows: 2);

        Assert.Equal([2, 3, 4, 5], leidos);
        Assert.Equal(2, pagina.RowCount);
        Assert.True(pagina.Truncated);
    }

    [Fact]
    public async Task CallAsync_DevuelveLosParametrosDeSalida()
    {
        await Db.ExecuteAsync($"CREATE PROCEDURE {Lib}.DOBLE (IN VALOR INTEGER, OUT RESULTADO INTEGER) " +
            "LANGUAGE SQL BEGIN SET RESULTADO = VALOR * 2; END");

        var llamada = await Db.CallAsync($"CALL {Lib}.DOBLE(?, ?)",
        [
            new Db2Parameter("VALOR", Db2ParameterDirection.Input, 21, Db2DataType.Integer),
            new Db2Parameter("RESULTADO", Db2ParameterDirection.Output, DataType: Db2DataType.Integer),
        ]);

        Assert.Equal(42, llamada.OutputValues["RESULTADO"]);
        Assert.Single(llamada.OutputValues);
    }

    [Fact]
    public async Task Transacciones_ConfirmanDeshacenYSobrevivenAUnaSentenciaFallida()
    {
        await Db.ExecuteAsync($"CREATE TABLE {Lib}.MOVS (ID INTEGER NOT NULL PRIMARY KEY)");
        var insertar = $"INSERT INTO {Lib}.MOVS VALUES (?)";

        await using (var deshecha = await Db.BeginTransactionAsync())
        {
            await Db.ExecuteAsync(insertar, [1]);
            await deshecha.RollbackAsync();
        }
        await using (var confirmada = await Db.BeginTransactionAsync())
        {
            await Db.ExecuteAsync(insertar, [2]);
            var duplicada = await Assert.ThrowsAsync<Db2Exception>(() => Db.ExecuteAsync(insertar, [2]));
            Assert.Equal(-803, duplicada.VendorCode);
            await Db.ExecuteAsync(insertar, [3]);
            await confirmada.CommitAsync();
        }
        await using (await Db.BeginTransactionAsync())
        {
            // Sin confirmar: al liberarla se deshace.
            await Db.ExecuteAsync(insertar, [4]);
        }
        await using (var cancelada = await Db.BeginTransactionAsync())
        {
            // Si la confirmación no llega a hacerse, al liberarla también se deshace.
            await Db.ExecuteAsync(insertar, [5]);
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => cancelada.CommitAsync(new CancellationToken(true)));
        }

        var ids = await Db.QueryAsync($"SELECT ID FROM {Lib}.MOVS ORDER BY ID");
        Assert.Equal([2, 3], ids.Rows.Select(r => r.Get<int>("ID")));
    }

    [Fact]
    public async Task ExecuteCommandAsync_EjecutaCLPorQcmdexc()
    {
        var otra = IbmiStandIn.NewLibrary();

        var creada = await Db.ExecuteCommandAsync($"CRTLIB LIB({otra}) TEXT('Biblioteca de paso')");
        await Db.ExecuteAsync($"CREATE TABLE {otra}.T (N INTEGER)");
        await Db.ExecuteCommandAsync($"QSYS/DLTLIB {otra}");

        Assert.Contains(creada.Messages, m => m.Contains(otra));
        Assert.Contains(Db.DrainMessages(), m => m.Contains(otra));
        Assert.Empty(Db.DrainMessages());
        var sinTabla = await Assert.ThrowsAsync<Db2Exception>(() => Db.QueryAsync($"SELECT N FROM {otra}.T"));
        Assert.Equal(-204, sinTabla.VendorCode);
        var sinBiblioteca = await Assert.ThrowsAsync<Db2Exception>(() => Db.ExecuteCommandAsync($"DLTLIB LIB({otra})"));
        Assert.Contains(otra, sinBiblioteca.Message);
    }

    [Fact]
    public async Task SoloLectura_RechazaLosCambios_PeroDejaQtempYLosMandatosDeLectura()
    {
        await Db.ExecuteAsync($"CREATE TABLE {Lib}.INTOCABLE (N INTEGER)");
        await using var lectura = await IbmiStandIn.OpenAsync(readOnly: true);

        var cambio = await Assert.ThrowsAsync<Db2Exception>(() =>
            lectura.ExecuteAsync($"INSERT INTO {Lib}.INTOCABLE VALUES (1)"));
        await Assert.ThrowsAsync<Db2Exception>(() => lectura.ExecuteCommandAsync($"DLTLIB LIB({Lib})"));
        await Assert.ThrowsAsync<Db2Exception>(() => lectura.ExecuteReadOnlyCommandAsync($"DLTF FILE({Lib}/INTOCABLE)"));
        await lectura.ExecuteTemporaryAsync("CREATE TABLE QTEMP.TRABAJO (N INTEGER)");
        await lectura.ExecuteAsync("CREATE TABLE QTEMP.COPIA (N INTEGER)");
        await lectura.ExecuteReadOnlyCommandAsync("DLTF FILE(QTEMP/TRABAJO)");

        Assert.True(lectura.IsReadOnly);
        Assert.Contains(Textos.T("Sesion.SoloLectura"), cambio.Message);
        Assert.Equal(0, (await lectura.QueryAsync($"SELECT COUNT(*) AS FILAS FROM {Lib}.INTOCABLE")).Rows[0].Get<int>("FILAS"));
        await Assert.ThrowsAsync<Db2Exception>(() => lectura.QueryAsync("SELECT N FROM QTEMP.TRABAJO"));
    }

    [Fact]
    public async Task PuertaDeCambiosCerrada_BloqueaLosCambiosPeroNoLasLecturas()
    {
        await using var bloqueada = await IbmiStandIn.OpenAsync(gate: new BlockedChangeGate("Licencia caducada"));

        var ex = await Assert.ThrowsAsync<Db2ChangesBlockedException>(() =>
            bloqueada.ExecuteAsync($"CREATE TABLE {Lib}.NUEVA (N INTEGER)"));

        Assert.Equal("Licencia caducada", ex.Reason);
        Assert.Single((await bloqueada.QueryAsync("SELECT 1 FROM SYSIBM.SYSDUMMY1")).Rows);
    }

    [Fact]
    public async Task UseQueryTimeout_CortaUnaEsperaLarga_YLaConexionSigueViva()
    {
        await Db.ExecuteAsync($"CREATE TABLE {Lib}.BLOQUEO (N INTEGER)");
        await Db.ExecuteAsync($"INSERT INTO {Lib}.BLOQUEO VALUES (1)");
        await using var otra = await IbmiStandIn.OpenAsync();
        await using var transaccion = await Db.BeginTransactionAsync();
        await Db.ExecuteAsync($"UPDATE {Lib}.BLOQUEO SET N = 2");

        Db2Exception cortada;
        using (otra.UseQueryTimeout(1))
            cortada = await Assert.ThrowsAsync<Db2Exception>(() => otra.ExecuteAsync($"UPDATE {Lib}.BLOQUEO SET N = 3"));
        await transaccion.RollbackAsync();

        Assert.Equal(-952, cortada.VendorCode);
        Assert.True(await otra.IsAliveAsync());
        await otra.CloseAsync();
        Assert.False(await otra.IsAliveAsync());
    }
}
