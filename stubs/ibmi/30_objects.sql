-- Stand-in for the objects of an IBM i library that PostgreSQL has no notion of, and for the
-- QSYS2 services that list objects: OBJECT_STATISTICS, LIBRARY_INFO, USER_SPACE, and the
-- views PROGRAM_INFO, BOUND_MODULE_INFO, BOUND_SRVPGM_INFO, PROGRAM_EXPORT_IMPORT_INFO,
-- SYSPROGRAMSTMTSTAT and DATA_AREA_INFO.
--
-- The plain tables below hold those objects. A test or a try fills them with INSERT (names
-- are system names in upper case); the services and the commands (40_commands.sql) answer
-- from them, and from the catalog (20_catalog.sql) for libraries and files:
--   qsys2.program_info                one row per program (*PGM) or service program (*SRVPGM),
--                                     with IBM's PROGRAM_INFO columns; LAST_USED_TIMESTAMP,
--                                     DAYS_USED_COUNT and OBJECT_SIZE feed OBJECT_STATISTICS.
--   qsys2.bound_module_info           the modules bound into each ILE program.
--   qsys2.bound_srvpgm_info           the service programs each ILE program binds to.
--   qsys2.program_export_import_info  the procedures and data a program exports or imports.
--   qsys2.sysprogramstmtstat          the static SQL statements of each program.
--   qsys2.program_references          what each program uses, as DSPPGMREF shows it:
--                                     FILE_USAGE is IBM's bit set (1 input, 2 output,
--                                     4 update, 8 not specified); for a file, the record
--                                     format, its level identifier and its number of fields
--                                     are taken from the file as it is when the row is added
--                                     (when the program "was compiled"), unless given.
--   qsys2.data_area_info              one row per data area (*DTAARA), with IBM's
--                                     DATA_AREA_INFO columns; CHGDTAARA changes DATA_AREA_VALUE.
--   qsys2.user_spaces                 one row per user space (*USRSPC) with its bytes.
--   qsys2.journaled_objects           what is journaled (STRJRNPF, STRJRNLIB): a file
--                                     (OBJECT_TYPE *FILE) or a library (*LIB, in QSYS), with
--                                     its journal. Rows added to a journaled file are
--                                     journaled from then on (50_journal.sql).
--   qsys2.other_objects               any other object (*MODULE, *QRYDFN, *JRN, ...).
--   qsys2.invalid_decimal_data        bytes of a packed or zoned field that do not form a
--                                     number, which SQL cannot write but a program writing
--                                     the record image can (CPYF FMTOPT(*NOCHK), an RPG
--                                     output without checks): field FIELD of record RRN of
--                                     LIBRARY/FILE holds BYTES; HEX(a.FIELD) shows them
--                                     (60_functions.sql). An UPDATE of the row writes a new
--                                     record (a new RRN here), which holds the value written.
-- System values are rows of qsys2.system_value_info (00_base.sql).

CREATE TABLE qsys2.program_info (
    program_library              varchar(10) NOT NULL,
    program_name                 varchar(10) NOT NULL,
    object_type                  varchar(7)  NOT NULL DEFAULT '*PGM' CHECK (object_type IN ('*PGM', '*SRVPGM')),
    program_owner                varchar(10) NOT NULL DEFAULT upper(current_user),
    program_attribute            varchar(10),
    create_timestamp             timestamp   NOT NULL DEFAULT localtimestamp,
    text_description             varchar(50),
    program_type                 varchar(3)  NOT NULL DEFAULT 'ILE' CHECK (program_type IN ('ILE', 'OPM')),
    source_file_library          varchar(10),
    source_file                  varchar(10),
    source_file_member           varchar(10),
    source_file_change_timestamp timestamp,
    sql_statement_count          integer     NOT NULL DEFAULT 0,
    object_size                  bigint,
    last_used_timestamp          timestamp,
    days_used_count              integer     NOT NULL DEFAULT 0,
    PRIMARY KEY (program_library, program_name, object_type)
);

CREATE TABLE qsys2.bound_module_info (
    program_library         varchar(10) NOT NULL,
    program_name            varchar(10) NOT NULL,
    object_type             varchar(7)  NOT NULL DEFAULT '*PGM',
    bound_module_library    varchar(10),
    bound_module            varchar(10) NOT NULL,
    module_attribute        varchar(10),
    module_create_timestamp timestamp,
    source_file_library     varchar(10),
    source_file             varchar(10),
    source_file_member      varchar(10),
    source_change_timestamp timestamp,
    sql_statement_count     integer     NOT NULL DEFAULT 0,
    PRIMARY KEY (program_library, program_name, object_type, bound_module)
);

