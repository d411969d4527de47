-- Stand-in for journaling: the journal entries of the files that are journaled, and the
-- command DSPJRN that writes them to an output file (OUTFILFMT(*TYPE5)).
--
--   qsys2.journal_entries  the entries, one row each. The stand-in adds them itself for every
--                          file in qsys2.journaled_objects (30_objects.sql): PT for a row
--                          added, UP for a row changed (and UB before it, with images
--                          *BOTH), DL for a row deleted, with the record image (ENTRY_DATA)
--                          laid out as DSPFFD describes the record (character data in UTF-8,
--                          decimals packed, integers binary, dates and times as ISO text).
--                          A test or a try may add entries of its own, such as DR.
-- Times are the system's local time. DSPJRN reads FROMTIME and TOTIME in the date format and
-- separators of the system values QDATFMT, QDATSEP and QTIMSEP.

CREATE SEQUENCE qsys2.si_journal_sequence;

CREATE TABLE qsys2.journal_entries (
    journal_library varchar(10) NOT NULL,
    journal_name    varchar(10) NOT NULL,
    sequence_number bigint      NOT NULL DEFAULT nextval('qsys2.si_journal_sequence'),
    journal_code    char(1)     NOT NULL DEFAULT 'R',
    entry_type      char(2)     NOT NULL,
    entry_timestamp timestamp   NOT NULL DEFAULT clock_timestamp()::timestamp,
    object_library  varchar(10) NOT NULL,
    object_name     varchar(10) NOT NULL,
    object_type     varchar(7)  NOT NULL DEFAULT '*QDDS',
    member          varchar(10),
    rrn             bigint,
    job_name        varchar(10) NOT NULL DEFAULT 'QZDASOINIT',
    job_user        varchar(10) NOT NULL DEFAULT upper(session_user),
    job_number      integer     NOT NULL DEFAULT pg_backend_pid() % 1000000,
    program_name    varchar(10) NOT NULL DEFAULT 'QZDASOINIT',
    program_library varchar(10) NOT NULL DEFAULT 'QSYS',
    user_profile    varchar(10) NOT NULL DEFAULT upper(current_user),
    commit_cycle    bigint      NOT NULL DEFAULT 0,
    entry_data      bytea
);
GRANT SELECT, INSERT, DELETE ON qsys2.journal_entries TO PUBLIC;
GRANT USAGE ON SEQUENCE qsys2.si_journal_sequence TO PUBLIC;

-- A packed decimal: the digits in nibbles, then the sign (F positive, D negative).
CREATE FUNCTION qsys2.si_packed(value numeric, digits int, decimals int) RETURNS bytea
LANGUAGE sql IMMUTABLE AS $$
    SELECT decode(lpad(trunc(abs(coalesce(value, 0)) * 10::numeric ^ decimals)::text, (digits / 2 + 1) * 2 - 1, '0')
                  || CASE WHEN value < 0 THEN 'D' ELSE 'F' END, 'hex')
$$;

-- A field's bytes in the record, from its value as JSON (to_jsonb of a row).
CREATE FUNCTION qsys2.si_field_bytes(value jsonb, type_oid oid, dds char, bytes int, digits int, decimals int, varying boolean)
RETURNS bytea
LANGUAGE plpgsql IMMUTABLE AS $$
DECLARE
    t text := CASE WHEN value IS NULL OR jsonb_typeof(value) = 'null' THEN NULL ELSE value #>> '{}' END;
    b bytea;
BEGIN
    IF dds = 'P' THEN
        RETURN qsys2.si_packed(t::numeric, digits, decimals);
    ELSIF dds = 'B' THEN
        RETURN CASE bytes WHEN 2 THEN int2send(coalesce(t, '0')::int2) WHEN 4 THEN int4send(coalesce(t, '0')::int4)
                          ELSE int8send(coalesce(t, '0')::int8) END;
    ELSIF dds = 'F' THEN
        RETURN CASE bytes WHEN 4 THEN float4send(coalesce(t, '0')::float4) ELSE float8send(coalesce(t, '0')::float8) END;
    ELSIF dds = 'L' THEN
        RETURN convert_to(coalesce(to_char(t::date, 'YYYY-MM-DD'), '0001-01-01'), 'UTF8');
    ELSIF dds = 'T' THEN
        RETURN convert_to(coalesce(to_char(t::time, 'HH24.MI.SS'), '00.00.00'), 'UTF8');
    ELSIF dds = 'Z' THEN
        RETURN convert_to(coalesce(to_char(t::timestamp, 'YYYY-MM-DD-HH24.MI.SS.US'), '0001-01-01-00.00.00.000000'), 'UTF8');
    ELSIF dds IN ('1', '2') THEN
        RETURN decode(repeat('00', bytes), 'hex');
    END IF;
    IF type_oid = 16 THEN
        t := CASE t WHEN 'true' THEN '1' WHEN 'false' THEN '0' END;
    END IF;
    b := convert_to(coalesce(t, ''), 'UTF8');
    IF varying THEN
        b := substr(b, 1, bytes - 2);
        RETURN int2send(octet_length(b)::int2) || b || convert_to(repeat(' ', bytes - 2 - octet_length(b)), 'UTF8');
    END IF;
    b := substr(b, 1, bytes);
    RETURN b || convert_to(repeat(' ', bytes - octet_length(b)), 'UTF8');
