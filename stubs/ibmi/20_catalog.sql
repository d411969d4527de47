-- Stand-in for the SQL catalog of Db2 for i: the QSYS2 views SYSSCHEMAS, SYSTABLES,
-- SYSCOLUMNS, SYSINDEXES, SYSKEYS, SYSCST, SYSKEYCST, SYSREFCST, SYSCHKCST, SYSTRIGGERS,
-- SYSVIEWDEP, SYSVIEWS, SYSROUTINES, SYSPARMS, SYSSEQUENCES and SYSPARTITIONSTAT, computed
-- from PostgreSQL's own catalog, with Db2 names
-- and values; and what the commands (40_commands.sql) share with them: the database files
-- of a library, their members and their record formats.
--
-- How the system's notions stand here:
--   library          a schema (00_base.sql); QTEMP is the session's temporary schema.
--   physical file    a table: attribute PF, SQL type T; a source file when its columns are
--                    SRCSEQ, SRCDAT and SRCDTA.
--   logical file     a view (SQL type V) or an index that backs no constraint (SQL type I),
--                    attribute LF. An index shares the record format of its table.
--   alias            a view made by CREATE ALIAS (stubs/JtOpen rewrites it to
--                    qsys2.create_alias): attribute DDMF. It shows the file's rows and their
--                    row position, so that RRN() works through it.
--   member           a table has one member, named as the file. A multi-member file is a
--                    table partitioned BY LIST on one column (the member column, which the
--                    catalog and the record format leave out): each partition, FOR VALUES
--                    IN ('NAME'), is the member NAME. The stand-in gives each partition's
--                    member column the default 'NAME' and the file's the first member's, so
--                    rows added through an alias land in its member and rows added to the
--                    file in the first one; a query of the file itself reads every member
--                    (IBM i reads the first). Member text and source type (SRCTYPE), which
--                    PostgreSQL has no notion of, come from qsys2.member_attributes.
--   RRN              the row's physical position, computed from its ctid (block * 291 +
--                    line): 1, 2, 3... in the order rows are added; a deleted row leaves a
--                    gap until the space is reused, as REUSEDLT(*YES). An UPDATE writes a new
--                    row version, so the changed row takes a new RRN (IBM i keeps it).
--   system names     a name of up to 10 characters is its own system name; a longer one
--                    gets the first 5 characters and a 5-digit number, in creation order.
--   CCSID            character data is stored in UTF-8: CCSID 1208; binary data 65535.
--   creation, change the times of each object come from qsys2.si_objects, which the event
--                    triggers below keep: created and altered by DDL, changed by any row
--                    added, changed or deleted.
-- Object text is the PostgreSQL comment (COMMENT ON ... IS).

CREATE EXTENSION IF NOT EXISTS pgstattuple SCHEMA qsys2;

-- Names ---------------------------------------------------------------------------------

-- A PostgreSQL name as Db2 shows it: an ordinary name in upper case, a delimited one as is.
CREATE FUNCTION qsys2.db2_name(name text) RETURNS varchar
LANGUAGE sql IMMUTABLE AS $$
    SELECT CASE WHEN name ~ '^[a-z_#@$][a-z0-9_#@$]*$' THEN upper(name) ELSE name END
$$;

-- A Db2 name as PostgreSQL holds it (the inverse of db2_name).
CREATE FUNCTION qsys2.pg_name(name text) RETURNS text
LANGUAGE sql IMMUTABLE AS $$
    SELECT CASE WHEN name ~ '^[A-Z_#@$][A-Z0-9_#@$]*$' THEN lower(name) ELSE name END
$$;

-- The system name of a name: itself when it is one, else 5 characters and a number.
CREATE FUNCTION qsys2.si_system_name(name text, number bigint) RETURNS varchar
LANGUAGE sql IMMUTABLE AS $$
    SELECT CASE WHEN name ~ '^[A-Z#@$][A-Z0-9_#@$]{0,9}$' THEN name
                ELSE rpad(left(regexp_replace(upper(name), '[^A-Z0-9_#@$]', '', 'g'), 5), 5, 'X')
                     || lpad(number::text, 5, '0') END
$$;

-- The relative record number of a row, from its position.
CREATE FUNCTION qsys2.rrn(row_position tid) RETURNS bigint
LANGUAGE sql IMMUTABLE STRICT AS $$
    SELECT (row_position::text::point)[0]::bigint * 291 + (row_position::text::point)[1]::bigint
$$;

-- Object times ---------------------------------------------------------------------------

CREATE TABLE qsys2.si_objects (
    classid oid       NOT NULL,
    objid   oid       NOT NULL,
    created timestamp NOT NULL DEFAULT localtimestamp,
    altered timestamp,
    changed timestamp,
    origin  varchar(10),
    PRIMARY KEY (classid, objid)
);

-- A row added, changed or deleted: the member's change time. 50_journal.sql adds the journal.
CREATE FUNCTION qsys2.si_row_changed() RETURNS trigger
LANGUAGE plpgsql SECURITY DEFINER SET search_path = pg_catalog, qsys2 AS $$
BEGIN
    UPDATE qsys2.si_objects SET changed = localtimestamp
     WHERE classid = 'pg_class'::regclass AND objid = TG_RELID
       AND changed IS DISTINCT FROM localtimestamp;
    RETURN NULL;
END
$$;

-- A new member (partition) of a multi-member file: its member column defaults to its name,
-- and the file's to its first member's, so that rows added to the file go to *FIRST.
CREATE FUNCTION qsys2.si_member_defaults(member_oid oid) RETURNS void
LANGUAGE plpgsql SECURITY DEFINER SET search_path = pg_catalog, qsys2 AS $$
DECLARE
    file oid := (SELECT h.inhparent FROM pg_inherits h WHERE h.inhrelid = member_oid);
    key name := (SELECT a.attname FROM pg_partitioned_table t JOIN pg_attribute a ON a.attrelid = t.partrelid
                  AND a.attnum = t.partattrs[0] WHERE t.partrelid = file);
    member text := substring(pg_get_expr((SELECT relpartbound FROM pg_class WHERE oid = member_oid), member_oid)
                             from $re$IN \('(.*)'\)$re$);
