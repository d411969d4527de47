-- Stand-in for the CL commands the project sends through QSYS2.QCMDEXC besides those of
-- 10_qcmdexc.sql: DSPFD (TYPE *RCDFMT, *ACCPTH, *ATR with FILEATR *PF or *LF, *MBRLIST),
-- DSPFFD, DSPDBR, DSPPGMREF and DSPOBJD, each into an output file (OUTPUT(*OUTFILE)
-- OUTFILE(lib/name) OUTMBR(*FIRST *REPLACE|*ADD)) with the fields of IBM's model output
-- file that the project reads; CRTDUPOBJ of a file with DATA(*NO), CLRLIB and CHGDTAARA.
-- Everything is computed from the catalog (20_catalog.sql) and the stand-in's objects
-- (30_objects.sql). A failing command raises SQLSTATE 38501 with the system's message id.

-- Dates as the outfiles write them: century digit (0 = 19xx, 1 = 20xx) and YYMMDD, HHMMSS.
CREATE FUNCTION qsys2.cl_century(t timestamp) RETURNS char(1)
LANGUAGE sql IMMUTABLE AS $$ SELECT CASE WHEN t IS NULL THEN ' ' WHEN extract(year FROM t) < 2000 THEN '0' ELSE '1' END $$;

CREATE FUNCTION qsys2.cl_date(t timestamp, pattern text DEFAULT 'YYMMDD') RETURNS varchar
LANGUAGE sql IMMUTABLE AS $$ SELECT coalesce(to_char(t, pattern), '') $$;

-- LIB/NAME as its two parts; no library is *LIBL.
CREATE FUNCTION qsys2.cl_qualified(value varchar, OUT library varchar, OUT name varchar)
LANGUAGE sql IMMUTABLE AS $$
    SELECT CASE WHEN position('/' in v) > 0 THEN split_part(v, '/', 1) ELSE '*LIBL' END,
           CASE WHEN position('/' in v) > 0 THEN split_part(v, '/', 2) ELSE v END
      FROM (SELECT upper(btrim(split_part(btrim(value), ' ', 1))) AS v) x
$$;