END
$$;

-- The record image of a row of a file, as DSPFFD lays the record out.
CREATE FUNCTION qsys2.si_record_image(file_oid oid, fields jsonb) RETURNS bytea
LANGUAGE sql STABLE AS $$
    SELECT coalesce(string_agg(qsys2.si_field_bytes(fields -> a.attname::text, f.type_oid, f.dds, f.bytes, f.digits,
                                                    coalesce(f.scale, 0), f.varying), ''::bytea ORDER BY f.ordinal), ''::bytea)
      FROM qsys2.si_fields(file_oid) f
      JOIN pg_attribute a ON a.attrelid = file_oid AND a.attnum = f.attnum
$$;

-- The row trigger of a journaled file: BEFORE UPDATE/DELETE (the row still at its place, for
-- its RRN) and AFTER INSERT/UPDATE (the new row at its place).
CREATE FUNCTION qsys2.si_journal_row() RETURNS trigger
LANGUAGE plpgsql SECURITY DEFINER SET search_path = pg_catalog, qsys2 AS $$
DECLARE
    m record;
    j record;
    image jsonb := to_jsonb(CASE WHEN TG_WHEN = 'BEFORE' THEN OLD ELSE NEW END);
    position tid;
BEGIN
    SELECT s.* INTO m FROM qsys2.si_members s WHERE s.member_oid = TG_RELID AND s.kind = 'T';
    SELECT * INTO j FROM qsys2.si_journal_of(m.library, m.file, '*FILE');
    IF j.journal_name IS NULL OR TG_WHEN = 'BEFORE' AND TG_OP = 'UPDATE' AND j.journal_images <> '*BOTH' THEN
        RETURN CASE WHEN TG_OP = 'DELETE' THEN OLD ELSE NEW END;
    END IF;
    EXECUTE format('SELECT t.ctid FROM ONLY %s t WHERE t IS NOT DISTINCT FROM $1 ORDER BY t.ctid DESC LIMIT 1', TG_RELID::regclass)
       INTO position USING CASE WHEN TG_WHEN = 'BEFORE' THEN OLD ELSE NEW END;
    INSERT INTO qsys2.journal_entries (journal_library, journal_name, entry_type, object_library, object_name,
                                       member, rrn, entry_data)
    VALUES (j.journal_library, j.journal_name,
            CASE WHEN TG_OP = 'INSERT' THEN 'PT' WHEN TG_OP = 'DELETE' THEN 'DL' WHEN TG_WHEN = 'BEFORE' THEN 'UB' ELSE 'UP' END,
            m.library, m.file, m.member, qsys2.rrn(position), qsys2.si_record_image(m.file_oid, image));
    RETURN CASE WHEN TG_OP = 'DELETE' THEN OLD ELSE NEW END;
END
$$;

-- Starting and ending the journaling of a file (a row of qsys2.journaled_objects added or
-- removed) adds or removes the journal triggers on its table.
CREATE FUNCTION qsys2.si_journaling_changed() RETURNS trigger
LANGUAGE plpgsql SECURITY DEFINER SET search_path = pg_catalog, qsys2 AS $$
DECLARE
    file oid;
