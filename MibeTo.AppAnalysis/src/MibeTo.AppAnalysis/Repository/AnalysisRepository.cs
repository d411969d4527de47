using System.Globalization;
using MibeTo.AppAnalysis.Model;
using MibeTo.SourceAnalysis;
using Microsoft.Data.Sqlite;

namespace MibeTo.AppAnalysis.Repository;

/// <summary>
/// Repositorio local del análisis: un archivo SQLite con el esquema de <see cref="AnalysisSchema"/>.
/// </summary>
/// <remarks>
/// La recogida escribe aquí lo que lee de IBM i y todo lo demás (diccionario, where-used, tablero)
/// se responde desde aquí, sin conexión. El esquema se crea o se migra al abrirlo por primera vez,
/// paso a paso según <c>user_version</c>; un archivo de una versión posterior no se toca.
/// Cada operación abre su propia conexión y cada guardado de una lista va en una transacción.
/// </remarks>
public sealed class AnalysisRepository
{
    /// <summary>Fechas como texto ordenable, sin zona: la hora es la del equipo que analizó.</summary>
    private const string FormatoFecha = "yyyy-MM-dd HH:mm:ss.fffffff";

    private readonly string _cadena;
    /// <summary>
    /// Kept only for the message shown when the file's schema is newer than this program knows.
    /// </summary>
    private readonly string _ruta;
    /// <summary>
    /// Serialises migration when several operations open their first connection at the same time.
    /// </summary>
    private readonly SemaphoreSlim _migracion = new(1, 1);
    /// <summary>
    /// Volatile so that the unlocked check in AbrirAsync sees the value another thread set while
    /// holding the semaphore.
    /// </summary>
    private volatile bool _migrado;

    /// <summary>Crea el repositorio sobre el archivo indicado; si no existe se crea al usarlo.</summary>
    public AnalysisRepository(string databasePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(databasePath);
        _ruta = databasePath;
        // ForeignKeys = true makes every connection opened from this string enforce foreign keys,
        // which SQLite leaves off per connection by default. ReadWriteCreate creates the file on
        // first open if it is missing.
        _cadena = new SqliteConnectionStringBuilder
        {
            DataSource = databasePath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            ForeignKeys = true,
        }.ToString();
    }

    // ================================================================ instantáneas

