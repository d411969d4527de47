using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using MibeTo.Core.Abstractions;
using MibeTo.Impact.Abstractions;
using MibeTo.Impact.Model;

namespace MibeTo.Catalog;

/// <summary>
/// Simula el efecto de los cambios obteniendo las huellas de formato resultantes.
/// </summary>
/// <remarks>
/// <para>
/// DB2 for i revisa la huella del formato al abrir un archivo. Para saber qué le va a
/// ocurrir a un programa se crea, en una biblioteca desechable, una copia de la tabla
/// y de sus dependientes, se aplica sobre ellas el cambio y se lee la huella resultante
/// del comando <c>DSPFD</c>.
/// </para>
/// <para>
/// Crear una biblioteca requiere autoridad. Cuando no se tiene,
/// <see cref="CanSimulateAsync"/> devuelve false.
/// </para>
/// </remarks>
public sealed class FormatSimulator : IFormatSimulator
{
    /// <summary>Prefijo de las bibliotecas temporales, para poder limpiar las que sobren.</summary>
    public const string LibraryPrefix = "ODBSIM";

    /// <summary>
    /// Names are interpolated straight into CL commands and SQL text, so only these characters
    /// pass; spaces, quotes, parentheses or an empty value are rejected.
    /// </summary>
    private static readonly Regex NombreSistema = new(@"^[A-Za-z0-9$#@_.]+$", RegexOptions.CultureInvariant);

    private readonly IDb2Connection _connection;
    private readonly ILogger _logger;
    private readonly string? _fixedLibrary;

    /// <summary>Inicializa una instancia de la clase <see cref="FormatSimulator"/>.</summary>
    /// <param name="connection">Conexión activa.</param>
    /// <param name="library">
    /// Biblioteca a usar. null para crear y borrar una temporal; con valor, se conserva
    /// entre ejecuciones (útil de cara al soporte técnico).
    /// </param>
    /// <param name="logger">Servicio de registro.</param>
    public FormatSimulator(
        IDb2Connection connection,
        string? library = null,
        ILogger<FormatSimulator>? logger = null)
    {
        ArgumentNullException.ThrowIfNull(connection);
        _connection = connection;
        // A blank or whitespace-only value means temporary-library mode. The name is trimmed and
        // upper-cased before validation, so " mylib " is stored as "MYLIB".
        _fixedLibrary = string.IsNullOrWhiteSpace(library) ? null : Validar(library.Trim().ToUpperInvariant(), nameof(library));
        _logger = logger ?? NullLogger<FormatSimulator>.Instance;
    }

    /// <inheritdoc />
    public async Task<bool> CanSimulateAsync(CancellationToken cancellationToken = default)
    {
        var library = Nombre();
        var borrar = false;
        try
        {
            await _connection.ExecuteCommandAsync(
                $"CRTLIB LIB({library}) TEXT('MibeTo - prueba de autoridad')",
                cancellationToken).ConfigureAwait(false);
            // Set only after CRTLIB succeeds, so the finally block deletes only a library this
            // call created.
            borrar = true;
            return true;
        }
        catch (Db2Exception error) when (error.Message.Contains("CPF2111", StringComparison.Ordinal))
        {
            // Ya existe: la indicada por quien llama se limpia; una temporal con ese nombre no es nuestra y no se toca.
            borrar = YaExiste(error);
            return true;
        }
        catch (Db2Exception error)
        {
            _logger.LogInformation(error, "No hay autoridad para crear la biblioteca de simulación.");
            // Any other Db2 error, not only an authority one, answers false. Exceptions of other
            // types propagate.
            return false;
        }
        finally
        {
            if (borrar)
            {
                // CancellationToken.None lets cleanup run even when the caller's token is already
                // cancelled.
                await BorrarAsync(library, CancellationToken.None).ConfigureAwait(false);
            }
        }
    }

