using System.Globalization;
using MibeTo.AppAnalysis.Dashboard;

namespace MibeTo.Reports;

/// <summary>La nota que lee una gráfica: clave de <c>Textos</c> y sus argumentos.</summary>
public sealed record ChartNote(string MessageKey, IReadOnlyList<object> Arguments);

/// <summary>
/// Lectura en una frase de cada gráfica del tablero (las claves <c>Tab.Interp.*</c>), con las
/// cifras sacadas de sus porciones, series o matriz, de los umbrales y de las tarjetas.
/// </summary>
public static class ChartInterpretation
{
    /// <summary>
    /// La nota de <paramref name="chart"/>; <c>null</c> cuando a la gráfica le falta la cifra
    /// que la nota necesita.
    /// </summary>
    public static ChartNote? For(ChartData chart, LibraryDashboard dashboard, CultureInfo culture)
    {
        ArgumentNullException.ThrowIfNull(chart);
        ArgumentNullException.ThrowIfNull(dashboard);
        ArgumentNullException.ThrowIfNull(culture);

        // An empty chart always gets the fixed "Vacia" note with no arguments, before any sum or
        // maximum is taken.
        if (chart.IsEmpty)
        {
            return new ChartNote("Tab.Interp.Vacia", []);
        }

        var porciones = chart.Slices;
        // MaxBy returns null on an empty slice list, which is why the arms that read "mayor" check
        // it first.
        var total = porciones.Sum(s => s.Value);
        var mayor = porciones.MaxBy(s => s.Value);
        var umbrales = dashboard.Thresholds;

        // Every id appears in one arm only, so when its guard fails the lookup falls through to
        // the discard and the chart gets no note. The guards demand exactly what each arm indexes.
        // ObjectsBySize reads the first and last slice and range, plus a card footnote.
        // MembersByLines reads the last slice and range.
        return chart.Id switch
        {
            ChartId.ObjectsByType when mayor is not null => Nota("Tab.Interp.ObjetosPorTipo",
                total, porciones.Count, mayor.Label, mayor.Value, chart.PercentOf(mayor)),
            ChartId.MembersByType when mayor is not null => Nota("Tab.Interp.MiembrosPorTipo",
                total, porciones.Count, mayor.Label, mayor.Value),
            ChartId.ObjectsBySize when porciones.Count > 1 && umbrales.SizeRangesMb.Count > 0
                && Pie(dashboard, "Tab.Pie.EnDisco", culture) is { } enDisco => Nota("Tab.Interp.ObjetosPorTamano",
                porciones[0].Value, umbrales.SizeRangesMb[0], porciones[^1].Value, umbrales.SizeRangesMb[^1], enDisco),
            ChartId.ObjectsByUse => Parte("Tab.Interp.ObjetosPorUso", chart, "Tab.Uso.SinRegistro", conTotal: true, conPorcentaje: true),
            ChartId.MembersByLines when porciones.Count > 0 && umbrales.LineRanges.Count > 0
                && Pie(dashboard, "Tab.Pie.Lineas", culture) is { } lineas => Nota("Tab.Interp.MiembrosPorLineas",
                porciones[^1].Value, umbrales.LineRanges[^1], lineas),
            ChartId.MembersByRole when Valor(chart, "Tab.Papel.Compilado") is { } compilados => Nota("Tab.Interp.MiembrosPorPapel",
                compilados, total - compilados, Valor(chart, "Tab.Papel.Copia") ?? 0d),
            ChartId.FilesByOrigin => Parte("Tab.Interp.ArchivosPorOrigen", chart, "Tab.Origen.Dds", conTotal: true, conPorcentaje: true),
            ChartId.FilesByJournal => Parte("Tab.Interp.ArchivosPorDiario", chart, "Tab.Diario.Sin", conTotal: false, conPorcentaje: false),
            ChartId.TopTablesBySize when mayor is not null => Nota("Tab.Interp.TopPorTamano",
                mayor.Label, AnalysisPalette.Format(mayor.Value, chart.Unit, culture), porciones.Count,
                AnalysisPalette.Format(total, chart.Unit, culture)),
            ChartId.TopTablesByDeleted when mayor is not null => Nota("Tab.Interp.TopPorBorrados",
                mayor.Label, mayor.Value),
            ChartId.ProgramsBySource when Valor(chart, "Tab.Fuente.Localizado") is { } localizados => Nota("Tab.Interp.ProgramasPorFuente",
                localizados, total, total - localizados),
            ChartId.RecordsAlive when Porcion(chart, "Tab.Registro.Borrado") is { } borrados => Nota("Tab.Interp.RegistrosVivos",
                chart.PercentOf(borrados), borrados.Value, AnalysisPalette.Format(total, chart.Unit, culture)),
            ChartId.ObjectsByAge when Porcion(chart, "Tab.Edad.Mas10") is { } viejos => Nota("Tab.Interp.ObjetosPorAntiguedad",
                chart.PercentOf(viejos), viejos.Value, Valor(chart, "Tab.Edad.Menos2") ?? 0d),
            ChartId.ObjectsByYear when mayor is not null => Nota("Tab.Interp.ObjetosPorAno",
                mayor.Label, mayor.Value, porciones.TakeLast(2).Sum(s => s.Value), porciones[^1].Label),
            ChartId.TopTablesLiveVsDeleted => VivasYBorradas(chart),
            ChartId.DeadSpace => EspacioMuerto(chart),
            _ => null,
        };
    }