BEGIN
    IF TG_OP IN ('DELETE', 'UPDATE') AND OLD.object_type = '*FILE' THEN
        file := qsys2.si_file(OLD.object_library, OLD.object_name);
        IF file IS NOT NULL THEN
            EXECUTE format('DROP TRIGGER IF EXISTS si_journal_before ON %s', file::regclass);
            EXECUTE format('DROP TRIGGER IF EXISTS si_journal_after ON %s', file::regclass);
        END IF;
    END IF;
    IF TG_OP IN ('INSERT', 'UPDATE') AND NEW.object_type = '*FILE' THEN
        file := qsys2.si_file(NEW.object_library, NEW.object_name);
        IF file IS NULL OR (SELECT f.kind FROM qsys2.si_files f WHERE f.file_oid = file) <> 'T' THEN
            RAISE EXCEPTION USING ERRCODE = '38501',
                MESSAGE = format('CPF7030: No se puede registrar por diario %s/%s: no es un archivo físico.',
                                 NEW.object_library, NEW.object_name);
        END IF;
        EXECUTE format('CREATE TRIGGER si_journal_before BEFORE UPDATE OR DELETE ON %s '
                       'FOR EACH ROW EXECUTE FUNCTION qsys2.si_journal_row()', file::regclass);
        EXECUTE format('CREATE TRIGGER si_journal_after AFTER INSERT OR UPDATE ON %s '
                       'FOR EACH ROW EXECUTE FUNCTION qsys2.si_journal_row()', file::regclass);
    END IF;
    RETURN NULL;
END
$$;

CREATE TRIGGER si_journaling_changed AFTER INSERT OR UPDATE OR DELETE ON qsys2.journaled_objects
    FOR EACH ROW EXECUTE FUNCTION qsys2.si_journaling_changed();

-- A date and time written in the system's date format and separators: 'date' 'time'.
CREATE FUNCTION qsys2.si_system_time(value varchar) RETURNS timestamp
LANGUAGE plpgsql STABLE AS $$
DECLARE
    format varchar := upper(ltrim(coalesce(systools.get_system_value('QDATFMT'), 'MDY'), '*'));
    parts text[] := regexp_match(btrim(value), '^''?([^'' ]+)''?\s*''?([^'' ]*)''?$');
    d text[];
    year int;
    result date;
BEGIN
    IF parts IS NULL THEN
        RAISE EXCEPTION USING ERRCODE = '38501', MESSAGE = format('CPD7062: La fecha y hora %s no son válidas.', value);
    END IF;
    d := regexp_split_to_array(parts[1], '[^0-9]');
    IF array_length(d, 1) = 1 THEN
        d := CASE WHEN format = 'JUL' THEN ARRAY[left(parts[1], 2), substr(parts[1], 3)]
                  ELSE ARRAY[left(parts[1], 2), substr(parts[1], 3, 2), substr(parts[1], 5)] END;
    END IF;
    IF format = 'JUL' THEN
        year := d[1]::int;
        year := CASE WHEN year < 40 THEN 2000 + year WHEN year < 100 THEN 1900 + year ELSE year END;
        result := make_date(year, 1, 1) + d[2]::int - 1;
    ELSE
        year := (CASE format WHEN 'YMD' THEN d[1] WHEN 'ISO' THEN d[1] ELSE d[3] END)::int;
        year := CASE WHEN year < 40 THEN 2000 + year WHEN year < 100 THEN 1900 + year ELSE year END;
        result := make_date(year, (CASE format WHEN 'DMY' THEN d[2] WHEN 'MDY' THEN d[1] ELSE d[2] END)::int,
                                  (CASE format WHEN 'DMY' THEN d[1] WHEN 'MDY' THEN d[2] ELSE d[3] END)::int);
    END IF;
    RETURN result + coalesce(nullif(regexp_replace(parts[2], '[^0-9]', ':', 'g'), ''), '00:00:00')::time;
END
$$;

-- DSPJRN JRN(lib/journal) FILE((lib/file member) ...) FROMTIME(...) TOTIME(...)
--        JRNCDE((code) ...) ENTTYP(types) OUTPUT(*OUTFILE) OUTFILFMT(*TYPE5) OUTFILE(lib/name)
CREATE PROCEDURE qsys2.cl_dspjrn(command varchar)
LANGUAGE plpgsql AS $$
DECLARE
    jrn record;
    files text := qsys2.cl_parm(command, 'FILE');
    codes text[];
    types text[];
    from_time timestamp := CASE WHEN qsys2.cl_parm(command, 'FROMTIME') IS NOT NULL
                                THEN qsys2.si_system_time(qsys2.cl_parm(command, 'FROMTIME')) END;
    to_time timestamp := CASE WHEN qsys2.cl_parm(command, 'TOTIME') IS NOT NULL
                              THEN qsys2.si_system_time(qsys2.cl_parm(command, 'TOTIME')) END;
    target text;
