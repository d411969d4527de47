using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using PdfSharpCore.Pdf;
using PdfSharpCore.Pdf.IO;

namespace MibeTo.Tests.Reports;

/// <summary>Una carpeta temporal para los archivos de una prueba y lo que hace falta para leerlos.</summary>
public sealed partial class Informes : IDisposable
{
    private static readonly Encoding WinAnsi = CodePagesEncodingProvider.Instance.GetEncoding(1252)!;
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
        using PdfDocument pdf = PdfReader.Open(ruta, PdfDocumentOpenMode.Import);
        var texto = new StringBuilder();
        foreach (PdfPage pagina in pdf.Pages)
        {
            PdfDictionary fuentes = pagina.Resources.Elements.GetDictionary("/Font")!;
            var mapas = fuentes.Elements.Keys.ToDictionary(f => f, f => Cmap(fuentes.Elements.GetDictionary(f)!.Elements.GetDictionary("/ToUnicode")));
            string fuente = string.Empty;
            for (var i = 0; i < pagina.Contents.Elements.Count; i++)
            {
                foreach (Match m in Operador().Matches(WinAnsi.GetString(pagina.Contents.Elements.GetDictionary(i)!.Stream.UnfilteredValue)))
                {
                    if (m.Groups["f"].Success)
                    {
                        fuente = m.Groups["f"].Value;
                    }
                    else if (m.Groups["h"].Success)
                    {
                        texto.Append(m.Groups["h"].Value.Chunk(4).Select(g => mapas[fuente].GetValueOrDefault(int.Parse(g, NumberStyles.HexNumber), '?')).ToArray()).Append(' ');
                    }
                    else
                    {
                        texto.Append(Regex.Unescape(m.Groups["l"].Value)).Append(' ');
                    }
                }
            }
        }

        return (pdf.PageCount, Regex.Replace(texto.ToString(), @"\s+", " "));
    }

    /// <summary>Los bfrange de un ToUnicode: glifo → carácter.</summary>
    private static Dictionary<int, char> Cmap(PdfDictionary? toUnicode)
    {
        var mapa = new Dictionary<int, char>();
        foreach (Match m in Rango().Matches(toUnicode is null ? string.Empty : Encoding.Latin1.GetString(toUnicode.Stream.UnfilteredValue)))
        {
            int desde = Convert.ToInt32(m.Groups[1].Value, 16), hasta = Convert.ToInt32(m.Groups[2].Value, 16), destino = Convert.ToInt32(m.Groups[3].Value, 16);
            for (var g = desde; g <= hasta; g++)
            {
                mapa[g] = (char)(destino + g - desde);
            }
        }

        return mapa;
    }

    [GeneratedRegex(@"(?<f>/\w+) [\d.]+ Tf|<(?<h>[0-9A-Fa-f]*)>\s*Tj|\((?<l>(?:\\.|[^\\)])*)\)\s*Tj")]
    private static partial Regex Operador();

    [GeneratedRegex(@"<([0-9A-F]+)>\s*<([0-9A-F]+)>\s*<([0-9A-F]+)>")]
    private static partial Regex Rango();
}
