using System.Globalization;
using MibeTo.AppAnalysis.Dashboard;
using MibeTo.Core.Localization;
using ScottPlot;

namespace MibeTo.Reports;

/// <summary>
/// Renders one dashboard <c>ChartData</c> as a PNG or SVG image; each chart form gets its own layout.
/// </summary>
public static class AnalysisChartRenderer
{
    /// <summary>Default image width in pixels.</summary>
    private const int Ancho = 1600;
    /// <summary>Height per bar for horizontal bar charts.</summary>
    private const int AltoPorBarra = 64;
    /// <summary>
    /// Lower bound for every computed height, so charts with few rows still get a usable image.
    /// </summary>
    private const int AltoMinimo = 260;
    private const string Tinta = "#333333";

    /// <summary>Renders the chart to PNG bytes; <c>null</c> when there is nothing to show.</summary>
    public static byte[]? RenderPng(ChartData chart, Idioma language, CultureInfo culture)
    {
        ArgumentNullException.ThrowIfNull(chart);
        var grafico = Preparar(chart, language, culture, out var ancho, out var alto);
        // An empty chart makes Preparar return null, and that null is passed back instead of an
        // empty image.
        return grafico?.GetImageBytes(ancho, alto, ImageFormat.Png);
    }

    /// <summary>
    /// Renders the chart to SVG markup; <c>null</c> when there is nothing to show.
    /// </summary>
    /// <remarks>
    /// The SVG is written to a temporary file, read back and the file is deleted.
    /// </remarks>
    public static string? RenderSvg(ChartData chart, Idioma language, CultureInfo culture)
    {
        ArgumentNullException.ThrowIfNull(chart);
        var grafico = Preparar(chart, language, culture, out var ancho, out var alto);
        if (grafico is null)
        {
            return null;
        }
        // A new GUID per call keeps concurrent renders from sharing a temporary file.
        var ruta = Path.Combine(Path.GetTempPath(), $"orion-grafica-{Guid.NewGuid():N}.svg");
        try
        {
            grafico.SaveSvg(ruta, ancho, alto);
            return File.ReadAllText(ruta);
        }
        finally
        {
            // SaveSvg may throw before it creates the file, so the delete is only tried when the
            // file exists.
            if (File.Exists(ruta))
            {
                File.Delete(ruta);
            }
        }
    }

    /// <summary>Draws the chart and returns it with its pixel size, so both formats share one layout.</summary>
    private static Plot? Preparar(ChartData chart, Idioma language, CultureInfo culture, out int ancho, out int alto)
    {
        // Defaults keep both out values assigned when the chart is empty and null is returned.
        ancho = Ancho;
        alto = AltoMinimo;
        if (chart.IsEmpty)
        {
            return null;
        }
        switch (chart.Form)
        {
            // Each form sets its own width, and Timeline keeps the 1600 default. Each layout
            // method returns its own height.
            case ChartForm.Donut: ancho = 1200; return Anillo(chart, language, culture, out alto);
            case ChartForm.Columns: ancho = 1200; return Columnas(chart, language, culture, out alto);
            case ChartForm.GroupedColumns: ancho = 1400; return ColumnasAgrupadas(chart, language, culture, out alto);
            case ChartForm.Timeline: return LineaDeTiempo(chart, culture, out alto);
            case ChartForm.Heatmap: ancho = 1300; return MapaDeCalor(chart, language, culture, out alto);
            default: return Barras(chart, language, culture, out alto);
        }
    }

