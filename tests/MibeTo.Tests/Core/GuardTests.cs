/*
 * Pins down the guard that checks SQL statements and CL commands before they run. Statements pass
 * only when they create, declare, alias or drop an object in QTEMP. Commands pass only when they
 * are on the allowed list and send any outfile to QTEMP, or, for DLTF, delete a file in QTEMP. An
 * accepted input returns its verb in upper case, and a rejected one throws Db2Exception with a
 * specific phrase. The second class checks the change gate, which either lets every change through
 * or blocks each one with a reason.
 */
using MibeTo.Core.Abstractions;
using Xunit;

namespace MibeTo.Tests.Core;

public class TemporaryOperationGuardTests
{
    /// <summary>
    /// Lower-case keywords, a quoted "QTEMP" schema and a semicolon inside a string literal all
    /// pass, so the guard ignores case, removes the quotes and does not split on quoted semicolons;
    /// the multi-word verb comes back whole.
    /// </summary>
    [Theory]
    [InlineData("CREATE TABLE QTEMP.T(COL INT)", "CREATE TABLE")]
    [InlineData("create table \"QTEMP\".ODBDIF (A CHAR(1) DEFAULT ';')", "CREATE TABLE")]
    [InlineData("DECLARE GLOBAL TEMPORARY TABLE SESION (A INT)", "DECLARE GLOBAL TEMPORARY TABLE")]
    [InlineData("CREATE ALIAS QTEMP.SRC FOR VENTAS.CLIENTES (MBR2)", "CREATE ALIAS")]
    [InlineData("DROP TABLE qtemp.ODBDIF", "DROP TABLE")]
    public void EnsureTemporaryStatement_AdmiteSoloQtemp(string sql, string verb) =>
        Assert.Equal(verb, TemporaryOperationGuard.EnsureTemporaryStatement(sql));

    /// <summary>
    /// An unqualified name counts as not pointing at QTEMP, and a second statement after a
    /// semicolon is refused even when the first is valid. DELETE is not a temporary verb, and a
    /// bare verb gets its own "no object name" message.
    /// </summary>
    [Theory]
    [InlineData("CREATE TABLE VENTAS.T (A INT)", "no apunta a QTEMP")]
    [InlineData("CREATE TABLE T (A INT)", "no apunta a QTEMP")]
    [InlineData("DROP TABLE QTEMP.T; DROP TABLE VENTAS.CLIENTES", "punto y coma")]
    [InlineData("DELETE FROM QTEMP.T", "no es una sentencia temporal")]
    [InlineData("CREATE TABLE", "sin nombre de objeto")]
    public void EnsureTemporaryStatement_Rechaza(string sql, string texto)
    {
        var ex = Assert.Throws<Db2Exception>(() => TemporaryOperationGuard.EnsureTemporaryStatement(sql));
        // Only a fragment of the message is compared, ordinally, so these Spanish phrases and
        // their accents are part of the contract.
        Assert.Contains(texto, ex.Message, StringComparison.Ordinal);
    }

    /// <summary>
    /// A library prefix such as QSYS/ is stripped before the verb is returned, and lower-case
    /// commands are upper-cased.
    /// </summary>
    [Theory]
    [InlineData("DSPFD FILE(VENTAS/CLIENTES) TYPE(*ACCPTH) OUTPUT(*OUTFILE) OUTFILE(QTEMP/ODBACC)", "DSPFD")]
    [InlineData("QSYS/DSPOBJD OBJ(VENTAS/*ALL) OBJTYPE(*FILE)", "DSPOBJD")]
    [InlineData("dsppgmref pgm(VENTAS/*ALL) output(*outfile) outfile(qtemp/REFS)", "DSPPGMREF")]
    [InlineData("DLTF FILE(QTEMP/ODBFFD)", "DLTF")]
    public void EnsureReadOnlyCommand_AdmiteLecturasConOutfileEnQtemp(string command, string verb) =>
        Assert.Equal(verb, TemporaryOperationGuard.EnsureReadOnlyCommand(command));

    /// <summary>
    /// Each rejection path has its own phrase: verb not listed, outfile outside QTEMP, *OUTFILE
    /// without OUTFILE, and DLTF on a non-QTEMP or unqualified file.
    /// </summary>
    [Theory]
    [InlineData("CRTLIB LIB(PRUEBA)", "no está en la lista")]
    [InlineData("DSPFFD FILE(A/B) OUTPUT(*OUTFILE) OUTFILE(VENTAS/CAMPOS)", "OUTFILE(QTEMP/NOMBRE)")]
    [InlineData("DSPFD FILE(A/B) OUTPUT(*OUTFILE)", "sin decir OUTFILE")]
    [InlineData("DLTF FILE(VENTAS/CLIENTES)", "solo se admite sobre QTEMP")]
    [InlineData("DLTF CLIENTES", "solo se admite sobre QTEMP")]
    public void EnsureReadOnlyCommand_Rechaza(string command, string texto)
    {
        var ex = Assert.Throws<Db2Exception>(() => TemporaryOperationGuard.EnsureReadOnlyCommand(command));
        Assert.Contains(texto, ex.Message, StringComparison.Ordinal);
    }

    /// <summary>
    /// The whole qualifier before the separator must be QTEMP, ignoring case and quotes, so
    /// QTEMPX.Y is false, and a name with no separator is false.
    /// </summary>
    [Theory]
    [InlineData("QTEMP.X", '.', true)]
    [InlineData("\"qtemp\".X", '.', true)]
    [InlineData("QTEMP/X", '/', true)]
    [InlineData("QTEMPX.Y", '.', false)]
    [InlineData("X", '.', false)]
    public void EsDeQtemp(string name, char separator, bool expected) =>
        Assert.Equal(expected, TemporaryOperationGuard.EsDeQtemp(name, separator));
}

public class ChangeGateTests
{
    [Fact]
    public void AlwaysAllow_DejaPasar()
    {
        // The shared always-allow instance lets Require return normally and reports no blocked
        // reason.
        IChangeGate gate = AlwaysAllowChangeGate.Instance;

        gate.Require("ALTER TABLE");
        Assert.True(gate.AllowsChanges);
        Assert.Null(gate.BlockedReason);
    }

    [Fact]
    public void Blocked_LanzaConMotivoYOperacion()
    {
        IChangeGate gate = new BlockedChangeGate("Licencia caducada");

        var ex = Assert.Throws<Db2ChangesBlockedException>(() => gate.Require("ALTER TABLE"));

        Assert.False(gate.AllowsChanges);
        Assert.IsAssignableFrom<Db2Exception>(ex);
        // Require prefixes the reason with the operation and a colon, while an exception built
        // directly from a reason carries only the reason; a whitespace-only reason is refused at
        // construction.
        Assert.Equal("ALTER TABLE: Licencia caducada", ex.Message);
        Assert.Equal("Licencia caducada", ex.Reason);
        Assert.Equal("Licencia caducada", new Db2ChangesBlockedException("Licencia caducada").Message);
        Assert.ThrowsAny<ArgumentException>(() => new BlockedChangeGate(" "));
    }
}