BEGIN
    SELECT * INTO jrn FROM qsys2.cl_qualified(coalesce(qsys2.cl_parm(command, 'JRN', 1), ''));
    IF NOT EXISTS (SELECT 1 FROM qsys2.journaled_objects j WHERE j.journal_name = jrn.name
                      AND (j.journal_library = jrn.library OR jrn.library IN ('*LIBL', '*CURLIB')))
       AND NOT EXISTS (SELECT 1 FROM qsys2.journal_entries e WHERE e.journal_name = jrn.name
                          AND (e.journal_library = jrn.library OR jrn.library IN ('*LIBL', '*CURLIB')))
       AND NOT EXISTS (SELECT 1 FROM qsys2.other_objects o WHERE o.objtype = '*JRN' AND o.objname = jrn.name
                          AND (o.objlib = jrn.library OR jrn.library IN ('*LIBL', '*CURLIB'))) THEN
        PERFORM qsys2.cl_fail(format('CPF9801: No se encuentra el objeto %s de la biblioteca %s de tipo *JRN.', jrn.name, jrn.library));
    END IF;
    IF upper(coalesce(qsys2.cl_parm(command, 'OUTFILFMT'), '*TYPE1')) <> '*TYPE5' THEN
        PERFORM qsys2.cl_fail('CPD0084: DSPJRN: el sustituto escribe el archivo de salida con OUTFILFMT(*TYPE5).');
    END IF;
    codes := ARRAY(SELECT upper(m[1]) FROM regexp_matches(coalesce(qsys2.cl_parm(command, 'JRNCDE'), '*ALL'), '\(?\s*(\*?[A-Za-z0-9]+)[^()]*\)?', 'g') m);
    types := regexp_split_to_array(upper(btrim(coalesce(qsys2.cl_parm(command, 'ENTTYP'), '*ALL'))), '\s+');
    target := qsys2.cl_outfile(command, 'JOENTL numeric(5), JOSEQN numeric(20), JOCODE char(1), JOENTT char(2), '
        'JOTSTP timestamp, JOJOB char(10), JOUSER char(10), JONBR numeric(6), JOPGM char(10), JOPGMLIB char(10), '
        'JOOBJ char(10), JOLIB char(10), JOMBR char(10), JOCTRR numeric(20), JOFLAG char(1), JOCCID numeric(20), '
        'JOUSPF char(10), JOSYNM char(8), JORCV char(10), JORCVLIB char(10), JOOBJTYP char(7), JOFILTYP char(1), '
        'JOESD bytea');
    IF target IS NULL THEN RETURN; END IF;
    EXECUTE format($q$
        WITH f AS (
            SELECT (qsys2.cl_qualified(m[1])).library AS library, (qsys2.cl_qualified(m[1])).name AS name,
                   upper(coalesce(nullif(m[2], ''), '*FIRST')) AS member
              FROM regexp_matches(coalesce($1, '*ALLFILE'), '\(?\s*([^\s()]+)\s*([^\s()]*)\s*\)?', 'g') m)
        INSERT INTO %s
        SELECT 125 + coalesce(octet_length(e.entry_data), 0), e.sequence_number, e.journal_code, e.entry_type, e.entry_timestamp,
               e.job_name, e.job_user, e.job_number, e.program_name, e.program_library, e.object_name, e.object_library,
               coalesce(e.member, ''), coalesce(e.rrn, 0), '0', e.commit_cycle, e.user_profile,
               current_setting('ibmi.system_name', true), e.journal_name || '0001', e.journal_library,
               e.object_type, ' ', e.entry_data
          FROM qsys2.journal_entries e
         WHERE e.journal_name = $2 AND (e.journal_library = $3 OR $3 IN ('*LIBL', '*CURLIB'))
           AND ($1 IS NULL OR upper($1) = '*ALLFILE' OR EXISTS (
                   SELECT 1 FROM f
                    WHERE f.name = e.object_name AND (f.library = e.object_library OR f.library IN ('*LIBL', '*CURLIB'))
                      AND (f.member = '*ALL' OR f.member = e.member
                           OR f.member = '*FIRST' AND e.member = (SELECT m.member FROM qsys2.si_members m
                                                                  WHERE m.library = e.object_library AND m.file = e.object_name
                                                                  ORDER BY m.created, m.member LIMIT 1))))
           AND ($4 IS NULL OR e.entry_timestamp >= $4) AND ($5 IS NULL OR e.entry_timestamp <= $5)
           AND ('*ALL' = ANY ($6) OR e.journal_code = ANY ($6))
           AND ('*ALL' = ANY ($7) OR e.entry_type = ANY ($7) OR '*RCD' = ANY ($7) AND e.journal_code = 'R')
         ORDER BY e.sequence_number$q$, target)
    USING files, jrn.name, jrn.library, from_time, to_time, codes, types;
END
$$;

INSERT INTO qsys2.cl_commands (command_name, handler) VALUES ('DSPJRN', 'qsys2.cl_dspjrn');