    /// <summary>
    /// Barras horizontales, una por categoría. Cada barra se colorea con su <c>AnalysisTone</c> y lleva
    /// su valor al lado.
    /// </summary>
    private static Plot Barras(ChartData chart, Idioma idioma, CultureInfo cultura, out int alto)
    {
        var datos = chart.Slices.ToList();
        var plot = NuevoGrafico();
        var barras = new List<Bar>(datos.Count);
        var posiciones = new double[datos.Count];
        var etiquetasEje = new string[datos.Count];
        for (var i = 0; i < datos.Count; i++)
        {
            var dato = datos[i];
            // Positions run 0, -1, -2…, and since Y grows upward the first slice ends up at the
            // top.
            var pos = -i; // la primera categoría arriba
            barras.Add(new Bar
            {
                Position = pos,
                Value = dato.Value,
                Orientation = Orientation.Horizontal,
                Size = 0.72,
                FillColor = Color.FromHex(AnalysisPalette.ColorOf(dato)),
                LineColor = Color.FromHex(AnalysisPalette.ColorOf(dato)).Darken(0.2),
                LineWidth = 1,
                ValueLabel = AnalysisPalette.Format(dato.Value, chart.Unit, cultura)
            });
            posiciones[i] = pos;
            etiquetasEje[i] = Rotulo(dato, idioma, cultura);
        }
        var barrasPlot = plot.Add.Bars(barras);
        barrasPlot.ValueLabelStyle.FontSize = 19;
        barrasPlot.ValueLabelStyle.Bold = true;
        barrasPlot.ValueLabelStyle.ForeColor = Color.FromHex(Tinta);

        plot.Axes.Left.SetTicks(posiciones, etiquetasEje);
        plot.Axes.Left.MajorTickStyle.Length = 0f;
        plot.Axes.Left.TickLabelStyle.FontSize = 20;
        plot.Axes.Bottom.TickLabelStyle.IsVisible = false;
        OcultarEscala(plot.Axes.Bottom);
        // The 25% right margin leaves room for the value labels drawn beside each bar.
        plot.Axes.Margins(0, 0.25, 0.08, 0.08);
        // Límite superior generoso: los valores de las barras se dibujan a la derecha y, si el límite
        // quedara pegado al dato máximo, se saldrían de la imagen.
        plot.Axes.SetLimits(0, Math.Max(1, datos.Max(d => d.Value) * 1.3), -datos.Count + 0.4, 0.6);
        plot.HideGrid();
        plot.Axes.Frame(false);
        // For example, 5 bars give max(260, 5×64+80 = 400) = 400 px, while 2 bars give 208, raised
        // to 260.
        alto = Math.Max(AltoMinimo, datos.Count * AltoPorBarra + 80);
        return plot;
    }

    /// <summary>
    /// Donut: el porcentaje de la porción destacada en grande en el centro, su nombre debajo y la
    /// leyenda a la derecha.
    /// </summary>
    private static Plot Anillo(ChartData chart, Idioma idioma, CultureInfo cultura, out int alto)
    {
        var plot = NuevoGrafico();
        // Porciones de valor cero se omiten: una gaja sin superficie no describe nada y solo ensucia la leyenda.
        var datos = chart.Slices.Where(s => s.Value > 0).ToList();
        // The legend shows label · formatted value and the percentage with one decimal in the
        // given culture.
        var porciones = datos.Select(d => new PieSlice(d.Value, Color.FromHex(AnalysisPalette.ColorOf(d)))
        {
            LegendText = $"{Rotulo(d, idioma, cultura)} · {AnalysisPalette.Format(d.Value, chart.Unit, cultura)}  ({chart.PercentOf(d).ToString("N1", cultura)} %)"
        }).ToList();
        var donut = plot.Add.Pie(porciones);
        donut.DonutFraction = 0.58;
        donut.ExplodeFraction = 0.015;

        // Resumen central: porcentaje de la porción destacada y, debajo, su nombre.
        var destacada = chart.Highlight ?? datos[0];
        // Without a Highlight the first positive slice is used. The percentage sits just above the
        // centre and the name below it.
        var porcentaje = plot.Add.Text(chart.PercentOf(destacada).ToString("N1", cultura) + " %", 0, 0.08);
        porcentaje.LabelStyle.FontSize = 52;
        porcentaje.LabelStyle.Bold = true;
        porcentaje.LabelStyle.ForeColor = Color.FromHex(Tinta);
        porcentaje.LabelStyle.Alignment = Alignment.MiddleCenter;
        var nombre = plot.Add.Text(Rotulo(destacada, idioma, cultura), 0, -0.16);
        nombre.LabelStyle.FontSize = 21;
        nombre.LabelStyle.ForeColor = Color.FromHex("#666666");
        nombre.LabelStyle.Alignment = Alignment.MiddleCenter;

        var leyenda = plot.ShowLegend(Alignment.MiddleRight);
        leyenda.FontSize = 22;
        leyenda.OutlineWidth = 0;
        leyenda.BackgroundColor = ScottPlot.Colors.White;
        plot.HideGrid();
        plot.Axes.Frame(false);
        OcultarEscala(plot.Axes.Bottom);
        OcultarEscala(plot.Axes.Left);
        plot.Axes.Bottom.TickLabelStyle.IsVisible = false;
        plot.Axes.Left.TickLabelStyle.IsVisible = false;
        // Caja proporcional al lienzo de 1200 × 620: el semiancho es el semialto escalado a esa
        // proporción, así el anillo no se deforma. Empieza a la izquierda del anillo y deja a la
        // derecha el hueco para la leyenda.
        const double mediaCaja = 1.14;                  // semialto en unidades de datos
        const double mitadAncho = 2.2064516129032254;   // mediaCaja × 1200 / 620
        // X spans -1.25 to about 3.16 (4.41 units over 1200 px) and Y spans 2.28 units over 620
        // px. That is about 272 px per unit both ways, so the ring stays round.
        plot.Axes.SetLimits(-1.25,
                            -1.25 + mitadAncho * 2,
                            -mediaCaja,
                            mediaCaja);
        // Must stay equal to the 620 used for mitadAncho, and the 1200 width set in Preparar must
        // match as well.
        alto = 620;
        return plot;
    }

