/*
 * Tests DataFilter, which turns field conditions and a free-text clause into a parameterised
 * WHERE. It also tests FieldValueParser, FieldValueFormatter and CcsidByteCounter, which convert,
 * display and measure the value of one EditableField. Fields come from the CLIENTES plan or from
 * Campo, so the indexes 0 to 3 mean CLICOD, CLINOM, CLISAL and CLIALT.
 */
using System.Globalization;
using MibeTo.Core.Model;
using MibeTo.DataEditor.Model;
using MibeTo.DataEditor.Sql;
using MibeTo.DataEditor.Validation;
using Xunit;
using static MibeTo.Tests.DataEditor.EditorModelos;

namespace MibeTo.Tests.DataEditor;

public class DataFilterTests
{
    [Fact]
    public void Build_TraduceCondicionesYTextoLibreASqlConParametros()
    {
        var plan = Plan();
        // The free text keeps its own ? marker, and its value comes from FreeTextValues after the
        // condition parameters. The disabled Equals on CLICOD adds neither SQL nor a parameter.
        var filtro = new DataFilter { FreeText = "CLIALT >= ? OR CLIALT IS NULL" };
        filtro.Conditions.Add(new FilterCondition { Field = plan.Fields[1], Operator = FilterOperator.Contains, Value = "an*a" });
        filtro.Conditions.Add(new FilterCondition { Field = plan.Fields[2], Operator = FilterOperator.Between, Value = "10,5", Value2 = "200" });
        filtro.Conditions.Add(new FilterCondition { Field = plan.Fields[0], Operator = FilterOperator.Equals, Value = "99", IsEnabled = false });
        filtro.FreeTextValues.Add("2024-01-31");

        // The alias "a" qualifies the condition fields but leaves the free text unchanged.
        var result = filtro.Build("a");

        Assert.True(result.HasCondition);
        Assert.Equal("a.CLINOM LIKE ? AND a.CLISAL BETWEEN ? AND ? AND (CLIALT >= ? OR CLIALT IS NULL)", result.Where);
        // Contains wraps the value in % and turns * into %. 10,5 is read with a comma as the
        // decimal separator, and the date text becomes a DateOnly.
        Assert.Equal(["%an%a%", 10.5m, 200m, new DateOnly(2024, 1, 31)], result.Parameters);
        // Describe shows the values as typed, with the operators spelled out as words.
        Assert.Equal("CLINOM CONTIENE an*a AND CLISAL ENTRE 10,5 AND 200 AND (CLIALT >= ? OR CLIALT IS NULL)", filtro.Describe());
        // PageSql places the built WHERE into the page query.
        Assert.Contains(" WHERE a.CLINOM LIKE ? AND", plan.Builder.PageSql(result, null, 0, 20), StringComparison.Ordinal);
    }

    /// <summary>
    /// Without an alias the fields stay unqualified. EndsWith trims the padded CHAR with RTRIM. The
    /// dd/MM/yyyy input becomes a date, shown in invariant culture as 02/01/2024. IsNull ignores
    /// Value and adds no parameter.
    /// </summary>
    [Theory]
    [InlineData(FilterOperator.EndsWith, 1, "ez", "RTRIM(CLINOM) LIKE ?", "%ez")]
    [InlineData(FilterOperator.StartsWith, 1, "A", "CLINOM LIKE ?", "A%")]
    [InlineData(FilterOperator.NotEquals, 0, "15", "CLICOD <> ?", "15")]
    [InlineData(FilterOperator.GreaterOrEqual, 3, "01/02/2024", "CLIALT >= ?", "02/01/2024")]
    [InlineData(FilterOperator.IsNull, 2, "ignorado", "CLISAL IS NULL", null)]
    public void Build_UnaCondicion(FilterOperator op, int field, string value, string where, string? parameter)
    {
        var filtro = new DataFilter();
        filtro.Conditions.Add(new FilterCondition { Field = Plan().Fields[field], Operator = op, Value = value });

        var result = filtro.Build();

        Assert.Equal(where, result.Where);
        // Parameters are compared as invariant strings, so decimals and dates read the same under
        // any culture.
        Assert.Equal(parameter is null ? Array.Empty<string>() : [parameter],
            result.Parameters.Select(p => Convert.ToString(p, CultureInfo.InvariantCulture)));
    }

