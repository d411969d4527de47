/*
 * Specifies TableValidator by starting from one correct table and breaking one rule at a time.
 * Clientes builds a table that produces no messages against V7R3. Each theory row changes a fresh
 * copy and expects an Error with a given phrase, or, for doubtful cases, a Warning or Info while
 * HasErrors stays false. Text is matched as an ordinal substring, so the Spanish wording is part
 * of the contract. Further facts cover the release-dependent BOOLEAN type, the DDS keyed access
 * path named in place of a missing primary key, and validation that reports every error instead of
 * stopping at the first.
 */
using MibeTo.Core.Model;
using MibeTo.Core.Validation;
using Xunit;

namespace MibeTo.Tests.Core;

public class TableValidatorTests
{
    /// <summary>Una tabla correcta: identidad, texto con DEFAULT, decimal con escala, clave primaria y diario.</summary>
    private static TableDefinition Clientes() => new()
    {
        Library = "VENTAS",
        Name = "CLIENTES",
        IsJournaled = true,
        Columns =
        {
            new ColumnDefinition { Name = "ID", DataType = Db2DataType.Integer, IsNullable = false, Identity = IdentityGeneration.Always },
            new ColumnDefinition { Name = "NOMBRE", DataType = Db2DataType.Varchar, Length = 60, IsNullable = false, DefaultValue = "''" },
            new ColumnDefinition { Name = "SALDO", DataType = Db2DataType.Decimal, Length = 11, Scale = 2 },
            new ColumnDefinition { Name = "ALTA", DataType = Db2DataType.Timestamp, Length = 6 },
        },
        PrimaryKey = new PrimaryKeyDefinition { Columns = { new KeyColumn("ID") } },
    };

    /// <summary>
    /// The null-forgiving operator assumes the name exists in Clientes; a misspelt name throws a
    /// NullReferenceException inside the row's action.
    /// </summary>
    private static ColumnDefinition Col(TableDefinition t, string name) => t.FindColumn(name)!;

    [Fact]
    public void Validate_TablaCorrecta_NoDaNingunAviso()
    {
        // The release is passed explicitly as V7R3, so the correct table must use no type that
        // needs a later release.
        var result = new TableValidator(Db2Release.V7R3).Validate(Clientes());

        Assert.False(result.HasErrors);
        Assert.Empty(result.Messages);
    }

