using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using PdfSharpCore.Pdf;
using PdfSharpCore.Pdf.IO;

namespace MibeTo.Tests.Reports;

/// <summary>Una carpeta temporal para los archivos de una prueba y lo que hace falta para leerlos.</summary>
public sealed partial class Informes : IDisposable
{
    /// <summary>
    /// Code page 1252 comes straight from CodePagesEncodingProvider, since
    /// Encoding.GetEncoding(1252) fails on .NET unless the provider is registered.
    /// </summary>
    private static readonly Encoding WinAnsi = CodePagesEncodingProvider.Instance.GetEncoding(1252)!;
    /// <summary>
    /// Each instance gets a unique folder, which Dispose removes with all its files.
    /// </summary>
    private readonly string _carpeta = Directory.CreateTempSubdirectory("mibeto-informes-").FullName;

    public string Ruta(string nombre) => Path.Combine(_carpeta, nombre);

    public void Dispose() => Directory.Delete(_carpeta, recursive: true);

    /// <summary>
    /// Abre el PDF con el lector de PdfSharpCore y devuelve el texto de sus páginas: las cadenas de
    /// los operadores Tj, literales (WinAnsi) o hexadecimales (glifos traducidos con el ToUnicode
    /// de la fuente activa), separadas por un espacio.
    /// </summary>
    public static (int Paginas, string Texto) LeerPdf(string ruta)
    {
        List<Trazo> trazos = Trazos(ruta, out int paginas);
        // Whitespace runs are collapsed so the checks do not depend on how a line was split into
        // Tj strings.
        return (paginas, Regex.Replace(string.Join(' ', trazos.Select(t => t.Texto)), @"\s+", " "));
    }

    /// <summary>
    /// En cada página, lo más alto del cuerpo (línea base más cuerpo de letra) queda bajo lo más bajo de la
    /// cabecera (su texto, bajado un cuarto del cuerpo de letra, y su filete). MigraDoc dibuja la cabecera,
    /// luego el pie (en la mitad de abajo de la página) y luego el cuerpo.
    /// </summary>
    public static void CuerpoBajoLaCabecera(string ruta)
    {
        foreach (List<Trazo> pagina in Trazos(ruta, out _).GroupBy(t => t.Pagina).Select(g => g.ToList()))
        {
            // The first trace below 421 pt opens the footer, and everything before it is header. A
            // page with no trace that low gives -1, and the slice then throws.
            int pie = pagina.FindIndex(t => t.Y < 421);
            // The header's lowest point is its baseline minus a quarter of the font size. A rule
            // has size 0, so its own Y counts.
            double fondo = pagina[..pie].Min(t => t.Y - t.Tamano / 4);
            // The highest point is the baseline plus the font size, taken from the footer onward.
            // The footer sits in the lower half, so only body text can beat the header line.
            Trazo alto = pagina[pie..].MaxBy(t => t.Y + t.Tamano)!;
            Assert.True(alto.Y + alto.Tamano < fondo, $"página {alto.Pagina + 1}: «{alto.Texto}» sube a {alto.Y + alto.Tamano:0.#} pt; la cabecera baja a {fondo:0.#} pt");
        }
    }

    /// <summary>
    /// Un texto (operador Tj) o un filete (m, l, S) dibujado: su página, su línea base en puntos desde el
    /// pie de la página y su cuerpo de letra (0 en un filete).
    /// </summary>
    private sealed record Trazo(int Pagina, string Texto, double Y, double Tamano);

