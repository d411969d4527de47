/*
 * Test fixture that creates a library on the test IBM i connection, fills it with tables, a view,
 * partitioned files and catalog rows, and deletes it afterwards. xUnit calls InitializeAsync
 * before the tests that use it and DisposeAsync after them, so Db and Lib are ready by the time
 * any test runs. FilasAsync and SalidaAsync turn query results, or the outfile written by a
 * command, into rows of text for simple comparisons.
 */
using MibeTo.Core.Abstractions;
using Xunit;
using StandIn = MibeTo.Tests.Data.IbmiStandIn;

namespace MibeTo.Tests.Ibmi;

/// <summary>
/// Una biblioteca en el IBM i de las pruebas (stubs/ibmi), por <c>JtOpenConnectionFactory</c>: tablas con clave,
/// única y foránea, índice, vista, archivo de varios miembros, fuente con miembro, programa que usa dos archivos,
/// áreas de datos, espacio de usuario y un archivo por diario.
/// </summary>
public sealed class BibliotecaDePrueba : IAsyncLifetime
{
    /// <summary>
    /// Db is assigned in InitializeAsync and stays null until then.
    /// </summary>
    public IDb2Connection Db { get; private set; } = null!;
    /// <summary>
    /// The library name is fixed when the fixture is constructed, and every statement below is
    /// built from it.
    /// </summary>
    public string Lib { get; } = StandIn.NewLibrary();

