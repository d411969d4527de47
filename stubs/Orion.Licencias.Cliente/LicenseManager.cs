// Stand-in del cliente de licencias del fabricante (Orion.Licencias.Cliente), escrito a partir de
// sus llamadas en 010_MibeToLicensing; no es el producto.
using System.Text.Json;

namespace Orion.Licencias.Cliente;

/// <summary>
/// La licencia de este equipo: el estado sin conexión sale del almacén local y las operaciones
/// (prueba, activación, revalidación, liberación) van al servidor, que en este stand-in las rechaza.
/// </summary>
public sealed class LicenseManager
{
    private readonly LicenseOptions _options;
    private readonly LicenseStore _store;
    private readonly LicenseClient _client;
    private readonly IMachineFingerprint _fingerprint;

    public LicenseManager(LicenseOptions options, LicenseStore store, LicenseClient client, IMachineFingerprint fingerprint)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(client);
        ArgumentNullException.ThrowIfNull(fingerprint);
        _options = options;
        _store = store;
        _client = client;
        _fingerprint = fingerprint;
    }

    public string Fingerprint => _fingerprint.Compute();

    /// <summary>Los últimos caracteres de la clave guardada.</summary>
    public string? KeySuffix => _store.ReadKey() is { Length: > 5 } clave ? clave[^5..] : null;

    public DateTimeOffset Now => DateTimeOffset.UtcNow;

    /// <summary>El estado sin conexión, a partir de lo que guarda el almacén local.</summary>
    public LicenseState Resolve()
    {
        StoredLicense? guardada;
        try
        {
            guardada = _store.Read();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return new LicenseState { Status = LicenseStatus.Invalid };
        }

        if (guardada is null)
        {
            return new LicenseState { Status = LicenseStatus.NotActivated };
        }

        bool deEsteEquipo = string.Equals(guardada.SoftwareCode, _options.SoftwareCode, StringComparison.Ordinal)
            && string.Equals(guardada.Fingerprint, Fingerprint, StringComparison.Ordinal);

        // Solo la firma del servidor da por buena una licencia guardada, y este stand-in no tiene servidor
        // que firme: ninguna licencia guardada cuenta como concedida.
        return new LicenseState
        {
            Status = LicenseStatus.Invalid,
            Message = deEsteEquipo ? "La licencia guardada no está firmada por el servidor de licencias." : null,
            Holder = guardada.Holder,
            IsTrial = guardada.IsTrial,
            ExpiresUtc = guardada.ExpiresUtc,
            MaxActivations = guardada.MaxActivations,
            ActiveDevices = guardada.ActiveDevices,
        };
    }

    public bool ShouldRevalidate(LicenseState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        return state.Status is LicenseStatus.RevalidationAdvised or LicenseStatus.RevalidationOverdue;
    }

    public Task<LicenseState> StartTrialAsync(string email, string name, string? company, CancellationToken cancellationToken)
        => SendAsync("start-trial", cancellationToken);

    public Task<LicenseState> ActivateAsync(string key, string email, string name, string? company,
        CancellationToken cancellationToken)
        => SendAsync("activate", cancellationToken);

    public Task<LicenseState> RevalidateAsync(CancellationToken cancellationToken) => SendAsync("revalidate", cancellationToken);

    public Task<LicenseState> ReleaseAsync(CancellationToken cancellationToken) => SendAsync("release", cancellationToken);

    /// <summary>Un rechazo del servidor no cambia nada guardado: el estado sigue siendo el local, con el motivo.</summary>
    private async Task<LicenseState> SendAsync(string operacion, CancellationToken cancellationToken)
    {
        string motivo = await _client.SendAsync(operacion, cancellationToken).ConfigureAwait(false);
        return Resolve() with { Message = motivo };
    }
}
