/*
 * Tests for the record editor: how RecordEditorPlan picks a row identity and reports problems, the
 * SQL that RecordSqlBuilder emits for paging, rereading, inserting, updating and deleting, and how
 * PendingChangeSet orders a batch. Most tests start from the Plan, Clientes and Leida helpers
 * imported from EditorModelos, so the expected SQL depends on that fixture. From the assertions,
 * the fixture is a VENTAS.CLIENTES table with columns CLICOD, CLINOM, CLISAL and CLIALT, and it is
 * keyed on CLICOD when a key is requested. Rows are created with EditableRow.NewRow or
 * FromDatabase and changed through SetValue and MarkDeleted. The builder or the change set then
 * reads each row's state to decide what SQL to produce.
 */
using MibeTo.Core.Localization;
using MibeTo.Core.Model;
using MibeTo.DataEditor;
using MibeTo.DataEditor.Model;
using MibeTo.DataEditor.Sql;
using MibeTo.DdlGenerator;
using Xunit;
using static MibeTo.Tests.DataEditor.EditorModelos;

namespace MibeTo.Tests.DataEditor;

public class RecordEditorPlanTests
{
    [Fact]
    public void Build_EligeLaLlavePrimariaYCompletaLosCamposConLaDescripcion()
    {
        var plan = Plan();

        Assert.Equal(RowIdentityKind.PrimaryKey, plan.Identity.Kind);
        Assert.Equal(["CLICOD"], plan.Identity.Columns);
        Assert.True(plan.CanRead && plan.CanWrite);
        Assert.True(plan.IsJournaled);
        Assert.Equal("DIARIOS/QSQJRN", plan.JournalName);
        var nombre = plan.Fields[1];
        // Fields[1] is CLINOM, and it must carry its catalog metadata: CCSID 284, buffer position
        // 5, byte length 30 and the column heading.
        Assert.Equal((284, 5, 30, "Nombre"), (nombre.Ccsid, nombre.BufferPosition, nombre.ByteLength, nombre.ColumnHeading));
        // Four writable fields means every column of this fixture can be written. The later
        // identity and row-change tests show that generated columns are left out.
        Assert.Equal(4, plan.WritableFields.Count);
        Assert.Contains(Textos.T("Ed.Plan.ConDiario", "DIARIOS/QSQJRN"), plan.Notes);
    }

    [Theory]
    [InlineData("pk", RowIdentityKind.PrimaryKey, "CLICOD")]
    [InlineData("pk-nula+unica", RowIdentityKind.UniqueConstraint, "CLINOM")]
    [InlineData("dds-unica", RowIdentityKind.DdsUniqueKey, "CLICOD")]
    [InlineData("dds-no-unica", RowIdentityKind.RelativeRecordNumber, "")]
    [InlineData("sin-llave", RowIdentityKind.RelativeRecordNumber, "")]
    public void Choose_VaDeLaLlavePrimariaALaUnicaALaDdsYAlRrn(string caso, RowIdentityKind kind, string columns)
    {
        // Only the "pk" case gets the fixture's primary key. Every other case starts without one
        // and adds its own identity source below.
        var table = Clientes(conLlave: caso == "pk");
        switch (caso)
        {
            // The case name marks this primary key as being on a nullable column. Because the
            // expected result is the unique constraint on CLINOM, Choose must pass over this key.
            case "pk-nula+unica":
                table.PrimaryKey = new PrimaryKeyDefinition { Columns = [new KeyColumn("CLISAL")] };
                table.UniqueConstraints.Add(new UniqueConstraintDefinition { Name = "UQ_NOM", Columns = [new KeyColumn("CLINOM")] });
                break;
            // A DDS keyed access path counts only when it is unique. A non-unique one falls
            // through to the relative record number, exactly as if the table had no key.
            case "dds-unica":
            case "dds-no-unica":
                table.KeyedAccessPath = new IndexDefinition
                {
                    Name = "CLIENTES",
                    Columns = [new KeyColumn("CLICOD")],
                    Uniqueness = caso == "dds-unica" ? IndexUniqueness.Unique : IndexUniqueness.NonUnique,
                };
                break;
        }

        var identity = RowIdentity.Choose(table);

        Assert.Equal(kind, identity.Kind);
        // A relative-record-number identity has no columns, so joining them gives the empty
        // expected text.
        Assert.Equal(columns, string.Join(",", identity.Columns));
    }

    [Fact]
    public void Build_SinCamposOSinCamposEscribiblesOBloqueado()
    {
        // There are three separate failure modes. A table with no columns cannot even be read. A
        // table with only generated columns is readable but not writable. An explicit block reason
        // disables writing alone.
        var vacia = Clientes();
        vacia.Columns.Clear();
        var plan = RecordEditorPlan.Build(vacia);
        Assert.Equal(EditorProblem.NoFields, plan.Problem);
        Assert.False(plan.CanRead);

        var generada = Clientes(conLlave: false);
        // The only column is a GENERATED ALWAYS identity, so nothing is left to write.
        generada.Columns = [new ColumnDefinition { Name = "ID", DataType = Db2DataType.Integer, Identity = IdentityGeneration.Always }];
        plan = RecordEditorPlan.Build(generada);
        Assert.Equal(EditorProblem.NoWritableFields, plan.Problem);
        Assert.True(plan.CanRead);
        Assert.False(plan.CanWrite);

        plan = RecordEditorPlan.Build(Clientes(), writeBlockedReason: "solo lectura");
        Assert.True(plan.CanRead);
        Assert.False(plan.CanWrite);
    }
}