    public async Task InitializeAsync()
    {
        Db = await StandIn.OpenAsync();
        // The library must exist before any table is created. CRTLIB is a CL command, so it goes
        // through ExecuteCommandAsync instead of ExecuteAsync.
        await Db.ExecuteCommandAsync($"CRTLIB LIB({Lib}) TEXT('Biblioteca de prueba')");
        // The order of these statements matters. CLIENTES precedes PEDIDOS, which references it;
        // partitions follow their parent table; the index and view follow their tables; and each
        // insert follows the table it fills.
        string[] sentencias =
        [
            $"CREATE TABLE {Lib}.CLIENTES (ID INTEGER NOT NULL PRIMARY KEY, NOMBRE VARCHAR(40) NOT NULL, " +
            "SALDO DECIMAL(9, 2) DEFAULT 0, ALTA DATE, CODIGO_POSTAL_LARGO CHAR(5) UNIQUE)",
            $"COMMENT ON TABLE {Lib}.CLIENTES IS 'Clientes'",
            $"COMMENT ON COLUMN {Lib}.CLIENTES.NOMBRE IS 'Nombre del cliente'",
            $"CREATE TABLE {Lib}.PEDIDOS (NUM BIGINT GENERATED ALWAYS AS IDENTITY PRIMARY KEY, " +
            $"CLIENTE INTEGER REFERENCES {Lib}.CLIENTES ON DELETE CASCADE, IMPORTE DECIMAL(11, 2) CHECK (IMPORTE >= 0))",
            $"CREATE INDEX PEDCLI ON {Lib}.PEDIDOS (CLIENTE, IMPORTE DESC)",
            $"CREATE VIEW {Lib}.VCLIENTES AS SELECT C.ID, C.NOMBRE, P.IMPORTE FROM {Lib}.CLIENTES C " +
            $"JOIN {Lib}.PEDIDOS P ON P.CLIENTE = C.ID",
            $"CREATE TABLE {Lib}.VENTAS (MES CHAR(10), ARTICULO CHAR(6), UNIDADES INTEGER) PARTITION BY LIST (MES)",
            $"CREATE TABLE {Lib}.VENTAS_1 PARTITION OF {Lib}.VENTAS FOR VALUES IN ('ENERO')",
            $"CREATE TABLE {Lib}.VENTAS_2 PARTITION OF {Lib}.VENTAS FOR VALUES IN ('FEBRERO')",
            $"CREATE TABLE {Lib}.QRPGLESRC (MIEMBRO VARCHAR(10), SRCSEQ DECIMAL(6, 2), SRCDAT DECIMAL(6, 0), " +
            "SRCDTA CHAR(80)) PARTITION BY LIST (MIEMBRO)",
            $"CREATE TABLE {Lib}.QRPGLESRC_1 PARTITION OF {Lib}.QRPGLESRC FOR VALUES IN ('PGMA')",
            $"CREATE TABLE {Lib}.APUNTES (ID INTEGER, CONCEPTO CHAR(10), IMPORTE DECIMAL(7, 2))",
            $"INSERT INTO {Lib}.CLIENTES VALUES (1, 'Ana', 10, '2024-01-31', '28001'), (2, 'Luis', 20, NULL, '28002')",
            $"INSERT INTO {Lib}.PEDIDOS (CLIENTE, IMPORTE) VALUES (1, 5), (1, 7.5), (2, 9)",
            $"INSERT INTO {Lib}.VENTAS (ARTICULO, UNIDADES) VALUES ('A1', 3), ('A2', 4)",
            $"INSERT INTO {Lib}.VENTAS VALUES ('FEBRERO', 'A1', 5)",
            $"INSERT INTO {Lib}.QRPGLESRC (SRCSEQ, SRCDAT, SRCDTA) VALUES (2, 240102, 'dsply ''hola'';'), (1, 240101, '**free')",
            $"INSERT INTO QSYS2.MEMBER_ATTRIBUTES VALUES ('{Lib}', 'QRPGLESRC', 'PGMA', 'RPGLE', 'Programa A')",
            "INSERT INTO QSYS2.PROGRAM_INFO (PROGRAM_LIBRARY, PROGRAM_NAME, PROGRAM_ATTRIBUTE, TEXT_DESCRIPTION, " +
            $"SQL_STATEMENT_COUNT) VALUES ('{Lib}', 'PGMA', 'SQLRPGLE', 'Programa A', 1)",
            "INSERT INTO QSYS2.BOUND_MODULE_INFO (PROGRAM_LIBRARY, PROGRAM_NAME, BOUND_MODULE, MODULE_ATTRIBUTE, " +
            $"SOURCE_FILE_LIBRARY, SOURCE_FILE, SOURCE_FILE_MEMBER, SQL_STATEMENT_COUNT) VALUES ('{Lib}', 'PGMA', 'PGMA', " +
            $"'SQLRPGLE', '{Lib}', 'QRPGLESRC', 'PGMA', 1)",
            "INSERT INTO QSYS2.BOUND_SRVPGM_INFO (PROGRAM_LIBRARY, PROGRAM_NAME, BOUND_SERVICE_PROGRAM_LIBRARY, " +
            $"BOUND_SERVICE_PROGRAM) VALUES ('{Lib}', 'PGMA', 'QSYS', 'QRNXIE')",
            $"INSERT INTO QSYS2.PROGRAM_EXPORT_IMPORT_INFO VALUES ('{Lib}', 'PGMA', '*PGM', 'QRNX_MAIN', '*PROCIMP')",
            "INSERT INTO QSYS2.SYSPROGRAMSTMTSTAT (PROGRAM_SCHEMA, PROGRAM_NAME, MODULE_NAME, STATEMENT_NUMBER, " +
            $"STATEMENT_TEXT) VALUES ('{Lib}', 'PGMA', 'PGMA', 1, 'SELECT NOMBRE FROM CLIENTES')",
            "INSERT INTO QSYS2.PROGRAM_REFERENCES (PROGRAM_LIBRARY, PROGRAM_NAME, OBJECT_LIBRARY, OBJECT_NAME, " +
            $"FILE_USAGE) VALUES ('{Lib}', 'PGMA', '{Lib}', 'CLIENTES', 1), ('{Lib}', 'PGMA', '*LIBL', 'PEDIDOS', 6)",
            $"INSERT INTO QSYS2.DATA_AREA_INFO VALUES ('{Lib}', 'CONTADOR', '*DEC', 5, 2, '42.00', 'Contador'), " +
            $"('{Lib}', 'NOMBRE', '*CHAR', 10, NULL, 'Ana', 'Nombre')",
            $"INSERT INTO QSYS2.USER_SPACES VALUES ('{Lib}', 'ESPACIO', 'Espacio', ?)",
            "INSERT INTO QSYS2.JOURNALED_OBJECTS (OBJECT_LIBRARY, OBJECT_NAME, JOURNAL_LIBRARY, JOURNAL_NAME, " +
            $"JOURNAL_IMAGES) VALUES ('{Lib}', 'APUNTES', '{Lib}', 'QSQJRN', '*BOTH')",
        ];
        // Only the USER_SPACES insert contains a '?', so it alone receives the byte array
        // parameter, and every other statement runs without parameters.
        foreach (var sql in sentencias)
            await Db.ExecuteAsync(sql, sql.Contains('?') ? [new byte[] { 0xC1, 0xC2, 0x00, 0xFF }] : null);
    }

    public async Task DisposeAsync()
    {
        // The library is deleted while the connection is still open, and the connection is
        // disposed only afterwards.
        await Db.ExecuteCommandAsync($"DLTLIB LIB({Lib})");
        await Db.DisposeAsync();
    }

    /// <summary>Las filas de una consulta, cada una con sus valores separados por un blanco.</summary>
    public async Task<List<string>> FilasAsync(string sql, params object?[] parametros) =>
        [.. (await Db.QueryAsync(sql, parametros)).Rows.Select(f => string.Join(' ', f.Values.Select(v => $"{v}".TrimEnd())).TrimEnd())];

    /// <summary>Un mandato que escribe un archivo de salida en QTEMP, y las filas que deja.</summary>
    public async Task<List<string>> SalidaAsync(string mandato, string archivo, string columnas)
    {
        // OUTMBR(*FIRST *REPLACE) overwrites the outfile member, so calling again with the same
        // file name replaces the earlier rows.
        await Db.ExecuteReadOnlyCommandAsync($"{mandato} OUTPUT(*OUTFILE) OUTFILE(QTEMP/{archivo}) OUTMBR(*FIRST *REPLACE)");
        // The caller chooses which columns to read back. FilasAsync trims trailing blanks from
        // each value and from the joined row.
        return await FilasAsync($"SELECT {columnas} FROM QTEMP.{archivo}");
    }
}