BEGIN
    IF key IS NULL OR member IS NULL THEN
        RETURN;
    END IF;
    EXECUTE format('ALTER TABLE %s ALTER COLUMN %I SET DEFAULT %L', member_oid::regclass, key, rtrim(member));
    IF NOT EXISTS (SELECT 1 FROM pg_attrdef d JOIN pg_attribute a ON a.attrelid = d.adrelid AND a.attnum = d.adnum
                    WHERE d.adrelid = file AND a.attname = key) THEN
        EXECUTE format('ALTER TABLE %s ALTER COLUMN %I SET DEFAULT %L', file::regclass, key, rtrim(member));
    END IF;
END
$$;

CREATE FUNCTION qsys2.si_ddl_end() RETURNS event_trigger
LANGUAGE plpgsql SECURITY DEFINER SET search_path = pg_catalog, qsys2 AS $$
DECLARE
    c record;
BEGIN
    FOR c IN SELECT d.classid, d.objid, d.command_tag, cl.relkind, cl.relispartition,
                    coalesce(cl.relnamespace, pr.pronamespace, d.objid) AS namespace
               FROM pg_event_trigger_ddl_commands() d
               LEFT JOIN pg_class cl ON d.classid = 'pg_class'::regclass AND cl.oid = d.objid
               LEFT JOIN pg_proc pr ON d.classid = 'pg_proc'::regclass AND pr.oid = d.objid
              WHERE d.classid IN ('pg_class'::regclass, 'pg_namespace'::regclass, 'pg_proc'::regclass)
                AND d.objsubid = 0
    LOOP
        -- Only the objects of libraries: not QTEMP's, nor the system's own.
        IF (SELECT n.nspname ~ '^pg_' OR n.nspname IN ('information_schema', 'public', 'qsys2', 'sysibm', 'systools')
              FROM pg_namespace n WHERE n.oid = c.namespace) THEN
            CONTINUE;
        END IF;
        IF c.command_tag LIKE 'CREATE%' THEN
            INSERT INTO qsys2.si_objects (classid, objid) VALUES (c.classid, c.objid)
            ON CONFLICT (classid, objid) DO UPDATE SET created = localtimestamp, altered = NULL, changed = NULL, origin = NULL;
            IF c.relkind IN ('r', 'p') AND NOT c.relispartition THEN
                EXECUTE format('CREATE TRIGGER si_row_changed AFTER INSERT OR UPDATE OR DELETE ON %s '
                               'FOR EACH ROW EXECUTE FUNCTION qsys2.si_row_changed()', c.objid::regclass);
            ELSIF c.relispartition THEN
                PERFORM qsys2.si_member_defaults(c.objid);
            END IF;
        ELSE
            UPDATE qsys2.si_objects SET altered = localtimestamp WHERE classid = c.classid AND objid = c.objid;
        END IF;
    END LOOP;
END
$$;

CREATE FUNCTION qsys2.si_ddl_drop() RETURNS event_trigger
LANGUAGE plpgsql SECURITY DEFINER SET search_path = pg_catalog, qsys2 AS $$
BEGIN
    DELETE FROM qsys2.si_objects o USING pg_event_trigger_dropped_objects() d
     WHERE o.classid = d.classid AND o.objid = d.objid AND d.objsubid = 0;
END
$$;

CREATE EVENT TRIGGER si_ddl_end ON ddl_command_end
    WHEN TAG IN ('CREATE TABLE', 'CREATE TABLE AS', 'CREATE VIEW', 'CREATE INDEX', 'CREATE SCHEMA',
                 'CREATE SEQUENCE', 'CREATE FUNCTION', 'CREATE PROCEDURE', 'ALTER TABLE', 'ALTER VIEW', 'ALTER INDEX',
                 'ALTER SEQUENCE', 'ALTER FUNCTION', 'ALTER PROCEDURE')
    EXECUTE FUNCTION qsys2.si_ddl_end();
CREATE EVENT TRIGGER si_ddl_drop ON sql_drop EXECUTE FUNCTION qsys2.si_ddl_drop();

-- Member attributes PostgreSQL has no notion of: a plain table, which a test or a try fills
-- (one row per member; library, file and member are system names in upper case).
CREATE TABLE qsys2.member_attributes (
    library          varchar(10) NOT NULL,
    file             varchar(10) NOT NULL,
    member           varchar(10) NOT NULL,
    source_type      varchar(10),
    text_description varchar(50),
    PRIMARY KEY (library, file, member)
);
GRANT SELECT, INSERT, UPDATE, DELETE ON qsys2.member_attributes TO PUBLIC;

-- Libraries and files --------------------------------------------------------------------

CREATE VIEW qsys2.si_libraries AS
SELECT n.oid AS schema_oid,
       qsys2.db2_name(n.nspname) AS library,
       qsys2.si_system_name(qsys2.db2_name(n.nspname), row_number() OVER (ORDER BY n.oid)) AS system_library,
       qsys2.db2_name(pg_get_userbyid(n.nspowner)) AS owner,
       obj_description(n.oid, 'pg_namespace') AS text,
       o.created, o.altered, o.origin
  FROM pg_namespace n
  LEFT JOIN qsys2.si_objects o ON o.classid = 'pg_namespace'::regclass AND o.objid = n.oid
 WHERE n.nspname !~ '^pg_' AND n.nspname NOT IN ('information_schema', 'public', 'qsys2', 'sysibm', 'systools');

