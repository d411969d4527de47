/*
 * Holds the local SQLite schema as raw SQL text plus an ordered migration table. V1 builds every
 * table of the three layers, V2 adds an alias column to simbolo, and V3 adds the indice,
 * restriccion and disparador snapshot tables. Migraciones lists each step under the version it
 * reaches, in ascending order, and its last key equals Version, so a new step needs a constant, an
 * entry and a raised Version kept in step. Content rows are keyed by hash and version_parser, so
 * ParserVersion picks which analysis rows count as current; snapshot rows are keyed by snap.
 */
namespace MibeTo.AppAnalysis.Repository;

/// <summary>
/// Esquema del análisis local.
/// </summary>
/// <remarks>
/// <para>
/// SQL plano, versionado con <c>user_version</c> y migraciones por pasos:
/// el archivo SQLite se puede abrir con la herramienta que se quiera y la
/// migración se revisa con <c>git diff</c> sin traducirla del lenguaje de
/// un ORM.
/// </para>
/// <para>Tres capas:</para>
/// <list type="bullet">
///   <item><description>
///   <b>CONTENIDO</b>: cada código traído de IBM i, indexado por su
///   hash, con su texto, su análisis sintáctico y lo que se ha extraído de
///   él (símbolos, usos, sentencias SQL, COPY).
///   </description></item>
///   <item><description>
///   <b>INSTANTÁNEA</b>: qué había en la biblioteca en una fecha.
///   Referencia el contenido por hash, no copia el texto, así que dos
///   instantáneas en las que no ha cambiado nada apuntan a las mismas
///   filas.
///   </description></item>
///   <item><description>
///   <b>CONFIGURACIÓN</b>: áreas, criterios, excepciones y umbrales,
///   propios del análisis y no de IBM i.
///   </description></item>
/// </list>
/// </remarks>
internal static class AnalysisSchema
{
    /// <summary>Versión del esquema local que esta build espera encontrar.</summary>
    internal const int Version = 3;

    /// <summary>
    /// Versión de la gramática con la que se ha calculado el contenido.
    /// </summary>
    /// <remarks>
    /// Es independiente del esquema: cambiar la forma de las tablas y
    /// corregir la gramática son cambios distintos, y exigen reanalizar
    /// por motivos distintos. Se guarda con cada resultado, de modo que un
    /// cálculo de una versión anterior no se confunde con el actual y se
    /// detecta qué hay que recalcular.
    /// </remarks>
    internal static int ParserVersion => 2;

