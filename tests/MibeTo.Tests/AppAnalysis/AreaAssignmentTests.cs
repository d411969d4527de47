/*
 * Tests how AreaAssignment sorts analyzed objects into application areas using each area's rules,
 * and how each AreaRule kind matches a library and object name. Results are grouped by area Order,
 * then by name, with the unassigned group last. The three static areas are shared by the tests.
 * Two of them have Order 1, so Almacén and Clientes are ordered by name.
 */
using MibeTo.AppAnalysis.Areas;
using MibeTo.AppAnalysis.Model;

namespace MibeTo.Tests.AppAnalysis;

public class AreaAssignmentTests
{
    /// <summary>
    /// Ventas has Order 2, so it sorts after both Order-1 areas. Its ExactName rule also claims
    /// CLIENTES, which is how one object ends up in two areas.
    /// </summary>
    private static readonly ApplicationArea Ventas = new()
    {
        Name = "Ventas", Order = 2, Rules = [new AreaRule(AreaRuleKind.NamePrefix, "ven"), new AreaRule(AreaRuleKind.ExactName, "CLIENTES")],
    };

    private static readonly ApplicationArea Clientes = new()
    {
        Name = "Clientes", Order = 1, Rules = [new AreaRule(AreaRuleKind.Wildcard, "CLI*")],
    };

    private static readonly ApplicationArea Almacen = new()
    {
        Name = "Almacén", Order = 1, Rules = [new AreaRule(AreaRuleKind.Library, "almacen")],
    };

    /// <summary>
    /// The type is always *FILE, and no rule kind used here looks at the type.
    /// </summary>
    private static AnalyzedObject Objeto(string biblioteca, string nombre) =>
        new() { Library = biblioteca, Name = nombre, Type = "*FILE" };

    [Fact]
    public void Assign_ReparteCadaObjetoEnSusAreasPorOrdenYDejaElRestoSinArea()
    {
        AnalyzedObject clientes = Objeto("VENTAS", "CLIENTES");
        AnalyzedObject venfac = Objeto("VENTAS", "VENFAC");
        AnalyzedObject stock = Objeto("ALMACEN", "STOCK");
        // PEDIDOS in library VENTAS matches no rule. The "ven" prefix rule is checked against the
        // object name, not the library, and the Library rule asks for "almacen". So this object
        // goes to Unassigned.
        AnalyzedObject suelto = Objeto("VENTAS", "PEDIDOS");

        var reparto = AreaAssignment.Assign([Ventas, Clientes, Almacen], [clientes, venfac, stock, suelto]);

        // Por orden y, a igual orden, por nombre; el grupo sin área al final. CLIENTES cae en dos áreas.
        Assert.Equal(["Almacén", "Clientes", "Ventas", AreaAssignment.Unassigned], reparto.Keys);
        Assert.Equal([stock], reparto["Almacén"]);
        Assert.Equal([clientes], reparto["Clientes"]);
        Assert.Equal([clientes, venfac], reparto["ventas"]);
        Assert.Equal([suelto], reparto[AreaAssignment.Unassigned]);
    }

    /// <summary>
    /// Every kind ignores case. Library compares the whole library name, and ExactName compares the
    /// whole object name. Wildcard treats only * as a wildcard. "." and "?" stay literal, and a
    /// pattern without * must match the whole name, so "CLI" does not match CLIENTES.
    /// </summary>
    [Theory]
    [InlineData(AreaRuleKind.NamePrefix, "cli", "VENTAS", "CLIENTES", true)]
    [InlineData(AreaRuleKind.NamePrefix, "CLI", "CLIENTES", "VENTAS", false)]
    [InlineData(AreaRuleKind.Library, "ventas", "VENTAS", "X", true)]
    [InlineData(AreaRuleKind.Library, "VENTAS", "VENTAS2", "X", false)]
    [InlineData(AreaRuleKind.ExactName, "clientes", "V", "CLIENTES", true)]
    [InlineData(AreaRuleKind.ExactName, "CLIENTES", "V", "CLIENTES1", false)]
    [InlineData(AreaRuleKind.Wildcard, "cli*1", "V", "CLIENTEL1", true)]
    [InlineData(AreaRuleKind.Wildcard, "*L1", "V", "CLIENTEL1", true)]
    [InlineData(AreaRuleKind.Wildcard, "CLI", "V", "CLIENTES", false)]
    [InlineData(AreaRuleKind.Wildcard, "CLI.*", "V", "CLIXENTES", false)]
    [InlineData(AreaRuleKind.Wildcard, "FAC?", "V", "FACX", false)]
    public void AreaRule_Matches_AplicaCadaClaseDeRegla(AreaRuleKind clase, string valor, string biblioteca, string nombre, bool esperado) =>
        Assert.Equal(esperado, new AreaRule(clase, valor).Matches(biblioteca, nombre));

    [Fact]
    public void AreasOf_OrdenaPorOrdenDeDefinicionYSinNingunaDevuelveSinArea()
    {
        // CLIENTES matches both areas and comes back as Clientes (Order 1) then Ventas (Order 2).
        // PEDIDOS matches none and gives a one-element list holding the Unassigned marker, not an
        // empty list.
        ApplicationArea[] areas = [Ventas, Clientes];

        Assert.Equal(["Clientes", "Ventas"], AreaAssignment.AreasOf(areas, "VENTAS", "CLIENTES"));
        Assert.Equal([AreaAssignment.Unassigned], AreaAssignment.AreasOf(areas, "VENTAS", "PEDIDOS"));
    }
}