-- The database files (*FILE objects) of every library and of QTEMP.
--   kind: T table, V view, A alias, I index. format_oid: the relation whose columns make
--   the record format (an index: its table). member_attnum: the member column of a
--   multi-member file, left out of its format.
CREATE VIEW qsys2.si_files AS
WITH f AS (
    SELECT c.oid AS file_oid, c.relnamespace AS schema_oid,
           CASE WHEN c.relnamespace = pg_my_temp_schema() THEN 'QTEMP' ELSE l.system_library END AS library,
           CASE WHEN c.relnamespace = pg_my_temp_schema() THEN 'QTEMP' ELSE l.library END AS sql_library,
           qsys2.db2_name(c.relname) AS name,
           CASE WHEN c.relkind IN ('r', 'p') THEN 'T'
                WHEN c.relkind = 'v' AND obj_description(c.oid, 'pg_class') LIKE '*ALIAS %' THEN 'A'
                WHEN c.relkind = 'v' THEN 'V'
                ELSE 'I' END AS kind,
           CASE WHEN c.relkind = 'i' THEN i.indrelid ELSE c.oid END AS format_oid,
           pt.partattrs[0] AS member_attnum,
           c.relkind = 'p' AS multi_member,
           pg_get_userbyid(c.relowner) AS owner,
           CASE WHEN obj_description(c.oid, 'pg_class') LIKE '*ALIAS %' THEN NULL
                ELSE obj_description(c.oid, 'pg_class') END AS text
      FROM pg_class c
      LEFT JOIN qsys2.si_libraries l ON l.schema_oid = c.relnamespace
      LEFT JOIN pg_index i ON i.indexrelid = c.oid
      LEFT JOIN pg_partitioned_table pt ON pt.partrelid = c.oid
     WHERE (l.schema_oid IS NOT NULL OR c.relnamespace = pg_my_temp_schema())
       AND c.relkind IN ('r', 'p', 'v', 'i')
       AND NOT c.relispartition
       AND (c.relkind <> 'i' OR NOT EXISTS (SELECT 1 FROM pg_constraint k WHERE k.conindid = c.oid AND k.contype IN ('p', 'u', 'x')))
)
SELECT f.*,
       qsys2.si_system_name(f.name, CASE WHEN f.name ~ '^[A-Z#@$][A-Z0-9_#@$]{0,9}$' THEN 0
           ELSE row_number() OVER (PARTITION BY f.schema_oid, f.name ~ '^[A-Z#@$][A-Z0-9_#@$]{0,9}$',
                                   left(upper(f.name), 5) ORDER BY f.file_oid) END) AS system_name,
       CASE f.kind WHEN 'T' THEN 'PF' WHEN 'A' THEN 'DDMF' ELSE 'LF' END AS attribute,
       o.created, greatest(o.created, o.altered) AS altered,
       greatest(o.created, o.altered, o.changed) AS changed
  FROM f
  LEFT JOIN qsys2.si_objects o ON o.classid = 'pg_class'::regclass AND o.objid = f.file_oid;

-- The file (its relation) named LIBRARY/NAME, by system name or SQL name.
CREATE FUNCTION qsys2.si_file(library varchar, name varchar) RETURNS oid
LANGUAGE sql STABLE AS $$
    SELECT f.file_oid FROM qsys2.si_files f
     WHERE f.library = upper($1) AND (f.system_name = upper($2) OR f.name = $2)
     ORDER BY f.system_name = upper($2) DESC LIMIT 1
$$;

-- The members of the files: a partition of a multi-member file (which has none until one is
-- added), or the file itself.
CREATE VIEW qsys2.si_members AS
SELECT f.file_oid, f.library, f.system_name AS file, f.kind,
       coalesce(rtrim(substring(pg_get_expr(c.relpartbound, c.oid) from $re$IN \('(.*)'\)$re$)), f.system_name) AS member,
       coalesce(c.oid, f.file_oid) AS member_oid,
       coalesce(o.created, f.created) AS created,
       greatest(coalesce(o.created, f.created), f.altered, o.changed, CASE WHEN c.oid IS NULL THEN f.changed END) AS changed
  FROM qsys2.si_files f
  LEFT JOIN pg_inherits h ON f.multi_member AND h.inhparent = f.file_oid
  LEFT JOIN pg_class c ON c.oid = h.inhrelid
  LEFT JOIN qsys2.si_objects o ON o.classid = 'pg_class'::regclass AND o.objid = c.oid
 WHERE f.kind IN ('T', 'V', 'I') AND NOT (f.multi_member AND c.oid IS NULL);

-- Types ----------------------------------------------------------------------------------

-- A column type as Db2 names it (SYSCOLUMNS) and as DDS describes it (DSPFFD): data type,
-- length, scale, precision, CCSID, DDS type letter, bytes in the record, digits.
CREATE FUNCTION qsys2.si_type(type_oid oid, typmod int,
    OUT data_type varchar, OUT length int, OUT scale int, OUT prec int, OUT ccsid int,
    OUT dds char(1), OUT bytes int, OUT digits int, OUT varying boolean)