    /// <summary>Una porción por su clave: su valor, el total y el porcentaje según pida la nota.</summary>
    private static ChartNote? Parte(string clave, ChartData chart, string claveDePorcion, bool conTotal, bool conPorcentaje)
    {
        // A missing slice means no note at all, not a note with zero.
        if (Porcion(chart, claveDePorcion) is not { } porcion)
        {
            return null;
        }

        // Argument order is value, then total, then percentage. The message placeholders depend on
        // it: 30 of 120 gives (30, 120, 25 %).
        var argumentos = new List<object> { porcion.Value };
        if (conTotal)
        {
            argumentos.Add(chart.Slices.Sum(s => s.Value));
        }

        if (conPorcentaje)
        {
            argumentos.Add(chart.PercentOf(porcion));
        }

        return new ChartNote(clave, argumentos);
    }

    /// <summary>La tabla con más espacio muerto entre las dibujadas: serie de vivas y serie de borradas.</summary>
    private static ChartNote? VivasYBorradas(ChartData chart)
    {
        var vivas = chart.Series.FirstOrDefault(s => s.LabelKey.Key == "Tab.Registro.Vivo");
        var borradas = chart.Series.FirstOrDefault(s => s.LabelKey.Key == "Tab.Registro.Borrado");
        // The series are found by label key, not by position in Series.
        if (vivas is null || borradas is null || chart.Slices.Count == 0)
        {
            return null;
        }

        // Percentage of records deleted: 300 alive and 100 deleted gives 25. Both zero gives 0
        // instead of dividing by zero.
        static double Muerto(double vivo, double borrado) => vivo + borrado <= 0 ? 0 : borrado * 100 / (vivo + borrado);

        // Series values are read by slice index, so slice i and both series at i must describe the
        // same table. The range is never empty because of the check above.
        var peor = Enumerable.Range(0, chart.Slices.Count).MaxBy(i => Muerto(vivas.At(i), borradas.At(i)));
        return Nota("Tab.Interp.VivasYBorradas", chart.Slices[peor].Label,
            vivas.At(peor), borradas.At(peor), Muerto(vivas.At(peor), borradas.At(peor)));
    }

    /// <summary>
    /// Archivos por porcentaje borrado y tamaño: todos, los de más de la mitad borrada y, de esos,
    /// los que pasan de 10 MB (las columnas de tamaño que no son «menos de 10 MB»).
    /// </summary>
    private static ChartNote? EspacioMuerto(ChartData chart)
    {
        if (chart.Matrix is not { } matriz)
        {
            return null;
        }

        var fila = Indice(matriz.RowLabels, "Tab.Muerto.Mas50");
        // When the "under 10 MB" column is absent, pequenos is -1 and no column is excluded, so
        // grandes equals masDeLaMitad.
        var pequenos = Indice(matriz.ColumnLabels, "Tab.Tamano.Menos10Mb");
        // Only the row is required. Without it there is nothing to count.
        if (fila < 0)
        {
            return null;
        }

        // The total covers every cell of the matrix, all rows and columns.
        var todos = matriz.Rows.Sum(f => f.Sum(c => c.Value));
        var masDeLaMitad = matriz.Rows[fila].Sum(c => c.Value);
        var grandes = matriz.Rows[fila].Where((_, columna) => columna != pequenos).Sum(c => c.Value);
        return Nota("Tab.Interp.EspacioMuerto", todos, masDeLaMitad, grandes);
    }

    /// <summary>La cifra del pie de la tarjeta que lleva esa clave de pie, ya escrita en su unidad.</summary>
    private static string? Pie(LibraryDashboard tablero, string clave, CultureInfo cultura) =>
        tablero.Cards.FirstOrDefault(t => t.FootnoteKey == clave && t.FootnoteArguments.Count > 0) is { } tarjeta
        && tarjeta.FootnoteArguments[0] is { } valor
            ? AnalysisPalette.Format(Convert.ToDouble(valor, CultureInfo.InvariantCulture), tarjeta.FootnoteUnit, cultura)
            : null;

    /// <summary>
    /// Slices without a label key never match.
    /// </summary>
    private static ChartSlice? Porcion(ChartData chart, string clave) =>
        chart.Slices.FirstOrDefault(s => s.LabelKey?.Key == clave);

    /// <summary>
    /// Null tells a missing slice apart from one whose value is 0.
    /// </summary>
    private static double? Valor(ChartData chart, string clave) => Porcion(chart, clave)?.Value;

    /// <summary>
    /// Returns the first matching position, or -1 when the key is absent.
    /// </summary>
    private static int Indice(IReadOnlyList<TextKey> rotulos, string clave)
    {
        for (var i = 0; i < rotulos.Count; i++)
        {
            if (rotulos[i].Key == clave)
            {
                return i;
            }
        }

        return -1;
    }

    private static ChartNote Nota(string clave, params object[] argumentos) => new(clave, argumentos);
}
