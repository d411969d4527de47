/*
 * Exercises the table model from three sides: deep cloning, round-tripping a library snapshot
 * through System.Text.Json, and the per-type metadata and change notifications that the validator
 * and designer rely on. The clone and JSON tests share one sample table from Pedidos. It has an
 * SQL name longer than its system name, a column with its own system name, a primary key, a
 * foreign key and a descending index column. The JSON test also passes the table it reads back to
 * TableValidator, so the sample must stay free of any message under the default release.
 */
using System.ComponentModel;
using System.Text.Json;
using System.Text.Json.Serialization;
using MibeTo.Core.Model;
using MibeTo.Core.Validation;
using Xunit;

namespace MibeTo.Tests.Core;

public class ModelTests
{
    /// <summary>
    /// SystemName PEDCAB differs from the SQL name, which is what makes NeedsForSystemNameClause
    /// true. CLIENTE carries CLICOD as its own system name and is later found through it. IMPORTE
    /// uses DECFLOAT with length 16, a precision the validator accepts.
    /// </summary>
    private static TableDefinition Pedidos() => new()
    {
        Library = "VENTAS",
        Name = "PEDIDOS_CABECERA",
        SystemName = "PEDCAB",
        Origin = TableOrigin.Sql,
        IsJournaled = true,
        Columns =
        {
            new ColumnDefinition { Name = "NUMERO", DataType = Db2DataType.Decimal, Length = 9, Scale = 0, IsNullable = false, DefaultValue = "0" },
            new ColumnDefinition { Name = "CLIENTE", SystemName = "CLICOD", DataType = Db2DataType.Integer, IsNullable = false, DefaultValue = "0" },
            new ColumnDefinition { Name = "IMPORTE", DataType = Db2DataType.DecFloat, Length = 16 },
        },
        PrimaryKey = new PrimaryKeyDefinition { Name = "PEDCAB_PK", Columns = { new KeyColumn("NUMERO") } },
        ForeignKeys = { new ForeignKeyDefinition { Columns = { new KeyColumn("CLIENTE") }, ReferencedTable = "CLIENTES", ReferencedColumns = { "ID" }, OnDelete = ReferentialAction.Restrict } },
        Indexes = { new IndexDefinition { Library = "VENTAS", Name = "PEDCAB_IX1", TableLibrary = "VENTAS", TableName = "PEDIDOS_CABECERA", Columns = { new KeyColumn("CLIENTE"), new KeyColumn("NUMERO", KeyOrder.Descending) } } },
    };

    [Fact]
    public void Clone_EsProfundo()
    {
        var original = Pedidos();

        // Every nested collection of the copy is altered: columns, foreign keys, primary key
        // columns and index columns. The asserts on the original then fail if any of them is
        // shared instead of copied.
        var copia = original.Clone();
        copia.Library = "PRUEBAS";
        copia.Columns[0].Name = "NUM";
        copia.ForeignKeys.Clear();
        copia.PrimaryKey!.Columns.Add(new KeyColumn("CLIENTE"));
        copia.Indexes[0].Columns.Clear();

        Assert.Equal("VENTAS.PEDIDOS_CABECERA", original.QualifiedName);
        Assert.Equal("NUMERO", original.Columns[0].Name);
        Assert.Single(original.ForeignKeys);
        Assert.Single(original.PrimaryKey!.Columns);
        Assert.Equal(2, original.Indexes[0].Columns.Count);
        // FindColumn also matches a column's system name without regard to case: clicod returns
        // the very CLIENTE instance.
        Assert.Same(original.FindColumn("clicod"), original.Columns[1]);
        Assert.True(original.NeedsForSystemNameClause);
    }