LANGUAGE sql IMMUTABLE AS $$
    SELECT t.* FROM (VALUES (type_oid)) x(o),
    LATERAL (SELECT
        CASE o WHEN 21 THEN 'SMALLINT' WHEN 23 THEN 'INTEGER' WHEN 20 THEN 'BIGINT'
               WHEN 1700 THEN CASE WHEN typmod < 0 THEN 'DECFLOAT' ELSE 'DECIMAL' END
               WHEN 700 THEN 'FLOAT' WHEN 701 THEN 'FLOAT' WHEN 16 THEN 'BOOLEAN'
               WHEN 1042 THEN 'CHAR' WHEN 1043 THEN 'VARCHAR' WHEN 25 THEN 'CLOB' WHEN 17 THEN 'BLOB'
               WHEN 1082 THEN 'DATE' WHEN 1083 THEN 'TIME' WHEN 1114 THEN 'TIMESTMP' WHEN 1184 THEN 'TIMESTMP'
               ELSE 'VARCHAR' END::varchar,
        CASE o WHEN 21 THEN 2 WHEN 23 THEN 4 WHEN 20 THEN 8
               WHEN 1700 THEN CASE WHEN typmod < 0 THEN 34 ELSE ((typmod - 4) >> 16) & 65535 END
               WHEN 700 THEN 4 WHEN 701 THEN 8 WHEN 16 THEN 1
               WHEN 1042 THEN greatest(typmod - 4, 1) WHEN 1043 THEN CASE WHEN typmod < 0 THEN 32739 ELSE typmod - 4 END
               WHEN 25 THEN 1048576 WHEN 17 THEN 1048576
               WHEN 1082 THEN 4 WHEN 1083 THEN 3 WHEN 1114 THEN 10 WHEN 1184 THEN 10 ELSE 128 END,
        CASE WHEN o = 1700 AND typmod >= 0 THEN (typmod - 4) & 65535
             WHEN o IN (21, 23, 20) THEN 0 WHEN o IN (1114, 1184) THEN 6 END,
        CASE o WHEN 21 THEN 5 WHEN 23 THEN 10 WHEN 20 THEN 19 WHEN 700 THEN 24 WHEN 701 THEN 53
               WHEN 1700 THEN CASE WHEN typmod < 0 THEN 34 ELSE ((typmod - 4) >> 16) & 65535 END END,
        CASE WHEN o IN (1042, 1043, 25) OR o NOT IN (21, 23, 20, 1700, 700, 701, 16, 17, 1082, 1083, 1114, 1184) THEN 1208
             WHEN o = 17 THEN 65535 END,
        (CASE o WHEN 21 THEN 'B' WHEN 23 THEN 'B' WHEN 20 THEN 'B' WHEN 1700 THEN 'P' WHEN 700 THEN 'F' WHEN 701 THEN 'F'
                WHEN 17 THEN '1' WHEN 25 THEN '2' WHEN 1082 THEN 'L' WHEN 1083 THEN 'T' WHEN 1114 THEN 'Z' WHEN 1184 THEN 'Z'
                ELSE 'A' END)::char(1),
        CASE o WHEN 21 THEN 2 WHEN 23 THEN 4 WHEN 20 THEN 8
               WHEN 1700 THEN CASE WHEN typmod < 0 THEN 16 ELSE (((typmod - 4) >> 16) & 65535) / 2 + 1 END
               WHEN 700 THEN 4 WHEN 701 THEN 8 WHEN 16 THEN 1
               WHEN 1042 THEN greatest(typmod - 4, 1) WHEN 1043 THEN CASE WHEN typmod < 0 THEN 32739 ELSE typmod - 4 END + 2
               WHEN 25 THEN 32 WHEN 17 THEN 32
               WHEN 1082 THEN 10 WHEN 1083 THEN 8 WHEN 1114 THEN 26 WHEN 1184 THEN 26 ELSE 130 END,
        CASE o WHEN 21 THEN 4 WHEN 23 THEN 9 WHEN 20 THEN 18 WHEN 700 THEN 9 WHEN 701 THEN 17
               WHEN 1700 THEN CASE WHEN typmod < 0 THEN 34 ELSE ((typmod - 4) >> 16) & 65535 END ELSE 0 END,
        o IN (1043, 25, 17) OR o NOT IN (21, 23, 20, 1700, 700, 701, 16, 1042, 1082, 1083, 1114, 1184)
    ) t(data_type, length, scale, prec, ccsid, dds, bytes, digits, varying)
$$;

-- The fields of a relation's record format, in order, with their place in the record
-- (1-based input buffer position) and their system names.
CREATE FUNCTION qsys2.si_fields(relid oid)
RETURNS TABLE (attnum int, ordinal int, name varchar, system_name varchar, type_oid oid, typmod int,
               data_type varchar, length int, scale int, prec int, ccsid int, dds char(1),
               bytes int, digits int, varying boolean, buffer_position int, nullable boolean,
               default_value text, text text, is_identity boolean, identity_generation varchar)
LANGUAGE sql STABLE AS $$
    WITH a AS (
        SELECT a.attnum::int, qsys2.db2_name(a.attname) AS name, a.atttypid, a.atttypmod, NOT a.attnotnull AS nullable,
               pg_get_expr(d.adbin, d.adrelid) AS default_value, col_description(a.attrelid, a.attnum) AS text,
               a.attidentity <> '' AS is_identity,
               CASE a.attidentity WHEN 'a' THEN 'ALWAYS' WHEN 'd' THEN 'BY DEFAULT' END AS identity_generation
          FROM pg_attribute a
          LEFT JOIN pg_attrdef d ON d.adrelid = a.attrelid AND d.adnum = a.attnum
          LEFT JOIN pg_partitioned_table pt ON pt.partrelid = a.attrelid
         WHERE a.attrelid = relid AND a.attnum > 0 AND NOT a.attisdropped AND a.atttypid <> 'tid'::regtype
           AND a.attnum IS DISTINCT FROM pt.partattrs[0]
    )
    SELECT a.attnum, (row_number() OVER w)::int, a.name,
           qsys2.si_system_name(a.name, CASE WHEN a.name ~ '^[A-Z#@$][A-Z0-9_#@$]{0,9}$' THEN 0
               ELSE row_number() OVER (PARTITION BY a.name ~ '^[A-Z#@$][A-Z0-9_#@$]{0,9}$', left(upper(a.name), 5) ORDER BY a.attnum) END),
           a.atttypid, a.atttypmod, t.data_type, t.length, t.scale, t.prec, t.ccsid, t.dds, t.bytes, t.digits, t.varying,
           (1 + coalesce(sum(t.bytes) OVER (w ROWS BETWEEN UNBOUNDED PRECEDING AND 1 PRECEDING), 0))::int,
           a.nullable, a.default_value, a.text, a.is_identity, a.identity_generation
      FROM a, LATERAL qsys2.si_type(a.atttypid, a.atttypmod) t
    WINDOW w AS (ORDER BY a.attnum)
     ORDER BY a.attnum
$$;

-- A record format: its name (the file's system name; an index takes its table's), its
-- level identifier (a digest of the name and the fields' names, types and lengths, so that
-- it changes when they do), its length and its number of fields.
CREATE FUNCTION qsys2.si_format(file_oid oid,
    OUT format_name varchar, OUT level_id varchar, OUT record_length int, OUT field_count int)