    /// <summary>
    /// Each case must give exactly one error and no WHERE. The cases are IsNull on the non-nullable
    /// CLINOM, Contains on the numeric CLICOD, a non-number for CLICOD, free text containing a
    /// semicolon, and free text with two markers but one value.
    /// </summary>
    [Theory]
    [InlineData(FilterOperator.IsNull, 1, "x", null)]
    [InlineData(FilterOperator.Contains, 0, "1", null)]
    [InlineData(FilterOperator.Equals, 0, "abc", null)]
    [InlineData(FilterOperator.Equals, 0, "1", "CLICOD = 1; DROP TABLE X")]
    [InlineData(FilterOperator.Equals, 0, "1", "CLINOM = ? AND CLISAL = ?")]
    public void Build_RechazaLoQueNoSePuedeFiltrar(FilterOperator op, int field, string value, string? freeText)
    {
        var filtro = new DataFilter { FreeText = freeText };
        filtro.Conditions.Add(new FilterCondition { Field = Plan().Fields[field], Operator = op, Value = value });
        filtro.FreeTextValues.Add("ANA");

        var result = filtro.Build();

        Assert.False(result.Ok);
        Assert.Null(result.Where);
        Assert.Single(result.Errors);
    }

    [Theory]
    [InlineData("42", 42L)]
    [InlineData(" 4.5 ", 4.5)]
    [InlineData("2024-01-31", "2024-01-31")]
    [InlineData("ANA", "ANA")]
    [InlineData("  ", "")]
    public void InferValue_DaElTipoNatural(string text, object expected)
    {
        // InferValue trims the text and picks long, decimal, DateOnly for yyyy-MM-dd, or else the
        // string; text of only spaces gives an empty string.
        var value = DataFilter.InferValue(text);
        // Attribute arguments cannot be decimal, so 4.5 arrives as a double and is converted
        // before comparing.
        if (expected is double d) Assert.Equal((decimal)d, value);
        else if (value is DateOnly date) Assert.Equal(expected, date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        else Assert.Equal(expected, value);
    }
}

public class FieldValueTests
{
    [Fact]
    public void ParseaYFormateaLosCamposDelArchivo()
    {
        var plan = Plan();
        var saldo = plan.Fields[2];
        var nombre = plan.Fields[1];

        // 1234,5 is accepted with a comma, and ToText then pads it to CLISAL's scale of 2.
        var parsed = FieldValueParser.Parse(saldo, "1234,5", isNull: false);

        Assert.Equal(1234.5m, parsed.Value);
        Assert.Equal("1234.50", FieldValueFormatter.ToText(saldo, parsed.Value));
        // ToText drops the trailing blanks of the CHAR value.
        Assert.Equal("ANA", FieldValueFormatter.ToText(nombre, "ANA    "));
        // A null is accepted on the nullable CLISAL and refused on CLINOM, which is not nullable.
        Assert.True(FieldValueParser.Parse(saldo, "", isNull: true) is { Ok: true, Value: null });
        Assert.False(FieldValueParser.Parse(nombre, "", isNull: true).Ok);
        Assert.Equal(FieldValueFormatter.NullText, FieldValueFormatter.ToDisplayText(saldo, DBNull.Value));
        // With CCSID 284, thirty ñ count as 30 bytes, exactly CLINOM's length.
        Assert.Equal(30, CcsidByteCounter.Count(new string('ñ', 30), nombre.Ccsid));
    }

