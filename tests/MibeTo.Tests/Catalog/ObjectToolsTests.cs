/*
 * Checks listing and changing data areas and reading a user space in rows of bytes. A second test
 * shows that a read-only connection can list areas but fails to change one, leaving its value as
 * it was. Rows are inserted directly into the QSYS2 tables the service reads.
 */
using MibeTo.Catalog;
using MibeTo.Core.Abstractions;
using MibeTo.DataEditor.Objects;
using MibeTo.Tests.Data;

namespace MibeTo.Tests.Catalog;

/// <summary>Las áreas de datos y los espacios de usuario de una biblioteca del IBM i.</summary>
public class ObjectToolsTests(LibraryFixture fixture) : IClassFixture<LibraryFixture>
{
    private IDb2Connection Db => fixture.Connection;
    private string Lib => fixture.Library;

    [Fact]
    public async Task UnAreaDeDatosSeCambiaYUnEspacioDeUsuarioSeLeePorFilas()
    {
        await Db.ExecuteAsync($"INSERT INTO QSYS2.DATA_AREA_INFO VALUES ('{Lib}', 'CONTADOR', '*DEC', 7, 2, '10.00', 'Contador'), " +
            $"('{Lib}', 'TITULAR', '*CHAR', 10, NULL, 'Ana', NULL)");
        // "HOLA MUNDO" en EBCDIC, dos bytes que no son texto, "1234.*ab".
        byte[] datos = Convert.FromHexString("C8D6D3C140D4E4D5C4D600FFF1F2F3F44B5C8182");
        await Db.ExecuteAsync($"INSERT INTO QSYS2.USER_SPACES VALUES ('{Lib}', 'ESPACIO', 'Espacio', ?)", [datos]);
        var tools = new ObjectToolsService(Db);

        // LIMITE is dropped because the other test in this class adds it to the same library and
        // test order is not fixed; the lowercase library name must still match.
        var areas = (await tools.ListDataAreasAsync(Lib.ToLowerInvariant())).Where(a => a.Name != "LIMITE").ToList();
        // "1234,567" on a *DEC(7,2) area is expected back as 1234.56: the comma is taken as the
        // decimal point and the third decimal digit is dropped, not rounded.
        await tools.ChangeDataAreaAsync(DataAreaCommand.Prepare(areas[0], "1234,567").Command!);
        // A value containing an apostrophe must survive the command's quoting unchanged.
        await tools.ChangeDataAreaAsync(DataAreaCommand.Prepare(areas[1], "D'Ana").Command!);
        var cambiadas = (await tools.ListDataAreasAsync(Lib)).Where(a => a.Name != "LIMITE");
        var espacio = Assert.Single(await tools.ListUserSpacesAsync(Lib));
        // Reading 18 bytes from offset 2 of the 20-byte space gives a full 16-byte row at offset 2
        // and the remaining 2 bytes at offset 18. Bytes that are not text show as dots in Text.
        var filas = await tools.ReadUserSpaceAsync(espacio, 2, 18);

        Assert.Equal([("CONTADOR", DataAreaKind.Decimal, "*DEC(7,2)"), ("TITULAR", DataAreaKind.Character, "*CHAR(10)")],
            areas.Select(a => (a.Name, a.Kind, a.TypeDescription)));
        Assert.Equal(["1234.56", "D'Ana"], cambiadas.Select(a => a.Value?.TrimEnd()));
        Assert.Equal((Lib + "/ESPACIO", 20L, "Espacio"), (espacio.QualifiedName, espacio.Size, espacio.Text));
        Assert.Equal([(2L, "D3 C1 40 D4 E4 D5 C4 D6 00 FF F1 F2 F3 F4 4B 5C", "LA MUNDO..1234.*"), (18L, "81 82", "ab")],
            filas.Select(f => (f.Offset, f.Hex, f.Text)));
    }

    [Fact]
    public async Task ConUnaConexionDeSoloLecturaSeLeeYNoSeCambia()
    {
        await Db.ExecuteAsync($"INSERT INTO QSYS2.DATA_AREA_INFO VALUES ('{Lib}', 'LIMITE', '*DEC', 3, 0, '5', NULL)");
        await using var lectura = await IbmiStandIn.OpenAsync(readOnly: true);
        var tools = new ObjectToolsService(lectura);
        var limite = Assert.Single(await tools.ListDataAreasAsync(Lib), a => a.Name == "LIMITE");

        // The change must fail with Db2Exception on the read-only connection, and the area must
        // still read "5".
        await Assert.ThrowsAsync<Db2Exception>(() => tools.ChangeDataAreaAsync(DataAreaCommand.Prepare(limite, "7").Command!));
        Assert.Equal("5", Assert.Single(await tools.ListDataAreasAsync(Lib), a => a.Name == "LIMITE").Value);
    }
}
