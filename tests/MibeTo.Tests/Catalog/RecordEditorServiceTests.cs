/*
 * Drives the record editor over a journaled table. It loads a plan, reads plain and filtered
 * pages, and builds a change set with an update, a delete and an insert. The set is applied either
 * held for confirmation or committed at once. The held transaction is rolled back, then re-applied
 * and committed. A second test shows that a row deleted by another statement makes the whole batch
 * fail and be undone.
 */
using MibeTo.Catalog;
using MibeTo.Core.Abstractions;
using MibeTo.DataEditor;
using MibeTo.DataEditor.Model;
using MibeTo.DataEditor.Sql;
using MibeTo.Tests.Data;

namespace MibeTo.Tests.Catalog;

/// <summary>El editor de registros sobre un archivo con diario del IBM i.</summary>
public class RecordEditorServiceTests(LibraryFixture fixture) : IClassFixture<LibraryFixture>
{
    private IDb2Connection Db => fixture.Connection;
    private string Lib => fixture.Library;

    /// <summary>
    /// Creates the table with rows ID i, CLIENTE "Cliente i" and IMPORTE i × 10, then registers it
    /// in JOURNALED_OBJECTS so the plan sees it as journaled. Each test passes its own file name
    /// because the library is shared.
    /// </summary>
    private async Task<RecordEditorService> EditorAsync(string file, int rows)
    {
        await Db.ExecuteAsync($"CREATE TABLE {Lib}.{file} (ID INTEGER NOT NULL PRIMARY KEY, CLIENTE VARCHAR(20) NOT NULL, IMPORTE DECIMAL(9, 2))");
        for (var i = 1; i <= rows; i++)
            await Db.ExecuteAsync($"INSERT INTO {Lib}.{file} VALUES (?, ?, ?)", [i, "Cliente " + i, i * 10m]);
        await Db.ExecuteAsync("INSERT INTO QSYS2.JOURNALED_OBJECTS (OBJECT_LIBRARY, OBJECT_NAME, JOURNAL_LIBRARY, JOURNAL_NAME) " +
            "VALUES (?, ?, ?, 'QSQJRN')", [Lib, file, Lib]);
        return new RecordEditorService(Db, new Db2CatalogReader(Db), new PhysicalFileMetadataService(Db));
    }

    /// <summary>
    /// Reads ID and trimmed CLIENTE, ordered by ID, straight from the connection to see what was
    /// actually stored.
    /// </summary>
    private async Task<List<(int, string)>> FilasAsync(string file) =>
        [.. (await Db.QueryAsync($"SELECT ID, CLIENTE FROM {Lib}.{file} ORDER BY ID")).Rows
            .Select(r => (r.Get<int>("ID"), r.GetTrimmedString("CLIENTE")!))];

