/*
 * Tests LibraryComparer on the Bibliotecas models. The assertions cover the status and default
 * selection of each item, the property differences found per table, view and constraint, the
 * counters and summary text, and progress reporting. Options tests show how equal objects, name
 * filters and exclusion patterns shape the item list. They also show how text, CCSID and
 * column-order switches change what CompareTable counts.
 */
using MibeTo.Compare;
using MibeTo.Core.Model;
using Xunit;
using static MibeTo.Tests.Compare.Bibliotecas;

namespace MibeTo.Tests.Compare;

public class LibraryComparerTests
{
    /// <summary>
    /// Fails unless exactly one item has that name.
    /// </summary>
    private static ComparisonItem Item(LibraryComparisonResult r, string name) => Assert.Single(r.Items, i => i.Name == name);

    [Fact]
    public void Compare_EncuentraObjetosAnadidosQuitadosYCambiadosConSusPropiedades()
    {
        var progreso = new List<string>();
        // Progress messages go into a list, and the last one is later checked against Summary.
        var result = new LibraryComparer().Compare(Desa(), Prod(), new SyncProgress(progreso));

        Assert.Equal(ComparisonStatus.OnlyInSource, Item(result, "LINEAS").Status);
        Assert.Equal(ComparisonStatus.OnlyInTarget, Item(result, "HISTORICO").Status);
        // An item found only in the target starts unselected, while a differing one starts
        // selected.
        Assert.False(Item(result, "HISTORICO").IsSelected);

        var clientes = Item(result, "CLIENTES");
        Assert.Equal(ComparisonStatus.Different, clientes.Status);
        Assert.True(clientes.IsSelected);
        // Differences are sorted by property before the comparison. For the column only in the
        // source, the target value is null.
        Assert.Equal(
        [
            new PropertyDifference("Columna", "existe (CHAR(2))", null, "PAIS"),
            new PropertyDifference("Tipo", "VARCHAR(50)", "VARCHAR(40)", "NOMBRE"),
        ], clientes.Differences.OrderBy(d => d.Property));

        var pedidos = Item(result, "PEDIDOS");
        Assert.Equal(
        [
            new PropertyDifference("Restricción CHECK", "IMPORTE >= 0", "IMPORTE > 0", "CK_IMPORTE"),
            new PropertyDifference("Índice", "(CLIENTE)", "(IMPORTE)", "PEDIDOS_IX1"),
        ], pedidos.Differences);

        // La vista que solo cambia en mayúsculas y espacios es igual y no aparece; la otra sí.
        Assert.DoesNotContain(result.Items, i => i.Name == "V_PEDIDOS");
        Assert.Equal("Consulta", Assert.Single(Item(result, "V_CLIENTES").Differences).Property);
        Assert.Equal((Db2ObjectType.Function, ComparisonStatus.OnlyInSource), (Item(result, "TOTAL_PEDIDO").ObjectType, Item(result, "TOTAL_PEDIDO").Status));
        Assert.Equal(Db2ObjectType.Sequence, Item(result, "SEQ_PEDIDOS").ObjectType);

        // Different covers CLIENTES, PEDIDOS and V_CLIENTES. Only in the source are LINEAS,
        // TOTAL_PEDIDO and SEQ_PEDIDOS, and only in the target is HISTORICO. The equal V_PEDIDOS
        // is not listed by default, so EqualCount is 0.
        Assert.Equal((3, 3, 1, 0), (result.DifferentCount, result.OnlyInSourceCount, result.OnlyInTargetCount, result.EqualCount));
        Assert.False(result.AreIdentical);
        Assert.Equal("3 diferente(s), 3 solo en origen, 1 solo en destino, 0 igual(es).", result.Summary);
        Assert.Equal(result.Summary, progreso[^1]);
        Assert.Equal("Diferente", clientes.StatusText);
        Assert.Equal(2, clientes.DifferenceCount);
    }

    /// <summary>
    /// Adds each message directly to the list, so the list is complete as soon as Compare returns.
    /// </summary>
    private sealed class SyncProgress(List<string> into) : IProgress<string>
    {
        public void Report(string value) => into.Add(value);
    }

    /// <summary>
    /// Changed is only another name for the value of Different.
    /// </summary>
    [Fact]
    public void Changed_EsElMismoValorQueDifferent() =>
        Assert.Equal(ComparisonStatus.Different, ComparisonStatus.Changed);

    [Fact]
    public void Compare_ConIgualesFiltroYExclusiones()
    {
        // "V_*" keeps the two views, and "*CLI?NTES" removes V_CLIENTES because ? matches one
        // character. Equal objects are included, so the only item left is V_PEDIDOS as Equal, and
        // the result still counts as identical.
        var options = new CompareOptions { IncludeEqualObjects = true, NameFilter = "V_*", ExcludePatterns = ["*CLI?NTES"] };

        var result = new LibraryComparer(options).Compare(Desa(), Prod());

        var item = Assert.Single(result.Items);
        Assert.Equal(("V_PEDIDOS", ComparisonStatus.Equal), (item.Name, item.Status));
        Assert.True(result.AreIdentical);
        Assert.Empty(result.Differences);
    }

    /// <summary>
    /// The two tables differ in object text, in the CCSID of CODIGO (284 against 1208) and in the
    /// heading of NOMBRE. With both options on there are 3 differences. Without texts only the
    /// CCSID is left, which is 1. Without CCSID the text and heading remain, which is 2, so
    /// headings count as text.
    /// </summary>
    [Theory]
    [InlineData(true, true, 3)]
    [InlineData(false, true, 1)]
    [InlineData(true, false, 2)]
    public void CompareTable_LasOpcionesDecidenQueCuenta(bool compareTexts, bool compareCcsid, int expected)
    {
        var a = Clientes("DESA", conPais: false, nombre: 40);
        a.Text = "Clientes";
        a.Columns[0].Ccsid = 284;
        var b = Clientes("PROD", conPais: false, nombre: 40);
        b.Columns[0].Ccsid = 1208;
        b.Columns[1].ColumnHeading = "Nombre";

        var differences = new LibraryComparer(new CompareOptions { CompareTexts = compareTexts, CompareCcsid = compareCcsid }).CompareTable(a, b);

        Assert.Equal(expected, differences.Count);
    }

    [Fact]
    public void CompareTable_RestriccionesSinNombreYLlavesALaMismaLibreriaSonIguales()
    {
        // Unnamed check constraints that differ only in case and spacing match. A key with no
        // referenced library equals one qualified with its own library. Only the reversed column
        // order is reported, and turning CompareColumnOrder off removes it.
        var a = Pedidos("DESA", "IMPORTE >= 0", "CLIENTE");
        var b = Pedidos("PROD", "importe>=0", "CLIENTE");
        a.CheckConstraints[0].Name = null;
        b.CheckConstraints[0].Name = null;
        b.ForeignKeys[0].ReferencedLibrary = null;
        b.Columns.Reverse();

        var differences = new LibraryComparer().CompareTable(a, b);

        var diferencia = Assert.Single(differences);
        Assert.Equal(("Orden de columnas", "NUMERO, CLIENTE, IMPORTE", "IMPORTE, CLIENTE, NUMERO"), (diferencia.Property, diferencia.SourceValue, diferencia.TargetValue));
        Assert.Empty(new LibraryComparer(new CompareOptions { CompareColumnOrder = false }).CompareTable(a, b));
    }
}