public class RecordSqlBuilderTests
{
    [Fact]
    public void Sentencias_PaginanReleenInsertanCambianYBorranConComprobacionOptimista()
    {
        var plan = Plan();
        var builder = plan.Builder;

        // The page query selects RRN(a) AS ODBRRN before the fields. With no sort given, it orders
        // by the identity column, and it ends with FOR READ ONLY WITH NC. Offset 100 and page size
        // 50 map directly to OFFSET and FETCH FIRST.
        Assert.Equal("SELECT RRN(a) AS ODBRRN, a.CLICOD, a.CLINOM, a.CLISAL, a.CLIALT FROM VENTAS.CLIENTES a " +
                     "ORDER BY a.CLICOD OFFSET 100 ROWS FETCH FIRST 50 ROWS ONLY FOR READ ONLY WITH NC",
            builder.PageSql(null, null, 100, 50));
        // The reread locates one row using only the key, with one parameter marker for each key
        // column.
        Assert.Equal("SELECT RRN(a) AS ODBRRN, a.CLICOD, a.CLINOM, a.CLISAL, a.CLIALT FROM VENTAS.CLIENTES a " +
                     "WHERE a.CLICOD = ? FOR READ ONLY WITH NC", builder.RereadSql());

        // Only the two values that were set are inserted, and unset fields are left out of the
        // column list.
        var nueva = EditableRow.NewRow(plan.Fields);
        nueva.SetValue(0, 16m);
        nueva.SetValue(1, "LUIS");
        var insert = builder.BuildInsert(nueva);
        Assert.Equal("INSERT INTO VENTAS.CLIENTES (CLICOD, CLINOM) VALUES (?, ?)", insert.Sql);
        Assert.Equal([16m, "LUIS"], insert.Parameters);

        // Judging by the parameters asserted here and in the keyless delete test, Leida yields a
        // row read with CLICOD 15, CLINOM ANA, CLISAL null, CLIALT 2024-03-01 and RRN 7.
        var leida = Leida(plan);
        leida.SetValue(1, "ANA MARIA");
        var update = builder.BuildUpdate(leida);
        // SET lists only the changed column. WHERE pairs the key with the original value of every
        // other column, using IS NULL without a marker for CLISAL because its original value is
        // null. Parameters come as new values, then the key, then the originals: ANA MARIA, 15,
        // ANA, 2024-03-01.
        Assert.Equal("UPDATE VENTAS.CLIENTES SET CLINOM = ? WHERE CLICOD = ? AND CLINOM = ? AND CLISAL IS NULL AND CLIALT = ?",
            update.Sql);
        Assert.Equal(["ANA MARIA", 15m, "ANA", new DateOnly(2024, 3, 1)], update.Parameters);
        Assert.Equal((PendingChangeKind.Update, DdlRisk.Safe), (update.Kind, update.Risk));

        // The delete uses the same original-value check but is rated DataLoss, whereas the update
        // above is rated Safe.
        var delete = builder.BuildDelete(Leida(plan));
        Assert.Equal("DELETE FROM VENTAS.CLIENTES WHERE CLICOD = ? AND CLINOM = ? AND CLISAL IS NULL AND CLIALT = ?", delete.Sql);
        Assert.Equal(DdlRisk.DataLoss, delete.Risk);
        Assert.Equal(DdlStatementKind.DeleteData, delete.StatementKind);
    }

    [Fact]
    public void SinLlave_SeSenalaPorRrnYConMiembroPorAliasEnQtemp()
    {
        // Without a key, rows are addressed by RRN. Naming a member makes the builder go through
        // an alias in QTEMP that points at that member, shown in upper case as MBR2.
        var plan = Plan(Clientes(conLlave: false), member: "mbr2");
        var builder = plan.Builder;
        // The filter's condition text and its single parameter are inserted as given into both the
        // page query and the count query.
        var filtro = new FilterBuildResult(true, "a.CLINOM LIKE ?", ["A%"], []);

        Assert.Equal("CREATE ALIAS QTEMP.ODBEDMBR FOR VENTAS.CLIENTES (MBR2)", builder.CreateAliasSql());
        // Sort columns are applied in the order given. ODBRRN sorts on RRN(a) itself, and true
        // produces DESC.
        Assert.EndsWith("FROM QTEMP.ODBEDMBR a WHERE a.CLINOM LIKE ? ORDER BY RRN(a) DESC, a.CLINOM " +
                        "OFFSET 0 ROWS FETCH FIRST 10 ROWS ONLY FOR READ ONLY WITH NC",
            builder.PageSql(filtro, [new SortColumn("ODBRRN", true), new SortColumn("CLINOM")], 0, 10));
        Assert.Equal("SELECT COUNT(*) AS ODBN FROM QTEMP.ODBEDMBR a WHERE a.CLINOM LIKE ? FOR READ ONLY WITH NC",
            builder.CountSql(filtro));

        // With an RRN identity, the delete qualifies columns with the correlation name a and puts
        // RRN(a) first, so the value 7 comes before the original values.
        var delete = builder.BuildDelete(Leida(plan));
        Assert.Equal("DELETE FROM QTEMP.ODBEDMBR a WHERE RRN(a) = ? AND a.CLICOD = ? AND a.CLINOM = ? " +
                     "AND a.CLISAL IS NULL AND a.CLIALT = ?", delete.Sql);
        Assert.Equal([7L, 15m, "ANA", new DateOnly(2024, 3, 1)], delete.Parameters);
    }