CREATE TABLE qsys2.bound_srvpgm_info (
    program_library                  varchar(10) NOT NULL,
    program_name                     varchar(10) NOT NULL,
    object_type                      varchar(7)  NOT NULL DEFAULT '*PGM',
    bound_service_program_library    varchar(10),
    bound_service_program            varchar(10) NOT NULL,
    bound_service_program_signature  varchar(32),
    bound_service_program_activation varchar(6)  NOT NULL DEFAULT '*IMMED'
        CHECK (bound_service_program_activation IN ('*IMMED', '*DEFER'))
);

CREATE TABLE qsys2.program_export_import_info (
    program_library varchar(10)  NOT NULL,
    program_name    varchar(10)  NOT NULL,
    object_type     varchar(7)   NOT NULL DEFAULT '*SRVPGM',
    symbol_name     varchar(256) NOT NULL,
    symbol_usage    varchar(8)   NOT NULL CHECK (symbol_usage IN ('*PROCEXP', '*DATAEXP', '*PROCIMP', '*DATAIMP'))
);

CREATE TABLE qsys2.sysprogramstmtstat (
    program_schema        varchar(10) NOT NULL,
    program_name          varchar(10) NOT NULL,
    program_type          varchar(7)  NOT NULL DEFAULT '*PGM',
    module_name           varchar(10),
    statement_number      integer     NOT NULL,
    number_times_executed bigint      NOT NULL DEFAULT 0,
    statement_text        text        NOT NULL
);

CREATE TABLE qsys2.program_references (
    program_library  varchar(10) NOT NULL,
    program_name     varchar(10) NOT NULL,
    program_type     varchar(7)  NOT NULL DEFAULT '*PGM',
    object_library   varchar(10) NOT NULL DEFAULT '*LIBL',
    object_name      varchar(10) NOT NULL,
    object_type      varchar(10) NOT NULL DEFAULT '*FILE',
    name_in_program  varchar(10),
    file_usage       smallint    NOT NULL DEFAULT 8 CHECK (file_usage BETWEEN 0 AND 8),
    record_format    varchar(10),
    level_id         varchar(13),
    field_count      integer
);

CREATE TABLE qsys2.data_area_info (
    data_area_library varchar(10)   NOT NULL,
    data_area_name    varchar(10)   NOT NULL,
    data_area_type    varchar(5)    NOT NULL DEFAULT '*CHAR' CHECK (data_area_type IN ('*CHAR', '*DEC', '*LGL')),
    length            integer       NOT NULL,
    decimal_positions integer,
    data_area_value   varchar(2000),
    text_description  varchar(50),
    PRIMARY KEY (data_area_library, data_area_name)
);

CREATE TABLE qsys2.user_spaces (
    user_space_library varchar(10) NOT NULL,
    user_space         varchar(10) NOT NULL,
    text_description   varchar(50),
    space_data         bytea       NOT NULL DEFAULT '\x'::bytea,
    PRIMARY KEY (user_space_library, user_space)
);

CREATE TABLE qsys2.journaled_objects (
    object_library     varchar(10) NOT NULL,
    object_name        varchar(10) NOT NULL,
    object_type        varchar(8)  NOT NULL DEFAULT '*FILE' CHECK (object_type IN ('*FILE', '*LIB', '*DTAARA')),
    journal_library    varchar(10) NOT NULL,
    journal_name       varchar(10) NOT NULL,
    journal_images     varchar(6)  NOT NULL DEFAULT '*AFTER' CHECK (journal_images IN ('*AFTER', '*BOTH')),
    inherit_journaling varchar(3)  NOT NULL DEFAULT 'NO',
    start_timestamp    timestamp   NOT NULL DEFAULT localtimestamp,
    PRIMARY KEY (object_library, object_name, object_type)
);

CREATE TABLE qsys2.other_objects (
    objlib               varchar(10) NOT NULL,
    objname              varchar(10) NOT NULL,
    objtype              varchar(8)  NOT NULL,
    objattribute         varchar(10),
    objtext              varchar(50),
    objowner             varchar(10) NOT NULL DEFAULT upper(current_user),
    objcreated           timestamp   NOT NULL DEFAULT localtimestamp,
    change_timestamp     timestamp,
    objsize              bigint,
    last_used_timestamp  timestamp,
    days_used_count      integer     NOT NULL DEFAULT 0,
    source_library       varchar(10),
    source_file          varchar(10),
    source_member        varchar(10),
    source_timestamp     timestamp,
    PRIMARY KEY (objlib, objname, objtype)
);

