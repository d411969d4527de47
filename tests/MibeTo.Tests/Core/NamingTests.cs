/*
 * Specifies how SQL names become system names of at most ten characters, and how identifiers are
 * checked and quoted. SystemNameGenerator keeps a set of reserved names seeded from its
 * constructor. Generate reserves what it returns, Preview only computes the name, and Release
 * frees a name for reuse; collisions are resolved with a numeric suffix. Db2Identifier provides
 * the validity checks used to confirm every generated name, plus quoting of identifiers and
 * literals and the reserved-word test.
 */
using MibeTo.Core.Naming;
using Xunit;

namespace MibeTo.Tests.Core;

public class SystemNameGeneratorTests
{
    [Fact]
    public void Generate_ReservaYResuelveColisionesConSufijo()
    {
        // Seeding the generator with lower-case clientes still blocks CLIENTES, so reserved names
        // are compared without regard to case.
        var generator = new SystemNameGenerator(["clientes"]);

        // CLIENTES is taken, so it becomes CLIENTES1. facturas_pendientes is cut to FACTU and
        // reserved. Both Previews give FACTU1 because Preview reserves nothing, and the hyphenated
        // Generate then takes FACTU1.
        Assert.Equal("CLIENTES1", generator.Generate("Clientes"));
        Assert.Equal("FACTU", generator.Generate("facturas_pendientes"));
        Assert.Equal("FACTU1", generator.Preview("facturas pendientes"));
        Assert.Equal("FACTU1", generator.Preview("facturas pendientes"));
        Assert.Equal("FACTU1", generator.Generate("facturas-pendientes"));

        // Releasing factu, in any case, frees FACTU, so the next long FACTURAS name gets the bare
        // root again.
        generator.Release("factu");
        Assert.Equal("FACTU", generator.Generate("FACTURAS_PENDIENTES"));
    }

    /// <summary>
    /// With Db2Compatible, a name that fits in ten characters is kept and a longer one is cut to
    /// five (2024_ventas becomes X2024_VENTAS and then X2024). Readable abbreviates each word, or
    /// strips the vowels after the first letter from a single word; Truncate cuts at ten. Accents
    /// are folded, and blank input falls back to OBJ.
    /// </summary>
    [Theory]
    [InlineData(SystemNameStrategy.Db2Compatible, "FACTURAS_PENDIENTES", "FACTU")]
    [InlineData(SystemNameStrategy.Readable, "FACTURAS_PENDIENTES", "FACTUPENDI")]
    [InlineData(SystemNameStrategy.Readable, "ADMINISTRACIONES", "ADMNSTRCNS")]
    [InlineData(SystemNameStrategy.Truncate, "FACTURAS_PENDIENTES", "FACTURAS_P")]
    [InlineData(SystemNameStrategy.Db2Compatible, "Compañía", "COMPANIA")]
    [InlineData(SystemNameStrategy.Db2Compatible, "2024_ventas", "X2024")]
    [InlineData(SystemNameStrategy.Db2Compatible, "  ", "OBJ")]
    public void Generate_SegunEstrategia(SystemNameStrategy strategy, string sqlName, string expected)
    {
        var name = new SystemNameGenerator(strategy: strategy).Generate(sqlName);

        Assert.Equal(expected, name);
        // Every strategy's output must also pass the system-name check.
        Assert.True(Db2Identifier.IsValidSystemName(name, out _));
    }

    [Fact]
    public void Generate_SufijoRecortaLaRaizParaNoPasarDeDiez()
    {
        var generator = new SystemNameGenerator(["CLIENTESXX", "CLIENTESX1"]);

        // CLIENTESXX and CLIENTESX1 are taken, so suffix 1 collides and suffix 2 is tried, with
        // the root cut to nine characters to stay within ten.
        Assert.Equal("CLIENTESX2", generator.Generate("CLIENTESXX"));
    }
}

