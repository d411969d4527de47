/*
 * Builds a throwaway SQLite analysis repository that holds one finished snapshot of library
 * VENTAS, for the dictionary and where-used tests to read. CrearAsync creates the repository on a
 * unique temporary path and then calls EscribirAsync. EscribirAsync opens a snapshot, saves each
 * family of facts under its id, stores four source members through FuenteAsync, and closes the
 * snapshot. Instantanea keeps the id that the tests query. Dispose clears the SQLite connection
 * pools before deleting the file, so pooled connections are not holding it open.
 */
using MibeTo.AppAnalysis.Model;
using MibeTo.AppAnalysis.Repository;
using MibeTo.SourceAnalysis;
using Microsoft.Data.Sqlite;

namespace MibeTo.Tests.AppAnalysis;

/// <summary>
/// Un repositorio en un archivo SQLite temporal con una instantánea de la biblioteca VENTAS,
/// escrita con los mismos métodos y en el mismo orden que la recogida (AppAnalysisCollector).
/// </summary>
public sealed class BibliotecaAnalizada : IDisposable
{
    public const string Facturar = """
        **FREE
        dcl-f CLIENTES usage(*update) keyed prefix(C_);
        dcl-f PEDIDOS usage(*input:*output) keyed;
        chain 1 CLIENTES;
        C_NOMBRE = 'X';
        update CLIREC;
        read PEDIDOS;
        *inlr = *on;
        """;

    public const string Listar = """
        **FREE
        dcl-s nom char(40);
        dcl-s cod packed(7:0);
        exec sql select NOMBRE into :nom from CLIENTES where CODIGO = :cod;
        exec sql update CLIENTES set SALDO = 0 where CODIGO = :cod;
        *inlr = *on;
        """;

    /// <summary>
    /// One fixed instant is used as the snapshot start, as the parse time, and, plus three minutes,
    /// as the finish time, so every stored timestamp is known beforehand.
    /// </summary>
    public static readonly DateTime Inicio = new(2024, 5, 6, 8, 30, 15, 123);

    /// <summary>
    /// A Guid in the file name gives every instance its own database, so tests running in parallel
    /// never share one.
    /// </summary>
    public string Ruta { get; } = Path.Combine(Path.GetTempPath(), $"mibeto-analisis-{Guid.NewGuid():N}.db");

    public AnalysisRepository Repositorio { get; }

    /// <summary>
    /// Set only by EscribirAsync, so it stays 0 until CrearAsync has finished writing.
    /// </summary>
    public long Instantanea { get; private set; }

    /// <summary>
    /// The constructor only opens an empty repository; the tests call CrearAsync to get one filled
    /// with the snapshot.
    /// </summary>
    public BibliotecaAnalizada() => Repositorio = new AnalysisRepository(Ruta);

    public static async Task<BibliotecaAnalizada> CrearAsync()
    {
        var b = new BibliotecaAnalizada();
        await b.EscribirAsync();
        return b;
    }