LANGUAGE sql STABLE AS $$
    WITH n AS (SELECT coalesce((SELECT f.system_name FROM qsys2.si_files f
                                 WHERE f.file_oid = (SELECT s.format_oid FROM qsys2.si_files s WHERE s.file_oid = si_format.file_oid)),
                               qsys2.db2_name(c.relname)) AS name
                 FROM pg_class c WHERE c.oid = si_format.file_oid),
         fl AS (SELECT * FROM qsys2.si_fields(coalesce((SELECT s.format_oid FROM qsys2.si_files s WHERE s.file_oid = si_format.file_oid),
                                                      si_format.file_oid)))
    SELECT n.name,
           upper(left(md5(n.name || ':' || coalesce((SELECT string_agg(concat_ws(',', fl.system_name, fl.dds, fl.bytes, fl.digits,
                                                                               fl.scale, fl.nullable), ';' ORDER BY fl.ordinal)
                                                      FROM fl), '')), 13)),
           coalesce((SELECT sum(fl.bytes) FROM fl), 0)::int,
           (SELECT count(*) FROM fl)::int
      FROM n
$$;

-- Row counts of a member: live rows and deleted rows not yet reused. A member that another
-- job drops while the catalog is being read is no longer there: it has no count (NULL).
CREATE FUNCTION qsys2.si_row_count(member_oid oid) RETURNS bigint
LANGUAGE plpgsql STABLE AS $$
DECLARE
    n bigint;
BEGIN
    IF to_regclass(member_oid::regclass::text) IS NULL THEN
        RETURN NULL;
    END IF;
    EXECUTE format('SELECT count(*) FROM ONLY %s', member_oid::regclass) INTO n;
    RETURN n;
EXCEPTION WHEN undefined_table THEN
    RETURN NULL;
END
$$;

CREATE FUNCTION qsys2.si_deleted_rows(member_oid oid) RETURNS bigint
LANGUAGE sql STABLE SECURITY DEFINER SET search_path = pg_catalog, qsys2 AS $$
    SELECT dead_tuple_count FROM qsys2.pgstattuple(member_oid::regclass)
     WHERE to_regclass(member_oid::regclass::text) IS NOT NULL
$$;

-- A source physical file: its fields are SRCSEQ, SRCDAT and SRCDTA.
CREATE FUNCTION qsys2.si_is_source(file_oid oid) RETURNS boolean
LANGUAGE sql STABLE AS $$
    SELECT coalesce(array_agg(f.system_name ORDER BY f.ordinal) = ARRAY['SRCSEQ', 'SRCDAT', 'SRCDTA']::varchar[], false)
      FROM qsys2.si_fields(file_oid) f
$$;

-- The catalog views ----------------------------------------------------------------------

CREATE VIEW qsys2.sysschemas AS
SELECT l.library AS schema_name, l.owner AS schema_owner, l.owner AS schema_creator,
       l.system_library AS system_schema_name, l.text AS schema_text, l.created AS creation_timestamp,
       0::smallint AS iasp_number
  FROM qsys2.si_libraries l;

CREATE VIEW qsys2.systables AS
SELECT f.name AS table_name, qsys2.db2_name(f.owner) AS table_owner,
       (CASE f.kind WHEN 'T' THEN 'T' WHEN 'V' THEN 'V' ELSE 'A' END)::char(1) AS table_type,
       fm.field_count AS column_count, fm.record_length AS row_length,
       f.text AS table_text, f.text AS long_comment, f.sql_library AS table_schema,
       f.altered AS last_altered_timestamp, f.system_name AS system_table_name, f.library AS system_table_schema,
       (CASE WHEN f.kind = 'T' AND qsys2.si_is_source(f.file_oid) THEN 'S' ELSE 'D' END)::char(1) AS file_type,
       b.sql_library AS base_table_schema, b.name AS base_table_name,
       (CASE WHEN f.kind IN ('T', 'A') OR c.relkind = 'v' AND pg_relation_is_updatable(f.file_oid, false) & 8 = 8
             THEN 'YES' ELSE 'NO' END)::varchar(3) AS is_insertable_into,
       (CASE WHEN f.multi_member THEN 'Y' ELSE 'N' END)::char(1) AS partitioned_table,
       'N'::char(1) AS system_table
  FROM qsys2.si_files f
  JOIN pg_class c ON c.oid = f.file_oid
  LEFT JOIN LATERAL qsys2.si_format(f.file_oid) fm ON true
  LEFT JOIN qsys2.si_files b ON f.kind = 'A' AND b.file_oid = (SELECT d.refobjid FROM pg_depend d JOIN pg_rewrite r ON r.oid = d.objid
                                                                 WHERE r.ev_class = f.file_oid AND d.refobjid <> f.file_oid
                                                                   AND d.refclassid = 'pg_class'::regclass LIMIT 1)
 WHERE f.kind <> 'I' AND f.library <> 'QTEMP';

CREATE VIEW qsys2.syscolumns AS
SELECT c.name AS column_name, f.name AS table_name, qsys2.db2_name(f.owner) AS table_owner,
       c.ordinal AS ordinal_position, c.data_type, c.length, c.scale AS numeric_scale,
       (CASE WHEN c.nullable THEN 'Y' ELSE 'N' END)::char(1) AS is_nullable,
       (CASE WHEN f.kind = 'T' OR pg_column_is_updatable(f.file_oid, c.attnum::int2, false) THEN 'Y' ELSE 'N' END)::char(1) AS is_updatable,
       c.text AS long_comment,
       (CASE WHEN c.is_identity THEN 'I' WHEN c.default_value IS NOT NULL OR c.nullable THEN 'Y' ELSE 'N' END)::char(1) AS has_default,
       NULL::varchar(60) AS column_heading, c.bytes AS storage, c.prec AS numeric_precision, c.ccsid,
       f.sql_library AS table_schema,
       CASE WHEN c.is_identity THEN NULL WHEN c.default_value IS NOT NULL THEN c.default_value
            WHEN c.nullable THEN 'NULL' END::varchar(2000) AS column_default,
       CASE WHEN c.ccsid IS NOT NULL THEN c.length END AS character_maximum_length,
       CASE WHEN c.ccsid IS NOT NULL THEN c.length END AS character_octet_length,
       CASE WHEN c.prec IS NOT NULL THEN 10 END AS numeric_precision_radix,
       CASE WHEN c.data_type IN ('DATE', 'TIME') THEN 0 WHEN c.data_type = 'TIMESTMP' THEN 6 END AS datetime_precision,
       c.text AS column_text, c.system_name AS system_column_name, f.system_name AS system_table_name,
       f.library AS system_table_schema,
       (CASE WHEN c.is_identity THEN 'YES' ELSE 'NO' END)::varchar(3) AS is_identity,
       c.identity_generation::varchar(10) AS identity_generation,
       'N'::char(1) AS hidden
  FROM qsys2.si_files f, LATERAL qsys2.si_fields(f.file_oid) c
 WHERE f.kind IN ('T', 'V') AND f.library <> 'QTEMP';

