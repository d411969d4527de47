/*
 * Reads a physical file's description from tables created and filled with SQL: its format, field
 * layout, members and record counts. It also checks how objects that are not data physical files
 * are classified. Partitions of a partitioned table serve as members, in the order they were
 * added.
 */
using MibeTo.Catalog;
using MibeTo.Core.Abstractions;
using MibeTo.Tests.Data;

namespace MibeTo.Tests.Catalog;

/// <summary>Formato, campos, miembros y registros de un archivo físico del IBM i.</summary>
public class PhysicalFileMetadataServiceTests(LibraryFixture fixture) : IClassFixture<LibraryFixture>
{
    private IDb2Connection Db => fixture.Connection;
    private string Lib => fixture.Library;

    [Fact]
    public async Task LeeElFormatoLosCamposLosMiembrosYLosRegistros()
    {
        await Db.ExecuteAsync($"CREATE TABLE {Lib}.ARTICULOS (CODIGO CHAR(6) NOT NULL PRIMARY KEY, NOMBRE VARCHAR(30), " +
            "PRECIO DECIMAL(9, 2) NOT NULL DEFAULT 0, FOTO BLOB(1K))");
        await Db.ExecuteAsync($"INSERT INTO {Lib}.ARTICULOS (CODIGO, NOMBRE) VALUES ('A1', 'Uno'), ('A2', 'Dos'), ('A3', 'Tres')");
        // Three rows inserted and one deleted leave the member with 2 active records and 1 deleted
        // record.
        await Db.ExecuteAsync($"DELETE FROM {Lib}.ARTICULOS WHERE CODIGO = 'A2'");
        var service = new PhysicalFileMetadataService(Db);

        // Lowercase library and file names are accepted, and the result carries the uppercase
        // names.
        var meta = await service.ReadAsync(Lib.ToLowerInvariant(), "articulos");
        var miembro = Assert.Single(await service.ListMembersAsync(Lib, "ARTICULOS"));

        // A table created with SQL gets a record format with the same name as the file.
        Assert.Equal((Lib, "ARTICULOS", "ARTICULOS", true), (meta.Library, meta.Name, meta.RecordFormat, meta.CreatedWithSql));
        Assert.False(string.IsNullOrWhiteSpace(meta.FormatLevelId));
        Assert.Equal(["CODIGO", "NOMBRE", "PRECIO", "FOTO"], meta.Fields.Select(f => f.Name));
        Assert.Equal([1, 2, 3, 4], meta.Fields.Select(f => f.Ordinal));
        // DECIMAL(9, 2) is reported as packed, type "P", with its precision and scale.
        Assert.Equal(("P", 9, 2), (meta.Fields[2].DataType, meta.Fields[2].Length, meta.Fields[2].Decimals));
        Assert.True(meta.Fields[1].IsNullable);
        Assert.Equal((30, 32), (meta.Fields[1].Length, meta.Fields[1].ByteLength));   // VARCHAR: sin sus 2 bytes de longitud
        // Fields sit back to back in the buffer, so each one starts where the previous one ends.
        Assert.Equal(meta.Fields[0].BufferPosition + meta.Fields[0].ByteLength, meta.Fields[1].BufferPosition);
        // With no gaps between fields, the record length is the sum of their byte lengths.
        Assert.Equal(meta.Fields.Sum(f => f.ByteLength), meta.RecordLength);
        Assert.Equal(65535, meta.FindField("foto")!.Ccsid);   // binario: el CCSID 65535 no se pierde
        Assert.Empty(meta.AccessPath.KeyFields);             // una tabla SQL va en secuencia de llegada
        Assert.Equal(("ARTICULOS", 2L, 1L), (miembro.Name, miembro.Records, miembro.DeletedRecords));
        // The default member and "*ALL" both count the 2 active rows, and an unknown member counts
        // 0.
        Assert.Equal(2, await service.CountRecordsAsync(Lib, "ARTICULOS"));
        Assert.Equal(2, await service.CountRecordsAsync(Lib, "ARTICULOS", "*ALL"));
        Assert.Equal(0, await service.CountRecordsAsync(Lib, "ARTICULOS", "OTRO"));
        Assert.True((await service.CheckAsync(Lib, "ARTICULOS")).IsValid);
        Assert.Contains(await service.ListPhysicalFilesAsync(Lib), o => o.Name == "ARTICULOS");
    }

    [Fact]
    public async Task UnArchivoDeVariosMiembros_FirstEsElAnadidoAntesYNoTieneMaximo()
    {
        await Db.ExecuteAsync($"CREATE TABLE {Lib}.VENTAS (MIEMBRO VARCHAR(10), ID INTEGER) PARTITION BY LIST (MIEMBRO)");
        // VENTAS_1 (FEBRERO, 2 rows) is added before VENTAS_2 (ENERO, 3 rows), so creation order
        // and name order disagree.
        foreach (var (tabla, miembro, filas) in new[] { ("VENTAS_1", "FEBRERO", "(1), (2)"), ("VENTAS_2", "ENERO", "(1), (2), (3)") })
        {
            await Db.ExecuteAsync($"CREATE TABLE {Lib}.{tabla} PARTITION OF {Lib}.VENTAS FOR VALUES IN ('{miembro}')");
            await Db.ExecuteAsync($"INSERT INTO {Lib}.{tabla} (ID) VALUES {filas}");
        }
        var service = new PhysicalFileMetadataService(Db);

        // Members are listed in the order they were added, not by name.
        Assert.Equal(["FEBRERO", "ENERO"], (await service.ListMembersAsync(Lib, "VENTAS")).Select(m => m.Name));
        // *FIRST resolves to the member added first, FEBRERO, which has 2 rows.
        Assert.Equal(2, await service.CountRecordsAsync(Lib, "VENTAS", "*FIRST"));
        Assert.Equal("*NOMAX", (await service.ReadAsync(Lib, "VENTAS")).MaxMembers);
    }

    [Fact]
    public async Task CheckAsync_DiceQueNoEsUnFisicoDeDatos()
    {
        // QRPGSRC has the SRCSEQ, SRCDAT, SRCDTA layout of a source file.
        await Db.ExecuteAsync($"CREATE TABLE {Lib}.QRPGSRC (SRCSEQ DECIMAL(6, 2) NOT NULL, SRCDAT DECIMAL(6, 0) NOT NULL, SRCDTA CHAR(80) NOT NULL)");
        await Db.ExecuteAsync($"CREATE TABLE {Lib}.BASE (ID INTEGER NOT NULL)");
        await Db.ExecuteAsync($"CREATE VIEW {Lib}.VBASE AS SELECT ID FROM {Lib}.BASE");
        var service = new PhysicalFileMetadataService(Db);

        // Each case yields its own problem: a missing file, a view, and a source file.
        Assert.Equal(PhysicalFileProblem.NotFound, (await service.CheckAsync(Lib, "NOEXISTE")).Problem);
        Assert.Equal(PhysicalFileProblem.NotPhysicalFile, (await service.CheckAsync(Lib, "VBASE")).Problem);
        Assert.Equal(PhysicalFileProblem.SourceFile, (await service.CheckAsync(Lib, "QRPGSRC")).Problem);
        Assert.DoesNotContain(await service.ListPhysicalFilesAsync(Lib), o => o.Name is "QRPGSRC" or "VBASE");
        // A name containing a hyphen is rejected with ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => service.ReadAsync(Lib, "NOMBRE-MALO"));
    }
}
