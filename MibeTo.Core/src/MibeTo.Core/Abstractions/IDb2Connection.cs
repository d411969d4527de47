using System.Data;
using MibeTo.Core.Model;

namespace MibeTo.Core.Abstractions;

/// <summary>
/// Una conexión viva a un IBM i. La base de datos es el propio sistema
/// (Db2 for i), así que en esta máquina no hay ningún servidor que
/// instalar.
/// </summary>
public interface IDb2Connection : IAsyncDisposable
{
    /// <summary>
    /// This is only the state held in memory. After a silent network loss it can stay true; use
    /// IsAliveAsync to find out.
    /// </summary>
    bool IsOpen { get; }

    /// <summary>
    /// Comprueba de verdad que la conexión responde, sin confiar en el
    /// estado que ADO.NET guarda en memoria.
    /// </summary>
    /// <remarks>
    /// La red no avisa cuando se va: un puente de proceso que muere, un
    /// cable o una WLAN que se caen sin cerrar la conexión TCP, y Db2 for
    /// i solo se entera cuando falla una comunicación. Hasta entonces
    /// <c>IsOpen</c> sigue diciendo que todo va bien.
    /// </remarks>
    Task<bool> IsAliveAsync(int timeoutSeconds = 5, CancellationToken cancellationToken = default);
    /// <summary>
    /// The name the system gives on connecting. ConnectionTestResult.SystemName shows the same kind
    /// of value after a test.
    /// </summary>
    string SystemName { get; }

    /// <summary>Usuario con el que se ha iniciado sesión.</summary>
    string UserName { get; }

    /// <summary>Versión y nivel del sistema, para activar o desactivar funciones.</summary>
    Db2Release Release { get; }

    /// <summary>
    /// <see langword="true"/> si la conexión apunta a un entorno de producción.
    /// </summary>
    bool IsProduction { get; }

    /// <summary>
    /// <see langword="true"/> si la conexión rechaza cualquier sentencia
    /// que modifique datos o definiciones. La comprueba esta capa, que es
    /// por donde pasan todas las sentencias.
    /// </summary>
    bool IsReadOnly { get; }

    /// <summary>
    /// IsReadOnly and IsProduction describe the profile, not the session, so they are meaningful
    /// before the connection opens.
    /// </summary>
    Task OpenAsync(CancellationToken cancellationToken = default);

    Task CloseAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// The parameters have no names, so they are matched by their position in the list, and
    /// elements may be null. PreviewDataAsync passes 1000 to maxRows here.
    /// </summary>
    Task<Db2QueryResult> QueryAsync(
        string sql, IReadOnlyList<object?>? parameters = null, int maxRows = 0,
        CancellationToken cancellationToken = default);

    /// <summary>Devuelve las filas de una en una, sin lista intermedia.</summary>
    IAsyncEnumerable<Db2Row> StreamAsync(
        string sql, IReadOnlyList<object?>? parameters = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// This is the normal path for statements that change data or definitions, and the one that
    /// IsReadOnly refuses. QTEMP work that must also run read-only goes through
    /// ExecuteTemporaryAsync instead.
    /// </summary>
    Task<Db2ExecuteResult> ExecuteAsync(
        string sql, IReadOnlyList<object?>? parameters = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Llama a un procedimiento con parámetros de entrada, salida y
    /// entrada-salida.
    /// </summary>
    Task<Db2CallResult> CallAsync(
        string sql, IReadOnlyList<Db2Parameter> parameters, CancellationToken cancellationToken = default);

    /// <summary>
    /// Ejecuta un mandato CL en el servidor, vía QSYS2.QCMDEXC.
    /// </summary>
    Task<Db2ExecuteResult> ExecuteCommandAsync(string command, CancellationToken cancellationToken = default);

    /// <summary>
    /// Ejecuta una sentencia sobre QTEMP, también en una conexión de solo
    /// lectura (ver <see cref="TemporaryOperationGuard.EnsureTemporaryStatement"/>).
    /// </summary>
    Task<Db2ExecuteResult> ExecuteTemporaryAsync(string sql, CancellationToken cancellationToken = default);

    /// <summary>
    /// Ejecuta un mandato CL de solo lectura, también en una conexión de
    /// solo lectura (ver <see cref="TemporaryOperationGuard.EnsureReadOnlyCommand"/>).
    /// </summary>
    Task<Db2ExecuteResult> ExecuteReadOnlyCommandAsync(string command, CancellationToken cancellationToken = default);

    /// <param name="isolationLevel">
    /// Nivel de aislamiento. Bajarlo permite leer el catálogo sin acumular
    /// bloqueos.
    /// </param>
    Task<IDb2Transaction> BeginTransactionAsync(
        IsolationLevel isolationLevel = IsolationLevel.ReadCommitted, CancellationToken cancellationToken = default);

    /// <summary>Mensajes informativos del proveedor recibidos desde la última comprobación.</summary>
    IReadOnlyList<string> DrainMessages();

    /// <summary>Cambia el tiempo máximo de las llamadas que usan la conexión. Vuelve atrás al cerrarse.</summary>
    IDisposable UseQueryTimeout(int seconds);
}