    /// <summary>
    /// Barras verticales. Cada barra lleva su valor encima y el color de su <c>AnalysisTone</c>.
    /// </summary>
    private static Plot Columnas(ChartData chart, Idioma idioma, CultureInfo cultura, out int alto)
    {
        var plot = NuevoGrafico();
        var datos = chart.Slices.ToList();
        var barras = datos.Select((d, i) => new Bar
        {
            Position = i,
            Value = d.Value,
            Orientation = Orientation.Vertical,
            Size = 0.62,
            FillColor = Color.FromHex(AnalysisPalette.ColorOf(d)),
            LineColor = Color.FromHex(AnalysisPalette.ColorOf(d)).Darken(0.2),
            LineWidth = 1,
            ValueLabel = AnalysisPalette.Format(d.Value, chart.Unit, cultura)
        }).ToList();
        var barrasPlot = plot.Add.Bars(barras);
        barrasPlot.ValueLabelStyle.FontSize = 21;
        barrasPlot.ValueLabelStyle.Bold = true;
        barrasPlot.ValueLabelStyle.ForeColor = Color.FromHex(Tinta);
        plot.Axes.Bottom.SetTicks(Enumerable.Range(0, datos.Count).Select(i => (double)i).ToArray(), datos.Select(d => Rotulo(d, idioma, cultura)).ToArray());
        plot.Axes.Bottom.MajorTickStyle.Length = 0f;
        plot.Axes.Bottom.TickLabelStyle.FontSize = 20;
        plot.Axes.Left.TickLabelStyle.FontSize = 18;
        EscalaEnCultura(plot.Axes.Left, chart.Unit, cultura);
        plot.Grid.MajorLineColor = ScottPlot.Color.FromHex("#DDDDDD");
        plot.Grid.XAxisStyle.IsVisible = false;
        plot.Axes.Margins(0.05, 0.05, 0, 0.22); // margen arriba para el valor de la barra más alta
        plot.Axes.Frame(false);
        alto = 460;
        return plot;
    }

    /// <summary>
    /// Barras agrupadas: cada serie se desplaza un subpaso dentro de su categoría, de modo que las
    /// barras de una categoría quedan una al lado de la otra.
    /// </summary>
    private static Plot ColumnasAgrupadas(ChartData chart, Idioma idioma, CultureInfo cultura, out int alto)
    {
        var plot = NuevoGrafico();
        var categorias = chart.Slices.ToList();
        var series = chart.Series;
        // Max(1, …) avoids dividing by zero when there are no series. For example, 4 series give
        // paso 0.2, bars at -0.3, -0.1, 0.1 and 0.3 around the category, each 0.176 wide.
        var paso = 0.8 / Math.Max(1, series.Count); // ancho de cada serie dentro de su categoría
        var barras = new List<Bar>(categorias.Count * series.Count);
        for (var s = 0; s < series.Count; s++)
        {
            var serie = series[s];
            var color = Color.FromHex(AnalysisPalette.Accent(serie.Accent));
            for (var c = 0; c < categorias.Count; c++)
            {
                barras.Add(new Bar
                {
                    Position = c - 0.4 + paso * (s + 0.5),
                    Value = serie.At(c),
                    Orientation = Orientation.Vertical,
                    Size = paso * 0.88,
                    FillColor = color,
                    LineColor = color.Darken(0.2),
                    LineWidth = 1
                });
            }
        }
        plot.Add.Bars(barras);
        foreach (var serie in series)
        {
            // The bars carry no legend text, so one manual item per series, in the same colour,
            // builds the legend.
            plot.Legend.ManualItems.Add(new LegendItem
            {
                LabelText = Textos.Obtener(idioma, serie.LabelKey.Key),
                FillColor = Color.FromHex(AnalysisPalette.Accent(serie.Accent))
            });
        }
        var leyenda = plot.ShowLegend(Alignment.UpperRight);
        leyenda.FontSize = 21;
        leyenda.OutlineWidth = 0;
        plot.Axes.Bottom.SetTicks(Enumerable.Range(0, categorias.Count).Select(i => (double)i).ToArray(), categorias.Select(d => Rotulo(d, idioma, cultura)).ToArray());
        plot.Axes.Bottom.MajorTickStyle.Length = 0f;
        plot.Axes.Bottom.TickLabelStyle.FontSize = 19;
        plot.Axes.Left.TickLabelStyle.FontSize = 18;
        EscalaEnCultura(plot.Axes.Left, chart.Unit, cultura);
        plot.Grid.MajorLineColor = ScottPlot.Color.FromHex("#DDDDDD");
        plot.Grid.XAxisStyle.IsVisible = false;
        plot.Axes.Margins(0.05, 0.05, 0, 0.2);
        plot.Axes.Frame(false);
        alto = 520;
        return plot;
    }

