/*
 * Archivos builds CLIENTES physical file metadata: a unique packed key CLICOD, character CLINOM
 * with CCSID 284, packed CLISAL with 2 decimals, and CLIALT of type L. The data comparison tests
 * reuse it as well. The tests here check that PhysicalFileComparer sorts differences into file,
 * key and field lists, each with a severity. They also check the critical, warning and informative
 * counters, and the summary for identical files.
 */
using MibeTo.Compare;
using MibeTo.Core.Model;
using Xunit;

namespace MibeTo.Tests.Compare;

/// <summary>Metadatos de archivos físicos de prueba.</summary>
internal static class Archivos
{
    /// <summary>
    /// Decimals default to 0 and CCSID to null when the caller gives none.
    /// </summary>
    public static PhysicalFieldMetadata Campo(string name, int ordinal, string type, int length, int decimals = 0, int? ccsid = null) =>
        new() { Name = name, Ordinal = ordinal, DataType = type, Length = length, Decimals = decimals, Ccsid = ccsid };

    /// <summary>CLIENTES: llave única CLICOD, nombre, saldo empaquetado, fecha de alta.</summary>
    public static PhysicalFileMetadata Clientes(string library) => new()
    {
        Library = library,
        Name = "CLIENTES",
        RecordFormat = "CLIENTESR",
        FormatLevelId = "3A1B2C4D5E6F7",
        RecordLength = 60,
        Ccsid = 284,
        Fields =
        [
            Campo("CLICOD", 1, "P", 7),
            Campo("CLINOM", 2, "A", 40, ccsid: 284),
            Campo("CLISAL", 3, "P", 11, 2),
            Campo("CLIALT", 4, "L", 10),
        ],
        AccessPath = new AccessPathMetadata { IsUnique = true, KeyFields = [new KeyFieldMetadata("CLICOD", 1)] },
    };
}

public class PhysicalFileComparerTests
{
    [Fact]
    public void Compare_ArchivoLlaveYCamposConSuGravedad()
    {
        // The target gets a new format level, a new record length, object text, a non-unique key
        // and a longer CLINOM. It also loses CLIALT and gains CLIMAIL.
        var source = Archivos.Clientes("DESA");
        var target = Archivos.Clientes("PROD");
        target.FormatLevelId = "99AA88BB77CC6";
        target.RecordLength = 64;
        target.Text = "Clientes";
        target.AccessPath.IsUnique = false;
        target.Fields[1].Length = 44;
        target.Fields.RemoveAt(3);
        target.Fields.Add(Archivos.Campo("CLIMAIL", 4, "A", 60));

        // The two extra text arguments are passed, but nothing here asserts on them.
        var result = new PhysicalFileComparer().Compare(source, target, "PUB400", "QPGMR");

        Assert.Equal(
            ["Identificador de nivel de formato", "Longitud de registro", "Texto del objeto"],
            result.FileDifferences.Select(d => d.Property));
        Assert.Equal(("Llave única", "UNIQUE", "No única", DifferenceSeverity.Critical),
            (result.KeyDifferences[0].Property, result.KeyDifferences[0].SourceValue, result.KeyDifferences[0].TargetValue, result.KeyDifferences[0].Severity));
        // Fields follow the source order, and fields only in the target come last.
        Assert.Equal(
        [
            ("CLICOD", FieldComparisonStatus.Equal),
            ("CLINOM", FieldComparisonStatus.Different),
            ("CLISAL", FieldComparisonStatus.Equal),
            ("CLIALT", FieldComparisonStatus.OnlyInSource),
            ("CLIMAIL", FieldComparisonStatus.OnlyInTarget),
        ], result.Fields.Select(f => (f.Name, f.Status)));
        // The number in brackets counts the differences of that field: for CLINOM, only its
        // length.
        Assert.Equal("Diferente (1)", result.Fields[1].StatusText);
        // DDS type A with length 40 is shown as CHAR(40).
        Assert.Equal(("CHAR(40)", "CHAR(44)"), (result.Fields[1].SourceDefinition, result.Fields[1].TargetDefinition));
        // Críticas: nivel, longitud, llave única, longitud del campo y los dos campos de un solo lado.
        Assert.Equal((6, 0, 1), (result.CriticalCount, result.WarningCount, result.InfoCount));
        // Seven differences in all. The existing comment lists the six critical ones, which leaves
        // the object text as the one informative difference.
        Assert.Equal("6 crítica(s), 0 advertencia(s), 1 informativa(s).", result.Summary);
        Assert.Equal(["CLICOD"], result.SourceKeyFields);
        // The qualified name is written as library/name.
        Assert.Equal("PROD/CLIENTES", result.TargetQualified);
    }

    [Fact]
    public void Compare_ArchivosIgualesYArchivoSinLlave()
    {
        // Two unchanged copies of the metadata give no differences and the fixed identical-files
        // summary.
        var same = new PhysicalFileComparer().Compare(Archivos.Clientes("DESA"), Archivos.Clientes("PROD"));
        Assert.True(same.AreIdentical);
        Assert.Equal("Los dos archivos son idénticos.", same.Summary);

        var sinLlave = Archivos.Clientes("PROD");
        // With no key on the target there is one key difference about having a key, and no
        // separate one about uniqueness.
        sinLlave.AccessPath = new AccessPathMetadata();
        var result = new PhysicalFileComparer().Compare(Archivos.Clientes("DESA"), sinLlave);
        var diferencia = Assert.Single(result.KeyDifferences);
        Assert.Equal(("Archivo con llave", "Con llave", "Sin llave"), (diferencia.Property, diferencia.SourceValue, diferencia.TargetValue));
    }
}