    /// <inheritdoc />
    public async Task<SimulationResult> SimulateAsync(
        string library,
        string table,
        IReadOnlyList<DependentObject> dependents,
        IReadOnlyList<ImpactChange> changes,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(library);
        ArgumentException.ThrowIfNullOrWhiteSpace(table);
        ArgumentNullException.ThrowIfNull(dependents);
        ArgumentNullException.ThrowIfNull(changes);

        var origen = Validar(library.Trim().ToUpperInvariant(), nameof(library));
        var archivo = Validar(table.Trim().ToUpperInvariant(), nameof(table));
        var simulacion = Nombre();

        var huellas = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var aplicadas = new List<string>();
        var fallidas = new List<string>();
        var duplicados = new List<DependentObject>();
        var creada = false;

        try
        {
            try
            {
                await _connection.ExecuteCommandAsync(
                    $"CRTLIB LIB({simulacion}) TEXT('MibeTo - simulacion de huella')",
                    cancellationToken).ConfigureAwait(false);
            }
            catch (Db2Exception error) when (YaExiste(error))
            {
                // La biblioteca indicada ya existe: se usa tal cual.
            }
            // Set only after creating or reusing the library. If CRTLIB fails any other way, the
            // finally block removes nothing, so a temporary name already taken by someone else is
            // left alone.
            creada = true;

            // La tabla y los dependientes sólo con su formato, que es lo único que mira
            // el sistema.
            await _connection.ExecuteCommandAsync(
                $"CRTDUPOBJ OBJ({archivo}) FROMLIB({origen}) OBJTYPE(*FILE) " +
                $"TOLIB({simulacion}) DATA(*NO)",
                cancellationToken).ConfigureAwait(false);

            foreach (var dependiente in dependents.Where(d => d.SharesFormat))
            {
                // Invalid names are skipped with a warning instead of throwing, because they would
                // be interpolated into the command.
                if (!EsNombreValido(dependiente.Name) || !EsNombreValido(dependiente.Library))
                {
                    _logger.LogWarning("No se pudo duplicar el dependiente {Nombre}.", dependiente.QualifiedName);
                    continue;
                }

                try
                {
                    await _connection.ExecuteCommandAsync(
                        $"CRTDUPOBJ OBJ({dependiente.Name}) FROMLIB({dependiente.Library}) " +
                        $"OBJTYPE(*FILE) TOLIB({simulacion}) DATA(*NO)",
                        cancellationToken).ConfigureAwait(false);
                    // Only dependents duplicated here get a fingerprint later. Failed ones are
                    // missing from the result, not reported as empty.
                    duplicados.Add(dependiente);
                }
                catch (Db2Exception error)
                {
                    _logger.LogWarning(error, "No se pudo duplicar el dependiente {Nombre}.", dependiente.QualifiedName);
                }
            }

            // Los cambios se aplican sobre la biblioteca de simulación. Se reescribe la
            // sentencia porque quien la construyó apuntaba a la tabla real.
            foreach (var cambio in changes.Where(c => c.Severity != ImpactSeverity.None))
            {
                // Reescribir throws InvalidOperationException, which this catch does not handle.
                // The whole simulation then aborts, after cleanup.
                var sql = Reescribir(cambio.Sql, origen, archivo, simulacion);
                try
                {
                    await _connection.ExecuteAsync(sql, cancellationToken: cancellationToken)
                        .ConfigureAwait(false);
                    // The original statement is recorded, not the rewritten one, so callers can
                    // match it against their input.
                    aplicadas.Add(cambio.Sql);
                }
                catch (Db2Exception error)
                {
                    _logger.LogInformation(error, "No se pudo simular «{Sql}».", cambio.Sql);
                    fallidas.Add(cambio.Sql);
                }
            }

            var lector = new ImpactInfoReader(_connection);

            // Fingerprints are read only after every change is applied, so they reflect the
            // combined effect. Keys compare case-insensitively.
            huellas[archivo] = await HuellaAsync(lector, simulacion, archivo, cancellationToken).ConfigureAwait(false);
            foreach (var dependiente in duplicados)
            {
                huellas[dependiente.Name] = await HuellaAsync(lector, simulacion, dependiente.Name, cancellationToken)
                    .ConfigureAwait(false);
            }

            return new SimulationResult(huellas, aplicadas, fallidas);
        }
        finally
        {
            if (creada)
            {
                await BorrarAsync(simulacion, CancellationToken.None).ConfigureAwait(false);
            }
        }
    }