    [Fact]
    public async Task CargaPaginaFiltraYAplicaCambiosQueSeDeshacenOSeConfirman()
    {
        await using var editor = await EditorAsync("PEDIDOS", 5);
        var plan = await editor.LoadPlanAsync(Lib, "PEDIDOS");
        SortColumn[] porId = [new("ID")];

        // Pages take an offset, then a size. Offset 0 with size 2 gives 1 and 2 with more to come;
        // offset 4 with size 2 gives only 5.
        var primera = await editor.ReadPageAsync(plan, FilterBuildResult.None, porId, 0, 2);
        var ultima = await editor.ReadPageAsync(plan, FilterBuildResult.None, porId, 4, 2);
        var filtro = new DataFilter();
        // IMPORTE > 25 keeps rows 3, 4 and 5, whose amounts are 30, 40 and 50.
        filtro.Conditions.Add(new FilterCondition { Field = plan.Fields[2], Operator = FilterOperator.Greater, Value = "25" });
        var caros = filtro.Build();

        // The key gives a PrimaryKey identity, the JOURNALED_OBJECTS row makes IsJournaled true,
        // and RowCount is the five inserted rows.
        Assert.Equal((RowIdentityKind.PrimaryKey, true, true, 5L), (plan.Identity.Kind, plan.IsJournaled, plan.CanWrite, plan.RowCount));
        Assert.Equal(["ID", "CLIENTE", "IMPORTE"], plan.Fields.Select(f => f.Name));
        Assert.Equal(5, await editor.CountAsync(plan));
        Assert.Equal([1, 2], primera.Rows.Select(r => Convert.ToInt32(r.Current(0))));
        Assert.True(primera.HasMore);
        Assert.Equal([5], ultima.Rows.Select(r => Convert.ToInt32(r.Current(0))));
        Assert.False(ultima.HasMore);
        Assert.Equal(3, await editor.CountAsync(plan, caros));
        Assert.Equal([3, 4, 5], (await editor.ReadPageAsync(plan, caros, porId, 0, 10)).Rows.Select(r => Convert.ToInt32(r.Current(0))));

        var cambiada = primera.Rows[0];
        cambiada.SetValue(1, "Nuevo");
        primera.Rows[1].MarkDeleted();
        var nueva = EditableRow.NewRow(plan.Fields);
        nueva.SetValue(0, 6);
        nueva.SetValue(1, "Seis");
        // Updating row 1, deleting row 2 and inserting row 6 make three changes.
        var cambios = PendingChangeSet.Build(plan, [cambiada, primera.Rows[1], nueva]);

        // Holding for confirmation leaves the changes uncommitted, so the rollback below restores
        // all five original rows.
        var retenido = await editor.ApplyAsync(plan, cambios, holdForConfirmation: true);
        Assert.Equal((true, 3, true), (retenido.Ok, retenido.Applied, retenido.PendingCommit));
        Assert.True(editor.HasPendingCommit);
        await editor.RollbackAsync(plan);
        Assert.Equal([(1, "Cliente 1"), (2, "Cliente 2"), (3, "Cliente 3"), (4, "Cliente 4"), (5, "Cliente 5")], await FilasAsync("PEDIDOS"));

        // The same change set is applied again after the rollback, and this time it is committed.
        await editor.ApplyAsync(plan, cambios, holdForConfirmation: true);
        await editor.CommitAsync(cambios, plan);
        Assert.False(editor.HasPendingCommit);
        Assert.Equal([(1, "Nuevo"), (3, "Cliente 3"), (4, "Cliente 4"), (5, "Cliente 5"), (6, "Seis")], await FilasAsync("PEDIDOS"));
        // Rereading the changed row by its identity returns the committed value.
        Assert.Equal("Nuevo", (await editor.RereadAsync(plan, cambiada))!.Current(1));
    }

    [Fact]
    public async Task UnaFilaQueOtroBorroEsUnConflicto_YSeDeshaceTodoElLote()
    {
        await using var editor = await EditorAsync("CONFLICTO", 2);
        var plan = await editor.LoadPlanAsync(Lib, "CONFLICTO");
        var filas = (await editor.ReadPageAsync(plan, FilterBuildResult.None, [new SortColumn("ID")], 0, 10)).Rows;
        // Row 2 is deleted directly after the page was read, without going through the editor.
        await Db.ExecuteAsync($"DELETE FROM {Lib}.CONFLICTO WHERE ID = 2");

        filas[0].SetValue(1, "Cambio");
        filas[1].SetValue(1, "Ya no está");
        // Applied without holding, the update to the deleted row 2 finds nothing and counts as a
        // conflict.
        var outcome = await editor.ApplyAsync(plan, PendingChangeSet.Build(plan, filas), holdForConfirmation: false);

        Assert.False(outcome.Ok);
        // Applied is 0 and row 1 still reads "Cliente 1", so the earlier update to row 1 was
        // undone as well.
        Assert.Equal((true, 0, "Ya no está"), (outcome.Failure!.IsConflict, outcome.Applied, outcome.Failure.Row.Current(1)));
        Assert.True(outcome.RolledBack);
        Assert.Equal([(1, "Cliente 1")], await FilasAsync("CONFLICTO"));
        // Loading a plan for a file that does not exist throws Db2Exception.
        await Assert.ThrowsAsync<Db2Exception>(() => editor.LoadPlanAsync(Lib, "NOEXISTE"));
    }
}
