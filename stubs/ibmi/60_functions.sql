-- Stand-in for the Db2 for i built-in functions and statements that PostgreSQL spells
-- otherwise or lacks; the stub driver (stubs/JtOpen, Db2SqlRewriter) points the project's
-- SQL at them:
--   HEX(x)                    qsys2.hex(x): the stored bytes in hexadecimal (character data in
--                             the stand-in's CCSID, UTF-8; decimals packed; integers binary).
--   HEX(a.column)             qsys2.hex(a.column, a.*, a.ctid, 'column'): the field's bytes in
--                             the record: a decimal packed with the column's precision, or the
--                             bytes of qsys2.invalid_decimal_data (30_objects.sql) when the
--                             record's field holds some that do not form a number.
--   HASH_SHA256(x)            qsys2.hash_sha256(x): BINARY(32).
--   CHAR(x), CHAR(x, ISO)     qsys2.char(x [, 'ISO' | 'USA' | 'EUR' | 'JIS' | 'LOCAL']).
--   CAST(bytes AS CHAR(n))    the bytes read as text in the stand-in's CCSID (UTF-8), as Db2
--                             reads binary data cast to character; the driver drops a CCSID
--                             clause, since all character data here has that one CCSID.
--   INTERPRET(x AS SMALLINT)  qsys2.interpret_smallint(x): two bytes read as a binary integer.
--   CREATE ALIAS a FOR lib.file (member), DROP ALIAS a
--                             qsys2.create_alias / qsys2.drop_alias: an alias is a view of
--                             the file's member that also shows each row's position (ctid),
--                             so that RRN() works through it.

CREATE FUNCTION qsys2.hex(value bytea) RETURNS varchar
LANGUAGE sql IMMUTABLE STRICT AS $$ SELECT upper(encode(value, 'hex')) $$;
CREATE FUNCTION qsys2.hex(value text) RETURNS varchar
LANGUAGE sql IMMUTABLE STRICT AS $$ SELECT upper(encode(convert_to(value, 'UTF8'), 'hex')) $$;
CREATE FUNCTION qsys2.hex(value bpchar) RETURNS varchar
LANGUAGE sql IMMUTABLE STRICT AS $$ SELECT upper(encode(convert_to(value::text || repeat(' ', octet_length(value) - octet_length(value::text)), 'UTF8'), 'hex')) $$;
CREATE FUNCTION qsys2.hex(value numeric) RETURNS varchar
LANGUAGE sql IMMUTABLE STRICT AS $$
    SELECT upper(encode(qsys2.si_packed(value, greatest(length(trunc(abs(value) * 10::numeric ^ scale(value))::text), scale(value) + 1) | 1,
                                        scale(value)), 'hex'))
$$;
CREATE FUNCTION qsys2.hex(value smallint) RETURNS varchar
LANGUAGE sql IMMUTABLE STRICT AS $$ SELECT upper(encode(int2send(value), 'hex')) $$;
CREATE FUNCTION qsys2.hex(value integer) RETURNS varchar
LANGUAGE sql IMMUTABLE STRICT AS $$ SELECT upper(encode(int4send(value), 'hex')) $$;
CREATE FUNCTION qsys2.hex(value bigint) RETURNS varchar
LANGUAGE sql IMMUTABLE STRICT AS $$ SELECT upper(encode(int8send(value), 'hex')) $$;
CREATE FUNCTION qsys2.hex(value double precision) RETURNS varchar
LANGUAGE sql IMMUTABLE STRICT AS $$ SELECT upper(encode(float8send(value), 'hex')) $$;
CREATE FUNCTION qsys2.hex(value date) RETURNS varchar
LANGUAGE sql IMMUTABLE STRICT AS $$ SELECT qsys2.hex(to_char(value, 'YYYY-MM-DD')) $$;
CREATE FUNCTION qsys2.hex(value time) RETURNS varchar
LANGUAGE sql IMMUTABLE STRICT AS $$ SELECT qsys2.hex(to_char(value, 'HH24.MI.SS')) $$;
CREATE FUNCTION qsys2.hex(value timestamp) RETURNS varchar
LANGUAGE sql IMMUTABLE STRICT AS $$ SELECT qsys2.hex(to_char(value, 'YYYY-MM-DD-HH24.MI.SS.US')) $$;
CREATE FUNCTION qsys2.hex(value anyelement, row_value record, row_position tid, column_name text) RETURNS varchar
LANGUAGE plpgsql STABLE AS $$
DECLARE
    relation oid;
    typmod int;
    stored bytea;
BEGIN
    IF pg_typeof(value) <> 'numeric'::regtype THEN
        RETURN qsys2.hex(value);
    END IF;
    SELECT t.typrelid INTO relation FROM pg_type t WHERE t.oid = pg_typeof(row_value);
    IF EXISTS (SELECT 1 FROM qsys2.invalid_decimal_data d WHERE d.rrn = qsys2.rrn(row_position) AND d.field = qsys2.db2_name(column_name)) THEN
        SELECT d.bytes INTO stored
          FROM qsys2.invalid_decimal_data d
          JOIN qsys2.si_files f ON f.library = d.library AND f.system_name = d.file
         WHERE f.file_oid = relation AND d.rrn = qsys2.rrn(row_position) AND d.field = qsys2.db2_name(column_name);
        IF stored IS NOT NULL THEN
            RETURN upper(encode(stored, 'hex'));
        END IF;
    END IF;
    SELECT a.atttypmod INTO typmod FROM pg_attribute a WHERE a.attrelid = relation AND a.attname = column_name;
    IF value IS NULL OR coalesce(typmod, -1) < 4 THEN
        RETURN qsys2.hex(value);
    END IF;
    RETURN upper(encode(qsys2.si_packed(value::numeric, ((typmod - 4) >> 16) & 65535, (typmod - 4) & 65535), 'hex'));
END
$$;

CREATE FUNCTION qsys2.hash_sha256(value text) RETURNS bytea
LANGUAGE sql IMMUTABLE STRICT AS $$ SELECT sha256(convert_to(value, 'UTF8')) $$;
CREATE FUNCTION qsys2.hash_sha256(value bytea) RETURNS bytea
LANGUAGE sql IMMUTABLE STRICT AS $$ SELECT sha256(value) $$;

-- CHAR(x [, format]): a number as its digits; a date, time or timestamp in a Db2 format
-- (ISO when none is given, as for a JDBC connection).
CREATE FUNCTION qsys2.char(value text) RETURNS varchar
LANGUAGE sql IMMUTABLE STRICT AS $$ SELECT value $$;
CREATE FUNCTION qsys2.char(value numeric) RETURNS varchar
LANGUAGE sql IMMUTABLE STRICT AS $$ SELECT value::text $$;
CREATE FUNCTION qsys2.char(value smallint) RETURNS varchar
LANGUAGE sql IMMUTABLE STRICT AS $$ SELECT value::text $$;
CREATE FUNCTION qsys2.char(value integer) RETURNS varchar
LANGUAGE sql IMMUTABLE STRICT AS $$ SELECT value::text $$;
CREATE FUNCTION qsys2.char(value bigint) RETURNS varchar
LANGUAGE sql IMMUTABLE STRICT AS $$ SELECT value::text $$;
CREATE FUNCTION qsys2.char(value double precision) RETURNS varchar
LANGUAGE sql IMMUTABLE STRICT AS $$ SELECT upper(to_char(value, 'FM9.999999999999999EEEE')) $$;
CREATE FUNCTION qsys2.char(value date, format text DEFAULT 'ISO') RETURNS varchar
LANGUAGE sql IMMUTABLE STRICT AS $$
    SELECT to_char(value, CASE upper(format) WHEN 'USA' THEN 'MM/DD/YYYY' WHEN 'EUR' THEN 'DD.MM.YYYY' ELSE 'YYYY-MM-DD' END)
$$;
CREATE FUNCTION qsys2.char(value time, format text DEFAULT 'ISO') RETURNS varchar
LANGUAGE sql IMMUTABLE STRICT AS $$
    SELECT to_char(value, CASE upper(format) WHEN 'USA' THEN 'HH12:MI AM' WHEN 'JIS' THEN 'HH24:MI:SS' ELSE 'HH24.MI.SS' END)
$$;
CREATE FUNCTION qsys2.char(value timestamp, format text DEFAULT 'ISO') RETURNS varchar
LANGUAGE sql IMMUTABLE STRICT AS $$ SELECT to_char(value, 'YYYY-MM-DD-HH24.MI.SS.US') $$;

-- Binary data cast to character: its bytes as text (UTF-8), padded or cut to the length.
CREATE FUNCTION qsys2.si_bytes_to_char(value bytea, typmod int, explicit boolean) RETURNS bpchar
LANGUAGE sql IMMUTABLE STRICT AS $$
    SELECT CASE WHEN typmod > 4 THEN rpad(coalesce(qsys2.si_text(value), ''), typmod - 4) ELSE coalesce(qsys2.si_text(value), '') END
$$;
CREATE FUNCTION qsys2.si_bytes_to_varchar(value bytea, typmod int, explicit boolean) RETURNS varchar
LANGUAGE sql IMMUTABLE STRICT AS $$
    SELECT CASE WHEN typmod > 4 THEN left(coalesce(qsys2.si_text(value), ''), typmod - 4) ELSE coalesce(qsys2.si_text(value), '') END
$$;
CREATE CAST (bytea AS bpchar) WITH FUNCTION qsys2.si_bytes_to_char(bytea, int, boolean);
CREATE CAST (bytea AS varchar) WITH FUNCTION qsys2.si_bytes_to_varchar(bytea, int, boolean);

-- INTERPRET(bytes AS SMALLINT): a 2-byte binary integer, high byte first, signed.
CREATE FUNCTION qsys2.interpret_smallint(value bytea) RETURNS smallint
LANGUAGE sql IMMUTABLE STRICT AS $$
    SELECT (get_byte(value, 0) * 256 + get_byte(value, 1) - CASE WHEN get_byte(value, 0) > 127 THEN 65536 ELSE 0 END)::smallint
$$;

-- CREATE ALIAS library.alias FOR library.file (member): names as Db2 writes them.
CREATE PROCEDURE qsys2.create_alias(alias_library varchar, alias_name varchar, file_library varchar, file_name varchar,
                                    member varchar DEFAULT NULL)
LANGUAGE plpgsql AS $$
DECLARE
    f record;
    m record;
    columns text;
BEGIN
    SELECT * INTO f FROM qsys2.si_files s WHERE s.file_oid = qsys2.si_file(file_library, file_name) AND s.kind = 'T';
    IF f.file_oid IS NULL THEN
        RAISE EXCEPTION USING ERRCODE = '42704', MESSAGE = format('%s en %s de tipo *FILE no encontrado.', file_name, file_library);
    END IF;
    SELECT s.* INTO m FROM qsys2.si_members s
     WHERE s.file_oid = f.file_oid AND (create_alias.member IS NULL OR s.member = upper(create_alias.member))
     ORDER BY s.created, s.member LIMIT 1;
    IF m.member_oid IS NULL THEN
        RAISE EXCEPTION USING ERRCODE = '42704', MESSAGE = format('Miembro %s no encontrado en el archivo %s de %s.', create_alias.member, f.system_name, f.library);
    END IF;
    SELECT string_agg(format('t.%I', a.attname), ', ' ORDER BY a.attnum) INTO columns
      FROM pg_attribute a
     WHERE a.attrelid = f.file_oid AND a.attnum > 0 AND NOT a.attisdropped AND a.attnum IS DISTINCT FROM f.member_attnum;
    EXECUTE format('CREATE VIEW %I.%I AS SELECT t.ctid AS ctid, %s FROM ONLY %s t',
                   qsys2.cl_schema(alias_library), qsys2.pg_name(alias_name), columns, m.member_oid::regclass);
    EXECUTE format('COMMENT ON VIEW %I.%I IS %L', qsys2.cl_schema(alias_library), qsys2.pg_name(alias_name),
                   format('*ALIAS %s/%s(%s)', f.library, f.system_name, m.member));
END
$$;

-- DROP ALIAS library.alias
CREATE PROCEDURE qsys2.drop_alias(alias_library varchar, alias_name varchar)
LANGUAGE plpgsql AS $$
DECLARE
    alias oid := to_regclass(format('%I.%I', qsys2.cl_schema(alias_library), qsys2.pg_name(alias_name)));
BEGIN
    IF alias IS NULL OR coalesce(obj_description(alias, 'pg_class'), '') NOT LIKE '*ALIAS %' THEN
        RAISE EXCEPTION USING ERRCODE = '42704', MESSAGE = format('%s en %s de tipo *FILE no encontrado.', alias_name, alias_library);
    END IF;
    EXECUTE format('DROP VIEW %s', alias::regclass);
END
$$;
