namespace MibeTo.Reports;

/// <summary>Tamaño de página para los informes generados.</summary>
public enum ReportPageSize
{
    /// <summary>Carta: 8,5 x 11 pulgadas (215,9 x 279,4 mm). Por omisión.</summary>
    Letter,

    /// <summary>A4: 210 x 297 mm.</summary>
    A4,
}