    /// <summary>
    /// Every statement here is a plain CREATE TABLE or CREATE INDEX without IF NOT EXISTS, so
    /// running it over an existing table fails. Content tables depend on contenido.hash and
    /// snapshot tables on instantanea.id through ON DELETE CASCADE, which SQLite applies only while
    /// foreign_keys is enabled on the connection. uso, sentencia_sql, copia, relacion, referencia,
    /// enlace, sql_objeto and problema have no primary key, so inserting the same row twice stores
    /// it twice. miembro.hash is indexed but is not a foreign key, so deleting a contenido row
    /// leaves miembro untouched. campo and clave default formato to an empty string, so a row
    /// inserted without a format still fills that NOT NULL key column.
    /// </summary>
    private const string V1 = """
        -- ================================================= capa de contenido
        -- Indexada por el hash del texto, compartida entre instantáneas.

        CREATE TABLE contenido (
            hash    TEXT    NOT NULL PRIMARY KEY,
            lineas  INTEGER NOT NULL,
            ccsid   INTEGER NULL,
            texto   TEXT    NOT NULL
        );

        -- Estado del análisis sintáctico de un contenido, por versión del
        -- analizador: así se puede reanalizar sin volver a bajar el texto.
        CREATE TABLE analisis (
            hash             TEXT    NOT NULL,
            version_parser   INTEGER NOT NULL,
            lenguaje         TEXT    NULL,
            estado           INTEGER NOT NULL,
            mensaje          TEXT    NULL,
            analizado_en     TEXT    NOT NULL,
            PRIMARY KEY (hash, version_parser),
            FOREIGN KEY (hash) REFERENCES contenido(hash) ON DELETE CASCADE
        );

        CREATE TABLE simbolo (
            hash             TEXT    NOT NULL,
            version_parser   INTEGER NOT NULL,
            id               INTEGER NOT NULL,
            clase            INTEGER NOT NULL,
            nombre           TEXT    NOT NULL,
            nombre_norm      TEXT    NOT NULL,
            linea            INTEGER NOT NULL,
            tipo_declarado   TEXT    NULL,
            prefijo          TEXT    NULL,
            origen_externo   TEXT    NULL,
            cualificado      INTEGER NOT NULL DEFAULT 0,
            PRIMARY KEY (hash, version_parser, id),
            FOREIGN KEY (hash) REFERENCES contenido(hash) ON DELETE CASCADE
        );

        CREATE INDEX ix_simbolo_nombre ON simbolo(nombre_norm);

        CREATE TABLE uso (
            hash             TEXT    NOT NULL,
            version_parser   INTEGER NOT NULL,
            simbolo_id       INTEGER NULL,
            nombre_norm      TEXT    NOT NULL,
            clase            INTEGER NOT NULL,
            linea            INTEGER NOT NULL,
            columna          INTEGER NOT NULL,
            texto_linea      TEXT    NULL,
            clase_uso        INTEGER NOT NULL,
            via              INTEGER NOT NULL,
            confianza        INTEGER NOT NULL,
            FOREIGN KEY (hash) REFERENCES contenido(hash) ON DELETE CASCADE
        );

        CREATE INDEX ix_uso_nombre ON uso(nombre_norm, version_parser);
        CREATE INDEX ix_uso_hash   ON uso(hash, version_parser);

        CREATE TABLE sentencia_sql (
            hash             TEXT    NOT NULL,
            version_parser   INTEGER NOT NULL,
            linea_inicio     INTEGER NOT NULL,
            linea_fin        INTEGER NOT NULL,
            verbo            TEXT    NULL,
            tablas           TEXT    NULL,
            texto            TEXT    NOT NULL,
            FOREIGN KEY (hash) REFERENCES contenido(hash) ON DELETE CASCADE
        );

        CREATE INDEX ix_sentencia_hash ON sentencia_sql(hash, version_parser);

        CREATE TABLE copia (
            hash             TEXT    NOT NULL,
            version_parser   INTEGER NOT NULL,
            linea            INTEGER NOT NULL,
            biblioteca       TEXT    NULL,
            archivo          TEXT    NULL,
            miembro          TEXT    NOT NULL,
            resuelto_hash    TEXT    NULL,
            FOREIGN KEY (hash) REFERENCES contenido(hash) ON DELETE CASCADE
        );

        CREATE INDEX ix_copia_hash ON copia(hash, version_parser);

        -- ================================================ capa de instantánea

        CREATE TABLE instantanea (
            id               INTEGER PRIMARY KEY AUTOINCREMENT,
            biblioteca       TEXT    NOT NULL,
            iniciada         TEXT    NOT NULL,
            terminada        TEXT    NULL,
            estado           INTEGER NOT NULL,
            alcance_pedido   INTEGER NOT NULL,
            alcance_logrado  INTEGER NOT NULL,
            version_ibmi     TEXT    NULL,
            usuario          TEXT    NULL,
            objetos          INTEGER NOT NULL DEFAULT 0,
            miembros         INTEGER NOT NULL DEFAULT 0,
            lineas           INTEGER NOT NULL DEFAULT 0,
            motivo           TEXT    NULL
        );

        CREATE INDEX ix_instantanea_lib ON instantanea(biblioteca, iniciada DESC);

        CREATE TABLE biblioteca (
            snap             INTEGER NOT NULL,
            nombre           TEXT    NOT NULL,
            texto            TEXT    NULL,
            objetos          INTEGER NOT NULL DEFAULT 0,
            tamano           INTEGER NOT NULL DEFAULT 0,
            tipo             TEXT    NULL,
            asp              TEXT    NULL,
            diario           INTEGER NOT NULL DEFAULT 0,
            diario_bib       TEXT    NULL,
            diario_nombre    TEXT    NULL,
            hereda_diario    INTEGER NOT NULL DEFAULT 0,
            PRIMARY KEY (snap, nombre),
            FOREIGN KEY (snap) REFERENCES instantanea(id) ON DELETE CASCADE
        );

        CREATE TABLE objeto (
            snap             INTEGER NOT NULL,
            biblioteca       TEXT    NOT NULL,
            nombre           TEXT    NOT NULL,
            tipo             TEXT    NOT NULL,
            atributo         TEXT    NULL,
            texto            TEXT    NULL,
            propietario      TEXT    NULL,
            tamano           INTEGER NOT NULL DEFAULT 0,
            creado           TEXT    NULL,
            cambiado         TEXT    NULL,
            ultimo_uso       TEXT    NULL,
            dias_uso         INTEGER NOT NULL DEFAULT 0,
            uso_reset        TEXT    NULL,
            fuente_bib       TEXT    NULL,
            fuente_archivo   TEXT    NULL,
            fuente_miembro   TEXT    NULL,
            fuente_cambiado  TEXT    NULL,
            diario           INTEGER NULL,
            diario_bib       TEXT    NULL,
            diario_nombre    TEXT    NULL,
            origen           INTEGER NOT NULL DEFAULT 0,
            PRIMARY KEY (snap, biblioteca, nombre, tipo),
            FOREIGN KEY (snap) REFERENCES instantanea(id) ON DELETE CASCADE
        );

        CREATE INDEX ix_objeto_tipo ON objeto(snap, tipo, atributo);
        CREATE INDEX ix_objeto_uso  ON objeto(snap, ultimo_uso);

        CREATE TABLE miembro (
            snap             INTEGER NOT NULL,
            biblioteca       TEXT    NOT NULL,
            archivo          TEXT    NOT NULL,
            nombre           TEXT    NOT NULL,
            tipo             TEXT    NULL,
            texto            TEXT    NULL,
            registros        INTEGER NOT NULL DEFAULT 0,
            borrados         INTEGER NOT NULL DEFAULT 0,
            tamano           INTEGER NOT NULL DEFAULT 0,
            cambiado         TEXT    NULL,
            es_fuente        INTEGER NOT NULL DEFAULT 0,
            hash             TEXT    NULL,
            PRIMARY KEY (snap, biblioteca, archivo, nombre),
            FOREIGN KEY (snap) REFERENCES instantanea(id) ON DELETE CASCADE
        );

        CREATE INDEX ix_miembro_hash   ON miembro(hash);
        CREATE INDEX ix_miembro_fuente ON miembro(snap, es_fuente, tipo);

        CREATE TABLE archivo (
            snap             INTEGER NOT NULL,
            biblioteca       TEXT    NOT NULL,
            nombre           TEXT    NOT NULL,
            atributo         TEXT    NULL,
            texto            TEXT    NULL,
            formatos         INTEGER NOT NULL DEFAULT 0,
            miembros         INTEGER NOT NULL DEFAULT 0,
            filas            INTEGER NOT NULL DEFAULT 0,
            filas_borradas   INTEGER NOT NULL DEFAULT 0,
            bytes_datos      INTEGER NOT NULL DEFAULT 0,
            diario           INTEGER NULL,
            origen           INTEGER NOT NULL DEFAULT 0,
            PRIMARY KEY (snap, biblioteca, nombre),
            FOREIGN KEY (snap) REFERENCES instantanea(id) ON DELETE CASCADE
        );

        CREATE TABLE formato (
            snap             INTEGER NOT NULL,
            biblioteca       TEXT    NOT NULL,
            archivo          TEXT    NOT NULL,
            nombre           TEXT    NOT NULL,
            huella           TEXT    NULL,
            campos           INTEGER NOT NULL DEFAULT 0,
            longitud         INTEGER NOT NULL DEFAULT 0,
            PRIMARY KEY (snap, biblioteca, archivo, nombre),
            FOREIGN KEY (snap) REFERENCES instantanea(id) ON DELETE CASCADE
        );

        CREATE TABLE campo (
            snap             INTEGER NOT NULL,
            biblioteca       TEXT    NOT NULL,
            archivo          TEXT    NOT NULL,
            formato          TEXT    NOT NULL DEFAULT '',
            nombre           TEXT    NOT NULL,
            nombre_sistema   TEXT    NULL,
            tipo             TEXT    NULL,
            longitud         INTEGER NOT NULL DEFAULT 0,
            decimales        INTEGER NULL,
            nulos            INTEGER NOT NULL DEFAULT 0,
            ccsid            INTEGER NULL,
            encabezado       TEXT    NULL,
            texto            TEXT    NULL,
            orden            INTEGER NOT NULL DEFAULT 0,
            PRIMARY KEY (snap, biblioteca, archivo, formato, nombre),
            FOREIGN KEY (snap) REFERENCES instantanea(id) ON DELETE CASCADE
        );

        CREATE INDEX ix_campo_nombre ON campo(snap, nombre_sistema);

        CREATE TABLE clave (
            snap             INTEGER NOT NULL,
            biblioteca       TEXT    NOT NULL,
            archivo          TEXT    NOT NULL,
            formato          TEXT    NOT NULL DEFAULT '',
            campo            TEXT    NOT NULL,
            posicion         INTEGER NOT NULL,
            descendente      INTEGER NOT NULL DEFAULT 0,
            PRIMARY KEY (snap, biblioteca, archivo, formato, campo),
            FOREIGN KEY (snap) REFERENCES instantanea(id) ON DELETE CASCADE
        );

        CREATE TABLE relacion (
            snap             INTEGER NOT NULL,
            desde_bib        TEXT    NOT NULL,
            desde_obj        TEXT    NOT NULL,
            hasta_bib        TEXT    NOT NULL,
            hasta_obj        TEXT    NOT NULL,
            clase            INTEGER NOT NULL,
            detalle          TEXT    NULL,
            origen           INTEGER NOT NULL,
            FOREIGN KEY (snap) REFERENCES instantanea(id) ON DELETE CASCADE
        );

        CREATE INDEX ix_relacion_desde ON relacion(snap, desde_bib, desde_obj);
        CREATE INDEX ix_relacion_hasta ON relacion(snap, hasta_bib, hasta_obj);

        CREATE TABLE referencia (
            snap             INTEGER NOT NULL,
            biblioteca       TEXT    NOT NULL,
            programa         TEXT    NOT NULL,
            tipo_programa    TEXT    NULL,
            atributo         TEXT    NULL,
            objeto_bib       TEXT    NULL,
            objeto_nombre    TEXT    NOT NULL,
            objeto_tipo      TEXT    NULL,
            formato          TEXT    NULL,
            huella_compilada TEXT    NULL,
            uso              INTEGER NOT NULL DEFAULT 0,
            campos           INTEGER NOT NULL DEFAULT 0,
            origen           INTEGER NOT NULL DEFAULT 0,
            FOREIGN KEY (snap) REFERENCES instantanea(id) ON DELETE CASCADE
        );

        CREATE INDEX ix_ref_programa ON referencia(snap, biblioteca, programa);
        CREATE INDEX ix_ref_objeto   ON referencia(snap, objeto_nombre, objeto_tipo);

        CREATE TABLE modulo (
            snap             INTEGER NOT NULL,
            biblioteca       TEXT    NOT NULL,
            programa         TEXT    NOT NULL,
            modulo           TEXT    NOT NULL,
            atributo         TEXT    NULL,
            fuente_bib       TEXT    NULL,
            fuente_archivo   TEXT    NULL,
            fuente_miembro   TEXT    NULL,
            fuente_cambiado  TEXT    NULL,
            sentencias_sql   INTEGER NOT NULL DEFAULT 0,
            PRIMARY KEY (snap, biblioteca, programa, modulo),
            FOREIGN KEY (snap) REFERENCES instantanea(id) ON DELETE CASCADE
        );

        CREATE TABLE enlace (
            snap             INTEGER NOT NULL,
            biblioteca       TEXT    NOT NULL,
            programa         TEXT    NOT NULL,
            destino_bib      TEXT    NULL,
            destino          TEXT    NOT NULL,
            clase            INTEGER NOT NULL,
            detalle          TEXT    NULL,
            origen           INTEGER NOT NULL DEFAULT 0,
            FOREIGN KEY (snap) REFERENCES instantanea(id) ON DELETE CASCADE
        );

        CREATE INDEX ix_enlace_programa ON enlace(snap, biblioteca, programa);
        CREATE INDEX ix_enlace_destino  ON enlace(snap, destino);

        CREATE TABLE sql_objeto (
            snap             INTEGER NOT NULL,
            biblioteca       TEXT    NOT NULL,
            programa         TEXT    NOT NULL,
            modulo           TEXT    NULL,
            numero           INTEGER NOT NULL,
            verbo            TEXT    NULL,
            texto            TEXT    NOT NULL,
            FOREIGN KEY (snap) REFERENCES instantanea(id) ON DELETE CASCADE
        );

        CREATE INDEX ix_sqlobj_programa ON sql_objeto(snap, biblioteca, programa);

        CREATE TABLE problema (
            snap             INTEGER NOT NULL,
            clase            INTEGER NOT NULL,
            biblioteca       TEXT    NULL,
            objeto           TEXT    NULL,
            detalle          TEXT    NOT NULL,
            FOREIGN KEY (snap) REFERENCES instantanea(id) ON DELETE CASCADE
        );

        CREATE INDEX ix_problema_clase ON problema(snap, clase);

        -- ============================================== capa de configuración

        CREATE TABLE area (
            nombre           TEXT    NOT NULL PRIMARY KEY,
            descripcion      TEXT    NULL,
            color            TEXT    NULL,
            orden            INTEGER NOT NULL DEFAULT 0
        );

        CREATE TABLE area_regla (
            area             TEXT    NOT NULL,
            clase            INTEGER NOT NULL,
            valor            TEXT    NOT NULL,
            PRIMARY KEY (area, clase, valor),
            FOREIGN KEY (area) REFERENCES area(nombre) ON DELETE CASCADE
        );

        CREATE TABLE umbral (
            nombre           TEXT    NOT NULL PRIMARY KEY,
            valor            REAL    NOT NULL
        );
        """;

