-- Stand-in for the base of an IBM i system: the system schemas, the one-row table
-- SYSIBM.SYSDUMMY1, the system values (QSYS2.SYSTEM_VALUE_INFO, read through
-- SYSTOOLS.GET_SYSTEM_VALUE) and the system name (the CURRENT SERVER special register).
-- Loaded by ibmi.sh with psql variables system_name, release and db.
--
-- A library is a schema. Db2 folds ordinary names to upper case and PostgreSQL to lower
-- case, so the library MIBETO is the schema mibeto; names come back in upper case through
-- the stub driver (stubs/JtOpen).

CREATE SCHEMA qsys2;
CREATE SCHEMA sysibm;
CREATE SCHEMA systools;
GRANT USAGE ON SCHEMA qsys2, sysibm, systools TO PUBLIC;

-- The table with one row that Db2 offers for queries without a table.
CREATE VIEW sysibm.sysdummy1 (ibmreqd) AS VALUES ('Y'::char(1));
GRANT SELECT ON sysibm.sysdummy1 TO PUBLIC;

-- System values: a plain table (PostgreSQL has no notion of them), which a test or a try
-- fills or changes. The release the system reports is the value QRELEASE; the date format
-- and separators are the system's as shipped (QDATFMT MDY, QDATSEP '/', QTIMSEP ':').
CREATE TABLE qsys2.system_value_info (
    system_value_name       varchar(10) PRIMARY KEY,
    current_numeric_value   bigint,
    current_character_value varchar(1280)
);
GRANT SELECT ON qsys2.system_value_info TO PUBLIC;

INSERT INTO qsys2.system_value_info (system_value_name, current_character_value)
VALUES ('QRELEASE', :'release'), ('QDATFMT', 'MDY'), ('QDATSEP', '/'), ('QTIMSEP', ':');

CREATE FUNCTION systools.get_system_value(name varchar) RETURNS varchar
LANGUAGE sql STABLE AS $$
    SELECT coalesce(current_character_value, current_numeric_value::varchar)
      FROM qsys2.system_value_info
     WHERE system_value_name = upper(name)
$$;

-- The system name: the name of the local relational database, which is the system's own.
ALTER DATABASE :"db" SET ibmi.system_name = :'system_name';

CREATE FUNCTION sysibm.current_server() RETURNS varchar
LANGUAGE sql STABLE AS $$ SELECT current_setting('ibmi.system_name', true)::varchar $$;