    private static List<Trazo> Trazos(string ruta, out int paginas)
    {
        using PdfDocument pdf = PdfReader.Open(ruta, PdfDocumentOpenMode.Import);
        var trazos = new List<Trazo>();
        for (var n = 0; n < pdf.PageCount; n++)
        {
            PdfPage pagina = pdf.Pages[n];
            // Every page is expected to carry a /Font resource dictionary.
            PdfDictionary fuentes = pagina.Resources.Elements.GetDictionary("/Font")!;
            // There is one glyph map per font resource. A font without ToUnicode gets an empty
            // map.
            var mapas = fuentes.Elements.Keys.ToDictionary(f => f, f => Cmap(fuentes.Elements.GetDictionary(f)!.Elements.GetDictionary("/ToUnicode")));
            string fuente = string.Empty;
            double tamano = 0, y = 0;
            for (var i = 0; i < pagina.Contents.Elements.Count; i++)
            {
                // The stream is decoded as code page 1252, so literal strings read as WinAnsi
                // text.
                foreach (Match m in Operador().Matches(WinAnsi.GetString(pagina.Contents.Elements.GetDictionary(i)!.Stream.UnfilteredValue)))
                {
                    if (m.Groups["f"].Success)
                    {
                        (fuente, tamano) = (m.Groups["f"].Value, Numero(m.Groups["s"]));
                    }
                    else if (m.Groups["bt"].Success)
                    {
                        // BT resets the text matrix, so Td offsets start again from 0.
                        y = 0;
                    }
                    else if (m.Groups["y"].Success)
                    {
                        // Td offsets are relative, so summing their vertical parts gives the
                        // absolute baseline. Only y is tracked.
                        y += Numero(m.Groups["y"]);
                    }
                    else if (m.Groups["r"].Success)
                    {
                        // A rule matched as "m … l … S" at one y is a horizontal line. Its size 0
                        // keeps it out of the text.
                        trazos.Add(new(n, string.Empty, Numero(m.Groups["r"]), 0));
                    }
                    else
                    {
                        // Hex strings are read in 4-digit glyph ids. A glyph missing from the
                        // font's map becomes '?'.
                        string texto = m.Groups["h"].Success
                            ? new string(m.Groups["h"].Value.Chunk(4).Select(g => mapas[fuente].GetValueOrDefault(int.Parse(g, NumberStyles.HexNumber), '?')).ToArray())
                            : Regex.Unescape(m.Groups["l"].Value);
                        trazos.Add(new(n, texto, y, tamano));
                    }
                }
            }
        }

        paginas = pdf.PageCount;
        return trazos;
    }

    private static double Numero(Group g) => double.Parse(g.Value, CultureInfo.InvariantCulture);

    /// <summary>Los bfrange de un ToUnicode: glifo → carácter.</summary>
    private static Dictionary<int, char> Cmap(PdfDictionary? toUnicode)
    {
        var mapa = new Dictionary<int, char>();
        foreach (Match m in Rango().Matches(toUnicode is null ? string.Empty : Encoding.Latin1.GetString(toUnicode.Stream.UnfilteredValue)))
        {
            int desde = Convert.ToInt32(m.Groups[1].Value, 16), hasta = Convert.ToInt32(m.Groups[2].Value, 16), destino = Convert.ToInt32(m.Groups[3].Value, 16);
            for (var g = desde; g <= hasta; g++)
            {
                // Each glyph in a range maps to the target plus its offset. For example,
                // <0003><0005><0041> gives 3→'A', 4→'B' and 5→'C'.
                mapa[g] = (char)(destino + g - desde);
            }
        }

        return mapa;
    }

    /// <summary>
    /// The alternatives are: font and size (Tf), a lone BT line, a Td y offset, a hex or literal Tj
    /// string, and a horizontal rule.
    /// </summary>
    [GeneratedRegex(@"(?<f>/\w+) (?<s>[\d.]+) Tf|^(?<bt>BT)$|-?[\d.]+ (?<y>-?[\d.]+) Td|<(?<h>[0-9A-Fa-f]*)>\s*Tj|\((?<l>(?:\\.|[^\\)])*)\)\s*Tj|[\d.]+ (?<r>[\d.]+) m\s+[\d.]+ \k<r> l\s+S", RegexOptions.Multiline)]
    private static partial Regex Operador();

    [GeneratedRegex(@"<([0-9A-F]+)>\s*<([0-9A-F]+)>\s*<([0-9A-F]+)>")]
    private static partial Regex Rango();
}
