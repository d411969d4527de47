using MibeTo.Core.Model;

namespace MibeTo.Core.Abstractions;

/// <summary>
/// Resultado de comprobar una conexión. El asistente lo muestra también
/// cuando sale bien: sirve para confirmar que las credenciales guardadas
/// siguen siendo buenas sin escribirlas de nuevo.
/// </summary>
/// <param name="Success">La conexión se abrió y el sistema respondió.</param>
/// <param name="Message">Texto para el usuario, en castellano.</param>
/// <param name="Reason">Causa de fallo ya clasificada; Unknown si salió bien.</param>
/// <param name="Elapsed">Cuánto ha tardado la prueba de principio a fin.</param>
public sealed record ConnectionTestResult(
    bool Success,
    string Message,
    Db2ConnectionFailureReason Reason = Db2ConnectionFailureReason.Unknown,
    TimeSpan Elapsed = default)
{
    /// <summary>Lo que se confirma al conseguir entrar.</summary>
    public static ConnectionTestResult Ok(string message, TimeSpan elapsed) =>
        new(true, message, Db2ConnectionFailureReason.Unknown, elapsed);

    /// <summary>Lo que se comunica al no conseguirlo, con su sugerencia.</summary>
    public static ConnectionTestResult Fail(
        Db2ConnectionFailureReason reason,
        string message,
        string? suggestion = null,
        TimeSpan elapsed = default) =>
        new(false, message, reason, elapsed) { Suggestion = suggestion };

    /// <summary>Nombre con que se identifica el sistema.</summary>
    public string? SystemName { get; init; }

    /// <summary>Versión del sistema al que se ha conectado.</summary>
    public Db2Release? Release { get; init; }

    /// <summary>Perfil con el que se ha reconocido el sistema.</summary>
    public string? UserName { get; init; }

    /// <summary>
    /// Qué hacer a continuación. Se muestra aparte del mensaje.
    /// </summary>
    public string? Suggestion { get; init; }
}
