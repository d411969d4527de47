/*
 * Tests SnapshotStore, which saves library models as files in a folder, lists them with name and
 * size, loads and deletes them. Static helpers work on a single path. xUnit builds a new instance
 * for each test, so every test gets its own temporary folder with a GUID in its name, and Dispose
 * removes it afterwards.
 */
using MibeTo.Compare;
using MibeTo.Core.Model;
using Xunit;

namespace MibeTo.Tests.Compare;

public sealed class SnapshotStoreTests : IDisposable
{
    /// <summary>
    /// The "N" format gives the GUID as 32 hex digits without hyphens, which keeps the folder name
    /// simple.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "mibeto-snap-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_dir)) Directory.Delete(_dir, recursive: true);
    }

    [Fact]
    public async Task GuardaListaCargaYBorraInstantaneas()
    {
        var store = new SnapshotStore(_dir);
        var model = Bibliotecas.Desa();
        // A fixed capture time makes the date part of the generated file name predictable. The
        // name uses that time converted to local time.
        model.CapturedAt = new DateTimeOffset(2024, 5, 6, 7, 8, 9, TimeSpan.Zero);
        model.Tables[1].Columns[0].Ccsid = 284;

        // The slash in the given name is replaced by an underscore in the file name.
        var named = await store.SaveAsync(model, "antes de/la subida");
        // A file that is not a snapshot is put in the same folder. The listing below expects only
        // the two snapshots.
        await File.WriteAllTextAsync(Path.Combine(_dir, "otra cosa.json"), "{}");
        // Making the named snapshot five minutes older lets the test expect the listing to put the
        // newer, date-named file first.
        File.SetLastWriteTimeUtc(named, DateTime.UtcNow.AddMinutes(-5));
        var byDate = await store.SaveAsync(model);

        Assert.Equal(Path.Combine(_dir, "antes de_la subida" + SnapshotStore.FileExtension), named);
        var stamp = model.CapturedAt.ToLocalTime().ToString("yyyyMMdd-HHmmss", System.Globalization.CultureInfo.InvariantCulture);
        Assert.Equal(Path.Combine(_dir, $"DESARROLLO-DESA-{stamp}" + SnapshotStore.FileExtension), byDate);
        Assert.Equal([$"DESARROLLO-DESA-{stamp}", "antes de_la subida"], store.List().Select(s => s.Name));
        Assert.Equal(new FileInfo(named).Length, store.List()[1].SizeInBytes);

        // Loading the saved file gives a model that the comparer finds identical to the one saved,
        // including the CCSID set above.
        var loaded = await SnapshotStore.LoadAsync(named);

        // La instantánea cargada es la misma librería: compararlas no da ninguna diferencia.
        Assert.True(new LibraryComparer().Compare(model, loaded).AreIdentical);
        Assert.Equal((model.Name, model.SystemName, model.CapturedAt), (loaded.Name, loaded.SystemName, loaded.CapturedAt));
        var pedidos = loaded.Tables.Single(t => t.Name == "PEDIDOS");
        Assert.Equal(("FK_PED_CLI", "CLIENTES"), (pedidos.ForeignKeys[0].Name, pedidos.ForeignKeys[0].ReferencedTable));
        Assert.Equal("IMPORTE >= 0", pedidos.CheckConstraints[0].Expression);
        Assert.Equal(284, loaded.Tables[1].Columns[0].Ccsid);
        // Enums are written as their names, such as "Decimal", not as numbers.
        Assert.Contains("\"DataType\": \"Decimal\"", await File.ReadAllTextAsync(named), StringComparison.Ordinal);

        // Delete returns true when it removes the file and false when the file is already gone.
        // Loading a missing file throws FileNotFoundException.
        Assert.True(SnapshotStore.Delete(named));
        Assert.False(SnapshotStore.Delete(named));
        Assert.Single(store.List());
        await Assert.ThrowsAsync<FileNotFoundException>(() => SnapshotStore.LoadAsync(named));
    }

    [Fact]
    public async Task SaveToFileAsync_CreaLaCarpetaYListNoFallaSinCarpeta()
    {
        // Listing a folder that does not exist gives an empty list instead of an error.
        Assert.Empty(new SnapshotStore(Path.Combine(_dir, "no-existe")).List());

        var path = Path.Combine(_dir, "sub", "copia.json");
        // Saving to a path in a missing subfolder creates that folder first.
        await SnapshotStore.SaveToFileAsync(new LibraryModel { Name = "VACIA" }, path);

        Assert.Equal("VACIA", (await SnapshotStore.LoadAsync(path)).Name);
    }
}