CREATE TABLE qsys2.invalid_decimal_data (
    library varchar(10) NOT NULL,
    file    varchar(10) NOT NULL,
    rrn     bigint      NOT NULL,
    field   varchar(10) NOT NULL,
    bytes   bytea       NOT NULL,
    PRIMARY KEY (library, file, rrn, field)
);

GRANT SELECT, INSERT, UPDATE, DELETE ON qsys2.program_info, qsys2.bound_module_info, qsys2.bound_srvpgm_info,
    qsys2.program_export_import_info, qsys2.sysprogramstmtstat, qsys2.program_references, qsys2.data_area_info,
    qsys2.user_spaces, qsys2.journaled_objects, qsys2.other_objects, qsys2.invalid_decimal_data TO PUBLIC;

-- A file as a program saw it when it was compiled: its current format, if not given.
CREATE FUNCTION qsys2.si_reference_compiled() RETURNS trigger
LANGUAGE plpgsql AS $$
DECLARE
    file oid;
    library varchar;
BEGIN
    IF NEW.object_type = '*FILE' THEN
        library := CASE WHEN NEW.object_library LIKE '*%' THEN NEW.program_library ELSE NEW.object_library END;
        file := qsys2.si_file(library, NEW.object_name);
        IF file IS NOT NULL THEN
            SELECT coalesce(NEW.record_format, f.format_name), coalesce(NEW.level_id, f.level_id),
                   coalesce(NEW.field_count, f.field_count)
              INTO NEW.record_format, NEW.level_id, NEW.field_count
              FROM qsys2.si_format(file) f;
        END IF;
    END IF;
    NEW.name_in_program := coalesce(NEW.name_in_program, NEW.object_name);
    RETURN NEW;
END
$$;

CREATE TRIGGER si_reference_compiled BEFORE INSERT ON qsys2.program_references
    FOR EACH ROW EXECUTE FUNCTION qsys2.si_reference_compiled();

-- The journal of an object, if it is journaled: the object's own, or (for a file in a
-- library journaled with INHERIT_JOURNALING) the library's.
CREATE FUNCTION qsys2.si_journal_of(library varchar, name varchar, type varchar,
    OUT journal_library varchar, OUT journal_name varchar, OUT journal_images varchar)
LANGUAGE sql STABLE AS $$
    SELECT j.journal_library, j.journal_name, j.journal_images
      FROM qsys2.journaled_objects j
     WHERE j.object_library = $1 AND j.object_name = $2 AND j.object_type = $3
$$;

-- Every object of the system, as OBJECT_STATISTICS and DSPOBJD show them.
CREATE VIEW qsys2.si_all_objects AS
SELECT 'QSYS'::varchar(10) AS objlib, l.system_library::varchar(10) AS objname, '*LIB'::varchar(8) AS objtype,
       'PROD'::varchar(10) AS objattribute, l.text::varchar(50) AS objtext, l.owner::varchar(10) AS objowner,
       l.created AS objcreated, greatest(l.created, l.altered) AS change_timestamp,
       (SELECT coalesce(sum(pg_total_relation_size(c.oid)), 0) FROM pg_class c WHERE c.relnamespace = l.schema_oid)::bigint AS objsize,
       NULL::timestamp AS last_used_timestamp, 0 AS days_used_count,
       NULL::varchar(10) AS source_library, NULL::varchar(10) AS source_file, NULL::varchar(10) AS source_member,
       NULL::timestamp AS source_timestamp, l.library::varchar(128) AS objlongname,
       NULL::varchar(9) AS sql_object_type
  FROM qsys2.si_libraries l
UNION ALL
SELECT f.library, f.system_name, '*FILE', f.attribute, f.text::varchar(50), qsys2.db2_name(f.owner),
       f.created, f.altered,
       CASE WHEN f.kind IN ('T', 'I') THEN pg_total_relation_size(f.file_oid) ELSE 0 END,
       NULL, 0, NULL, NULL, NULL, NULL, f.name,
       CASE f.kind WHEN 'T' THEN 'TABLE' WHEN 'V' THEN 'VIEW' WHEN 'I' THEN 'INDEX' ELSE 'ALIAS' END
  FROM qsys2.si_files f