    private static async Task<string> HuellaAsync(
        ImpactInfoReader lector,
        string library,
        string file,
        CancellationToken cancellationToken)
    {
        var formatos = await lector.ReadRecordFormatsAsync(library, file, cancellationToken).ConfigureAwait(false);
        // Only the first record format counts. An empty string means no format was returned.
        return formatos.FirstOrDefault()?.LevelId ?? string.Empty;
    }

    /// <summary>
    /// Reescribe una sentencia para que apunte a la biblioteca de simulación.
    /// </summary>
    /// <remarks>
    /// Sólo se sustituye la referencia a la tabla objetivo. Si la sentencia menciona otra
    /// biblioteca —por ejemplo un trigger suyo, un procedimiento externo o un programa
    /// que la copia— se le sigue aplicando, porque ese objeto existe fuera de la
    /// simulación y, por tanto, el cálculo acabaría modificando estructura real.
    /// </remarks>
    internal static string Reescribir(string sql, string library, string table, string simulation)
    {
        // With library MYLIB, table CLIENTES and simulation ODBSIM0042, "ALTER TABLE
        // mylib.clientes ..." becomes "ALTER TABLE ODBSIM0042.CLIENTES ...". Matching ignores
        // case, and the replacement uses the stored upper-case names.
        var salida = sql;
        foreach (var (original, sustituto) in new[]
                 {
                     ($"\"{library}\".\"{table}\"", $"\"{simulation}\".\"{table}\""),
                     ($"{library}.{table}", $"{simulation}.{table}"),
                     ($"\"{library}\"/\"{table}\"", $"\"{simulation}\"/\"{table}\""),
                     ($"{library}/{table}", $"{simulation}/{table}"),
                 })
        {
            salida = salida.Replace(original, sustituto, StringComparison.OrdinalIgnoreCase);
        }

        // Any unquoted reference left after the replacements means a form not covered above. The
        // statement is refused rather than run against the real table.
        if (salida.Contains(library + "." + table, StringComparison.OrdinalIgnoreCase) ||
            salida.Contains(library + "/" + table, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                $"La sentencia sigue apuntando a {library}/{table} después de reescribirla para " +
                "la simulación. No se ejecuta: simular no puede acabar modificando la tabla real." +
                Environment.NewLine + sql);
        }

        return salida;
    }

    private static bool EsNombreValido(string? nombre)
    {
        return !string.IsNullOrEmpty(nombre) && NombreSistema.IsMatch(nombre);
    }

    private static string Validar(string nombre, string parametro)
    {
        if (!EsNombreValido(nombre))
        {
            throw new ArgumentException($"Nombre de objeto no válido: {nombre}", parametro);
        }

        return nombre;
    }

    /// <summary>CPF2111 al crear la biblioteca indicada por quien llama: ya existe, y se reutiliza.</summary>
    private bool YaExiste(Db2Exception error) =>
        _fixedLibrary is not null && error.Message.Contains("CPF2111", StringComparison.Ordinal);

    private string Nombre()
    {
        if (_fixedLibrary is { Length: > 0 })
        {
            return _fixedLibrary;
        }

        // TickCount64 of 123456789 gives 6789 and "ODBSIM6789". A value of 42 gives "ODBSIM0042",
        // so the name is always 10 characters.
        var aleatorio = (Environment.TickCount64 % 10000).ToString("D4", CultureInfo.InvariantCulture);
        return LibraryPrefix + aleatorio;
    }

    private async Task BorrarAsync(string library, CancellationToken cancellationToken)
    {
        try
        {
            // A fixed library is only cleared so it survives between runs. A temporary one is
            // deleted.
            if (_fixedLibrary is { Length: > 0 })
            {
                await _connection.ExecuteCommandAsync($"CLRLIB LIB({library})", cancellationToken)
                    .ConfigureAwait(false);
            }
            else
            {
                await _connection.ExecuteCommandAsync($"DLTLIB LIB({library})", cancellationToken)
                    .ConfigureAwait(false);
            }
        }
        catch (Db2Exception error)
        {
            // Failures are logged, not thrown, so cleanup inside a finally block never replaces
            // the result or the original exception.
            _logger.LogWarning(error, "No se pudo borrar la biblioteca de simulación {Lib}. Hay que borrarla a mano.", library);
        }
    }
}
