/*
 * Covers three small core services: parsing IBM i release strings, colour themes with their
 * contrast checks, and the two-language text table. Release parsing accepts spacing, case and
 * dotted forms, caps newer releases at V7R6 and maps anything older or unreadable to Unknown.
 * Themes are looked up by id with a fallback to the default, and each built-in theme must pass its
 * own contrast audit. Text lookup returns a bracketed key for a missing entry, and both languages
 * must share one key set that also covers every audit entry kind.
 */
using MibeTo.Audit;
using MibeTo.Core.Localization;
using MibeTo.Core.Model;
using MibeTo.Core.Presentation;
using Xunit;

namespace MibeTo.Tests.Core;

public class Db2ReleaseTests
{
    /// <summary>
    /// Anything newer than 7.6, including 8.1, is capped at V7R6, while V6R1, a bare 7, text and
    /// null all give Unknown.
    /// </summary>
    [Theory]
    [InlineData("V7R3M0", Db2Release.V7R3)]
    [InlineData(" v7r5m0 ", Db2Release.V7R5)]
    [InlineData("7.4", Db2Release.V7R4)]
    [InlineData("7.6.0.1", Db2Release.V7R6)]
    [InlineData("V7R8M0", Db2Release.V7R6)]
    [InlineData("8.1", Db2Release.V7R6)]
    [InlineData("V6R1M0", Db2Release.Unknown)]
    [InlineData("7", Db2Release.Unknown)]
    [InlineData("abc", Db2Release.Unknown)]
    [InlineData(null, Db2Release.Unknown)]
    public void Parse(string? text, Db2Release expected) =>
        Assert.Equal(expected, Db2ReleaseExtensions.Parse(text));

    [Fact]
    public void IsAtLeast_YToDisplayString()
    {
        Assert.True(Db2Release.V7R5.IsAtLeast(Db2Release.V7R4));
        Assert.False(Db2Release.V7R4.IsAtLeast(Db2Release.V7R5));
        // In these comparisons Unknown counts as at least V7R3 but not as V7R4.
        Assert.True(Db2Release.Unknown.IsAtLeast(Db2Release.V7R3));
        Assert.False(Db2Release.Unknown.IsAtLeast(Db2Release.V7R4));
        Assert.Equal("IBM i 7.5", Db2Release.V7R5.ToDisplayString());
        Assert.Equal("Versión desconocida", Db2Release.Unknown.ToDisplayString());
        Assert.Equal(Db2Release.V7R4, Db2ReleaseExtensions.FromVersionRelease(7, 4));
    }
}

public class OrionThemeTests
{
    [Fact]
    public void TodosLosTemas_CumplenElContraste()
    {
        // There are five built-in themes, and ContrastProblems must return nothing for each of
        // them.
        Assert.Equal(5, OrionThemes.All.Count);
        Assert.All(OrionThemes.All, t => Assert.Empty(t.ContrastProblems()));
    }

    /// <summary>
    /// Ids match without regard to case, and an unknown or null id falls back to DefaultId instead
    /// of failing.
    /// </summary>
    [Theory]
    [InlineData("AMBAR", "ambar")]
    [InlineData("alto-contraste", "alto-contraste")]
    [InlineData("no-existe", OrionThemes.DefaultId)]
    [InlineData(null, OrionThemes.DefaultId)]
    public void ById_CaeAlTemaPorDefecto(string? id, string expected) =>
        Assert.Equal(expected, OrionThemes.ById(id).Id);

    [Fact]
    public void ContrastProblems_DetectaTextoIlegibleYBordeInvisible()
    {
        // The with-expression copies the dark theme and breaks two pairs: the text colour against
        // the background, and a border equal to the panel, which gives a ratio of exactly 1.00:1.
        var roto = OrionThemes.OrionOscuro with
        {
            Text = OrionColor.Parse("#1A2230"),
            Border = OrionThemes.OrionOscuro.Panel,
        };

        var problemas = roto.ContrastProblems();

        Assert.Contains(problemas, p => p.Contains("«texto» sobre «fondo»", StringComparison.Ordinal));
        Assert.Contains(problemas, p => p.Contains("el borde no se distingue del panel (1.00:1)", StringComparison.Ordinal));
        // Problems are reported pair by pair, so pairs left untouched, such as the green ones,
        // must not appear.
        Assert.DoesNotContain(problemas, p => p.Contains("verde", StringComparison.Ordinal));
    }

    [Fact]
    public void OrionColor_ContrasteWcag()
    {
        var negro = OrionColor.Parse("#000000");
        var blanco = OrionColor.Parse("#ffffff");

        // The ratio is symmetric, as black against white gives 21 both ways and a colour against
        // itself gives 1, and #777777 against white comes out at 4.48. Parse requires six hex
        // digits, and anything else throws FormatException.
        Assert.Equal(21.0, negro.ContrastWith(blanco), 3);
        Assert.Equal(21.0, blanco.ContrastWith(negro), 3);
        Assert.Equal(1.0, blanco.ContrastWith(blanco), 3);
        Assert.Equal(4.48, OrionColor.Parse("#777777").ContrastWith(blanco), 2);
        Assert.Throws<FormatException>(() => OrionColor.Parse("#12345"));
        Assert.Throws<FormatException>(() => OrionColor.Parse("#GG0000"));
    }
}

public class TextosTests
{
    [Fact]
    public void Obtener_PorIdioma()
    {
        Assert.Equal("Conexiones", Textos.Obtener(Idioma.Espanol, "Nav.Conexiones"));
        Assert.Equal("Connections", Textos.Obtener(Idioma.Ingles, "Nav.Conexiones"));
        // A missing key comes back wrapped in angle brackets rather than throwing, and an empty
        // key returns an empty string.
        Assert.Equal("⟨No.Existe⟩", Textos.Obtener(Idioma.Ingles, "No.Existe"));
        Assert.Equal(string.Empty, Textos.Obtener(Idioma.Espanol, ""));
    }

    [Fact]
    public void LosDosIdiomas_TienenLasMismasClavesYNingunaVacia()
    {
        var es = Textos.De(Idioma.Espanol);
        var en = Textos.De(Idioma.Ingles);

        // Both key lists are sorted ordinally before comparing, so the two dictionaries must hold
        // exactly the same keys, and Textos.Claves must list as many keys as the Spanish table.
        Assert.Equal(es.Keys.Order(StringComparer.Ordinal), en.Keys.Order(StringComparer.Ordinal));
        Assert.Equal(es.Count, Textos.Claves.Count);
        Assert.DoesNotContain(es.Concat(en), p => string.IsNullOrWhiteSpace(p.Value));
    }

    [Fact]
    public void CadaClaseDeAnotacion_TieneTexto()
    {
        // Every AuditEntryKind value needs an "Aud.Clase." entry in both languages, so adding an
        // enum value means adding two texts.
        foreach (var kind in Enum.GetValues<AuditEntryKind>())
        {
            Assert.True(Textos.De(Idioma.Espanol).ContainsKey("Aud.Clase." + kind), kind.ToString());
            Assert.True(Textos.De(Idioma.Ingles).ContainsKey("Aud.Clase." + kind), kind.ToString());
        }
    }
}