    /// <summary>
    /// The scope given to BeginSnapshotAsync is passed again to FinishSnapshotAsync as the
    /// completed scope.
    /// </summary>
    private async Task EscribirAsync()
    {
        AnalysisRepository r = Repositorio;
        AnalysisScope alcance = AnalysisScope.Dashboard | AnalysisScope.Source;
        // The returned id keys every later Save call, so the snapshot has to be begun before any
        // fact is written.
        long id = await r.BeginSnapshotAsync("VENTAS", alcance, "V7R5M0", "ANALISTA", Inicio);
        Instantanea = id;

        await r.SaveLibraryAsync(id, new LibraryFacts { Name = "VENTAS", ObjectCount = 5, Size = 4096, Text = "Ventas", Journaled = true });
        await r.SaveObjectsAsync(id,
        [
            new AnalyzedObject { Library = "VENTAS", Name = "CLIENTES", Type = "*FILE", Attribute = "PF" },
            new AnalyzedObject { Library = "VENTAS", Name = "FACTURAR", Type = "*PGM", Attribute = "RPGLE" },
        ]);
        // Journal details go in a second call, about an object already saved by SaveObjectsAsync.
        await r.SaveObjectJournalsAsync(id, [new AnalyzedObject { Library = "VENTAS", Name = "CLIENTES", Type = "*FILE", Journaled = true, JournalName = "QSQJRN" }]);

        // CLIENTEL1 shares format CLIREC and its level id with CLIENTES, which matches the
        // SharedFormat relation saved below.
        await r.SaveFormatsAsync(id,
        [
            new RecordFormat { Library = "VENTAS", File = "CLIENTES", Name = "CLIREC", LevelId = "4A1B2C", FieldCount = 3, RecordLength = 58 },
            new RecordFormat { Library = "VENTAS", File = "CLIENTEL1", Name = "CLIREC", LevelId = "4A1B2C", FieldCount = 3, RecordLength = 58 },
            new RecordFormat { Library = "VENTAS", File = "PEDIDOS", Name = "PEDIDOSR", LevelId = "77FF01", FieldCount = 2, RecordLength = 16 },
        ]);
        // Fields are passed out of ordinal order, with SALDO first. Readers that sort by Ordinal
        // give CODIGO, NOMBRE, SALDO.
        await r.SaveFieldsAsync(id,
        [
            Campo("CLIENTES", "SALDO", "DECIMAL", 11, 2, 3),
            Campo("CLIENTES", "CODIGO", "DECIMAL", 7, 0, 1),
            Campo("CLIENTES", "NOMBRE", "CHAR", 40, null, 2),
            Campo("PEDIDOS", "PEDNUM", "DECIMAL", 9, 0, 1),
            Campo("PEDIDOS", "CODIGO", "DECIMAL", 7, 0, 2),
        ]);
        // PEDIDOS keys are passed with position 2 before position 1. The dictionary test expects
        // them read back by position with the descending flag shown: "CODIGO, PEDNUM DESC".
        await r.SaveKeysAsync(id,
        [
            new KeyFieldInfo { Library = "VENTAS", File = "CLIENTES", Format = "CLIREC", Field = "CODIGO", Position = 1 },
            new KeyFieldInfo { Library = "VENTAS", File = "PEDIDOS", Format = "PEDIDOSR", Field = "PEDNUM", Position = 2, Descending = true },
            new KeyFieldInfo { Library = "VENTAS", File = "PEDIDOS", Format = "PEDIDOSR", Field = "CODIGO", Position = 1 },
        ]);
        // Files are saved as PEDIDOS, CLIENTES, CLIENTEL1; the dictionary test expects them back
        // sorted by name.
        await r.SaveFilesAsync(id,
        [
            new AnalyzedFile { Library = "VENTAS", Name = "PEDIDOS", Attribute = "PF", FormatCount = 1, Rows = 900, Origin = ObjectOrigin.Sql },
            new AnalyzedFile { Library = "VENTAS", Name = "CLIENTES", Attribute = "PF", Text = "Clientes", FormatCount = 1, Rows = 120, DeletedRows = 3, Journaled = true, Origin = ObjectOrigin.Dds },
            new AnalyzedFile { Library = "VENTAS", Name = "CLIENTEL1", Attribute = "LF", FormatCount = 1, Origin = ObjectOrigin.Dds },
        ]);
        await r.SaveIndexesAsync(id, [new IndexInfo { Library = "VENTAS", Name = "PEDIDOS_IX1", SystemName = "PEDID00001", File = "PEDIDOS", Uniqueness = "UNIQUE", Columns = "CODIGO, PEDNUM DESC" }]);
        // A primary key on CLIENTES, and a disabled foreign key from PEDIDOS that references
        // CLIENTES.
        await r.SaveConstraintsAsync(id,
        [
            new ConstraintInfo { Library = "VENTAS", File = "CLIENTES", Name = "CLIENTES_PK", Kind = ConstraintKind.PrimaryKey, Columns = "CODIGO" },
            new ConstraintInfo { Library = "VENTAS", File = "PEDIDOS", Name = "PEDIDOS_FK", Kind = ConstraintKind.Foreign, Columns = "CODIGO", ReferencedTable = "VENTAS/CLIENTES", DeleteRule = "RESTRICT", Enabled = false },
        ]);
        await r.SaveTriggersAsync(id, [new TriggerInfo { Library = "VENTAS", File = "PEDIDOS", Name = "PEDIDOS_TR", Timing = "AFTER", Event = "INSERT", Program = "VENTAS/AUDITAR" }]);

        // Four QRPGLESRC members, whose text is stored later through FuenteAsync, plus one
        // CLIENTES data member that has no member type.
        await r.SaveMembersAsync(id,
        [
            Miembro("FACTURAR", "RPGLE"),
            Miembro("LISTAR", "SQLRPGLE"),
            Miembro("VIEJO", "RPG"),
            Miembro("ROTO", "RPGLE"),
            new SourceMemberInfo { Library = "VENTAS", File = "CLIENTES", Name = "CLIENTES", Records = 120 },
        ]);
        await r.SaveModulesAsync(id, [new BoundModule { Library = "VENTAS", Program = "LISTAR", Module = "LISTAR", SqlStatements = 2 }]);
        // FACTURAR updates CLIENTES and both reads and writes PEDIDOS. The dictionary test expects
        // these references condensed to the access texts "A" and "ES".
        await r.SaveReferencesAsync(id,
        [
            Referencia("CLIENTES", "*FILE", ObjectUsage.Update),
            Referencia("PEDIDOS", "*FILE", ObjectUsage.Input),
            Referencia("PEDIDOS", "*FILE", ObjectUsage.Output),
            Referencia("QCMDEXC", "*PGM", ObjectUsage.Unknown),
        ]);
        await r.SaveLinksAsync(id, [new ProgramLink { Library = "VENTAS", Program = "FACTURAR", Target = "QCMDEXC", Kind = ProgramLinkKind.Program, Source = FactSource.Command }]);
        // CLIENTES and CLIENTEL1 are linked twice, once as a dependent file and once as a shared
        // format. PEDIDOS points at CLIENTES through its foreign key.
        await r.SaveRelationsAsync(id,
        [
            Relacion("CLIENTES", "CLIENTEL1", RelationKind.DependentFile),
            Relacion("CLIENTES", "CLIENTEL1", RelationKind.SharedFormat),
            Relacion("PEDIDOS", "CLIENTES", RelationKind.ForeignKey),
        ]);

        // Los fuentes, como RecogerFuentesAsync: contenido, huella del miembro y análisis.
        await FuenteAsync(id, "FACTURAR", Facturar, SourceParsers.Parse(Facturar, "RPGLE"));
        // LISTAR is parsed as SQLRPGLE so that its exec sql statements become usages.
        await FuenteAsync(id, "LISTAR", Listar, SourceParsers.Parse(Listar, "SQLRPGLE"));
        // VIEJO gets a hand-built partial RPG III result. It holds a call to CALCULO and a read of
        // NOMBRE marked as a guess, which where-used returns only when guesses are requested. Its
        // copy directive names LISTAR.
        await FuenteAsync(id, "VIEJO", "C                   CALL      'CALCULO'\nC                   Z-ADD     NOMBRE        X", new ParseResult
        {
            Language = SourceLanguage.RpgIii,
            Status = ParseStatus.Partial,
            Usages =
            [
                new SourceUsage { Name = "CALCULO", Kind = SymbolKind.Program, Usage = UsageKind.Call, Line = 1, Column = 36, LineText = "CALL 'CALCULO'" },
                new SourceUsage { Name = "NOMBRE", Kind = SymbolKind.Unknown, Usage = UsageKind.Read, Line = 2, Column = 36, LineText = "Z-ADD NOMBRE X", Confidence = UsageConfidence.Guess },
            ],
            Copies = [new CopyDirective(3, "", "QRPGLESRC", "LISTAR")],
        });
        // ROTO's parse is marked Failed but still carries a Write usage of calculo. The field
        // search lists ROTO under NotAnalysed, while the variable search for calculo still returns
        // it.
        await FuenteAsync(id, "ROTO", "dcl-s calculo int(10);\ncalculo = 1;", new ParseResult
        {
            Language = SourceLanguage.RpgIvFree,
            Status = ParseStatus.Failed,
            Message = "El analizador falló.",
            Usages = [new SourceUsage { Name = "calculo", Kind = SymbolKind.Variable, Usage = UsageKind.Write, Line = 2, LineText = "calculo = 1;" }],
        });

        // The issue marks VIEJO as unanalysable source, in line with its Partial parse status.
        await r.SaveIssuesAsync(id, [new AnalysisIssue { Kind = IssueKind.UnanalysableSource, Library = "VENTAS", Object = "VENTAS/QRPGLESRC(VIEJO)", Detail = "Parcial." }]);
        // Closes the snapshot three minutes after Inicio with the same scope it was begun with.
        await r.FinishSnapshotAsync(id, SnapshotState.Complete, alcance, Inicio.AddMinutes(3), null);
    }