    [Fact]
    public void LibraryModel_SobreviveAlJsonDeLasInstantaneas()
    {
        // Las mismas opciones con que SnapshotStore guarda y carga.
        var options = new JsonSerializerOptions
        {
            WriteIndented = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            Converters = { new JsonStringEnumConverter() },
        };
        // JsonStringEnumConverter writes enums by name and null properties are left out, so the
        // types, referential actions and key orders checked below must come back from that shape.
        var model = new LibraryModel
        {
            Name = "VENTAS",
            SystemName = "SISDEMO",
            CapturedAt = new DateTimeOffset(2026, 3, 1, 10, 30, 0, TimeSpan.FromHours(1)),
            Tables = { Pedidos() },
            Views = { new ViewDefinition { Library = "VENTAS", Name = "V_PED", SelectStatement = "SELECT * FROM PEDCAB" } },
            Sequences = { new SequenceDefinition { Library = "VENTAS", Name = "SEQ_PED", Start = 1 } },
        };

        // Serializes and deserializes with the same options, then checks the offset timestamp,
        // nested keys and constraints, views and sequences.
        var leido = JsonSerializer.Deserialize<LibraryModel>(JsonSerializer.Serialize(model, options), options)!;

        Assert.Equal(model.CapturedAt, leido.CapturedAt);
        var tabla = Assert.Single(leido.Tables);
        Assert.Equal("PEDCAB", tabla.SystemName);
        Assert.Equal(Db2DataType.DecFloat, tabla.Columns[2].DataType);
        // CLICOD here comes from the column's own SystemName surviving the round trip.
        Assert.Equal("CLICOD", tabla.Columns[1].EffectiveSystemName);
        Assert.Equal("PEDCAB_PK", tabla.PrimaryKey!.Name);
        Assert.Equal(ReferentialAction.Restrict, tabla.ForeignKeys[0].OnDelete);
        // The comparison with a fresh KeyColumn relies on value equality, so both the name and the
        // descending order must have been restored.
        Assert.Equal(new KeyColumn("NUMERO", KeyOrder.Descending), tabla.Indexes[0].Columns[1]);
        Assert.Equal("SELECT * FROM PEDCAB", Assert.Single(leido.Views).SelectStatement);
        Assert.Equal(1, Assert.Single(leido.Sequences).Start);
        // No messages at all are expected, so the table read back must avoid even warnings and
        // infos.
        Assert.Empty(new TableValidator().Validate(tabla).Messages);
    }

    [Fact]
    public void Db2Types_DaCadaTipoConLaLongitudQueEsperaElValidador()
    {
        // Db2Types.Get needs an entry for every enum value, and each entry reports its own type
        // back.
        foreach (var type in Enum.GetValues<Db2DataType>())
            Assert.Equal(type, Db2Types.Get(type).Type);

        // LengthKind tells the validator how to read Length: as fractional precision for
        // TIMESTAMP, as digit precision for DECFLOAT, and as a mandatory length for DECIMAL.
        Assert.Equal(Db2LengthKind.Precision, Db2Types.Get(Db2DataType.Timestamp).LengthKind);
        Assert.Equal(Db2LengthKind.DigitPrecision, Db2Types.Get(Db2DataType.DecFloat).LengthKind);
        Assert.Equal(Db2LengthKind.Required, Db2Types.Get(Db2DataType.Decimal).LengthKind);
        Assert.True(Db2Types.Get(Db2DataType.Numeric).SupportsScale);
        Assert.False(Db2Types.Get(Db2DataType.Blob).CanBeKey);
        // This matches the validator tests, where a BOOLEAN column fails against 7.3 and passes
        // against 7.5.
        Assert.Equal(Db2Release.V7R5, Db2Types.Get(Db2DataType.Boolean).MinimumRelease);
    }

    [Fact]
    public void ColumnDefinition_AvisaDeLaPropiedadYDeSusDependientes()
    {
        var column = new ColumnDefinition { Name = "CLIENTE" };
        var avisos = new List<string?>();
        ((INotifyPropertyChanged)column).PropertyChanged += (_, e) => avisos.Add(e.PropertyName);

        // The second, identical assignment raises nothing. Each real change also announces the
        // computed properties that depend on it, in the exact order asserted below.
        column.SystemName = "CLICOD";
        column.SystemName = "CLICOD";
        column.DataType = Db2DataType.Varchar;

        Assert.Equal(
            ["SystemName", "EffectiveSystemName", "NeedsForColumnClause", "DataType", "TypeInfo"],
            avisos);
    }
}