    /// <summary>Abre una instantánea «en curso» y devuelve su identificador.</summary>
    public async Task<long> BeginSnapshotAsync(
        string library, AnalysisScope scope, string? release, string? user, DateTime startedAt,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(library);
        await using SqliteConnection conexion = await AbrirAsync(cancellationToken).ConfigureAwait(false);
        await using SqliteCommand comando = Comando(conexion,
            """
            INSERT INTO instantanea (biblioteca, iniciada, estado, alcance_pedido, alcance_logrado, version_ibmi, usuario)
            VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6)
            RETURNING id
            """,
            library, startedAt, SnapshotState.Running, scope, AnalysisScope.None, release, user);
        return Convert.ToInt64(await comando.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false),
            CultureInfo.InvariantCulture);
    }

    /// <summary>Cierra la instantánea con su estado, lo logrado y, si no acabó bien, el motivo.</summary>
    public Task FinishSnapshotAsync(
        long snapshotId, SnapshotState state, AnalysisScope completedScope, DateTime finishedAt, string? reason,
        CancellationToken cancellationToken = default) =>
        EjecutarAsync(
            "UPDATE instantanea SET terminada = @p1, estado = @p2, alcance_logrado = @p3, motivo = @p4 WHERE id = @p0",
            cancellationToken, snapshotId, finishedAt, state, completedScope, reason);

    /// <summary>La instantánea, o null si no existe.</summary>
    public async Task<AnalysisSnapshot?> GetSnapshotAsync(long snapshotId, CancellationToken cancellationToken = default)
    {
        List<AnalysisSnapshot> filas = await LeerAsync(
            SelectInstantanea + " WHERE id = @p0", Instantanea, cancellationToken, snapshotId).ConfigureAwait(false);
        return filas.Count > 0 ? filas[0] : null;
    }

    /// <summary>Las instantáneas de una biblioteca, de la más reciente a la más antigua.</summary>
    public async Task<IReadOnlyList<AnalysisSnapshot>> ListSnapshotsAsync(
        string library, int limit = 50, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(library);
        // Dates are stored as fixed-width text by Valor, so ORDER BY on iniciada sorts
        // chronologically; id breaks ties between snapshots started at the same instant. In SQLite
        // a negative limit means no upper bound.
        return await LeerAsync(
            SelectInstantanea + " WHERE biblioteca = @p0 ORDER BY iniciada DESC, id DESC LIMIT @p1",
            Instantanea, cancellationToken, library, limit).ConfigureAwait(false);
    }

    /// <summary>
    /// The column order here must match the indexes read in Instantanea.
    /// </summary>
    private const string SelectInstantanea =
        "SELECT id, biblioteca, iniciada, estado, alcance_pedido, alcance_logrado, version_ibmi, usuario FROM instantanea";

    /// <summary>
    /// AsOf is the start time, and a row without one comes back as DateTime.MinValue. Enums come
    /// back through GetInt32 and a cast, so an integer that is not defined in the enum is not
    /// rejected.
    /// </summary>
    private static AnalysisSnapshot Instantanea(SqliteDataReader r) => new()
    {
        Id = r.GetInt64(0),
        Library = r.GetString(1),
        AsOf = Fecha(r, 2) ?? DateTime.MinValue,
        State = (SnapshotState)r.GetInt32(3),
        RequestedScope = (AnalysisScope)r.GetInt32(4),
        CompletedScope = (AnalysisScope)r.GetInt32(5),
        Release = Texto(r, 6),
        User = Texto(r, 7),
    };

    /// <summary>Guarda los problemas encontrados durante la recogida.</summary>
    public Task SaveIssuesAsync(long snapshotId, IEnumerable<AnalysisIssue> issues, CancellationToken cancellationToken = default) =>
        GuardarAsync(
            "INSERT INTO problema (snap, clase, biblioteca, objeto, detalle) VALUES (@p0, @p1, @p2, @p3, @p4)",
            issues, p => [snapshotId, p.Kind, p.Library, p.Object, p.Detail], cancellationToken);

    // ================================================================ biblioteca y objetos

    public Task SaveLibraryAsync(long snapshotId, LibraryFacts library, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(library);
        // The single library is wrapped in a one-element list so it goes through the same
        // transactional save path as the lists.
        return GuardarAsync(
            """
            INSERT OR REPLACE INTO biblioteca
                (snap, nombre, texto, objetos, tamano, tipo, asp, diario, diario_bib, diario_nombre, hereda_diario)
            VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7, @p8, @p9, @p10)
            """,
            [library],
            b => [snapshotId, b.Name, b.Text, b.ObjectCount, b.Size, b.LibraryType, b.Asp, b.Journaled,
                  b.JournalLibrary, b.JournalName, b.InheritJournaling],
            cancellationToken);
    }

    /// <summary>
    /// Los datos de la biblioteca. Si la recogida no los pudo leer, solo se sabe su nombre, que es
    /// el de la instantánea.
    /// </summary>
    public async Task<LibraryFacts> GetLibraryAsync(long snapshotId, CancellationToken cancellationToken = default)
    {
        List<LibraryFacts> filas = await LeerAsync(
            """
            SELECT nombre, texto, objetos, tamano, tipo, asp, diario, diario_bib, diario_nombre, hereda_diario
              FROM biblioteca WHERE snap = @p0 LIMIT 1
            """,
            r => new LibraryFacts
            {
                Name = r.GetString(0),
                Text = Texto(r, 1),
                ObjectCount = r.GetInt32(2),
                Size = r.GetInt64(3),
                LibraryType = Texto(r, 4),
                Asp = Texto(r, 5),
                Journaled = r.GetBoolean(6),
                JournalLibrary = Texto(r, 7),
                JournalName = Texto(r, 8),
                InheritJournaling = r.GetBoolean(9),
            },
            cancellationToken, snapshotId).ConfigureAwait(false);

        if (filas.Count > 0)
        {
            return filas[0];
        }

        AnalysisSnapshot? instantanea = await GetSnapshotAsync(snapshotId, cancellationToken).ConfigureAwait(false);
        // When the snapshot has no library row, the library name falls back to the snapshot's, or
        // to an empty name when the snapshot itself does not exist. This second lookup opens its
        // own connection.
        return new LibraryFacts { Name = instantanea?.Library ?? string.Empty };
    }

    /// <summary>
    /// With INSERT OR REPLACE, a row that conflicts on the table's keys is replaced whole.
    /// SaveObjectJournalsAsync later rewrites only the three journal columns, matched by snapshot,
    /// library, name and type. An object not saved here first matches no row and is skipped without
    /// error.
    /// </summary>
    public Task SaveObjectsAsync(long snapshotId, IEnumerable<AnalyzedObject> objects, CancellationToken cancellationToken = default) =>
        GuardarAsync(
            """
            INSERT OR REPLACE INTO objeto
                (snap, biblioteca, nombre, tipo, atributo, texto, propietario, tamano, creado, cambiado, ultimo_uso,
                 dias_uso, uso_reset, fuente_bib, fuente_archivo, fuente_miembro, fuente_cambiado, diario,
                 diario_bib, diario_nombre, origen)
            VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7, @p8, @p9, @p10, @p11, @p12, @p13, @p14, @p15, @p16,
                    @p17, @p18, @p19, @p20)
            """,
            objects,
            o => [snapshotId, o.Library, o.Name, o.Type, o.Attribute, o.Text, o.Owner, o.Size, o.CreatedAt,
                  o.ChangedAt, o.LastUsedAt, o.DaysUsed, o.UseResetAt, o.SourceLibrary, o.SourceFile,
                  o.SourceMember, o.SourceChangedAt, o.Journaled, o.JournalLibrary, o.JournalName, o.Origin],
            cancellationToken);

    /// <summary>Completa el estado de diario de objetos ya guardados; no cambia nada más.</summary>
    public Task SaveObjectJournalsAsync(long snapshotId, IEnumerable<AnalyzedObject> objects, CancellationToken cancellationToken = default) =>
        GuardarAsync(
            """
            UPDATE objeto SET diario = @p4, diario_bib = @p5, diario_nombre = @p6
             WHERE snap = @p0 AND biblioteca = @p1 AND nombre = @p2 AND tipo = @p3
            """,
            objects,
            o => [snapshotId, o.Library, o.Name, o.Type, o.Journaled, o.JournalLibrary, o.JournalName],
            cancellationToken);

    // ================================================================ archivos

    public Task SaveFilesAsync(long snapshotId, IEnumerable<AnalyzedFile> files, CancellationToken cancellationToken = default) =>
        GuardarAsync(
            """
            INSERT OR REPLACE INTO archivo
                (snap, biblioteca, nombre, atributo, texto, formatos, miembros, filas, filas_borradas, bytes_datos,
                 diario, origen)
            VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7, @p8, @p9, @p10, @p11)
            """,
            files,
            a => [snapshotId, a.Library, a.Name, a.Attribute, a.Text, a.FormatCount, a.MemberCount, a.Rows,
                  a.DeletedRows, a.DataSize, a.Journaled, a.Origin],
            cancellationToken);

    public async Task<IReadOnlyList<AnalyzedFile>> GetFilesAsync(long snapshotId, CancellationToken cancellationToken = default) =>
        await LeerAsync(
            """
            SELECT biblioteca, nombre, atributo, texto, formatos, miembros, filas, filas_borradas, bytes_datos,
                   diario, origen
              FROM archivo WHERE snap = @p0 ORDER BY nombre
            """,
            r => new AnalyzedFile
            {
                Library = r.GetString(0),
                Name = r.GetString(1),
                Attribute = Texto(r, 2),
                Text = Texto(r, 3),
                FormatCount = r.GetInt32(4),
                MemberCount = r.GetInt32(5),
                Rows = r.GetInt64(6),
                DeletedRows = r.GetInt64(7),
                DataSize = r.GetInt64(8),
                Journaled = r.IsDBNull(9) ? null : r.GetBoolean(9),
                Origin = (ObjectOrigin)r.GetInt32(10),
            },
            cancellationToken, snapshotId).ConfigureAwait(false);

    public Task SaveFormatsAsync(long snapshotId, IEnumerable<RecordFormat> formats, CancellationToken cancellationToken = default) =>
        GuardarAsync(
            """
            INSERT OR REPLACE INTO formato (snap, biblioteca, archivo, nombre, huella, campos, longitud)
            VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6)
            """,
            formats,
            f => [snapshotId, f.Library, f.File, f.Name, f.LevelId, f.FieldCount, f.RecordLength],
            cancellationToken);

    public async Task<IReadOnlyList<RecordFormat>> GetFormatsAsync(long snapshotId, CancellationToken cancellationToken = default) =>
        await LeerAsync(
            "SELECT biblioteca, archivo, nombre, huella, campos, longitud FROM formato WHERE snap = @p0 ORDER BY archivo, nombre",
            r => new RecordFormat
            {
                Library = r.GetString(0),
                File = r.GetString(1),
                Name = r.GetString(2),
                LevelId = Texto(r, 3),
                FieldCount = r.GetInt32(4),
                RecordLength = r.GetInt32(5),
            },
            cancellationToken, snapshotId).ConfigureAwait(false);

    /// <summary>
    /// A null format is stored as an empty string, and GetFieldsAsync maps the empty string back to
    /// null through VacioEsNulo. Null therefore survives the round trip, but an empty format comes
    /// back as null.
    /// </summary>
    public Task SaveFieldsAsync(long snapshotId, IEnumerable<FieldInfo> fields, CancellationToken cancellationToken = default) =>
        GuardarAsync(
            """
            INSERT OR REPLACE INTO campo
                (snap, biblioteca, archivo, formato, nombre, nombre_sistema, tipo, longitud, decimales, nulos, ccsid,
                 encabezado, texto, orden)
            VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7, @p8, @p9, @p10, @p11, @p12, @p13)
            """,
            fields,
            c => [snapshotId, c.Library, c.File, c.Format ?? string.Empty, c.Name, c.SystemName, c.DataType,
                  c.Length, c.Scale, c.Nullable, c.Ccsid, c.Heading, c.Text, c.Ordinal],
            cancellationToken);

    /// <summary>Los campos de la instantánea o, si se indica, solo los de un archivo, en su orden.</summary>
    public async Task<IReadOnlyList<FieldInfo>> GetFieldsAsync(
        long snapshotId, string? file = null, CancellationToken cancellationToken = default) =>
        await LeerAsync(
            """
            SELECT biblioteca, archivo, formato, nombre, nombre_sistema, tipo, longitud, decimales, nulos, ccsid,
                   encabezado, texto, orden
              FROM campo
             WHERE snap = @p0 AND (@p1 IS NULL OR archivo = @p1 COLLATE NOCASE)
             ORDER BY archivo, formato, orden
            """,
            r => new FieldInfo
            {
                Library = r.GetString(0),
                File = r.GetString(1),
                Format = VacioEsNulo(Texto(r, 2)),
                Name = r.GetString(3),
                SystemName = Texto(r, 4),
                DataType = Texto(r, 5),
                Length = r.GetInt32(6),
                Scale = r.IsDBNull(7) ? null : r.GetInt32(7),
                Nullable = r.GetBoolean(8),
                Ccsid = r.IsDBNull(9) ? null : r.GetInt32(9),
                Heading = Texto(r, 10),
                Text = Texto(r, 11),
                Ordinal = r.GetInt32(12),
            },
            cancellationToken, snapshotId, file).ConfigureAwait(false);

    /// <summary>
    /// Keys follow the same convention as fields: a null format is stored as an empty string and
    /// read back as null by GetKeysAsync.
    /// </summary>
    public Task SaveKeysAsync(long snapshotId, IEnumerable<KeyFieldInfo> keys, CancellationToken cancellationToken = default) =>
        GuardarAsync(
            """
            INSERT OR REPLACE INTO clave (snap, biblioteca, archivo, formato, campo, posicion, descendente)
            VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6)
            """,
            keys,
            k => [snapshotId, k.Library, k.File, k.Format ?? string.Empty, k.Field, k.Position, k.Descending],
            cancellationToken);

    public async Task<IReadOnlyList<KeyFieldInfo>> GetKeysAsync(long snapshotId, CancellationToken cancellationToken = default) =>
        await LeerAsync(
            """
            SELECT biblioteca, archivo, formato, campo, posicion, descendente
              FROM clave WHERE snap = @p0 ORDER BY archivo, formato, posicion
            """,
            r => new KeyFieldInfo
            {
                Library = r.GetString(0),
                File = r.GetString(1),
                Format = VacioEsNulo(Texto(r, 2)),
                Field = r.GetString(3),
                Position = r.GetInt32(4),
                Descending = r.GetBoolean(5),
            },
            cancellationToken, snapshotId).ConfigureAwait(false);

    public Task SaveIndexesAsync(long snapshotId, IEnumerable<IndexInfo> indexes, CancellationToken cancellationToken = default) =>
        GuardarAsync(
            """
            INSERT OR REPLACE INTO indice
                (snap, biblioteca, nombre, nombre_sistema, archivo, archivo_bib, unicidad, columnas, texto)
            VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7, @p8)
            """,
            indexes,
            i => [snapshotId, i.Library, i.Name, i.SystemName, i.File, i.FileLibrary, i.Uniqueness, i.Columns, i.Text],
            cancellationToken);

    public async Task<IReadOnlyList<IndexInfo>> GetIndexesAsync(long snapshotId, CancellationToken cancellationToken = default) =>
        await LeerAsync(
            """
            SELECT biblioteca, nombre, nombre_sistema, archivo, archivo_bib, unicidad, columnas, texto
              FROM indice WHERE snap = @p0 ORDER BY archivo, nombre
            """,
            r => new IndexInfo
            {
                Library = r.GetString(0),
                Name = r.GetString(1),
                SystemName = Texto(r, 2),
                File = r.GetString(3),
                FileLibrary = Texto(r, 4),
                Uniqueness = Texto(r, 5),
                Columns = Texto(r, 6),
                Text = Texto(r, 7),
            },
            cancellationToken, snapshotId).ConfigureAwait(false);

    public Task SaveConstraintsAsync(long snapshotId, IEnumerable<ConstraintInfo> constraints, CancellationToken cancellationToken = default) =>
        GuardarAsync(
            """
            INSERT OR REPLACE INTO restriccion
                (snap, biblioteca, archivo, nombre, nombre_sistema, clase, columnas, referencia, regla_borrado,
                 regla_cambio, condicion, habilitada)
            VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7, @p8, @p9, @p10, @p11)
            """,
            constraints,
            c => [snapshotId, c.Library, c.File, c.Name, c.SystemName, c.Kind, c.Columns, c.ReferencedTable,
                  c.DeleteRule, c.UpdateRule, c.CheckClause, c.Enabled],
            cancellationToken);

    public async Task<IReadOnlyList<ConstraintInfo>> GetConstraintsAsync(long snapshotId, CancellationToken cancellationToken = default) =>
        await LeerAsync(
            """
            SELECT biblioteca, archivo, nombre, nombre_sistema, clase, columnas, referencia, regla_borrado,
                   regla_cambio, condicion, habilitada
              FROM restriccion WHERE snap = @p0 ORDER BY archivo, nombre
            """,
            r => new ConstraintInfo
            {
                Library = r.GetString(0),
                File = r.GetString(1),
                Name = r.GetString(2),
                SystemName = Texto(r, 3),
                Kind = (ConstraintKind)r.GetInt32(4),
                Columns = Texto(r, 5),
                ReferencedTable = Texto(r, 6),
                DeleteRule = Texto(r, 7),
                UpdateRule = Texto(r, 8),
                CheckClause = Texto(r, 9),
                Enabled = r.GetBoolean(10),
            },
            cancellationToken, snapshotId).ConfigureAwait(false);

    public Task SaveTriggersAsync(long snapshotId, IEnumerable<TriggerInfo> triggers, CancellationToken cancellationToken = default) =>
        GuardarAsync(
            """
            INSERT OR REPLACE INTO disparador
                (snap, biblioteca, archivo, nombre, momento, evento, granularidad, programa, habilitado, texto)
            VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7, @p8, @p9)
            """,
            triggers,
            d => [snapshotId, d.Library, d.File, d.Name, d.Timing, d.Event, d.Granularity, d.Program, d.Enabled, d.Text],
            cancellationToken);

    public async Task<IReadOnlyList<TriggerInfo>> GetTriggersAsync(long snapshotId, CancellationToken cancellationToken = default) =>
        await LeerAsync(
            """
            SELECT biblioteca, archivo, nombre, momento, evento, granularidad, programa, habilitado, texto
              FROM disparador WHERE snap = @p0 ORDER BY archivo, nombre
            """,
            r => new TriggerInfo
            {
                Library = r.GetString(0),
                File = r.GetString(1),
                Name = r.GetString(2),
                Timing = Texto(r, 3),
                Event = Texto(r, 4),
                Granularity = Texto(r, 5),
                Program = Texto(r, 6),
                Enabled = r.GetBoolean(7),
                Text = Texto(r, 8),
            },
            cancellationToken, snapshotId).ConfigureAwait(false);

    /// <summary>
    /// This is a plain INSERT, unlike the OR REPLACE saves, so each call adds rows. Saving the same
    /// list twice in a snapshot stores it twice, unless a table constraint rejects a row, which
    /// rolls back the whole list. The same holds for references, links and embedded SQL below.
    /// </summary>
    public Task SaveRelationsAsync(long snapshotId, IEnumerable<ObjectRelation> relations, CancellationToken cancellationToken = default) =>
        GuardarAsync(
            """
            INSERT INTO relacion (snap, desde_bib, desde_obj, hasta_bib, hasta_obj, clase, detalle, origen)
            VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7)
            """,
            relations,
            r => [snapshotId, r.FromLibrary, r.FromObject, r.ToLibrary, r.ToObject, r.Kind, r.Detail, r.Source],
            cancellationToken);

    public async Task<IReadOnlyList<ObjectRelation>> GetRelationsAsync(long snapshotId, CancellationToken cancellationToken = default) =>
        await LeerAsync(
            """
            SELECT desde_bib, desde_obj, hasta_bib, hasta_obj, clase, detalle, origen
              FROM relacion WHERE snap = @p0 ORDER BY desde_obj, hasta_obj, clase
            """,
            r => new ObjectRelation
            {
                FromLibrary = r.GetString(0),
                FromObject = r.GetString(1),
                ToLibrary = r.GetString(2),
                ToObject = r.GetString(3),
                Kind = (RelationKind)r.GetInt32(4),
                Detail = Texto(r, 5),
                Source = (FactSource)r.GetInt32(6),
            },
            cancellationToken, snapshotId).ConfigureAwait(false);

    // ================================================================ miembros

    /// <summary>Guarda los miembros; es fuente el que trae tipo de fuente (solo los de archivos fuente lo llevan).</summary>
    public Task SaveMembersAsync(long snapshotId, IEnumerable<SourceMemberInfo> members, CancellationToken cancellationToken = default) =>
        GuardarAsync(
            """
            INSERT OR REPLACE INTO miembro
                (snap, biblioteca, archivo, nombre, tipo, texto, registros, borrados, tamano, cambiado, es_fuente)
            VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7, @p8, @p9, @p10)
            """,
            members,
            m => [snapshotId, m.Library, m.File, m.Name, m.MemberType, m.Text, m.Records, m.DeletedRecords, m.Size,
                  m.ChangedAt, !string.IsNullOrWhiteSpace(m.MemberType)],
            cancellationToken);

    /// <summary>Los miembros de la instantánea; con <paramref name="sourceOnly"/>, solo los de fuente.</summary>
    public async Task<IReadOnlyList<SourceMemberInfo>> GetMembersAsync(
        long snapshotId, bool sourceOnly = false, CancellationToken cancellationToken = default) =>
        await LeerAsync(
            """
            SELECT biblioteca, archivo, nombre, tipo, texto, registros, borrados, tamano, cambiado
              FROM miembro
             WHERE snap = @p0 AND (@p1 = 0 OR es_fuente = 1)
             ORDER BY archivo, nombre
            """,
            r => new SourceMemberInfo
            {
                Library = r.GetString(0),
                File = r.GetString(1),
                Name = r.GetString(2),
                MemberType = Texto(r, 3),
                Text = Texto(r, 4),
                Records = r.GetInt64(5),
                DeletedRecords = r.GetInt64(6),
                Size = r.GetInt64(7),
                ChangedAt = Fecha(r, 8),
            },
            cancellationToken, snapshotId, sourceOnly).ConfigureAwait(false);

    /// <summary>Enlaza un miembro de la instantánea con el contenido que se leyó de él.</summary>
    public Task SetMemberHashAsync(
        long snapshotId, string library, string file, string member, string hash,
        CancellationToken cancellationToken = default) =>
        EjecutarAsync(
            "UPDATE miembro SET hash = @p4 WHERE snap = @p0 AND biblioteca = @p1 AND archivo = @p2 AND nombre = @p3",
            cancellationToken, snapshotId, library, file, member, hash);

    /// <summary>
    /// Las huellas de los miembros leídos de una instantánea, por <c>ARCHIVO/MIEMBRO</c>: con ellas la
    /// siguiente recogida reaprovecha lo que no cambió.
    /// </summary>
    public async Task<IReadOnlyDictionary<string, MemberFingerprint>> GetMemberFingerprintsAsync(
        long snapshotId, CancellationToken cancellationToken = default)
    {
        // Only members with a hash, that is, members whose content was read, have a fingerprint.
        // Example key: file QRPGLESRC and member PGM01 give "QRPGLESRC/PGM01".
        List<(string Clave, MemberFingerprint Huella)> filas = await LeerAsync(
            "SELECT archivo, nombre, cambiado, hash FROM miembro WHERE snap = @p0 AND hash IS NOT NULL",
            r => (r.GetString(0) + "/" + r.GetString(1), new MemberFingerprint(Fecha(r, 2), r.GetString(3))),
            cancellationToken, snapshotId).ConfigureAwait(false);

        // Keys compare ignoring case. Library is not part of the key, so members with the same
        // file and member name in different libraries become one entry. The indexer keeps the last
        // row read, where Add would throw.
        Dictionary<string, MemberFingerprint> huellas = new(StringComparer.OrdinalIgnoreCase);
        foreach ((string clave, MemberFingerprint huella) in filas)
        {
            huellas[clave] = huella;
        }

        return huellas;
    }

    /// <summary>
    /// Los miembros leídos de la instantánea con el resultado de su análisis en la versión actual
    /// del analizador; el que aún no se analizó queda como no analizado.
    /// </summary>
    public async Task<IReadOnlyList<AnalysedMember>> GetAnalysedMembersAsync(
        long snapshotId, CancellationToken cancellationToken = default) =>
        await LeerAsync(
            """
            SELECT m.biblioteca, m.archivo, m.nombre, m.tipo, m.hash, a.lenguaje, a.estado, a.mensaje
              FROM miembro m
              LEFT JOIN analisis a ON a.hash = m.hash AND a.version_parser = @p1
             WHERE m.snap = @p0 AND m.hash IS NOT NULL
             ORDER BY m.archivo, m.nombre
            """,
            r => new AnalysedMember
            {
                Library = r.GetString(0),
                File = r.GetString(1),
                Name = r.GetString(2),
                MemberType = Texto(r, 3)?.ToUpperInvariant(),
                Hash = r.GetString(4),
                Language = Enum.TryParse(Texto(r, 5), out SourceLanguage lenguaje) ? lenguaje : SourceLanguage.Unknown,
                Status = r.IsDBNull(6) ? ParseStatus.NotParsed : (ParseStatus)r.GetInt32(6),
                Message = Texto(r, 7),
            },
            cancellationToken, snapshotId, AnalysisSchema.ParserVersion).ConfigureAwait(false);

    // ================================================================ programas

    public Task SaveModulesAsync(long snapshotId, IEnumerable<BoundModule> modules, CancellationToken cancellationToken = default) =>
        GuardarAsync(
            """
            INSERT OR REPLACE INTO modulo
                (snap, biblioteca, programa, modulo, atributo, fuente_bib, fuente_archivo, fuente_miembro,
                 fuente_cambiado, sentencias_sql)
            VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7, @p8, @p9)
            """,
            modules,
            m => [snapshotId, m.Library, m.Program, m.Module, m.Attribute, m.SourceLibrary, m.SourceFile,
                  m.SourceMember, m.SourceChangedAt, m.SqlStatements],
            cancellationToken);

    public async Task<IReadOnlyList<BoundModule>> GetModulesAsync(long snapshotId, CancellationToken cancellationToken = default) =>
        await LeerAsync(
            """
            SELECT biblioteca, programa, modulo, atributo, fuente_bib, fuente_archivo, fuente_miembro,
                   fuente_cambiado, sentencias_sql
              FROM modulo WHERE snap = @p0 ORDER BY programa, modulo
            """,
            r => new BoundModule
            {
                Library = r.GetString(0),
                Program = r.GetString(1),
                Module = r.GetString(2),
                Attribute = Texto(r, 3),
                SourceLibrary = Texto(r, 4),
                SourceFile = Texto(r, 5),
                SourceMember = Texto(r, 6),
                SourceChangedAt = Fecha(r, 7),
                SqlStatements = r.GetInt32(8),
            },
            cancellationToken, snapshotId).ConfigureAwait(false);

    public Task SaveReferencesAsync(long snapshotId, IEnumerable<ProgramObjectReference> references, CancellationToken cancellationToken = default) =>
        GuardarAsync(
            """
            INSERT INTO referencia
                (snap, biblioteca, programa, tipo_programa, atributo, objeto_bib, objeto_nombre, objeto_tipo, formato,
                 huella_compilada, uso, campos, origen)
            VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7, @p8, @p9, @p10, @p11, @p12)
            """,
            references,
            r => [snapshotId, r.Library, r.Program, r.ProgramType, r.Attribute, r.ObjectLibrary, r.ObjectName,
                  r.ObjectType, r.RecordFormat, r.CompiledLevelId, r.Usage, r.FieldCount, r.Source],
            cancellationToken);

    public async Task<IReadOnlyList<ProgramObjectReference>> GetReferencesAsync(long snapshotId, CancellationToken cancellationToken = default) =>
        await LeerAsync(
            """
            SELECT biblioteca, programa, tipo_programa, atributo, objeto_bib, objeto_nombre, objeto_tipo, formato,
                   huella_compilada, uso, campos, origen
              FROM referencia WHERE snap = @p0 ORDER BY programa, objeto_nombre
            """,
            r => new ProgramObjectReference
            {
                Library = r.GetString(0),
                Program = r.GetString(1),
                ProgramType = Texto(r, 2),
                Attribute = Texto(r, 3),
                ObjectLibrary = Texto(r, 4),
                ObjectName = r.GetString(5),
                ObjectType = Texto(r, 6),
                RecordFormat = Texto(r, 7),
                CompiledLevelId = Texto(r, 8),
                Usage = (ObjectUsage)r.GetInt32(9),
                FieldCount = r.GetInt32(10),
                Source = (FactSource)r.GetInt32(11),
            },
            cancellationToken, snapshotId).ConfigureAwait(false);

    public Task SaveLinksAsync(long snapshotId, IEnumerable<ProgramLink> links, CancellationToken cancellationToken = default) =>
        GuardarAsync(
            """
            INSERT INTO enlace (snap, biblioteca, programa, destino_bib, destino, clase, detalle, origen)
            VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7)
            """,
            links,
            e => [snapshotId, e.Library, e.Program, e.TargetLibrary, e.Target, e.Kind, e.Detail, e.Source],
            cancellationToken);

    public Task SaveEmbeddedSqlAsync(long snapshotId, IEnumerable<EmbeddedSqlStatement> statements, CancellationToken cancellationToken = default) =>
        GuardarAsync(
            """
            INSERT INTO sql_objeto (snap, biblioteca, programa, modulo, numero, verbo, texto)
            VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6)
            """,
            statements,
            s => [snapshotId, s.Library, s.Program, s.Module, s.Number, s.Verb, s.Text],
            cancellationToken);

    // ================================================================ contenido

    /// <summary>Si el contenido ya está guardado y si ya se analizó con la versión actual del analizador.</summary>
    public async Task<(bool Stored, bool Analysed)> GetContentStateAsync(string hash, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(hash);
        List<(bool, bool)> filas = await LeerAsync(
            """
            SELECT EXISTS (SELECT 1 FROM contenido WHERE hash = @p0),
                   EXISTS (SELECT 1 FROM analisis WHERE hash = @p0 AND version_parser = @p1)
            """,
            r => (r.GetBoolean(0), r.GetBoolean(1)),
            cancellationToken, hash, AnalysisSchema.ParserVersion).ConfigureAwait(false);
        // A SELECT without FROM always yields exactly one row, so the list is never empty here.
        return filas[0];
    }

    /// <summary>Guarda el texto; si ya estaba, no hace nada.</summary>
    public Task SaveContentAsync(SourceContent content, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(content);
        // With INSERT OR IGNORE, a row that conflicts on the table's keys is left untouched.
        // Saving the same hash again keeps the first stored text, line count and CCSID.
        return EjecutarAsync(
            "INSERT OR IGNORE INTO contenido (hash, lineas, ccsid, texto) VALUES (@p0, @p1, @p2, @p3)",
            cancellationToken, content.Hash, content.Lines, content.Ccsid, content.Text);
    }

    /// <summary>El texto guardado con ese hash, o null.</summary>
    public async Task<string?> GetContentAsync(string hash, CancellationToken cancellationToken = default)
    {
        List<string> filas = await LeerAsync(
            "SELECT texto FROM contenido WHERE hash = @p0", r => r.GetString(0), cancellationToken, hash)
            .ConfigureAwait(false);
        return filas.Count > 0 ? filas[0] : null;
    }

    /// <summary>
    /// Guarda el análisis de un contenido con la versión actual del analizador: sustituye al que
    /// hubiera de esa versión, con sus símbolos, usos, sentencias SQL y directivas COPY.
    /// </summary>
    public async Task SaveParseResultAsync(
        string hash, ParseResult result, DateTime analysedAt, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(hash);
        ArgumentNullException.ThrowIfNull(result);
        // Read once so that every row written below carries the same parser version.
        int version = AnalysisSchema.ParserVersion;

        await using SqliteConnection conexion = await AbrirAsync(cancellationToken).ConfigureAwait(false);
        // Deletes and inserts share one transaction, so readers never see a half-replaced
        // analysis. If any step throws, the transaction is disposed without a commit and rolls
        // back, leaving the previous analysis for this version as it was.
        await using var transaccion = (SqliteTransaction)await conexion.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);

        // Old results for this hash and parser version are removed first because uso,
        // sentencia_sql and copia are filled with plain INSERT. Without this, analysing the same
        // content again would add a second copy of every usage, statement and COPY row. Only the
        // current version is cleared, so results from other parser versions stay.
        foreach (string tabla in new[] { "simbolo", "uso", "sentencia_sql", "copia" })
        {
            // The DELETE has no per-row values, so a one-element list is the row source that runs
            // it exactly once. The lambda ignores the element and binds the hash as @p0 and the
            // version as @p1.
            await InsertarAsync(conexion, transaccion,
                $"DELETE FROM {tabla} WHERE hash = @p0 AND version_parser = @p1",
                [0], _ => [hash, version], cancellationToken).ConfigureAwait(false);
        }

        // Language is stored by enum name, not as an integer like the other enums passed through
        // Valor. Readers parse it back with Enum.TryParse and fall back to Unknown when the name
        // is missing or unrecognised.
        await InsertarAsync(conexion, transaccion,
            """
            INSERT OR REPLACE INTO analisis (hash, version_parser, lenguaje, estado, mensaje, analizado_en)
            VALUES (@p0, @p1, @p2, @p3, @p4, @p5)
            """,
            [result], r => [hash, version, r.Language.ToString(), r.Status, r.Message, analysedAt],
            cancellationToken).ConfigureAwait(false);

        // Aliases are joined with commas, and an empty list is stored as NULL. GetFileSymbolsAsync
        // splits on commas and turns NULL into an empty array. Example: aliases A and B are stored
        // as "A,B". An alias must not contain a comma if it is to come back as one alias.
        await InsertarAsync(conexion, transaccion,
            """
            INSERT OR REPLACE INTO simbolo
                (hash, version_parser, id, clase, nombre, nombre_norm, linea, tipo_declarado, prefijo, origen_externo,
                 cualificado, alias)
            VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7, @p8, @p9, @p10, @p11)
            """,
            result.Symbols,
            s => [hash, version, s.Id, s.Kind, s.Name, s.NormalizedName, s.Line, s.DeclaredType, s.Prefix,
                  s.ExternalSource, s.Qualified, s.Aliases.Count > 0 ? string.Join(',', s.Aliases) : null],
            cancellationToken).ConfigureAwait(false);

        await InsertarAsync(conexion, transaccion,
            """
            INSERT INTO uso
                (hash, version_parser, simbolo_id, nombre_norm, clase, linea, columna, texto_linea, clase_uso, via,
                 confianza)
            VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7, @p8, @p9, @p10)
            """,
            result.Usages,
            u => [hash, version, u.SymbolId, u.NormalizedName, u.Kind, u.Line, u.Column, u.LineText, u.Usage,
                  u.Origin, u.Confidence],
            cancellationToken).ConfigureAwait(false);

        await InsertarAsync(conexion, transaccion,
            """
            INSERT INTO sentencia_sql (hash, version_parser, linea_inicio, linea_fin, verbo, tablas, texto)
            VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6)
            """,
            result.Statements,
            s => [hash, version, s.StartLine, s.EndLine, s.Verb, s.Tables.Count > 0 ? string.Join(',', s.Tables) : null, s.Text],
            cancellationToken).ConfigureAwait(false);

        // An empty library or file is stored as NULL, and GetCopiesAsync turns NULL back into an
        // empty string.
        await InsertarAsync(conexion, transaccion,
            """
            INSERT INTO copia (hash, version_parser, linea, biblioteca, archivo, miembro)
            VALUES (@p0, @p1, @p2, @p3, @p4, @p5)
            """,
            result.Copies,
            c => [hash, version, c.Line, VacioEsNulo(c.Library), VacioEsNulo(c.File), c.Member],
            cancellationToken).ConfigureAwait(false);

        await transaccion.CommitAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Las directivas COPY/INCLUDE de un contenido, por línea.</summary>
    public async Task<IReadOnlyList<CopyDirective>> GetCopiesAsync(string hash, CancellationToken cancellationToken = default) =>
        await LeerAsync(
            """
            SELECT linea, biblioteca, archivo, miembro
              FROM copia WHERE hash = @p0 AND version_parser = @p1 ORDER BY linea
            """,
            r => new CopyDirective(r.GetInt32(0), Texto(r, 1) ?? string.Empty, Texto(r, 2) ?? string.Empty, r.GetString(3)),
            cancellationToken, hash, AnalysisSchema.ParserVersion).ConfigureAwait(false);

    /// <summary>Anota a qué contenido apunta la directiva COPY de una línea.</summary>
    public Task SetCopyResolutionAsync(string hash, int line, string resolvedHash, CancellationToken cancellationToken = default) =>
        EjecutarAsync(
            "UPDATE copia SET resuelto_hash = @p3 WHERE hash = @p0 AND version_parser = @p1 AND linea = @p2",
            cancellationToken, hash, AnalysisSchema.ParserVersion, line, resolvedHash);

    /// <summary>Los símbolos de cada contenido leído en la instantánea, por hash.</summary>
    public async Task<IReadOnlyDictionary<string, IReadOnlyList<SourceSymbol>>> GetFileSymbolsAsync(
        long snapshotId, CancellationToken cancellationToken = default)
    {
        // Content is shared between snapshots by hash. The snapshot only chooses which hashes
        // count, through its members, and only symbols from the current parser version are read.
        List<(string Hash, SourceSymbol Simbolo)> filas = await LeerAsync(
            """
            SELECT hash, id, clase, nombre, linea, tipo_declarado, prefijo, origen_externo, cualificado, alias
              FROM simbolo
             WHERE version_parser = @p1
               AND hash IN (SELECT hash FROM miembro WHERE snap = @p0 AND hash IS NOT NULL)
             ORDER BY hash, id
            """,
            r => (r.GetString(0), new SourceSymbol
            {
                Id = r.GetInt32(1),
                Kind = (SymbolKind)r.GetInt32(2),
                Name = r.GetString(3),
                Line = r.GetInt32(4),
                DeclaredType = Texto(r, 5),
                Prefix = Texto(r, 6),
                ExternalSource = Texto(r, 7),
                Qualified = r.GetBoolean(8),
                Aliases = Texto(r, 9)?.Split(',') ?? [],
            }),
            cancellationToken, snapshotId, AnalysisSchema.ParserVersion).ConfigureAwait(false);

        // Grouping ordinally over rows already sorted by hash and id keeps each list in id order.
        // A hash with no symbols for the current parser version gets no entry at all.
        return filas
            .GroupBy(f => f.Hash, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => (IReadOnlyList<SourceSymbol>)[.. g.Select(f => f.Simbolo)], StringComparer.Ordinal);
    }

    /// <summary>
    /// Los usos de cualquiera de los nombres en todo el contenido analizado con la versión actual,
    /// con el hash del contenido en que aparecen. Quien pregunta filtra por instantánea.
    /// </summary>
    public async Task<IReadOnlyList<(string File, SourceUsage Usage)>> FindUsagesAsync(
        string[] names, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(names);
        // Names are trimmed, upper-cased and deduplicated so they match nombre_norm. Blank entries
        // are dropped; if nothing is left, no query runs and an empty list is returned.
        string[] nombres = [.. names.Where(n => !string.IsNullOrWhiteSpace(n))
            .Select(n => n.Trim().ToUpperInvariant()).Distinct(StringComparer.Ordinal)];

        // Results from all batches are appended in batch order. The ORDER BY holds within each
        // batch only, so the combined list is not sorted by hash, line and column overall.
        List<(string, SourceUsage)> usos = [];
        // SQLite limita los parámetros de una sentencia: los nombres van por tandas.
        foreach (string[] tanda in nombres.Chunk(500))
        {
            // Placeholders start at @p1 because @p0 holds the parser version. Example: a batch of
            // three names gives "@p1, @p2, @p3", so the statement binds four values; a full batch
            // binds 501.
            string marcas = string.Join(", ", tanda.Select((_, i) => "@p" + (i + 1)));
            usos.AddRange(await LeerAsync(
                $"""
                SELECT hash, simbolo_id, nombre_norm, clase, linea, columna, texto_linea, clase_uso, via, confianza
                  FROM uso
                 WHERE version_parser = @p0 AND nombre_norm IN ({marcas})
                 ORDER BY hash, linea, columna
                """,
                r => (r.GetString(0), new SourceUsage
                {
                    SymbolId = r.IsDBNull(1) ? null : r.GetInt32(1),
                    Name = r.GetString(2),
                    Kind = (SymbolKind)r.GetInt32(3),
                    Line = r.GetInt32(4),
                    Column = r.GetInt32(5),
                    LineText = Texto(r, 6) ?? string.Empty,
                    Usage = (UsageKind)r.GetInt32(7),
                    Origin = (UsageOrigin)r.GetInt32(8),
                    Confidence = (UsageConfidence)r.GetInt32(9),
                }),
                cancellationToken, [AnalysisSchema.ParserVersion, .. tanda]).ConfigureAwait(false));
        }

        return usos;
    }

    // ================================================================ acceso

    /// <summary>Abre una conexión; la primera vez crea o migra el esquema.</summary>
    private async Task<SqliteConnection> AbrirAsync(CancellationToken cancellationToken)
    {
        SqliteConnection conexion = new(_cadena);
        try
        {
            await conexion.OpenAsync(cancellationToken).ConfigureAwait(false);
            if (!_migrado)
            {
                await MigrarAsync(conexion, cancellationToken).ConfigureAwait(false);
            }

            return conexion;
        }
        catch
        {
            // The caller never receives the connection when opening or migrating fails, so it is
            // disposed here before the exception is rethrown.
            await conexion.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Lleva el archivo a <see cref="AnalysisSchema.Version"/> aplicando, en orden y cada una en su
    /// transacción, las migraciones posteriores a su <c>user_version</c>.
    /// </summary>
    private async Task MigrarAsync(SqliteConnection conexion, CancellationToken cancellationToken)
    {
        // This is a double check on _migrado. The check in AbrirAsync skips the semaphore once
        // migration is done. The check here catches callers that were waiting while another caller
        // finished the migration.
        await _migracion.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (_migrado)
            {
                return;
            }

            long actual;
            await using (SqliteCommand version = Comando(conexion, "PRAGMA user_version"))
            {
                actual = Convert.ToInt64(await version.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false),
                    CultureInfo.InvariantCulture);
            }

            // A file written with a later schema is refused rather than opened. Since _migrado
            // stays false, every later open reads the version again and throws the same error.
            if (actual > AnalysisSchema.Version)
            {
                throw new InvalidOperationException(
                    $"El repositorio {_ruta} tiene la versión {actual} del esquema y esta versión del programa solo " +
                    $"conoce hasta la {AnalysisSchema.Version}.");
            }

            // Only migrations above the file's version run, in ascending order, and each is
            // committed on its own. Example: a file at version 2 with migrations 1 to 4 runs 3 and
            // then 4; if 4 fails, the file stays at version 3. A newly created file reports
            // version 0 and runs all of them.
            foreach ((int ver, string sql) in AnalysisSchema.Migraciones.Where(m => m.ver > actual).OrderBy(m => m.ver))
            {
                await using var transaccion = (SqliteTransaction)await conexion.BeginTransactionAsync(cancellationToken)
                    .ConfigureAwait(false);
                await using SqliteCommand paso = Comando(conexion,
                    sql + $"\nPRAGMA user_version = {ver.ToString(CultureInfo.InvariantCulture)};");
                // Microsoft.Data.Sqlite rejects a command on a connection with a pending
                // transaction unless the command is enrolled in that transaction.
                paso.Transaction = transaccion;
                await paso.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
                await transaccion.CommitAsync(cancellationToken).ConfigureAwait(false);
            }

            // This is set only after every step has committed. An exception leaves it false, so
            // the next open tries again.
            _migrado = true;
        }
        finally
        {
            _migracion.Release();
        }
    }

    /// <summary>
    /// A single statement with no explicit transaction is committed by SQLite on its own.
    /// </summary>
    private async Task EjecutarAsync(string sql, CancellationToken cancellationToken, params object?[] valores)
    {
        await using SqliteConnection conexion = await AbrirAsync(cancellationToken).ConfigureAwait(false);
        await using SqliteCommand comando = Comando(conexion, sql, valores);
        await comando.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Una sentencia repetida por cada elemento, todas en una transacción.</summary>
    private async Task GuardarAsync<T>(
        string sql, IEnumerable<T> filas, Func<T, object?[]> valores, CancellationToken cancellationToken)
    {
        // The null check comes before opening, so a null list opens no connection. An empty list
        // still opens one, runs any pending migration and commits an empty transaction.
        ArgumentNullException.ThrowIfNull(filas);
        await using SqliteConnection conexion = await AbrirAsync(cancellationToken).ConfigureAwait(false);
        await using var transaccion = (SqliteTransaction)await conexion.BeginTransactionAsync(cancellationToken)
            .ConfigureAwait(false);
        await InsertarAsync(conexion, transaccion, sql, filas, valores, cancellationToken).ConfigureAwait(false);
        await transaccion.CommitAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The caller owns the transaction and commits it. This method only runs the statement once per
    /// row, on a single reused command.
    /// </summary>
    private static async Task InsertarAsync<T>(
        SqliteConnection conexion, SqliteTransaction transaccion, string sql, IEnumerable<T> filas,
        Func<T, object?[]> valores, CancellationToken cancellationToken)
    {
        await using SqliteCommand comando = conexion.CreateCommand();
        comando.CommandText = sql;
        // The same rule applies here: the caller's transaction must be assigned, or execution
        // fails.
        comando.Transaction = transaccion;
        foreach (T fila in filas)
        {
            // Cancellation is checked between rows. An exception here escapes before the caller's
            // commit, so the transaction rolls back and nothing from the list is kept.
            cancellationToken.ThrowIfCancellationRequested();
            object?[] datos = valores(fila);
            for (int i = 0; i < datos.Length; i++)
            {
                // Parameters are created on the first row only, set to DBNull, and reused for
                // every later row, which just overwrites their values by position. Every call of
                // the value callback must return the same number of values, in the same order as
                // the placeholders @p0, @p1 and so on in the SQL.
                if (i == comando.Parameters.Count)
                {
                    // Names follow the value's index; for example, the third value binds to @p2.
                    comando.Parameters.Add(new SqliteParameter("@p" + i.ToString(CultureInfo.InvariantCulture), DBNull.Value));
                }

                // Valor turns null into DBNull, DateTime into fixed-format text regardless of its
                // Kind, enums into Int64 and bools into 1 or 0.
                comando.Parameters[i].Value = Valor(datos[i]);
            }

            await comando.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Rows are collected into a list because the connection, command and reader are all disposed
    /// when this method returns.
    /// </summary>
    private async Task<List<T>> LeerAsync<T>(
        string sql, Func<SqliteDataReader, T> fila, CancellationToken cancellationToken, params object?[] valores)
    {
        await using SqliteConnection conexion = await AbrirAsync(cancellationToken).ConfigureAwait(false);
        await using SqliteCommand comando = Comando(conexion, sql, valores);
        await using SqliteDataReader lector = await comando.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        List<T> filas = [];
        while (await lector.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            filas.Add(fila(lector));
        }

        return filas;
    }

    private static SqliteCommand Comando(SqliteConnection conexion, string sql, params object?[] valores)
    {
        SqliteCommand comando = conexion.CreateCommand();
        comando.CommandText = sql;
        for (int i = 0; i < valores.Length; i++)
        {
            comando.Parameters.AddWithValue("@p" + i.ToString(CultureInfo.InvariantCulture), Valor(valores[i]));
        }

        return comando;
    }

    /// <summary>El valor tal como se guarda: enumeraciones como entero, fechas como texto ordenable.</summary>
    private static object Valor(object? valor) => valor switch
    {
        null => DBNull.Value,
        DateTime fecha => fecha.ToString(FormatoFecha, CultureInfo.InvariantCulture),
        Enum clase => Convert.ToInt64(clase, CultureInfo.InvariantCulture),
        bool logico => logico ? 1 : 0,
        _ => valor,
    };

    private static string? Texto(SqliteDataReader r, int i) => r.IsDBNull(i) ? null : r.GetString(i);

    private static string? VacioEsNulo(string? texto) => string.IsNullOrEmpty(texto) ? null : texto;

    /// <summary>
    /// Dates are first read in the format Valor writes, which gives Kind Unspecified. Text in any
    /// other layout goes through the general parser, which throws FormatException if it cannot read
    /// it either.
    /// </summary>
    private static DateTime? Fecha(SqliteDataReader r, int i) =>
        r.IsDBNull(i)
            ? null
            : DateTime.TryParseExact(r.GetString(i), FormatoFecha, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime fecha)
                ? fecha
                : DateTime.Parse(r.GetString(i), CultureInfo.InvariantCulture);
}