public class Db2IdentifierTests
{
    /// <summary>
    /// A valid system name is upper case, one to ten characters long, may start with # but not with
    /// a digit, and may contain $, @, _ and digits but not a hyphen. The error out value is null
    /// exactly when the name is valid.
    /// </summary>
    [Theory]
    [InlineData("CLIENTES", true)]
    [InlineData("#TEMP$@_1", true)]
    [InlineData("clientes", false)]
    [InlineData("ABCDEFGHIJK", false)]
    [InlineData("1ABC", false)]
    [InlineData("AB-C", false)]
    [InlineData("", false)]
    public void IsValidSystemName(string name, bool valid)
    {
        Assert.Equal(valid, Db2Identifier.IsValidSystemName(name, out var error));
        Assert.Equal(valid, error is null);
    }

    [Theory]
    [InlineData("Clientes_Nacionales_2024", true)]
    [InlineData("2024", false)]
    [InlineData("MI TABLA", false)]
    [InlineData("", false)]
    public void IsValidSqlName(string name, bool valid)
    {
        // A SQL name may mix case and underscores but must not start with a digit or contain a
        // space, and 129 characters is over the limit.
        Assert.Equal(valid, Db2Identifier.IsValidSqlName(name, out _));
        Assert.False(Db2Identifier.IsValidSqlName(new string('A', 129), out _));
    }

    /// <summary>
    /// Ordinary names are returned trimmed and unquoted. Names with lower case, spaces or a
    /// reserved word are wrapped in double quotes, and an embedded double quote is doubled.
    /// </summary>
    [Theory]
    [InlineData("CLIENTES", "CLIENTES")]
    [InlineData("  NOMBRE ", "NOMBRE")]
    [InlineData("Clientes", "\"Clientes\"")]
    [InlineData("ORDER", "\"ORDER\"")]
    [InlineData("select", "\"select\"")]
    [InlineData("MI TABLA", "\"MI TABLA\"")]
    [InlineData("MI\"COL", "\"MI\"\"COL\"")]
    public void Quote_SoloEntrecomillaCuandoHaceFalta(string name, string expected) =>
        Assert.Equal(expected, Db2Identifier.Quote(name));

    [Fact]
    public void QualifyAndQuote_YQuoteLiteral()
    {
        // Only the part that needs it is quoted, and a null library yields an unqualified name.
        // QuoteLiteral doubles single quotes and turns null into the keyword NULL, while Quote
        // rejects a blank name.
        Assert.Equal("VENTAS.\"order\"", Db2Identifier.QualifyAndQuote("VENTAS", "order"));
        Assert.Equal("CLIENTES", Db2Identifier.QualifyAndQuote(null, "CLIENTES"));
        Assert.Equal("'O''Brien'", Db2Identifier.QuoteLiteral("O'Brien"));
        Assert.Equal("''", Db2Identifier.QuoteLiteral(""));
        Assert.Equal("NULL", Db2Identifier.QuoteLiteral(null));
        Assert.Throws<ArgumentException>(() => Db2Identifier.Quote(" "));
    }

    /// <summary>
    /// Accents are folded, dots, hyphens and spaces become underscores, a leading digit gets an X
    /// prefix, and null yields an empty string.
    /// </summary>
    [Theory]
    [InlineData("cuenta-corriente 2", "CUENTA_CORRIENTE_2")]
    [InlineData("Compañía.Año", "COMPANIA_ANO")]
    [InlineData("9abc", "X9ABC")]
    [InlineData(null, "")]
    public void NormalizeToSystemCharset(string? name, string expected) =>
        Assert.Equal(expected, Db2Identifier.NormalizeToSystemCharset(name));

    [Theory]
    [InlineData("SELECT", true)]
    [InlineData("rrn", true)]
    [InlineData("CLIENTES", false)]
    public void IsOrdinaryIdentifier_RechazaPalabrasReservadas(string name, bool reserved)
    {
        Assert.Equal(reserved, SqlReservedWords.IsReserved(name));
        // A name is ordinary only when it is not reserved and is already upper case; the
        // reserved-word check ignores case, as rrn shows.
        Assert.Equal(!reserved && name == name.ToUpperInvariant(), Db2Identifier.IsOrdinaryIdentifier(name));
    }
}