CREATE VIEW qsys2.sysindexes AS
SELECT f.name AS index_name, qsys2.db2_name(f.owner) AS index_owner, t.name AS table_name,
       qsys2.db2_name(t.owner) AS table_owner,
       (CASE WHEN NOT i.indisunique THEN 'D'
             WHEN i.indnullsnotdistinct OR NOT EXISTS (SELECT 1 FROM pg_attribute a
                                                        WHERE a.attrelid = i.indrelid AND a.attnum = ANY (i.indkey)
                                                          AND NOT a.attnotnull) THEN 'U'
             ELSE 'V' END)::char(1) AS is_unique,
       i.indnkeyatts::int AS column_count, f.sql_library AS index_schema, t.sql_library AS table_schema,
       f.system_name AS system_index_name, f.library AS system_index_schema,
       t.system_name AS system_table_name, t.library AS system_table_schema,
       f.text AS index_text, f.text AS long_comment, 'INDEX'::varchar(11) AS index_type,
       f.created AS creation_timestamp, f.altered AS last_altered_timestamp
  FROM qsys2.si_files f
  JOIN pg_index i ON i.indexrelid = f.file_oid
  JOIN qsys2.si_files t ON t.file_oid = i.indrelid
 WHERE f.kind = 'I' AND f.library <> 'QTEMP';

CREATE VIEW qsys2.syskeys AS
SELECT f.sql_library AS index_schema, f.name AS index_name, c.name AS column_name, c.ordinal AS column_position,
       k.n::int AS ordinal_position,
       (CASE WHEN i.indoption[k.n - 1] & 1 = 1 THEN 'D' ELSE 'A' END)::char(1) AS ordering,
       c.system_name AS system_column_name, f.library AS system_index_schema, f.system_name AS system_index_name
  FROM qsys2.si_files f
  JOIN pg_index i ON i.indexrelid = f.file_oid,
       LATERAL unnest(i.indkey[0:i.indnkeyatts - 1]) WITH ORDINALITY k(attnum, n)
  JOIN LATERAL qsys2.si_fields(i.indrelid) c ON c.attnum = k.attnum
 WHERE f.kind = 'I' AND f.library <> 'QTEMP';

-- Constraints of the tables of the libraries, with their columns.
CREATE VIEW qsys2.si_constraints AS
SELECT k.oid AS constraint_oid, k.contype, t.sql_library AS constraint_schema, qsys2.db2_name(k.conname) AS constraint_name,
       t.file_oid, t.name AS table_name, t.sql_library AS table_schema, t.system_name AS system_table_name,
       t.library AS system_table_schema, k.conkey, k.confrelid, k.confkey, k.conindid, k.confdeltype, k.confupdtype,
       k.convalidated, obj_description(k.oid, 'pg_constraint') AS text
  FROM pg_constraint k
  JOIN qsys2.si_files t ON t.file_oid = k.conrelid AND t.kind = 'T' AND t.library <> 'QTEMP'
 WHERE k.contype IN ('p', 'u', 'f', 'c');

CREATE VIEW qsys2.syscst AS
SELECT k.constraint_schema, k.constraint_name,
       (CASE k.contype WHEN 'p' THEN 'PRIMARY KEY' WHEN 'u' THEN 'UNIQUE' WHEN 'f' THEN 'FOREIGN KEY' ELSE 'CHECK' END)::varchar(11) AS constraint_type,
       k.table_schema, k.table_name, 'NO'::varchar(3) AS is_deferrable, 'NO'::varchar(3) AS initially_deferred,
       k.system_table_name, k.system_table_schema,
       CASE WHEN k.contype <> 'c' THEN cardinality(k.conkey)::smallint END AS constraint_keys,
       0::smallint AS iasp_number, 'ESTABLISHED'::varchar(11) AS constraint_state,
       CASE WHEN k.contype IN ('f', 'c') THEN 'YES' END::varchar(3) AS enabled,
       CASE WHEN k.contype IN ('f', 'c') THEN CASE WHEN k.convalidated THEN 'NO' ELSE 'YES' END END::varchar(3) AS check_pending,
       k.text AS constraint_text, k.text AS long_comment, k.system_table_schema AS system_constraint_schema
  FROM qsys2.si_constraints k;

CREATE VIEW qsys2.syskeycst AS
SELECT k.constraint_schema, k.constraint_name, k.table_schema, k.table_name, c.name AS column_name,
       c.ordinal AS column_position, n.n::int AS ordinal_position, c.system_column_name AS system_column_name,
       k.system_table_name, k.system_table_schema
  FROM qsys2.si_constraints k,
       LATERAL unnest(k.conkey) WITH ORDINALITY n(attnum, n)
  JOIN LATERAL (SELECT s.ordinal, s.name, s.system_name AS system_column_name FROM qsys2.si_fields(k.file_oid) s
                 WHERE s.attnum = n.attnum) c ON true
 WHERE k.contype IN ('p', 'u', 'f');

CREATE VIEW qsys2.sysrefcst AS
SELECT k.constraint_schema, k.constraint_name, u.constraint_schema AS unique_constraint_schema,
       u.constraint_name AS unique_constraint_name, 'NONE'::varchar(7) AS match_option,
       (CASE k.confupdtype WHEN 'a' THEN 'NO ACTION' WHEN 'r' THEN 'RESTRICT' WHEN 'c' THEN 'CASCADE'
                           WHEN 'n' THEN 'SET NULL' ELSE 'SET DEFAULT' END)::varchar(11) AS update_rule,
       (CASE k.confdeltype WHEN 'a' THEN 'NO ACTION' WHEN 'r' THEN 'RESTRICT' WHEN 'c' THEN 'CASCADE'
                           WHEN 'n' THEN 'SET NULL' ELSE 'SET DEFAULT' END)::varchar(11) AS delete_rule,
       k.system_table_schema AS system_constraint_schema
  FROM qsys2.si_constraints k
  LEFT JOIN qsys2.si_constraints u ON u.conindid = k.conindid AND u.contype IN ('p', 'u')
 WHERE k.contype = 'f';

