-- Stand-in for QSYS2.QCMDEXC, the procedure that runs a CL command, and for the CL
-- commands it runs. Each command is a procedure qsys2.cl_<verb>(command varchar) that
-- does the command's work on the stand-in's state, registered in qsys2.cl_commands:
-- further files add their commands the same way. A failing command raises SQLSTATE 38501
-- (SQL0443, as QCMDEXC reports a failed command) with the system's message id first; a
-- command the system does not have fails with CPD0030 and CPF0006.
--
-- A library is a schema (lower case, see 00_base.sql); QTEMP is the session's own
-- temporary schema (pg_temp).

CREATE TABLE qsys2.cl_commands (
    command_name varchar(10) PRIMARY KEY,
    handler      varchar(128) NOT NULL
);
GRANT SELECT ON qsys2.cl_commands TO PUBLIC;

-- The command's name: QSYS/CRTLIB and CRTLIB are the same command.
CREATE FUNCTION qsys2.cl_verb(command varchar) RETURNS varchar
LANGUAGE sql IMMUTABLE AS $$
    SELECT upper(regexp_replace(substring(btrim(command) from '^[^\s(]+'), '^.*/', ''))
$$;

-- The parameters of a command: KEYWORD(value) or positional values, in order.
CREATE FUNCTION qsys2.cl_parms(command varchar)
RETURNS TABLE (parm_position int, parm_keyword varchar, parm_value varchar)
LANGUAGE plpgsql IMMUTABLE AS $$
DECLARE
    s       text := btrim(command);
    n       int := length(btrim(command));
    i       int;
    c       text;
    word    text;
    first   int;
    depth   int;
    quoted  boolean;
    counter int := 0;
BEGIN
    i := coalesce(length(substring(s from '^[^\s(]+')), 0) + 1;
    WHILE i <= n LOOP
        c := substr(s, i, 1);
        IF c ~ '\s' THEN
            i := i + 1;
            CONTINUE;
        END IF;

        first := i;
        quoted := false;
        WHILE i <= n LOOP
            c := substr(s, i, 1);
            IF c = '''' THEN
                quoted := NOT quoted;
            ELSIF NOT quoted AND (c ~ '\s' OR c = '(') THEN
                EXIT;
            END IF;
            i := i + 1;
        END LOOP;
        word := substr(s, first, i - first);

        IF i <= n AND substr(s, i, 1) = '(' THEN
            depth := 1;
            quoted := false;
            i := i + 1;
            first := i;
            WHILE i <= n AND depth > 0 LOOP
                c := substr(s, i, 1);
                IF c = '''' THEN
                    quoted := NOT quoted;
                ELSIF NOT quoted AND c = '(' THEN
                    depth := depth + 1;
                ELSIF NOT quoted AND c = ')' THEN
                    depth := depth - 1;
                END IF;
                i := i + 1;
            END LOOP;
            IF word = '' THEN
                counter := counter + 1;
                parm_position := counter;
                parm_keyword := NULL;
            ELSE
                parm_position := NULL;
                parm_keyword := upper(word);
            END IF;
            parm_value := btrim(substr(s, first, i - first - 1));
        ELSE
            counter := counter + 1;
            parm_position := counter;
            parm_keyword := NULL;
            parm_value := word;
        END IF;
        RETURN NEXT;
    END LOOP;
END
$$;

-- A parameter's value, by keyword or else by position.
CREATE FUNCTION qsys2.cl_parm(command varchar, keyword varchar, parm_number int DEFAULT NULL)
RETURNS varchar LANGUAGE sql IMMUTABLE AS $$
    SELECT p.parm_value
      FROM qsys2.cl_parms(command) p
     WHERE p.parm_keyword = upper(keyword) OR p.parm_position = parm_number
     ORDER BY p.parm_keyword IS NULL
     LIMIT 1
$$;