UNION ALL
SELECT p.program_library, p.program_name, p.object_type, p.program_attribute, p.text_description, p.program_owner,
       p.create_timestamp, p.create_timestamp, p.object_size, p.last_used_timestamp, p.days_used_count,
       coalesce(p.source_file_library, m.source_file_library), coalesce(p.source_file, m.source_file),
       coalesce(p.source_file_member, m.source_file_member),
       coalesce(p.source_file_change_timestamp, m.source_change_timestamp), p.program_name, NULL
  FROM qsys2.program_info p
  LEFT JOIN LATERAL (SELECT * FROM qsys2.bound_module_info b
                      WHERE b.program_library = p.program_library AND b.program_name = p.program_name
                        AND b.object_type = p.object_type AND p.object_type = '*PGM'
                      ORDER BY b.bound_module LIMIT 1) m ON true
UNION ALL
SELECT d.data_area_library, d.data_area_name, '*DTAARA', NULL, d.text_description, NULL,
       NULL, NULL, 0, NULL, 0, NULL, NULL, NULL, NULL, d.data_area_name, NULL
  FROM qsys2.data_area_info d
UNION ALL
SELECT u.user_space_library, u.user_space, '*USRSPC', NULL, u.text_description, NULL,
       NULL, NULL, octet_length(u.space_data), NULL, 0, NULL, NULL, NULL, NULL, u.user_space, NULL
  FROM qsys2.user_spaces u
UNION ALL
SELECT o.objlib, o.objname, o.objtype, o.objattribute, o.objtext, o.objowner, o.objcreated,
       coalesce(o.change_timestamp, o.objcreated), o.objsize, o.last_used_timestamp, o.days_used_count,
       o.source_library, o.source_file, o.source_member, o.source_timestamp, o.objname, NULL
  FROM qsys2.other_objects o;

-- OBJECT_STATISTICS(library, types [, name]): library a name, QTEMP, *ALLUSR, *ALL or
-- *LIBL; types a list (*ALL, *FILE, *PGM *SRVPGM, ...); name a name, a generic name
-- (ABC*) or *ALL.
CREATE FUNCTION qsys2.object_statistics(object_schema varchar, objtypelist varchar, object_name varchar DEFAULT '*ALL')
RETURNS TABLE (objname varchar(10), objtype varchar(8), objowner varchar(10), objdefiner varchar(10),
               objcreated timestamp, objsize bigint, objtext varchar(50), objlongname varchar(128),
               last_used_timestamp timestamp, days_used_count integer, last_reset_timestamp timestamp,
               iasp_number smallint, objattribute varchar(10), objlongschema varchar(128), text varchar(50),
               sql_object_type varchar(9), objlib varchar(10), change_timestamp timestamp,
               source_file varchar(10), source_library varchar(10), source_member varchar(10),
               source_timestamp timestamp, created_system varchar(8), journaled varchar(3),
               journal_name varchar(10), journal_library varchar(10), journal_images varchar(6))
LANGUAGE sql STABLE AS $$
    WITH t AS (SELECT upper(x) AS type FROM regexp_split_to_table(btrim(objtypelist), '[\s,]+') x),
         s AS (SELECT upper(btrim(object_schema)) AS lib, upper(btrim(coalesce(object_name, '*ALL'))) AS name)
    SELECT o.objname, o.objtype, o.objowner, o.objowner, o.objcreated, o.objsize, o.objtext, o.objlongname,
           o.last_used_timestamp, o.days_used_count, NULL::timestamp, 1::smallint, o.objattribute,
           CASE WHEN o.objtype = '*LIB' THEN 'QSYS' ELSE o.objlib END, o.objtext, o.sql_object_type, o.objlib,
           o.change_timestamp, o.source_file, o.source_library, o.source_member, o.source_timestamp,
           current_setting('ibmi.system_name', true)::varchar(8),
           CASE WHEN o.objtype IN ('*LIB', '*DTAARA') OR o.objattribute = 'PF' THEN CASE WHEN j.journal_name IS NULL THEN 'NO' ELSE 'YES' END END,
           j.journal_name, j.journal_library, j.journal_images
      FROM qsys2.si_all_objects o
      CROSS JOIN s
      LEFT JOIN LATERAL qsys2.si_journal_of(o.objlib, o.objname, o.objtype) j ON true
     WHERE (s.lib IN ('*ALL', '*LIBL') AND o.objlib <> 'QTEMP'
            OR s.lib = '*ALLUSR' AND o.objlib <> 'QTEMP' AND (o.objtype = '*LIB' OR o.objlib !~ '^(Q|SYS)')
            OR o.objlib = s.lib)
       AND (s.lib <> '*ALLUSR' OR o.objtype <> '*LIB' OR o.objname !~ '^(Q|SYS)')
       AND (EXISTS (SELECT 1 FROM t WHERE t.type IN ('*ALL', o.objtype)))
       AND (s.name IN ('*ALL', '*ALLSIMPLE', '') OR o.objname = s.name
            OR s.name LIKE '%*' AND o.objname LIKE replace(rtrim(s.name, '*'), '_', '\_') || '%')
     ORDER BY o.objlib, o.objname, o.objtype