CREATE VIEW qsys2.syschkcst AS
SELECT k.constraint_schema, k.constraint_name,
       regexp_replace(pg_get_constraintdef(k.constraint_oid), '^CHECK \((.*)\)$', '\1')::varchar(2000) AS check_clause,
       NULL::char(1) AS rounding_mode, k.system_table_schema AS system_constraint_schema
  FROM qsys2.si_constraints k
 WHERE k.contype = 'c';

-- Triggers: those the tables' owners made, not the stand-in's own (qsys2) or the
-- system's (foreign keys). A PostgreSQL trigger calls a function: its program.
CREATE VIEW qsys2.systriggers AS
SELECT f.sql_library AS trigger_schema, qsys2.db2_name(g.tgname) AS trigger_name,
       e.event::varchar(6) AS event_manipulation, f.sql_library AS event_object_schema, f.name AS event_object_table,
       (row_number() OVER (PARTITION BY g.tgrelid, e.event ORDER BY g.tgname))::int AS action_order,
       NULL::text AS action_condition, pg_get_triggerdef(g.oid) AS action_statement,
       (CASE WHEN g.tgtype & 1 = 1 THEN 'ROW' ELSE 'STATEMENT' END)::varchar(9) AS action_orientation,
       (CASE WHEN g.tgtype & 2 = 2 THEN 'BEFORE' WHEN g.tgtype & 64 = 64 THEN 'INSTEAD OF' ELSE 'AFTER' END)::varchar(10) AS action_timing,
       'DB2SQL'::varchar(6) AS trigger_mode,
       o.created AS created, qsys2.db2_name(p.proname) AS trigger_program_name,
       qsys2.db2_name(pn.nspname) AS trigger_program_library,
       'Y'::char(1) AS operative, (CASE WHEN g.tgenabled = 'D' THEN 'N' ELSE 'Y' END)::char(1) AS enabled,
       obj_description(g.oid, 'pg_trigger') AS trigger_text, o.created AS last_altered,
       f.system_name AS system_event_object_table, f.library AS system_event_object_schema
  FROM pg_trigger g
  JOIN qsys2.si_files f ON f.file_oid = g.tgrelid AND f.library <> 'QTEMP'
  JOIN pg_proc p ON p.oid = g.tgfoid
  JOIN pg_namespace pn ON pn.oid = p.pronamespace
  LEFT JOIN qsys2.si_objects o ON o.classid = 'pg_class'::regclass AND o.objid = f.file_oid
  CROSS JOIN LATERAL (SELECT 'INSERT' WHERE g.tgtype & 4 = 4 UNION ALL SELECT 'DELETE' WHERE g.tgtype & 8 = 8
                      UNION ALL SELECT 'UPDATE' WHERE g.tgtype & 16 = 16) e(event)
 WHERE NOT g.tgisinternal AND pn.nspname <> 'qsys2';

CREATE VIEW qsys2.sysviewdep AS
SELECT DISTINCT v.sql_library AS view_schema, v.name AS view_name, qsys2.db2_name(v.owner) AS view_owner,
       t.sql_library AS table_schema, t.name AS table_name, qsys2.db2_name(t.owner) AS table_owner,
       (CASE t.kind WHEN 'T' THEN 'T' WHEN 'V' THEN 'V' ELSE 'A' END)::char(1) AS table_type,
       v.system_name AS system_view_name, v.library AS system_view_schema,
       t.system_name AS system_table_name, t.library AS system_table_schema
  FROM qsys2.si_files v
  JOIN pg_rewrite r ON r.ev_class = v.file_oid
  JOIN pg_depend d ON d.classid = 'pg_rewrite'::regclass AND d.objid = r.oid AND d.refclassid = 'pg_class'::regclass
                  AND d.refobjid <> v.file_oid
  JOIN qsys2.si_files t ON t.file_oid = d.refobjid
 WHERE v.kind = 'V' AND v.library <> 'QTEMP';

CREATE VIEW qsys2.sysviews AS
SELECT v.name AS table_name, qsys2.db2_name(v.owner) AS view_owner, 1 AS seqno,
       (CASE WHEN 'check_option=local' = ANY (c.reloptions) THEN 'L'
             WHEN 'check_option=cascaded' = ANY (c.reloptions) THEN 'C' ELSE 'N' END)::char(1) AS check_option,
       pg_get_viewdef(v.file_oid) AS view_definition,
       (CASE WHEN pg_relation_is_updatable(v.file_oid, false) & 4 = 4 THEN 'YES' ELSE 'NO' END)::varchar(3) AS is_updatable,
       v.sql_library AS table_schema,
       (CASE WHEN pg_relation_is_updatable(v.file_oid, false) & 8 = 8 THEN 'YES' ELSE 'NO' END)::varchar(3) AS is_insertable_into,
       v.system_name AS system_view_name, v.library AS system_view_schema
  FROM qsys2.si_files v
  JOIN pg_class c ON c.oid = v.file_oid
 WHERE v.kind = 'V' AND v.library <> 'QTEMP';

-- Procedures and functions of the libraries (trigger functions are trigger programs, not
-- routines). A routine's specific name is its name, or its name and a number when several
-- routines share it.
CREATE VIEW qsys2.si_routines AS
SELECT p.oid AS routine_oid, l.library AS routine_schema, qsys2.db2_name(p.proname) AS routine_name, p.prokind,
       qsys2.db2_name(p.proname) || CASE WHEN count(*) OVER w > 1 THEN lpad((row_number() OVER (w ORDER BY p.oid))::text, 5, '0') ELSE '' END
           AS specific_name,
       g.lanname, qsys2.db2_name(pg_get_userbyid(p.proowner)) AS owner, obj_description(p.oid, 'pg_proc') AS text,
       o.created
  FROM pg_proc p
  JOIN qsys2.si_libraries l ON l.schema_oid = p.pronamespace
  JOIN pg_language g ON g.oid = p.prolang
  LEFT JOIN qsys2.si_objects o ON o.classid = 'pg_proc'::regclass AND o.objid = p.oid
 WHERE p.prokind IN ('f', 'p') AND p.prorettype <> 'trigger'::regtype