    /// <summary>
    /// Each row holds a label, an action that breaks one rule on a fresh Clientes, and the phrase
    /// expected in an Error. A few rows rely on case-insensitive matching: a column nombre
    /// duplicates NOMBRE, and key column id repeats ID. The BOOLEAN row uses the parameterless
    /// validator, whose default release must therefore be below 7.5. The row-length rows add three
    /// CHAR or VARCHAR columns of length 15000, which pushes the total past the maximum.
    /// </summary>
    public static TheoryData<string, Action<TableDefinition>, string> Errores() => new()
    {
        { "sin biblioteca", t => t.Library = "", "Debe indicar la biblioteca" },
        { "biblioteca en minúsculas", t => t.Library = "ventas", "La biblioteca no es válida" },
        { "nombre SQL inválido", t => t.Name = "1CLIENTES", "debe empezar con una letra" },
        { "columna repetida", t => t.Columns.Add(new ColumnDefinition { Name = "nombre", DataType = Db2DataType.Char, Length = 1 }), "está repetido" },
        { "identidad no numérica", t => { Col(t, "ID").DataType = Db2DataType.Varchar; Col(t, "ID").Length = 10; }, "tipo numérico exacto" },
        { "identidad admite nulos", t => Col(t, "ID").IsNullable = true, "IDENTITY debe ser NOT NULL" },
        { "identidad con DEFAULT", t => Col(t, "ID").DefaultValue = "0", "no puede tener además una cláusula DEFAULT" },
        { "dos identidades", t => t.Columns.Add(new ColumnDefinition { Name = "ID2", DataType = Db2DataType.BigInt, IsNullable = false, Identity = IdentityGeneration.ByDefault }), "solo puede tener una columna IDENTITY" },
        { "CHAR sin longitud", t => t.Columns.Add(new ColumnDefinition { Name = "COD", DataType = Db2DataType.Char }), "requiere una longitud mayor que cero" },
        { "VARCHAR demasiado largo", t => Col(t, "NOMBRE").Length = 40000, "supera el máximo de 32740" },
        { "TIMESTAMP(13)", t => Col(t, "ALTA").Length = 13, "precisión de TIMESTAMP" },
        { "DECFLOAT(20)", t => t.Columns.Add(new ColumnDefinition { Name = "F", DataType = Db2DataType.DecFloat, Length = 20 }), "DECFLOAT solo admite precisión 16 o 34" },
        { "más decimales que dígitos", t => Col(t, "SALDO").Scale = 12, "no pueden superar la cantidad total de dígitos" },
        { "decimales en un entero", t => Col(t, "ID").Scale = 2, "no admite decimales" },
        { "BOOLEAN en 7.3", t => t.Columns.Add(new ColumnDefinition { Name = "ACTIVO", DataType = Db2DataType.Boolean }), "requiere IBM i 7.5" },
        { "DEFAULT NULL en NOT NULL", t => Col(t, "NOMBRE").DefaultValue = "null", "DEFAULT NULL en una columna NOT NULL" },
        { "ROW CHANGE TIMESTAMP nulo", t => Col(t, "ALTA").Generated = GeneratedColumnKind.RowChangeTimestamp, "ROW CHANGE TIMESTAMP debe ser NOT NULL" },
        { "clave primaria con columna inexistente", t => t.PrimaryKey!.Columns.Add(new KeyColumn("NOEXISTE")), "no existe en la tabla" },
        { "clave primaria con columna repetida", t => t.PrimaryKey!.Columns.Add(new KeyColumn("id")), "aparece más de una vez" },
        { "clave primaria con columna nula", t => t.PrimaryKey!.Columns.Add(new KeyColumn("SALDO")), "debe ser NOT NULL" },
        { "LOB en una clave", t => { t.Columns.Add(new ColumnDefinition { Name = "DOC", DataType = Db2DataType.Clob, IsNullable = false, DefaultValue = "''" }); t.PrimaryKey!.Columns.Add(new KeyColumn("DOC")); }, "no puede formar parte de una llave" },
        { "FK con ON UPDATE CASCADE", t => t.ForeignKeys.Add(new ForeignKeyDefinition { Columns = { new KeyColumn("ID") }, ReferencedTable = "PAISES", OnUpdate = ReferentialAction.Cascade }), "solo admite NO ACTION y RESTRICT" },
        { "FK SET NULL sobre NOT NULL", t => t.ForeignKeys.Add(new ForeignKeyDefinition { Columns = { new KeyColumn("NOMBRE") }, ReferencedTable = "P", OnDelete = ReferentialAction.SetNull }), "ON DELETE SET NULL exige" },
        { "FK con distinto número de columnas", t => t.ForeignKeys.Add(new ForeignKeyDefinition { Columns = { new KeyColumn("ID") }, ReferencedTable = "P", ReferencedColumns = { "A", "B" } }), "Deben coincidir" },
        { "CHECK con paréntesis sin cerrar", t => t.CheckConstraints.Add(new CheckConstraintDefinition { Expression = "(SALDO >= 0" }), "no están balanceados" },
        { "CHECK con comilla sin cerrar", t => t.CheckConstraints.Add(new CheckConstraintDefinition { Expression = "NOMBRE <> 'X" }), "comillas simples" },
        { "EVI único", t => t.Indexes.Add(new IndexDefinition { Name = "CLI_EVI", Columns = { new KeyColumn("NOMBRE") }, IsEncodedVector = true, Uniqueness = IndexUniqueness.Unique }), "EVI" },
        { "índice sin columnas", t => t.Indexes.Add(new IndexDefinition { Name = "CLI_IX" }), "El índice no tiene columnas" },
        { "fila demasiado larga", t => { for (var i = 0; i < 3; i++) t.Columns.Add(new ColumnDefinition { Name = "C" + i, DataType = Db2DataType.Char, Length = 15000 }); }, "supera el máximo" },
        { "VARCHAR sin ALLOCATE demasiado largos", t => { for (var i = 0; i < 3; i++) t.Columns.Add(new ColumnDefinition { Name = "V" + i, DataType = Db2DataType.Varchar, Length = 15000 }); }, "supera el máximo" },
    };