-- The database files a FILE (or OBJ) parameter names: LIB/NAME, LIB/*ALL or LIB/ABC*; the
-- library may be *LIBL, *CURLIB, *USRLIBL, *ALL or *ALLUSR. kinds: T, V, I, A.
CREATE FUNCTION qsys2.cl_files(parm varchar, kinds text DEFAULT 'TVI', fail boolean DEFAULT true)
RETURNS SETOF qsys2.si_files
LANGUAGE plpgsql STABLE AS $$
DECLARE
    q record;
    found boolean := false;
    f qsys2.si_files;
BEGIN
    SELECT * INTO q FROM qsys2.cl_qualified(parm);
    FOR f IN
        SELECT s.* FROM qsys2.si_files s
         WHERE position(s.kind in kinds) > 0
           AND CASE WHEN q.library IN ('*LIBL', '*CURLIB', '*USRLIBL')
                         THEN s.schema_oid = ANY (current_schemas(true)::regnamespace[]::oid[])
                    WHEN q.library IN ('*ALL', '*ALLUSR') THEN s.library <> 'QTEMP'
                    ELSE s.library = q.library END
           AND (q.name = '*ALL' OR s.system_name = q.name
                OR q.name LIKE '%*' AND s.system_name LIKE replace(rtrim(q.name, '*'), '_', '\_') || '%')
         ORDER BY s.library, s.system_name
    LOOP
        found := true;
        RETURN NEXT f;
    END LOOP;
    IF NOT found AND fail THEN
        PERFORM qsys2.cl_fail(CASE WHEN q.name = '*ALL' OR q.name LIKE '%*'
            THEN format('CPF3020: No se han seleccionado archivos de %s/%s.', q.library, q.name)
            ELSE format('CPF3012: No se encuentra el archivo %s de la biblioteca %s.', q.name, q.library) END);
    END IF;
END
$$;

-- The output file of a command: OUTPUT(*OUTFILE) OUTFILE(lib/name) OUTMBR(member *REPLACE|*ADD).
-- It is made with the model's fields if it does not exist, emptied for *REPLACE; returns its
-- name, or NULL when the command does not write to an output file.
CREATE FUNCTION qsys2.cl_outfile(command varchar, model text) RETURNS text
LANGUAGE plpgsql AS $$
DECLARE
    q record;
    target text;
    add boolean := upper(coalesce(qsys2.cl_parm(command, 'OUTMBR'), '')) LIKE '%*ADD%';
BEGIN
    IF upper(coalesce(qsys2.cl_parm(command, 'OUTPUT'), '*')) <> '*OUTFILE' THEN
        RETURN NULL;
    END IF;
    IF qsys2.cl_parm(command, 'OUTFILE') IS NULL THEN
        PERFORM qsys2.cl_fail('CPD3103: Falta el archivo de salida (OUTFILE) para OUTPUT(*OUTFILE).');
    END IF;
    SELECT * INTO q FROM qsys2.cl_qualified(qsys2.cl_parm(command, 'OUTFILE'));
    IF q.library IN ('*LIBL', '*CURLIB') THEN
        q.library := 'QTEMP';
    END IF;
    target := format('%I.%I', qsys2.cl_schema(q.library), qsys2.pg_name(q.name));
    IF to_regclass(target) IS NULL THEN
        EXECUTE format('CREATE TABLE %s (%s)', target, model);
    ELSIF NOT add THEN
        EXECUTE format('DELETE FROM %s', target);
    END IF;
    RETURN target;
END
$$;

-- DSPFD FILE(lib/file) TYPE(*RCDFMT | *ACCPTH | *ATR | *MBRLIST) [FILEATR(*PF | *LF | *ALL)]
CREATE PROCEDURE qsys2.cl_dspfd(command varchar)
LANGUAGE plpgsql AS $$
DECLARE
    type varchar := upper(coalesce(qsys2.cl_parm(command, 'TYPE'), '*ALL'));
    fileatr varchar := upper(coalesce(qsys2.cl_parm(command, 'FILEATR'), '*ALL'));
    kinds text := CASE fileatr WHEN '*PF' THEN 'T' WHEN '*LF' THEN 'VI' ELSE 'TVI' END;
    file varchar := qsys2.cl_parm(command, 'FILE', 1);
    target text;
BEGIN
    IF file IS NULL THEN
        PERFORM qsys2.cl_fail('CPD0071: DSPFD: falta el parámetro FILE.');
    END IF;
    IF type = '*RCDFMT' THEN
        target := qsys2.cl_outfile(command, 'RFFILE char(10), RFLIB char(10), RFFTYP char(1), RFFILA char(4), '
            'RFSYSN char(8), RFNAME char(10), RFID char(13), RFLEN numeric(5), RFFLDN numeric(5), RFFTXT char(50)');
        IF target IS NULL THEN RETURN; END IF;
        EXECUTE format($q$
            INSERT INTO %s SELECT f.system_name, f.library, CASE f.kind WHEN 'T' THEN 'P' ELSE 'L' END,
                   CASE f.kind WHEN 'T' THEN '*PHY' ELSE '*LGL' END, current_setting('ibmi.system_name', true),
                   r.format_name, r.level_id, r.record_length, r.field_count, ''
              FROM qsys2.cl_files($1, $2) f, qsys2.si_format(f.file_oid) r$q$, target) USING file, kinds;
    ELSIF type = '*ACCPTH' THEN
        target := qsys2.cl_outfile(command, 'APFILE char(10), APLIB char(10), APFTYP char(1), APFILA char(4), '
            'APSYSN char(8), APACCP char(1), APUNIQ char(1), APKEYO char(1), APSELO char(1), APNKYF numeric(3), '
            'APBOF char(10), APBOL char(10), APBOLF char(10), APKEYF char(10), APKSEQ char(1), APKSIN char(1), '
            'APKZD char(1), APKASQ char(1), APKEYN numeric(3)');
        IF target IS NULL THEN RETURN; END IF;
        -- A table is in arrival sequence (its keys are its constraints' and its indexes'); an
        -- index is keyed, one record per key field.
        EXECUTE format($q$
            INSERT INTO %s SELECT f.system_name, f.library, CASE f.kind WHEN 'T' THEN 'P' ELSE 'L' END,
                   CASE f.kind WHEN 'T' THEN '*PHY' ELSE '*LGL' END, current_setting('ibmi.system_name', true),
                   CASE WHEN k.n IS NULL THEN 'A' ELSE 'K' END,
                   CASE WHEN i.indisunique THEN 'Y' ELSE 'N' END, ' ', 'N', coalesce(i.indnkeyatts, 0),
                   coalesce(b.system_name, f.system_name), coalesce(b.library, f.library), r.format_name,
                   coalesce(c.system_name, ''), CASE WHEN k.n IS NULL THEN ' ' WHEN i.indoption[k.n - 1] & 1 = 1 THEN 'D' ELSE 'A' END,
                   CASE WHEN c.dds IN ('P', 'S', 'B', 'F') THEN 'S' ELSE ' ' END, ' ', CASE WHEN k.n IS NULL THEN ' ' ELSE 'N' END,
                   coalesce(k.n, 0)
              FROM qsys2.cl_files($1, $2) f
              CROSS JOIN LATERAL qsys2.si_format(f.file_oid) r
              LEFT JOIN pg_index i ON i.indexrelid = f.file_oid
              LEFT JOIN qsys2.si_files b ON b.file_oid = i.indrelid
              LEFT JOIN LATERAL unnest(i.indkey[0:i.indnkeyatts - 1]) WITH ORDINALITY k(attnum, n) ON true
              LEFT JOIN LATERAL (SELECT * FROM qsys2.si_fields(i.indrelid) s WHERE s.attnum = k.attnum) c ON true
             ORDER BY f.system_name, k.n$q$,
            target) USING file, kinds;
    ELSIF type = '*ATR' AND fileatr = '*PF' THEN
        target := qsys2.cl_outfile(command, 'PHFILE char(10), PHLIB char(10), PHFTYP char(1), PHFILA char(4), '
            'PHDTAT char(1), PHSYSN char(8), PHTXT char(50), PHMAXM numeric(5), PHNOMB numeric(5), PHRLEN numeric(5), '
            'PHSIZ numeric(10), PHSIZI numeric(5), PHSIZM numeric(5), PHRUSE char(1), PHJRNL char(1), '
            'PHJRNM char(10), PHJRLB char(10), PHJRIM char(1), PHSQLT char(1)');
        IF target IS NULL THEN RETURN; END IF;
        -- SQL tables: SIZE(*NOMAX) (0 0 0), REUSEDLT(*YES); MAXMBRS 1, or *NOMAX (0) for a
        -- multi-member file.
        EXECUTE format($q$
            INSERT INTO %s SELECT f.system_name, f.library, 'P', '*PHY',
                   CASE WHEN qsys2.si_is_source(f.file_oid) THEN 'S' ELSE 'D' END,
                   current_setting('ibmi.system_name', true), coalesce(f.text, ''),
                   CASE WHEN f.multi_member THEN 0 ELSE 1 END,
                   (SELECT count(*) FROM qsys2.si_members m WHERE m.file_oid = f.file_oid), r.record_length,
                   0, 0, 0, 'Y', CASE WHEN j.journal_name IS NULL THEN 'N' ELSE 'Y' END,
                   coalesce(j.journal_name, ''), coalesce(j.journal_library, ''),
                   CASE j.journal_images WHEN '*BOTH' THEN 'B' WHEN '*AFTER' THEN 'A' ELSE ' ' END, 'T'
              FROM qsys2.cl_files($1, 'T') f
              CROSS JOIN LATERAL qsys2.si_format(f.file_oid) r
              LEFT JOIN LATERAL qsys2.si_journal_of(f.library, f.system_name, '*FILE') j ON true$q$, target) USING file;
    ELSIF type = '*ATR' AND fileatr = '*LF' THEN
        target := qsys2.cl_outfile(command, 'LGFILE char(10), LGLIB char(10), LGFTYP char(1), LGFILA char(4), '
            'LGSYSN char(8), LGTXT char(50), LGNOFM numeric(5), LGNOMB numeric(5), LGRLEN numeric(5), '
            'LGBOF char(10), LGBOL char(10), LGSQLT char(1)');
        IF target IS NULL THEN RETURN; END IF;
        EXECUTE format($q$
            INSERT INTO %s SELECT f.system_name, f.library, 'L', '*LGL', current_setting('ibmi.system_name', true),
                   coalesce(f.text, ''), 1, 1, r.record_length,
                   coalesce(b.system_name, ''), coalesce(b.library, ''), CASE f.kind WHEN 'I' THEN 'I' ELSE 'V' END
              FROM qsys2.cl_files($1, 'VI') f
              CROSS JOIN LATERAL qsys2.si_format(f.file_oid) r
              LEFT JOIN qsys2.si_files b ON f.kind = 'I' AND b.file_oid = f.format_oid$q$, target) USING file;
    ELSIF type = '*ATR' THEN
        PERFORM qsys2.cl_fail('CPD3104: Con TYPE(*ATR) y OUTPUT(*OUTFILE) hay que indicar FILEATR(*PF) o FILEATR(*LF).');
    ELSIF type = '*MBRLIST' THEN
        target := qsys2.cl_outfile(command, 'MLFILE char(10), MLLIB char(10), MLFTYP char(1), MLFILA char(4), '
            'MLSYSN char(8), MLNOMB numeric(5), MLNAME char(10), MLSEU char(10), MLMTXT char(50), '
            'MLNRCD numeric(10), MLNDTR numeric(10), MLSIZE numeric(15), MLCCEN char(1), MLCDAT char(6), '
            'MLCHGC char(1), MLCHGD char(6), MLCHGT char(6)');
        IF target IS NULL THEN RETURN; END IF;
        EXECUTE format($q$
            INSERT INTO %s SELECT f.system_name, f.library, CASE f.kind WHEN 'T' THEN 'P' ELSE 'L' END,
                   CASE f.kind WHEN 'T' THEN '*PHY' ELSE '*LGL' END, current_setting('ibmi.system_name', true),
                   count(*) OVER (PARTITION BY f.file_oid), m.member, coalesce(a.source_type, ''),
                   coalesce(a.text_description, ''),
                   CASE WHEN f.kind = 'I' THEN qsys2.si_row_count(f.format_oid) ELSE qsys2.si_row_count(m.member_oid) END,
                   CASE WHEN f.kind = 'T' THEN qsys2.si_deleted_rows(m.member_oid) ELSE 0 END,
                   pg_relation_size(m.member_oid),
                   qsys2.cl_century(m.created), qsys2.cl_date(m.created),
                   qsys2.cl_century(m.changed), qsys2.cl_date(m.changed), qsys2.cl_date(m.changed, 'HH24MISS')
              FROM qsys2.cl_files($1, $2) f
              JOIN qsys2.si_members m ON m.file_oid = f.file_oid
              LEFT JOIN qsys2.member_attributes a ON a.library = f.library AND a.file = f.system_name AND a.member = m.member$q$,
            target) USING file, kinds;
    ELSE
        PERFORM qsys2.cl_fail(format('CPD0084: DSPFD: el sustituto no da TYPE(%s) en un archivo de salida.', type));
    END IF;
END
$$;

-- DSPFFD FILE(lib/file): one record per field of each file's record format.
CREATE PROCEDURE qsys2.cl_dspffd(command varchar)
LANGUAGE plpgsql AS $$
DECLARE
    file varchar := qsys2.cl_parm(command, 'FILE', 1);
    target text;
BEGIN
    IF file IS NULL THEN
        PERFORM qsys2.cl_fail('CPD0071: DSPFFD: falta el parámetro FILE.');
    END IF;
    target := qsys2.cl_outfile(command, 'WHFILE char(10), WHLIB char(10), WHCRTD char(7), WHFTYP char(1), '
        'WHCNT numeric(5), WHDTTM char(13), WHNAME char(10), WHSEQ char(13), WHTEXT char(50), WHFLDN numeric(5), '
        'WHRLEN numeric(5), WHFLDI char(10), WHFLDE char(10), WHFOBO numeric(5), WHIBO numeric(5), '
        'WHFLDB numeric(5), WHFLDD numeric(2), WHFLDP numeric(2), WHFTXT char(50), WHRCDE numeric(3), '
        'WHCHD1 char(20), WHCHD2 char(20), WHCHD3 char(20), WHFLDT char(1), WHFIOB char(1), WHALIS char(30), '
        'WHDFTL numeric(5), WHDFT char(30), WHSYSN char(8), WHSQLT char(1), WHCSID numeric(5), WHFMT char(4), '
        'WHSEP char(1), WHVARL char(1), WHALLC numeric(5), WHNULL char(1), WHFLDG numeric(5)');
    IF target IS NULL THEN RETURN; END IF;
    EXECUTE format($q$
        INSERT INTO %s SELECT f.system_name, f.library,
               qsys2.cl_century(f.created) || qsys2.cl_date(f.created), CASE f.kind WHEN 'T' THEN 'P' ELSE 'L' END,
               1, qsys2.cl_century(localtimestamp) || qsys2.cl_date(localtimestamp, 'YYMMDDHH24MISS'),
               r.format_name, r.level_id, '', r.field_count, r.record_length, c.system_name, c.system_name,
               c.buffer_position, c.buffer_position, c.bytes, c.digits, coalesce(c.scale, 0), coalesce(c.text, ''), 128,
               '', '', '', c.dds, 'B', CASE WHEN c.name <> c.system_name THEN c.name ELSE '' END,
               CASE WHEN c.default_value IS NULL THEN 0 WHEN length(d.value) > 30 THEN -1 ELSE length(d.value) END,
               coalesce(left(d.value, 30), ''), current_setting('ibmi.system_name', true),
               CASE f.kind WHEN 'T' THEN 'T' WHEN 'V' THEN 'V' ELSE 'I' END, coalesce(c.ccsid, 0),
               CASE WHEN c.dds IN ('L', 'T') THEN '*ISO' ELSE '' END,
               CASE c.dds WHEN 'L' THEN '-' WHEN 'T' THEN '.' ELSE ' ' END,
               CASE WHEN c.varying THEN 'Y' ELSE 'N' END, 0, CASE WHEN c.nullable THEN 'Y' ELSE 'N' END, 0
          FROM qsys2.cl_files($1, 'TVI') f
          CROSS JOIN LATERAL qsys2.si_format(f.file_oid) r
          CROSS JOIN LATERAL qsys2.si_fields(f.format_oid) c
          CROSS JOIN LATERAL (SELECT regexp_replace(c.default_value, '::[a-z ]+(\([0-9, ]+\))?', '', 'g') AS value) d
         ORDER BY f.library, f.system_name, c.ordinal$q$, target) USING file;
END
$$;

-- DSPDBR FILE(lib/file): the files that depend on each file (indexes and views over it,
-- tables with a foreign key to it); a file with none gets one record with blanks.
CREATE PROCEDURE qsys2.cl_dspdbr(command varchar)
LANGUAGE plpgsql AS $$
DECLARE
    file varchar := qsys2.cl_parm(command, 'FILE', 1);
    target text;
BEGIN
    IF file IS NULL THEN
        PERFORM qsys2.cl_fail('CPD0071: DSPDBR: falta el parámetro FILE.');
    END IF;
    target := qsys2.cl_outfile(command, 'WHRFI char(10), WHRLI char(10), WHRTYP char(1), WHDTM char(13), '
        'WHNO numeric(5), WHREFI char(10), WHRELI char(10), WHTYPE char(1), WHJREF numeric(3), WHCSTN char(258)');
    IF target IS NULL THEN RETURN; END IF;
    EXECUTE format($q$
        WITH f AS (SELECT * FROM qsys2.cl_files($1, 'TVI')),
        d AS (
            SELECT f.file_oid, x.system_name AS name, x.library, 'D'::char(1) AS type, ''::text AS constraint_name
              FROM f JOIN qsys2.si_files x ON x.kind = 'I' AND x.format_oid = f.file_oid
            UNION
            SELECT f.file_oid, v.system_name, v.library, 'D', ''
              FROM f JOIN pg_depend p ON p.refclassid = 'pg_class'::regclass AND p.refobjid = f.file_oid
                                     AND p.classid = 'pg_rewrite'::regclass
                     JOIN pg_rewrite w ON w.oid = p.objid AND w.ev_class <> f.file_oid
                     JOIN qsys2.si_files v ON v.file_oid = w.ev_class AND v.kind = 'V'
            UNION
            SELECT f.file_oid, c.system_name, c.library, 'C', qsys2.db2_name(k.conname)
              FROM f JOIN pg_constraint k ON k.contype = 'f' AND k.confrelid = f.file_oid
                     JOIN qsys2.si_files c ON c.file_oid = k.conrelid)
        INSERT INTO %s
        SELECT f.system_name, f.library, CASE f.kind WHEN 'T' THEN 'P' ELSE 'L' END,
               qsys2.cl_century(localtimestamp) || qsys2.cl_date(localtimestamp, 'YYMMDDHH24MISS'),
               count(d.name) OVER (PARTITION BY f.file_oid), coalesce(d.name, ''), coalesce(d.library, ''),
               coalesce(d.type, ' '), 0, coalesce(d.constraint_name, '')
          FROM f LEFT JOIN d ON d.file_oid = f.file_oid
         ORDER BY f.library, f.system_name, d.library, d.name$q$, target) USING file;
END
$$;

-- DSPPGMREF PGM(lib/program) OBJTYPE(*ALL | *PGM | *SRVPGM | *MODULE | ...): what each
-- program uses (qsys2.program_references); a program that uses nothing gets one record
-- with blanks.
CREATE PROCEDURE qsys2.cl_dsppgmref(command varchar)
LANGUAGE plpgsql AS $$
DECLARE
    q record;
    types varchar := upper(coalesce(qsys2.cl_parm(command, 'OBJTYPE'), '*ALL'));
    target text;
    n bigint;
BEGIN
    SELECT * INTO q FROM qsys2.cl_qualified(coalesce(qsys2.cl_parm(command, 'PGM', 1), ''));
    IF q.name = '' THEN
        PERFORM qsys2.cl_fail('CPD0071: DSPPGMREF: falta el parámetro PGM.');
    END IF;
    target := qsys2.cl_outfile(command, 'WHLIB char(10), WHPNAM char(10), WHTEXT char(50), WHFNUM numeric(5), '
        'WHDTTM char(13), WHFNAM char(11), WHLNAM char(11), WHSNAM char(10), WHRFNO numeric(5), WHFUSG numeric(2), '
        'WHRFNM char(10), WHRFSN char(13), WHRFFN numeric(5), WHOBJT char(1), WHOTYP char(10), WHSYSN char(8), '
        'WHSPKG char(1)');
    IF target IS NULL THEN RETURN; END IF;
    EXECUTE format($q$
        WITH p AS (
            SELECT o.objlib, o.objname, o.objtype, o.objtext FROM qsys2.si_all_objects o
             WHERE o.objtype IN ('*PGM', '*SRVPGM', '*MODULE', '*SQLPKG', '*QRYDFN')
               AND ($3 = '*ALL' OR o.objtype = ANY (regexp_split_to_array($3, '\s+')))
               AND CASE WHEN $1 IN ('*LIBL', '*CURLIB', '*USRLIBL', '*ALL', '*ALLUSR') THEN o.objlib <> 'QTEMP' ELSE o.objlib = $1 END
               AND ($2 = '*ALL' OR o.objname = $2 OR $2 LIKE '%%*' AND o.objname LIKE rtrim($2, '*') || '%%'))
        INSERT INTO %s
        SELECT p.objlib, p.objname, coalesce(p.objtext, ''), count(r.object_name) OVER (PARTITION BY p.objlib, p.objname, p.objtype),
               qsys2.cl_century(localtimestamp) || qsys2.cl_date(localtimestamp, 'YYMMDDHH24MISS'),
               coalesce(r.object_name, ''), coalesce(r.object_library, ''), coalesce(r.name_in_program, ''),
               CASE WHEN r.object_type = '*FILE' THEN 1 ELSE 0 END,
               CASE WHEN r.object_type = '*FILE' THEN r.file_usage ELSE 0 END,
               coalesce(r.record_format, ''), coalesce(r.level_id, ''), coalesce(r.field_count, 0),
               CASE r.object_type WHEN '*FILE' THEN 'F' WHEN '*PGM' THEN 'P' WHEN '*DTAARA' THEN 'D'
                                  WHEN '*SRVPGM' THEN 'V' WHEN '*SQLPKG' THEN 'S' ELSE ' ' END,
               coalesce(r.object_type, ''), current_setting('ibmi.system_name', true),
               CASE p.objtype WHEN '*PGM' THEN 'P' WHEN '*SRVPGM' THEN 'V' WHEN '*MODULE' THEN 'M'
                              WHEN '*SQLPKG' THEN 'S' ELSE 'Q' END
          FROM p
          LEFT JOIN qsys2.program_references r ON r.program_library = p.objlib AND r.program_name = p.objname
                                              AND r.program_type = p.objtype
         ORDER BY p.objlib, p.objname, r.object_library, r.object_name$q$, target) USING q.library, q.name, types;
    GET DIAGNOSTICS n = ROW_COUNT;
    IF n = 0 THEN
        PERFORM qsys2.cl_fail(format('CPF3033: No se ha encontrado el objeto %s de la biblioteca %s.', q.name, q.library));
    END IF;
END
$$;

-- DSPOBJD OBJ(lib/object) OBJTYPE(types) DETAIL(*BASIC | *FULL): the objects' descriptions.
CREATE PROCEDURE qsys2.cl_dspobjd(command varchar)
LANGUAGE plpgsql AS $$
DECLARE
    q record;
    types varchar := upper(coalesce(qsys2.cl_parm(command, 'OBJTYPE', 2), '*ALL'));
    target text;
    n bigint;
BEGIN
    SELECT * INTO q FROM qsys2.cl_qualified(coalesce(qsys2.cl_parm(command, 'OBJ', 1), ''));
    IF q.name = '' THEN
        PERFORM qsys2.cl_fail('CPD0071: DSPOBJD: falta el parámetro OBJ.');
    END IF;
    target := qsys2.cl_outfile(command, 'ODDCEN char(1), ODDDAT char(6), ODDTIM char(6), ODLBNM char(10), '
        'ODOBNM char(10), ODOBTP char(8), ODOBAT char(10), ODOBTX char(50), ODOBOW char(10), ODOBSZ numeric(10), '
        'ODCCEN char(1), ODCDAT char(6), ODCTIM char(6), ODLCEN char(1), ODLDAT char(6), ODLTIM char(6), '
        'ODSRCF char(10), ODSRCL char(10), ODSRCM char(10), ODUCEN char(1), ODUDAT char(6), ODUCNT numeric(5), '
        'ODJRST char(1), ODJRNM char(10), ODJRLB char(10), ODJRIM char(1)');
    IF target IS NULL THEN RETURN; END IF;
    EXECUTE format($q$
        INSERT INTO %s
        SELECT qsys2.cl_century(localtimestamp), qsys2.cl_date(localtimestamp, 'MMDDYY'), qsys2.cl_date(localtimestamp, 'HH24MISS'),
               o.objlib, o.objname, o.objtype, coalesce(o.objattribute, ''), coalesce(o.objtext, ''), coalesce(o.objowner, ''),
               coalesce(o.objsize, 0),
               qsys2.cl_century(o.objcreated), qsys2.cl_date(o.objcreated, 'MMDDYY'), qsys2.cl_date(o.objcreated, 'HH24MISS'),
               qsys2.cl_century(o.change_timestamp), qsys2.cl_date(o.change_timestamp, 'MMDDYY'),
               qsys2.cl_date(o.change_timestamp, 'HH24MISS'),
               coalesce(o.source_file, ''), coalesce(o.source_library, ''), coalesce(o.source_member, ''),
               qsys2.cl_century(o.last_used_timestamp), qsys2.cl_date(o.last_used_timestamp, 'MMDDYY'), o.days_used_count,
               CASE WHEN o.objtype IN ('*LIB', '*DTAARA') OR o.objtype = '*FILE' AND o.objattribute = 'PF'
                    THEN CASE WHEN j.journal_name IS NULL THEN '0' ELSE '1' END ELSE ' ' END,
               coalesce(j.journal_name, ''), coalesce(j.journal_library, ''),
               CASE j.journal_images WHEN '*BOTH' THEN '1' WHEN '*AFTER' THEN '0' ELSE ' ' END
          FROM qsys2.si_all_objects o
          LEFT JOIN LATERAL qsys2.si_journal_of(o.objlib, o.objname, o.objtype) j ON true
         WHERE CASE WHEN $1 IN ('*LIBL', '*CURLIB', '*USRLIBL', '*ALL', '*ALLUSR') THEN o.objlib <> 'QTEMP' ELSE o.objlib = $1 END
           AND ($2 = '*ALL' OR o.objname = $2 OR $2 LIKE '%%*' AND o.objname LIKE rtrim($2, '*') || '%%')
           AND ($3 = '*ALL' OR o.objtype = ANY (regexp_split_to_array($3, '\s+')))
         ORDER BY o.objlib, o.objname, o.objtype$q$, target) USING q.library, q.name, types;
    GET DIAGNOSTICS n = ROW_COUNT;
    IF n = 0 THEN
        PERFORM qsys2.cl_fail(format('CPF2123: No se han encontrado objetos %s de tipo %s en la biblioteca %s.', q.name, types, q.library));
    END IF;
END
$$;

-- CRTDUPOBJ OBJ(name) FROMLIB(lib) OBJTYPE(*FILE) TOLIB(lib) DATA(*NO): the file's
-- definition in another library, empty. A table keeps its columns, defaults, constraints
-- other than foreign keys, indexes, comments and members; an index or a view is made over
-- the duplicate of its table when TOLIB has one, as the system does.
CREATE PROCEDURE qsys2.cl_crtdupobj(command varchar)
LANGUAGE plpgsql AS $$
DECLARE
    obj varchar := upper(qsys2.cl_parm(command, 'OBJ', 1));
    fromlib varchar := upper(qsys2.cl_parm(command, 'FROMLIB', 2));
    objtype varchar := upper(coalesce(qsys2.cl_parm(command, 'OBJTYPE', 3), ''));
    tolib varchar := upper(coalesce(qsys2.cl_parm(command, 'TOLIB'), '*FROMLIB'));
    data varchar := upper(coalesce(qsys2.cl_parm(command, 'DATA'), '*NO'));
    f qsys2.si_files;
    source_schema text;
    target_schema text;
    target text;
    p record;
    definition text;
BEGIN
    IF objtype <> '*FILE' THEN
        PERFORM qsys2.cl_fail(format('CPD0084: CRTDUPOBJ: el sustituto duplica archivos (*FILE), no %s.', objtype));
    END IF;
    IF data <> '*NO' THEN
        PERFORM qsys2.cl_fail(format('CPD0084: CRTDUPOBJ: el sustituto duplica sin datos, DATA(*NO), no DATA(%s).', data));
    END IF;
    SELECT * INTO f FROM qsys2.cl_files(fromlib || '/' || obj, 'TVI') LIMIT 1;
    IF tolib = '*FROMLIB' OR tolib = f.library THEN
        PERFORM qsys2.cl_fail(format('CPF2130: No se ha copiado el objeto %s: ya existe en %s.', obj, f.library));
    END IF;
    IF tolib <> 'QTEMP' AND NOT EXISTS (SELECT 1 FROM qsys2.si_libraries l WHERE l.system_library = tolib) THEN
        PERFORM qsys2.cl_fail(format('CPF2110: No se encuentra la biblioteca %s.', tolib));
    END IF;
    IF qsys2.si_file(tolib, f.system_name) IS NOT NULL THEN
        PERFORM qsys2.cl_fail(format('CPF2130: No se ha copiado el objeto %s: ya existe en %s.', f.system_name, tolib));
    END IF;
    source_schema := (SELECT nspname FROM pg_namespace WHERE oid = f.schema_oid);
    target_schema := qsys2.cl_schema(tolib);
    target := format('%I.%I', target_schema, (SELECT relname FROM pg_class WHERE oid = f.file_oid));

    IF f.kind = 'T' THEN
        EXECUTE format('CREATE TABLE %s (LIKE %s INCLUDING ALL)%s', target, f.file_oid::regclass,
                       CASE WHEN f.multi_member THEN ' PARTITION BY ' || pg_get_partkeydef(f.file_oid) ELSE '' END);
        FOR p IN SELECT c.relname, a.attname, pg_get_expr(c.relpartbound, c.oid) AS bound, m.member
                   FROM qsys2.si_members m
                   JOIN pg_class c ON c.oid = m.member_oid
                   JOIN pg_attribute a ON a.attrelid = f.file_oid AND a.attnum = f.member_attnum
                  WHERE m.file_oid = f.file_oid AND f.multi_member
        LOOP
            EXECUTE format('CREATE TABLE %I.%I PARTITION OF %s (%I DEFAULT %L) %s',
                           target_schema, p.relname, target, p.attname, p.member, p.bound);
        END LOOP;
        -- The file's logical files (its indexes) are objects of their own: not duplicated.
        FOR p IN SELECT i.indexrelid FROM pg_index i
                  WHERE i.indrelid = target::regclass
                    AND NOT EXISTS (SELECT 1 FROM pg_constraint k WHERE k.conindid = i.indexrelid)
        LOOP
            EXECUTE format('DROP INDEX %s', p.indexrelid::regclass);
        END LOOP;
    ELSIF f.kind = 'I' THEN
        IF qsys2.si_file(tolib, (SELECT b.system_name FROM qsys2.si_files b WHERE b.file_oid = f.format_oid)) IS NULL THEN
            PERFORM qsys2.cl_fail(format('CPF2130: No se ha copiado el índice %s: su tabla no está en %s.', f.system_name, tolib));
        END IF;
        definition := pg_get_indexdef(f.file_oid);
        EXECUTE replace(definition, ' ON ' || quote_ident(source_schema) || '.', ' ON ' || quote_ident(target_schema) || '.');
    ELSE
        definition := pg_get_viewdef(f.file_oid);
        IF NOT EXISTS (SELECT 1 FROM qsys2.sysviewdep d
                        WHERE d.system_view_schema = f.library AND d.system_view_name = f.system_name
                          AND qsys2.si_file(tolib, d.system_table_name) IS NULL) THEN
            definition := replace(definition, quote_ident(source_schema) || '.', quote_ident(target_schema) || '.');
        END IF;
        EXECUTE format('CREATE VIEW %s AS %s', target, definition);
    END IF;
    IF f.text IS NOT NULL THEN
        EXECUTE format('COMMENT ON %s %s IS %L', CASE f.kind WHEN 'I' THEN 'INDEX' WHEN 'V' THEN 'VIEW' ELSE 'TABLE' END,
                       target, f.text);
    END IF;
    RAISE NOTICE 'Objeto % de tipo *FILE duplicado en %.', f.system_name, tolib;
END
$$;

-- CLRLIB LIB(name): the library stays, its objects go.
CREATE PROCEDURE qsys2.cl_clrlib(command varchar)
LANGUAGE plpgsql AS $$
DECLARE
    lib varchar := upper(qsys2.cl_parm(command, 'LIB', 1));
    l qsys2.si_libraries;
    schema text;
BEGIN
    SELECT * INTO l FROM qsys2.si_libraries s WHERE s.system_library = lib;
    IF l.schema_oid IS NULL THEN
        PERFORM qsys2.cl_fail(format('CPF2110: No se encuentra la biblioteca %s.', coalesce(lib, '')));
    END IF;
    schema := (SELECT nspname FROM pg_namespace WHERE oid = l.schema_oid);
    EXECUTE format('DROP SCHEMA %I CASCADE', schema);
    EXECUTE format('CREATE SCHEMA %I', schema);
    IF l.text IS NOT NULL THEN
        EXECUTE format('COMMENT ON SCHEMA %I IS %L', schema, l.text);
    END IF;
    PERFORM qsys2.si_forget_library(lib, l.created);
    RAISE NOTICE 'Biblioteca % borrada de objetos.', lib;
END
$$;

-- The stand-in's objects of a library are gone with it (DLTLIB, CLRLIB); a cleared library
-- keeps its creation time.
CREATE FUNCTION qsys2.si_forget_library(library varchar, created timestamp DEFAULT NULL) RETURNS void
LANGUAGE plpgsql SECURITY DEFINER SET search_path = pg_catalog, qsys2 AS $$
DECLARE
    lib varchar := si_forget_library.library;
BEGIN
    DELETE FROM qsys2.program_info WHERE program_library = lib;
    DELETE FROM qsys2.bound_module_info WHERE program_library = lib;
    DELETE FROM qsys2.bound_srvpgm_info WHERE program_library = lib;
    DELETE FROM qsys2.program_export_import_info WHERE program_library = lib;
    DELETE FROM qsys2.sysprogramstmtstat WHERE program_schema = lib;
    DELETE FROM qsys2.program_references WHERE program_library = lib;
    DELETE FROM qsys2.data_area_info WHERE data_area_library = lib;
    DELETE FROM qsys2.user_spaces WHERE user_space_library = lib;
    DELETE FROM qsys2.journaled_objects WHERE object_library = lib;
    DELETE FROM qsys2.other_objects WHERE objlib = lib;
    DELETE FROM qsys2.invalid_decimal_data d WHERE d.library = lib;
    DELETE FROM qsys2.member_attributes m WHERE m.library = lib;
    DELETE FROM qsys2.journal_entries WHERE journal_library = lib;
    IF si_forget_library.created IS NOT NULL THEN
        UPDATE qsys2.si_objects o SET created = si_forget_library.created
          FROM qsys2.si_libraries l
         WHERE l.system_library = lib AND o.classid = 'pg_namespace'::regclass AND o.objid = l.schema_oid;
    ELSE
        DELETE FROM qsys2.journaled_objects WHERE object_library = 'QSYS' AND object_name = lib;
    END IF;
END
$$;

-- CHGDTAARA DTAARA(lib/name [*ALL | (start length)]) VALUE(value)
CREATE PROCEDURE qsys2.cl_chgdtaara(command varchar)
LANGUAGE plpgsql AS $$
DECLARE
    dtaara varchar := qsys2.cl_parm(command, 'DTAARA', 1);
    value varchar := qsys2.cl_parm(command, 'VALUE', 2);
    q record;
    part text := upper(btrim(substr(btrim(dtaara), length(split_part(btrim(dtaara), ' ', 1)) + 1)));
    area qsys2.data_area_info;
    start int;
    len int;
    text_value text;
    number numeric;
BEGIN
    IF dtaara IS NULL OR value IS NULL THEN
        PERFORM qsys2.cl_fail('CPD0071: CHGDTAARA: faltan los parámetros DTAARA y VALUE.');
    END IF;
    SELECT * INTO q FROM qsys2.cl_qualified(dtaara);
    SELECT * INTO area FROM qsys2.data_area_info d
     WHERE d.data_area_name = q.name
       AND (d.data_area_library = q.library OR q.library IN ('*LIBL', '*CURLIB'))
     ORDER BY d.data_area_library LIMIT 1;
    IF area.data_area_name IS NULL THEN
        PERFORM qsys2.cl_fail(format('CPF1015: No se encuentra el área de datos %s de la biblioteca %s.', q.name, q.library));
    END IF;
    text_value := qsys2.cl_string(value);

    IF area.data_area_type = '*CHAR' THEN
        IF value !~ '^''.*''$' AND value ~ '\s' THEN
            PERFORM qsys2.cl_fail('CPD0078: CHGDTAARA: el valor de carácter lleva blancos y debe ir entre apóstrofos.');
        END IF;
        IF part IN ('', '*ALL') THEN
            start := 1;
            len := area.length;
        ELSE
            start := split_part(btrim(part, '() '), ' ', 1)::int;
            len := split_part(regexp_replace(btrim(part, '() '), '\s+', ' ', 'g'), ' ', 2)::int;
        END IF;
        IF start < 1 OR len < 1 OR start + len - 1 > area.length THEN
            PERFORM qsys2.cl_fail(format('CPF1088: La subserie (%s %s) no está dentro del área de datos %s.', start, len, area.data_area_name));
        END IF;
        IF length(text_value) > len THEN
            PERFORM qsys2.cl_fail(format('CPF1062: El valor tiene %s caracteres y en el área de datos %s caben %s.',
                                         length(text_value), area.data_area_name, len));
        END IF;
        text_value := overlay(rpad(coalesce(area.data_area_value, ''), area.length) PLACING rpad(text_value, len) FROM start FOR len);
    ELSIF area.data_area_type = '*DEC' THEN
        IF part NOT IN ('', '*ALL') THEN
            PERFORM qsys2.cl_fail('CPD2101: CHGDTAARA: una subserie sólo vale para un área de datos *CHAR.');
        END IF;
        BEGIN
            number := text_value::numeric;
        EXCEPTION WHEN invalid_text_representation THEN
            PERFORM qsys2.cl_fail(format('CPF1063: El valor %s no es numérico para el área de datos %s.', text_value, area.data_area_name));
        END;
        IF scale(number) > coalesce(area.decimal_positions, 0)
           OR trunc(abs(number)) >= 10::numeric ^ (area.length - coalesce(area.decimal_positions, 0)) THEN
            PERFORM qsys2.cl_fail(format('CPF1063: El valor %s no cabe en el área de datos %s (%s, %s).', text_value,
                                         area.data_area_name, area.length, coalesce(area.decimal_positions, 0)));
        END IF;
        text_value := to_char(number, 'FM' || repeat('9', greatest(area.length - coalesce(area.decimal_positions, 0) - 1, 0)) || '0'
                               || CASE WHEN coalesce(area.decimal_positions, 0) > 0 THEN '.' || repeat('0', area.decimal_positions) ELSE '' END);
    ELSE
        IF text_value NOT IN ('0', '1') THEN
            PERFORM qsys2.cl_fail(format('CPF1063: El valor %s no es lógico (''0'' o ''1'') para el área de datos %s.', text_value, area.data_area_name));
        END IF;
    END IF;
    UPDATE qsys2.data_area_info d SET data_area_value = text_value
     WHERE d.data_area_library = area.data_area_library AND d.data_area_name = area.data_area_name;
    RAISE NOTICE 'Área de datos % cambiada.', area.data_area_name;
END
$$;

INSERT INTO qsys2.cl_commands (command_name, handler) VALUES
    ('DSPFD', 'qsys2.cl_dspfd'),
    ('DSPFFD', 'qsys2.cl_dspffd'),
    ('DSPDBR', 'qsys2.cl_dspdbr'),
    ('DSPPGMREF', 'qsys2.cl_dsppgmref'),
    ('DSPOBJD', 'qsys2.cl_dspobjd'),
    ('CRTDUPOBJ', 'qsys2.cl_crtdupobj'),
    ('CLRLIB', 'qsys2.cl_clrlib'),
    ('CHGDTAARA', 'qsys2.cl_chgdtaara');