    /// <summary>
    /// 40000 overflows SMALLINT, 1234 has too many integer digits for (5, 2), and extra decimals
    /// are cut (1.239 gives 1.23). 2024-02-30 is no date, TIMESTAMP(3) keeps three fraction digits,
    /// and six bytes overflow BINARY(2). Byte limits depend on the CCSID: ñañ fits CHAR(3) at 284
    /// but not at 1208, where ñ takes two bytes.
    /// </summary>
    [Theory]
    [InlineData(Db2DataType.SmallInt, 0, 0, 0, "40000", null)]
    [InlineData(Db2DataType.Integer, 0, 0, 0, " -12 ", "-12")]
    [InlineData(Db2DataType.Decimal, 5, 2, 0, "1234", null)]
    [InlineData(Db2DataType.Decimal, 5, 2, 0, "1.239", "1.23")]
    [InlineData(Db2DataType.Numeric, 5, 2, 0, "1,2.3", null)]
    [InlineData(Db2DataType.DecFloat, 34, 0, 0, "123456789012.345", "123456789012.345")]
    [InlineData(Db2DataType.Date, 0, 0, 0, "31/01/2024", "2024-01-31")]
    [InlineData(Db2DataType.Date, 0, 0, 0, "2024-02-30", null)]
    [InlineData(Db2DataType.Time, 0, 0, 0, "101500", "10:15:00")]
    [InlineData(Db2DataType.Timestamp, 3, 0, 0, "2024-01-31-10.15.00.123456", "2024-01-31 10:15:00.123")]
    [InlineData(Db2DataType.Boolean, 0, 0, 0, "sí", "1")]
    [InlineData(Db2DataType.Boolean, 0, 0, 0, "quizá", null)]
    [InlineData(Db2DataType.VarBinary, 2, 0, 0, "0a 0B", "0A0B")]
    [InlineData(Db2DataType.Binary, 2, 0, 0, "ABC", null)]
    [InlineData(Db2DataType.Binary, 2, 0, 0, "0A0B0C", null)]
    [InlineData(Db2DataType.Graphic, 2, 0, 1200, "ÑA", "ÑA")]
    [InlineData(Db2DataType.Char, 3, 0, 284, "ñañ", "ñañ")]
    [InlineData(Db2DataType.Char, 3, 0, 1208, "ñañ", null)]
    [InlineData(Db2DataType.Varchar, 4, 0, 930, "aé", "aé")]
    [InlineData(Db2DataType.Varchar, 4, 0, 930, "ééé", null)]
    [InlineData(Db2DataType.Clob, 100, 0, 0, "texto", null)]
    public void Parse_SegunTipoLongitudYCcsid(Db2DataType type, int length, int scale, int ccsid, string text, string? expected)
    {
        // A 0 in the data means the option is left null.
        var field = Campo(type, length == 0 ? null : length, scale == 0 ? null : scale, ccsid == 0 ? null : ccsid);

        var result = FieldValueParser.Parse(field, text, isNull: false);

        Assert.Equal(expected is not null, result.Ok);
        if (expected is not null) Assert.Equal(expected, FieldValueFormatter.ToText(field, result.Value));
    }

    [Fact]
    public void Parse_PasaAMayusculasYNoEscribeLoQuePoneElServidor()
    {
        var field = Campo(Db2DataType.Char, 5);
        // UppercaseInput uppercases the typed text before it becomes the value.
        field.UppercaseInput = true;
        Assert.Equal("ABC", FieldValueParser.Parse(field, "abc", false).Value);

        var generated = new EditableField
        {
            Name = "ID", SystemName = "ID", DataType = Db2DataType.Integer, Identity = IdentityGeneration.Always,
        };
        // A field with Identity Always refuses any typed value.
        Assert.False(FieldValueParser.Parse(generated, "1", false).Ok);
    }

    /// <summary>
    /// Timestamps show as many fraction digits as the field's length (none for 0, six for 6).
    /// VARCHAR keeps its trailing blanks, and decimals are padded to scale 2.
    /// </summary>
    [Theory]
    [InlineData(Db2DataType.Timestamp, 0, "2024-01-31 10:15:00")]
    [InlineData(Db2DataType.Timestamp, 6, "2024-01-31 10:15:00.123456")]
    [InlineData(Db2DataType.Varchar, 10, "AB  ")]
    [InlineData(Db2DataType.Decimal, 7, "5.00")]
    public void ToText_SegunElCampo(Db2DataType type, int length, string expected)
    {
        // Only the decimal case gets a scale, of 2.
        var field = Campo(type, length, type == Db2DataType.Decimal ? 2 : null);
        object value = type switch
        {
            Db2DataType.Timestamp => new DateTime(2024, 1, 31, 10, 15, 0).AddTicks(1234560),
            Db2DataType.Decimal => 5m,
            _ => "AB  ",
        };

        Assert.Equal(expected, FieldValueFormatter.ToText(field, value));
    }

    /// <summary>
    /// Count gives bytes for most CCSIDs, but characters where MeasuresInCharacters is true, as
    /// with 1200 and with no CCSID.
    /// </summary>
    [Theory]
    [InlineData("abc", 37, 3, false)]
    [InlineData("ñ", 1208, 2, false)]
    [InlineData("ñ", 1200, 1, true)]
    [InlineData("aé", 5026, 3, false)]
    [InlineData("ñ", 0, 1, true)]
    public void CcsidByteCounter_CuentaBytesSegunElCcsid(string text, int ccsid, int bytes, bool characters)
    {
        // A 0 in the data means no CCSID.
        int? id = ccsid == 0 ? null : ccsid;
        Assert.Equal(bytes, CcsidByteCounter.Count(text, id));
        Assert.Equal(characters, CcsidByteCounter.MeasuresInCharacters(id));
    }
}