WINDOW w AS (PARTITION BY p.pronamespace, p.proname);

CREATE VIEW qsys2.sysroutines AS
SELECT r.routine_schema AS specific_schema, r.specific_name, r.routine_schema, r.routine_name,
       (CASE r.prokind WHEN 'p' THEN 'PROCEDURE' ELSE 'FUNCTION' END)::varchar(9) AS routine_type,
       r.created AS routine_created, r.owner AS routine_definer,
       (CASE WHEN r.lanname IN ('sql', 'plpgsql') THEN 'SQL' ELSE 'EXTERNAL' END)::varchar(8) AS routine_body,
       CASE WHEN r.lanname NOT IN ('sql', 'plpgsql') THEN p.prosrc END::varchar(279) AS external_name,
       CASE WHEN r.lanname NOT IN ('sql', 'plpgsql') THEN upper(r.lanname) END::varchar(8) AS external_language,
       (CASE WHEN p.provolatile = 'i' THEN 'YES' ELSE 'NO' END)::varchar(3) AS is_deterministic,
       CASE WHEN r.lanname IN ('sql', 'plpgsql') THEN p.prosrc END AS routine_definition,
       r.text AS routine_text, r.text AS long_comment,
       (CASE WHEN r.prokind = 'p' THEN NULL WHEN p.proretset THEN 'T' ELSE 'S' END)::char(1) AS function_type,
       p.pronargs::smallint AS in_parms
  FROM qsys2.si_routines r
  JOIN pg_proc p ON p.oid = r.routine_oid;

CREATE VIEW qsys2.sysparms AS
SELECT r.routine_schema AS specific_schema, r.specific_name, a.n::int AS ordinal_position,
       (CASE coalesce(p.proargmodes[a.n], 'i') WHEN 'o' THEN 'OUT' WHEN 'b' THEN 'INOUT' ELSE 'IN' END)::varchar(5) AS parameter_mode,
       qsys2.db2_name(nullif(p.proargnames[a.n], '')) AS parameter_name, t.data_type, t.scale AS numeric_scale,
       t.prec AS numeric_precision, t.ccsid, CASE WHEN t.ccsid IS NOT NULL THEN t.length END AS character_maximum_length,
       'YES'::varchar(3) AS is_nullable, 'P'::char(1) AS row_type
  FROM qsys2.si_routines r
  JOIN pg_proc p ON p.oid = r.routine_oid
  CROSS JOIN LATERAL unnest(coalesce(p.proallargtypes, p.proargtypes::oid[])) WITH ORDINALITY a(type_oid, n)
  CROSS JOIN LATERAL qsys2.si_type(a.type_oid, -1) t
 WHERE coalesce(p.proargmodes[a.n], 'i') <> 't';

-- Sequences made with CREATE SEQUENCE (not those behind identity columns).
CREATE VIEW qsys2.syssequences AS
SELECT l.library AS sequence_schema, qsys2.db2_name(c.relname) AS sequence_name,
       qsys2.db2_name(pg_get_userbyid(c.relowner)) AS sequence_definer, o.created AS sequence_created,
       t.data_type, t.prec AS numeric_precision, s.seqstart AS start, s.seqincrement AS increment,
       s.seqmin AS minimum_value, s.seqmax AS maximum_value,
       (CASE WHEN s.seqcycle THEN 'YES' ELSE 'NO' END)::varchar(3) AS cycle_option,
       s.seqcache::int AS cache, 'NO'::varchar(3) AS "order", obj_description(c.oid, 'pg_class') AS sequence_text,
       obj_description(c.oid, 'pg_class') AS long_comment,
       qsys2.si_system_name(qsys2.db2_name(c.relname), row_number() OVER (PARTITION BY c.relnamespace ORDER BY c.oid)) AS system_seq_name,
       l.system_library AS system_seq_schema
  FROM pg_sequence s
  JOIN pg_class c ON c.oid = s.seqrelid
  JOIN qsys2.si_libraries l ON l.schema_oid = c.relnamespace
  CROSS JOIN LATERAL qsys2.si_type(s.seqtypid, -1) t
  LEFT JOIN qsys2.si_objects o ON o.classid = 'pg_class'::regclass AND o.objid = c.oid
 WHERE NOT EXISTS (SELECT 1 FROM pg_depend d WHERE d.classid = 'pg_class'::regclass AND d.objid = c.oid
                      AND d.deptype IN ('a', 'i'));

-- One row per member of each physical file.
CREATE VIEW qsys2.syspartitionstat AS
SELECT f.sql_library AS table_schema, f.name AS table_name, m.member AS table_partition,
       ' '::char(1) AS partition_type,
       (row_number() OVER (PARTITION BY f.file_oid ORDER BY m.created, m.member))::int AS partition_number,
       0::smallint AS number_distributed_partitions,
       qsys2.si_row_count(m.member_oid) AS number_rows,
       qsys2.si_deleted_rows(m.member_oid) AS number_deleted_rows,
       pg_relation_size(m.member_oid) AS data_size,
       m.created AS create_timestamp, m.changed AS last_change_timestamp,
       f.library AS system_table_schema, f.system_name AS system_table_name, m.member AS system_table_member,
       a.source_type::varchar(10) AS source_type, a.text_description::varchar(50) AS partition_text
  FROM qsys2.si_files f
  JOIN qsys2.si_members m ON m.file_oid = f.file_oid
  LEFT JOIN qsys2.member_attributes a ON a.library = f.library AND a.file = f.system_name AND a.member = m.member
 WHERE f.kind = 'T' AND f.library <> 'QTEMP';

GRANT SELECT ON ALL TABLES IN SCHEMA qsys2 TO PUBLIC;