    [Fact]
    public void ConVersionDeFila_SoloSeComparaLaVersionYNoSeEscribe()
    {
        // CLIMOD is a row change timestamp. When it is present, the WHERE shrinks to the key plus
        // this version column instead of comparing every original value.
        var table = Clientes();
        table.Columns.Add(new ColumnDefinition
        {
            Name = "CLIMOD", DataType = Db2DataType.Timestamp, Ordinal = 5, Generated = GeneratedColumnKind.RowChangeTimestamp,
        });
        var plan = Plan(table);
        var version = new DateTime(2024, 5, 2, 10, 30, 0);
        var row = EditableRow.FromDatabase(plan.Fields, [15m, "ANA", 10.5m, null, version], 7);
        row.SetValue(2, 11m);
        // Setting the version column has no effect: only CLISAL reaches SET, and the WHERE keeps
        // the version value that was read.
        row.SetValue(4, DateTime.Now);

        var update = plan.Builder.BuildUpdate(row);

        Assert.Equal("UPDATE VENTAS.CLIENTES SET CLISAL = ? WHERE CLICOD = ? AND CLIMOD = ?", update.Sql);
        Assert.Equal([11m, 15m, version], update.Parameters);
    }

    [Fact]
    public void SinNadaQueEscribir_SeRechaza()
    {
        var plan = Plan();
        // A new row with nothing set and an unchanged read row both leave no column to write, so
        // the builder throws.
        Assert.Throws<InvalidOperationException>(() => plan.Builder.BuildInsert(EditableRow.NewRow(plan.Fields)));
        Assert.Throws<InvalidOperationException>(() => plan.Builder.BuildUpdate(Leida(plan)));

        var porRrn = Plan(Clientes(conLlave: false));
        // A keyless plan needs the RRN to delete, so a row loaded with a null RRN is refused.
        var sinRrn = EditableRow.FromDatabase(porRrn.Fields, [15m, "ANA", null, null], null);
        Assert.Throws<InvalidOperationException>(() => porRrn.Builder.BuildDelete(sinRrn));
    }

    [Fact]
    public void Lote_BorraAntesDeCambiarEInsertarYDejaLasFilasAlDiaAlAceptar()
    {
        var plan = Plan();
        var cambiada = Leida(plan);
        cambiada.SetValue(1, "ANA MARIA");
        var nueva = EditableRow.NewRow(plan.Fields);
        nueva.SetValue(0, 15m);
        nueva.SetValue(1, "OTRA ANA");
        // Marking a new row deleted and then undoing it leaves the row pending as an insert.
        nueva.MarkDeleted();
        nueva.UndoDelete();
        var borrada = Leida(plan);
        borrada.MarkDeleted();

        // The unchanged Leida row in the input produces no statement and is left out of Rows.
        var lote = PendingChangeSet.Build(plan, [nueva, Leida(plan), cambiada, borrada]);

        // Deletes come before updates, and updates before inserts, even though the insert is first
        // in the input. This way the deleted row with CLICOD 15 is gone before the new row with
        // the same key is inserted.
        Assert.Equal([PendingChangeKind.Delete, PendingChangeKind.Update, PendingChangeKind.Insert],
            lote.Statements.Select(s => s.Kind));
        Assert.Equal([borrada, cambiada, nueva], lote.Rows);
        Assert.True(lote.IsJournaled);
        // The summary receives one delete, one update, one insert, and the table written as
        // library/file.
        Assert.Equal(Textos.T("Ed.Lote.Resumen", 1, 1, 1, "VENTAS/CLIENTES"), lote.Summary);

        var script = lote.ToScript();
        Assert.Equal(DdlRisk.DataLoss, script.MaxRisk);
        Assert.Equal(3, script.ExecutableCount);
        // ToReviewText lists each parameter under its statement; ?1 of the update is the new
        // CLINOM value.
        Assert.Contains("--   ?1 = 'ANA MARIA'", script.ToReviewText(), StringComparison.Ordinal);

        // AcceptAll sets every row in the batch back to Unchanged. A batch built only from
        // unchanged rows reports the empty-batch text.
        lote.AcceptAll();
        Assert.All(lote.Rows, r => Assert.Equal(RowState.Unchanged, r.State));
        Assert.Equal(Textos.T("Ed.Lote.Vacio"), PendingChangeSet.Build(plan, [Leida(plan)]).Summary);
    }
}