$$;

-- LIBRARY_INFO(library): the library's objects, size, text and journaling.
CREATE FUNCTION qsys2.library_info(library_name varchar, ignore_errors varchar DEFAULT 'NO', detailed_info varchar DEFAULT 'NONE')
RETURNS TABLE (object_count integer, library_size bigint, library_size_complete varchar(3), library_type varchar(7),
               text_description varchar(50), iasp_name varchar(10), iasp_number smallint, create_authority varchar(10),
               object_audit_create varchar(7), journaled varchar(3), journal_library varchar(10), journal_name varchar(10),
               inherit_journaling varchar(3), journal_images varchar(6), journal_start_timestamp timestamp)
LANGUAGE sql STABLE AS $$
    SELECT (SELECT count(*) FROM qsys2.si_all_objects o WHERE o.objlib = l.objname AND o.objtype <> '*LIB')::int,
           l.objsize + coalesce((SELECT sum(o.objsize) FROM qsys2.si_all_objects o
                                  WHERE o.objlib = l.objname AND o.objtype NOT IN ('*LIB', '*FILE')), 0),
           'YES', 'PROD', l.objtext, '*SYSBAS', 1::smallint, '*SYSVAL', '*SYSVAL',
           CASE WHEN j.object_name IS NULL THEN 'NO' ELSE 'YES' END, j.journal_library, j.journal_name,
           coalesce(j.inherit_journaling, 'NO'), j.journal_images, j.start_timestamp
      FROM qsys2.si_all_objects l
      LEFT JOIN qsys2.journaled_objects j ON j.object_library = 'QSYS' AND j.object_name = l.objname AND j.object_type = '*LIB'
     WHERE l.objtype = '*LIB' AND l.objname = upper(library_name)
$$;

-- USER_SPACE(USER_SPACE => name, USER_SPACE_LIBRARY => library): the space's bytes, raw
-- (DATA_BINARY) and as text (DATA, when they are text in the stand-in's CCSID, UTF-8).
CREATE TYPE qsys2.user_space_row AS (user_space_library varchar(10), user_space varchar(10), data text, data_binary bytea);

CREATE FUNCTION qsys2.si_text(data bytea) RETURNS text
LANGUAGE plpgsql IMMUTABLE AS $$
BEGIN
    RETURN convert_from(data, 'UTF8');
EXCEPTION WHEN character_not_in_repertoire OR untranslatable_character THEN
    RETURN NULL;
END
$$;

CREATE FUNCTION qsys2.user_space(user_space varchar, user_space_library varchar DEFAULT '*LIBL')
RETURNS SETOF qsys2.user_space_row
LANGUAGE sql STABLE AS $$
    SELECT u.user_space_library, u.user_space, qsys2.si_text(u.space_data), u.space_data
      FROM qsys2.user_spaces u
     WHERE u.user_space = upper($1)
       AND (upper($2) IN ('*LIBL', '*CURLIB') OR u.user_space_library = upper($2))
     ORDER BY u.user_space_library
     LIMIT 1
$$;

-- The user spaces, as IBM's USER_SPACE_INFO view.
CREATE VIEW qsys2.user_space_info AS
SELECT u.user_space_library, u.user_space, octet_length(u.space_data) AS size, 'NO'::varchar(3) AS extendable,
       '\x00'::bytea AS initial_value, '*USER'::varchar(7) AS object_domain, u.text_description
  FROM qsys2.user_spaces u;

GRANT SELECT ON ALL TABLES IN SCHEMA qsys2 TO PUBLIC;