    /// <summary>
    /// Stores the text under its content hash, then points the member at that hash. The text and
    /// the parse result are each written only if the repository does not have them yet. Two members
    /// with identical text therefore share one stored copy and one analysis. The member hash is
    /// always set, and the hash is returned.
    /// </summary>
    public async Task<string> FuenteAsync(long id, string miembro, string texto, ParseResult analisis)
    {
        SourceContent contenido = SourceContent.From(texto);
        (bool guardado, bool analizado) = await Repositorio.GetContentStateAsync(contenido.Hash);
        if (!guardado)
        {
            await Repositorio.SaveContentAsync(contenido);
        }

        await Repositorio.SetMemberHashAsync(id, "VENTAS", "QRPGLESRC", miembro, contenido.Hash);
        // When this hash was already analysed, the analisis argument is ignored and the stored
        // result stays.
        if (!analizado)
        {
            await Repositorio.SaveParseResultAsync(contenido.Hash, analisis, Inicio);
        }

        return contenido.Hash;
    }

    /// <summary>
    /// ChangedAt carries ticks below the millisecond, so any storage step that drops precision
    /// would read back a different value.
    /// </summary>
    public static SourceMemberInfo Miembro(string nombre, string tipo) => new()
    {
        Library = "VENTAS", File = "QRPGLESRC", Name = nombre, MemberType = tipo, Records = 8,
        ChangedAt = new DateTime(2023, 11, 2, 17, 4, 59, 250).AddTicks(7),
    };

    /// <summary>
    /// The format depends only on the file name: CLIENTES gets CLIREC and any other file gets
    /// PEDIDOSR. The system name is always the same as the name.
    /// </summary>
    private static FieldInfo Campo(string archivo, string nombre, string tipo, int longitud, int? escala, int orden) => new()
    {
        Library = "VENTAS", File = archivo, Format = archivo == "CLIENTES" ? "CLIREC" : "PEDIDOSR", Name = nombre,
        SystemName = nombre, DataType = tipo, Length = longitud, Scale = escala, Ordinal = orden,
    };

    private static ProgramObjectReference Referencia(string objeto, string tipo, ObjectUsage uso) => new()
    {
        Library = "VENTAS", Program = "FACTURAR", ProgramType = "*PGM", ObjectLibrary = "VENTAS", ObjectName = objeto,
        ObjectType = tipo, Usage = uso, Source = FactSource.Command,
    };

    private static ObjectRelation Relacion(string desde, string hasta, RelationKind clase) => new()
    {
        FromLibrary = "VENTAS", FromObject = desde, ToLibrary = "VENTAS", ToObject = hasta, Kind = clase, Source = FactSource.Command,
    };

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        File.Delete(Ruta);
    }
}