    /// <summary>Columnas sobre la serie temporal, con el valor máximo etiquetado.</summary>
    private static Plot LineaDeTiempo(ChartData chart, CultureInfo cultura, out int alto)
    {
        var plot = NuevoGrafico();
        var datos = chart.Slices.ToList();
        var barras = datos.Select((d, i) => new Bar
        {
            Position = i,
            Value = d.Value,
            Orientation = Orientation.Vertical,
            Size = 0.74,
            FillColor = Color.FromHex(AnalysisPalette.ColorOf(d)),
            LineWidth = 0
        }).ToList();
        plot.Add.Bars(barras);
        // Etiquetas del eje: cuando hay muchos periodos se reduce la densidad para que los rótulos
        // no se solapen.
        var paso = Math.Max(1, (int)Math.Ceiling(datos.Count / 12.0));
        var indices = new List<double>();
        var rotulos = new List<string>();
        // For example, 30 periods give paso = ceil(30/12) = 3, so labels fall at 0, 3, … 27.
        for (var i = 0; i < datos.Count; i += paso)
        {
            indices.Add(i);
            rotulos.Add(datos[i].Label);
        }
        // Adds the last period when the stride skipped it; Count > 0 guards an empty series.
        if (indices.Count > 0 && indices[^1] != datos.Count - 1)
        {
            indices.Add(datos.Count - 1);
            rotulos.Add(datos[^1].Label);
        }
        plot.Axes.Bottom.SetTicks(indices.ToArray(), rotulos.ToArray());
        plot.Axes.Bottom.MajorTickStyle.Length = 0f;
        plot.Axes.Bottom.TickLabelStyle.FontSize = 18;
        plot.Axes.Left.TickLabelStyle.FontSize = 18;
        EscalaEnCultura(plot.Axes.Left, chart.Unit, cultura);
        // El valor máximo, etiquetado encima de su columna.
        var maximo = datos.MaxBy(d => d.Value);
        // MaxBy keeps the first of equal maxima, so on a tie the earliest column is labelled.
        var indiceMax = datos.IndexOf(maximo!);
        var etiqueta = plot.Add.Text(AnalysisPalette.Format(maximo!.Value, chart.Unit, cultura), indiceMax, maximo.Value);
        etiqueta.LabelStyle.FontSize = 20;
        etiqueta.LabelStyle.Bold = true;
        etiqueta.LabelStyle.ForeColor = Color.FromHex(Tinta);
        etiqueta.LabelStyle.Alignment = Alignment.LowerCenter;
        etiqueta.OffsetY = -6;
        plot.Grid.MajorLineColor = ScottPlot.Color.FromHex("#DDDDDD");
        plot.Grid.XAxisStyle.IsVisible = false;
        plot.Axes.Margins(0.05, 0.05, 0, 0.18);
        plot.Axes.Frame(false);
        alto = 440;
        return plot;
    }