    [Theory]
    [MemberData(nameof(Errores))]
    public void Validate_ReglaIncumplida_DaError(string caso, Action<TableDefinition> romper, string texto)
    {
        // Each case builds its own table because the action changes it in place.
        var table = Clientes();
        romper(table);

        var result = new TableValidator().Validate(table);

        Assert.True(result.HasErrors, caso);
        // Only a matching Error is required, and any other messages caused by the same change are
        // ignored.
        Assert.Contains(result.Messages, m => m.Severity == ValidationSeverity.Error && m.Text.Contains(texto, StringComparison.Ordinal));
    }

    /// <summary>
    /// Each row expects a message of the stated severity with no error at all: no journal, a name
    /// over ten characters, CCSID on an integer, CCSID 65535, a length on an integer, a nullable
    /// UNIQUE column, NOT NULL without a default, and no primary key.
    /// </summary>
    public static TheoryData<Action<TableDefinition>, string, ValidationSeverity> Avisos() => new()
    {
        { t => t.IsJournaled = false, "no está registrada en diario", ValidationSeverity.Warning },
        { t => t.Name = "CLIENTES_NACIONALES", "más de 10 caracteres", ValidationSeverity.Warning },
        { t => Col(t, "ID").Ccsid = 37, "no admite CCSID", ValidationSeverity.Warning },
        { t => Col(t, "NOMBRE").Ccsid = 65535, "CCSID 65535", ValidationSeverity.Warning },
        { t => Col(t, "ID").Length = 9, "no admite longitud", ValidationSeverity.Warning },
        { t => t.UniqueConstraints.Add(new UniqueConstraintDefinition { Columns = { new KeyColumn("SALDO") } }), "admite nulos dentro de una restricción UNIQUE", ValidationSeverity.Warning },
        { t => Col(t, "NOMBRE").DefaultValue = null, "NOT NULL sin valor por defecto", ValidationSeverity.Info },
        { t => t.PrimaryKey = null, "no tiene llave primaria", ValidationSeverity.Info },
    };

    [Theory]
    [MemberData(nameof(Avisos))]
    public void Validate_CasoDudoso_AvisaSinError(Action<TableDefinition> cambiar, string texto, ValidationSeverity severidad)
    {
        var table = Clientes();
        cambiar(table);

        var result = new TableValidator().Validate(table);

        // HasErrors must stay false, so each of these cases has to be reported below Error.
        Assert.False(result.HasErrors);
        Assert.Contains(result.Messages, m => m.Severity == severidad && m.Text.Contains(texto, StringComparison.Ordinal));
    }

    [Fact]
    public void Validate_BooleanEn75_EsValido()
    {
        var table = Clientes();
        table.Columns.Add(new ColumnDefinition { Name = "ACTIVO", DataType = Db2DataType.Boolean });

        // The same BOOLEAN column that fails under the default validator passes once the target is
        // V7R5.
        Assert.False(new TableValidator(Db2Release.V7R5).Validate(table).HasErrors);
    }

    [Fact]
    public void Validate_SinClavePrimariaPeroConViaDeAccesoDds_LaNombra()
    {
        var table = Clientes();
        table.PrimaryKey = null;
        table.KeyedAccessPath = new IndexDefinition
        {
            Name = "CLIENTES",
            Uniqueness = IndexUniqueness.Unique,
            Columns = { new KeyColumn("ID"), new KeyColumn("NOMBRE", KeyOrder.Descending) },
        };

        var result = new TableValidator().Validate(table);

        // Single shows that the keyed access path replaces the plain "no primary key" info. The
        // remaining info names the key columns in order and points at the PrimaryKey section.
        var info = Assert.Single(result.Messages);
        Assert.Equal(ValidationSeverity.Info, info.Severity);
        Assert.Equal(DesignerSection.PrimaryKey, info.Section);
        Assert.Contains("con clave única por DDS: ID, NOMBRE", info.Text, StringComparison.Ordinal);
    }

    [Fact]
    public void Validate_NoSeDetieneEnElPrimerError()
    {
        var table = Clientes();
        table.Library = "";
        Col(table, "ID").IsNullable = true;
        // Three unrelated errors are injected: a blank library, a nullable identity column and
        // TIMESTAMP precision 20. Each must be reported, found either by its section or by the
        // column name in Target.
        Col(table, "ALTA").Length = 20;

        var errores = new TableValidator().Validate(table).Messages.Where(m => m.Severity == ValidationSeverity.Error).ToList();

        Assert.Contains(errores, m => m.Section == DesignerSection.General);
        Assert.Contains(errores, m => m.Target == "ID");
        Assert.Contains(errores, m => m.Target == "ALTA");
    }
}