-- A quoted CL string ('it''s') as its text.
CREATE FUNCTION qsys2.cl_string(value varchar) RETURNS varchar
LANGUAGE sql IMMUTABLE AS $$
    SELECT CASE WHEN value ~ '^''.*''$'
                THEN replace(substr(value, 2, length(value) - 2), '''''', '''')
                ELSE value END
$$;

-- The schema that stands for a library: QTEMP is the session's temporary schema.
CREATE FUNCTION qsys2.cl_schema(library varchar) RETURNS varchar
LANGUAGE sql IMMUTABLE AS $$
    SELECT CASE WHEN upper(library) = 'QTEMP' THEN 'pg_temp'
                WHEN library ~ '^".*"$' THEN substr(library, 2, length(library) - 2)
                ELSE lower(library) END
$$;

CREATE FUNCTION qsys2.cl_fail(message varchar) RETURNS void
LANGUAGE plpgsql AS $$
BEGIN
    RAISE EXCEPTION USING ERRCODE = '38501', MESSAGE = message;
END
$$;

CREATE PROCEDURE qsys2.qcmdexc(command varchar)
LANGUAGE plpgsql AS $$
DECLARE
    verb    varchar := qsys2.cl_verb(command);
    handler varchar;
BEGIN
    SELECT c.handler INTO handler FROM qsys2.cl_commands c WHERE c.command_name = verb;
    IF handler IS NULL THEN
        PERFORM qsys2.cl_fail(format('CPF0006: Se han producido errores en el mandato. CPD0030: El mandato %s de la biblioteca *LIBL no se encuentra.',
                                     coalesce(verb, '')));
    END IF;
    EXECUTE format('CALL %s($1)', handler) USING command;
END
$$;

-- CRTLIB LIB(name) [TEXT('...')]
CREATE PROCEDURE qsys2.cl_crtlib(command varchar)
LANGUAGE plpgsql AS $$
DECLARE
    library varchar := upper(qsys2.cl_parm(command, 'LIB', 1));
    description varchar := qsys2.cl_string(qsys2.cl_parm(command, 'TEXT'));
BEGIN
    IF library IS NULL THEN
        PERFORM qsys2.cl_fail('CPD0071: CRTLIB: falta el parámetro LIB.');
    END IF;
    IF library = 'QTEMP' OR EXISTS (SELECT 1 FROM pg_namespace WHERE nspname = qsys2.cl_schema(library)) THEN
        PERFORM qsys2.cl_fail(format('CPF2111: La biblioteca %s ya existe.', library));
    END IF;
    EXECUTE format('CREATE SCHEMA %I', qsys2.cl_schema(library));
    IF description IS NOT NULL AND description NOT LIKE '*%' THEN
        EXECUTE format('COMMENT ON SCHEMA %I IS %L', qsys2.cl_schema(library), description);
    END IF;
    RAISE NOTICE 'Biblioteca % creada.', library;
END
$$;

-- DLTLIB LIB(name)
CREATE PROCEDURE qsys2.cl_dltlib(command varchar)
LANGUAGE plpgsql AS $$
DECLARE
    library varchar := upper(qsys2.cl_parm(command, 'LIB', 1));
BEGIN
    IF library IS NULL OR library = 'QTEMP'
       OR NOT EXISTS (SELECT 1 FROM pg_namespace WHERE nspname = qsys2.cl_schema(library)) THEN
        PERFORM qsys2.cl_fail(format('CPF2110: No se encuentra la biblioteca %s.', coalesce(library, '')));
    END IF;
    EXECUTE format('DROP SCHEMA %I CASCADE', qsys2.cl_schema(library));
    PERFORM qsys2.si_forget_library(library);
    RAISE NOTICE 'Biblioteca % borrada.', library;
END
$$;

-- DLTF FILE(library/name): a table, a view, an alias or an index (20_catalog.sql says
-- which is which); *LIBL or no library looks along the path.
CREATE PROCEDURE qsys2.cl_dltf(command varchar)
LANGUAGE plpgsql AS $$
DECLARE
    file varchar := qsys2.cl_parm(command, 'FILE', 1);
    f    record;
BEGIN
    IF file IS NULL THEN
        PERFORM qsys2.cl_fail('CPD0071: DLTF: falta el parámetro FILE.');
    END IF;
    SELECT * INTO f FROM qsys2.cl_files(file, 'TVIA', false) LIMIT 1;
    IF f.file_oid IS NULL THEN
        PERFORM qsys2.cl_fail(format('CPF2105: No se encuentra el objeto %s de tipo *FILE.', upper(file)));
    END IF;
    EXECUTE format('DROP %s %s', CASE f.kind WHEN 'T' THEN 'TABLE' WHEN 'I' THEN 'INDEX' ELSE 'VIEW' END,
                   f.file_oid::regclass);
    RAISE NOTICE 'Archivo % de la biblioteca % borrado.', f.system_name, f.library;
END
$$;

INSERT INTO qsys2.cl_commands (command_name, handler) VALUES
    ('CRTLIB', 'qsys2.cl_crtlib'),
    ('DLTLIB', 'qsys2.cl_dltlib'),
    ('DLTF', 'qsys2.cl_dltf');