    /// <summary>
    /// Rejilla de intensidad por color. Cada celda es un <c>Rectangle</c> coloreado con la intensidad
    /// escalada al máximo de su fila. Los números van centrados en cada celda, así que la lectura no
    /// depende del color.
    /// </summary>
    private static Plot MapaDeCalor(ChartData chart, Idioma idioma, CultureInfo cultura, out int alto)
    {
        var plot = NuevoGrafico();
        var matriz = chart.Matrix;
        var filas = matriz.Rows.Count;
        var columnas = matriz.ColumnLabels.Count;

        for (var f = 0; f < filas; f++)
        {
            // The floor of 1 avoids dividing by zero in an all-zero row. Colours are scaled per
            // row, so they only compare within one row.
            var maximo = Math.Max(1.0, matriz.MaxOfRow(f));
            // Y crece hacia arriba en un gráfico: la fila 0 se dibuja arriba para que la matriz se lea
            // en el mismo orden que sus filas.
            var y = filas - 1 - f;
            for (var c = 0; c < columnas; c++)
            {
                var celda = matriz.Cell(f, c);
                var valor = celda?.Value ?? 0;
                // Cells are 0.94 × 0.92 units, which leaves a thin gap between neighbours.
                var rect = plot.Add.Rectangle(c, c + 0.94, y, y + 0.92);
                rect.LineWidth = 0;
                if (valor <= 0)
                {
                    rect.FillColor = Color.FromHex("#F2F2F2");
                }
                else
                {
                    // The square root lifts small values and the 0.26 floor keeps any positive
                    // cell visible. The row maximum gives alpha 1, and a quarter of it gives 0.26
                    // + 0.74×0.5 = 0.63.
                    var intensidad = 0.26 + 0.74 * Math.Sqrt(valor / maximo);
                    rect.FillColor = Color.FromHex(AnalysisPalette.ColorOf(celda!.Tone)).WithAlpha(intensidad);
                }
                // Always formatted as a count whatever chart.Unit is; zero cells still show their
                // number, in grey.
                var texto = plot.Add.Text(AnalysisPalette.Format(valor, ChartUnit.Count, cultura), c + 0.47, y + 0.46);
                texto.LabelStyle.FontSize = 22;
                texto.LabelStyle.Bold = valor > 0;
                texto.LabelStyle.Alignment = Alignment.MiddleCenter;
                texto.LabelStyle.ForeColor = Color.FromHex(valor > 0 ? "#1A1A1A" : "#AAAAAA");
            }
        }
        // Tick positions use the same +0.47 and +0.46 offsets as the cell text, so each label
        // lines up with the centre of its cell.
        plot.Axes.Bottom.SetTicks(
            Enumerable.Range(0, columnas).Select(i => i + 0.47).ToArray(),
            matriz.ColumnLabels.Select(k => Textos.Obtener(idioma, k.Key)).ToArray());
        // Row i's label goes at filas-1-i, the same flip the cells use.
        plot.Axes.Left.SetTicks(
            Enumerable.Range(0, filas).Select(i => filas - 1 - i + 0.46).ToArray(),
            matriz.RowLabels.Select(k => Textos.Obtener(idioma, k.Key)).ToArray());
        plot.Axes.Bottom.MajorTickStyle.Length = 0f;
        plot.Axes.Left.MajorTickStyle.Length = 0f;
        plot.Axes.Bottom.TickLabelStyle.FontSize = 20;
        plot.Axes.Left.TickLabelStyle.FontSize = 20;
        plot.HideGrid();
        plot.Axes.Frame(false);
        // The limits fit the grid with a small margin to the left and below. The height then
        // follows the rows, e.g. 5 rows give 5×86+110 = 540 px.
        plot.Axes.SetLimits(-0.04, columnas, -0.08, filas);
        // Alto proporcional a las filas.
        alto = Math.Max(AltoMinimo, filas * 86 + 110);
        return plot;
    }

    private static ScottPlot.Plot NuevoGrafico()
    {
        return new ScottPlot.Plot();
    }

    /// <summary>
    /// Formatea las etiquetas de un eje numérico automático con la unidad del gráfico y la cultura dada.
    /// </summary>
    private static void EscalaEnCultura(ScottPlot.IAxis eje, ChartUnit unidad, CultureInfo cultura)
    {
        // Only the automatic numeric generator gets the formatter; any other generator keeps its
        // own labels.
        if (eje.TickGenerator is ScottPlot.TickGenerators.NumericAutomatic automatico)
        {
            automatico.LabelFormatter = valor => AnalysisPalette.FormatCompact(valor, unidad, cultura);
        }
    }

    /// <summary>
    /// Quita las marcas del eje, tanto las principales como las secundarias.
    /// </summary>
    private static void OcultarEscala(ScottPlot.IAxis eje)
    {
        eje.MajorTickStyle.Length = 0f;
        eje.MinorTickStyle.Length = 0f;
    }

    /// <summary>
    /// Traduce la clave de una porción y le aplica sus argumentos; sin clave se usa su texto tal cual.
    /// </summary>
    private static string Rotulo(ChartSlice dato, Idioma idioma, CultureInfo cultura)
    {
        var clave = dato.LabelKey;
        if (clave is null)
        {
            return dato.Label;
        }
        var plantilla = Textos.Obtener(idioma, clave.Value.Key);
        // Arguments are applied only when present, so a template without arguments is returned
        // untouched; formatting uses the given culture.
        return dato.LabelArguments.Count > 0 ? string.Format(cultura, plantilla, dato.LabelArguments.ToArray()) : plantilla;
    }
}