    // ------------------------------------------------- 1 -> 2
    // Una columna, no una tabla: el alias enlazable se busca por sus
    // símbolos de la capa de contenido.
    private const string V2 = "ALTER TABLE simbolo ADD COLUMN alias TEXT NULL;";

    // ------------------------------------------------- 2 -> 3
    // Índices y restricciones como objetos propios.
    //
    // Hasta la versión 2 los índices se databan desde las
    // dependencias: un LF a partir de un P estaba en relación, pero
    // no había constancia de los campos ni de si era único. Un
    // índice con las claves del análisis de peligro por cambio de
    // campo, y una restricción referencial con los padres y los
    // hijos del análisis de impacto.
    private const string V3 = """
        CREATE TABLE indice (
            snap             INTEGER NOT NULL,
            biblioteca       TEXT    NOT NULL,
            nombre           TEXT    NOT NULL,
            nombre_sistema   TEXT    NULL,
            archivo          TEXT    NOT NULL,
            archivo_bib      TEXT    NULL,
            unicidad         TEXT    NULL,
            columnas         TEXT    NULL,
            texto            TEXT    NULL,
            PRIMARY KEY (snap, biblioteca, nombre),
            FOREIGN KEY (snap) REFERENCES instantanea(id) ON DELETE CASCADE
        );

        CREATE INDEX ix_indice_archivo ON indice(snap, archivo);

        CREATE TABLE restriccion (
            snap             INTEGER NOT NULL,
            biblioteca       TEXT    NOT NULL,
            archivo          TEXT    NOT NULL,
            nombre           TEXT    NOT NULL,
            nombre_sistema   TEXT    NULL,
            clase            INTEGER NOT NULL DEFAULT 0,
            columnas         TEXT    NULL,
            referencia       TEXT    NULL,
            regla_borrado    TEXT    NULL,
            regla_cambio     TEXT    NULL,
            condicion        TEXT    NULL,
            habilitada       INTEGER NOT NULL DEFAULT 1,
            PRIMARY KEY (snap, biblioteca, archivo, nombre),
            FOREIGN KEY (snap) REFERENCES instantanea(id) ON DELETE CASCADE
        );

        CREATE INDEX ix_restriccion_archivo ON restriccion(snap, archivo);

        CREATE TABLE disparador (
            snap             INTEGER NOT NULL,
            biblioteca       TEXT    NOT NULL,
            archivo          TEXT    NOT NULL,
            nombre           TEXT    NOT NULL,
            momento          TEXT    NULL,
            evento           TEXT    NULL,
            granularidad     TEXT    NULL,
            programa         TEXT    NULL,
            habilitado       INTEGER NOT NULL DEFAULT 1,
            texto            TEXT    NULL,
            PRIMARY KEY (snap, biblioteca, archivo, nombre),
            FOREIGN KEY (snap) REFERENCES instantanea(id) ON DELETE CASCADE
        );

        CREATE INDEX ix_disparador_archivo ON disparador(snap, archivo);
        """;

    // Una migración es una clave y el texto que produce el salto desde la
    // versión inmediatamente inferior.
    internal static readonly (int ver, string sql)[] Migraciones =
    {
        ( 1, V1 ),
        ( 2, V2 ),
        ( 3, V3 ),
    };
}
