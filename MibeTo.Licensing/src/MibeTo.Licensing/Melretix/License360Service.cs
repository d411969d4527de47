using System.IO;
using Orion.Licencias.Cliente;
using MibeTo.Core.Infrastructure;
using MibeTo.Core.Security;

namespace MibeTo.Licensing.Melretix;

/// <summary>
/// La licencia de la clave servida por Melretix.
///
/// El equipo se calcula una única vez al arrancar y se reutiliza en cada
/// comprobación — calcularlo lanza procesos del sistema, y comprobar en cada
/// cuadro de diálogo sería un desperdicio gratuito.
/// </summary>
public sealed class License360Service : ILicense360Service
{
    /// <summary>Código del producto contra el que se piden las licencias.</summary>
    public const string Codigo = "ORIONDB2";

    private readonly LicenseManager _manager;
    private readonly LicenseOptions _options;

    /// <summary>
    /// Con el código de este producto y la versión indicada; la licencia se guarda
    /// en <c>licencia360.json</c> y sus secretos, cifrados.
    /// </summary>
    public License360Service(ISecretProtector protector, string version, int majorVersion)
        : this(new LicenseOptions
        {
            SoftwareCode = Codigo,
            Version = version,
            VersionMajor = majorVersion,
        }, protector)
    {
    }

    /// <summary>Con las opciones ya construidas (registro, huella y almacén a medida).</summary>
    public License360Service(LicenseOptions options, ISecretProtector protector, LicenseManager? manager = null)
    {
        ArgumentNullException.ThrowIfNull(options);
        _options = options;

        // La ruta y el cifrado van aquí, no en la librería: ella no sabe en qué
        // carpeta guarda esta instalación ni qué protección hay en cada SO.
        string ruta = Path.Combine(AppPaths.ConfigDirectory, "licencia360.json");

        // When a manager is passed in, the path and protector are not used. The default store
        // keeps the licence in licencia360.json, and its secrets go in
        // ProtectedLicenseSecretStore's own file in the same folder.
        _manager = manager ?? new LicenseManager(
            _options,
            new LicenseStore(ruta, new ProtectedLicenseSecretStore(protector)),
            new LicenseClient(_options),
            new DesktopMachineFingerprint());
    }

    public string SoftwareCode => _options.SoftwareCode;

    public string MachineFingerprint => _manager.Fingerprint;

    /// <summary>Dirección configurada del servidor, para mostrarla en la ventana; vacía si no se fijó.</summary>
    public string ServerAddress => _options.BaseAddress?.ToString() ?? string.Empty;

    /// <summary>
    /// Reads only local state and translates it. The manager decides whether the server is
    /// contacted.
    /// </summary>
    public LicenseSnapshot Evaluate() => Traducir(_manager.Resolve());

    public bool ShouldRevalidate(LicenseSnapshot state)
    {
        ArgumentNullException.ThrowIfNull(state);
        // `state` solo dicta el texto; la decisión la toma el estado guardado,
        // que es el que sabe la última vez que se habló con el servidor.
        return _manager.ShouldRevalidate(_manager.Resolve());
    }

    public async Task<LicenseOperationResult> StartTrialAsync(string email, string name,
        string? company = null, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(email);
        ArgumentException.ThrowIfNullOrWhiteSpace(name);

        // Inputs are trimmed, and a blank company is sent as null.
        LicenseState estado = await _manager.StartTrialAsync(
            email.Trim(), name.Trim(), Clean(company), cancellationToken).ConfigureAwait(false);

        return Result(estado, s => s.Status == LicenseStatus.Trial);
    }

    public async Task<LicenseOperationResult> ActivateAsync(string key, string email, string name,
        string? company = null, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(key);
        ArgumentException.ThrowIfNullOrWhiteSpace(email);
        ArgumentException.ThrowIfNullOrWhiteSpace(name);

        LicenseState estado = await _manager.ActivateAsync(
            key.Trim(), email.Trim(), name.Trim(), Clean(company), cancellationToken).ConfigureAwait(false);

        // Both Licensed and Trial count as a successful activation.
        return Result(estado, s => s.Status is LicenseStatus.Licensed or LicenseStatus.Trial);
    }

    public async Task<LicenseOperationResult> RevalidateAsync(CancellationToken cancellationToken = default)
    {
        LicenseState estado = await _manager.RevalidateAsync(cancellationToken).ConfigureAwait(false);
        // RevalidationAdvised counts as success because HasFullAccess includes it.
        return Result(estado, s => s.HasFullAccess);
    }

    public async Task<LicenseOperationResult> ReleaseAsync(CancellationToken cancellationToken = default)
    {
        LicenseState estado = await _manager.ReleaseAsync(cancellationToken).ConfigureAwait(false);
        // Success means this machine ends with no activation.
        return Result(estado, s => s.Status == LicenseStatus.NotActivated);
    }

    private LicenseOperationResult Result(LicenseState estado, Func<LicenseSnapshot, bool> exitoSi)
    {
        LicenseSnapshot foto = Traducir(estado);
        return new LicenseOperationResult(exitoSi(foto), foto.Message, foto);
    }

    private LicenseSnapshot Traducir(LicenseState estado)
    {
        // Read once so DaysLeft and the message are computed for the same instant.
        DateTimeOffset ahora = _manager.Now;

        // Any library status not listed maps to NotActivated.
        LicenseStatus situacion = estado.Status switch
        {
            Orion.Licencias.Cliente.LicenseStatus.Licensed => LicenseStatus.Licensed,
            Orion.Licencias.Cliente.LicenseStatus.Trial => LicenseStatus.Trial,
            Orion.Licencias.Cliente.LicenseStatus.RevalidationAdvised => LicenseStatus.RevalidationAdvised,
            Orion.Licencias.Cliente.LicenseStatus.RevalidationOverdue => LicenseStatus.RevalidationOverdue,
            Orion.Licencias.Cliente.LicenseStatus.Expired => LicenseStatus.Expired,
            Orion.Licencias.Cliente.LicenseStatus.Revoked => LicenseStatus.Revoked,
            Orion.Licencias.Cliente.LicenseStatus.Invalid => LicenseStatus.Invalid,
            _ => LicenseStatus.NotActivated,
        };

        // The library's message wins, and the Spanish text from Describir is used only when that
        // message is blank. KeySuffix comes from the manager rather than from the state passed in.
        return new LicenseSnapshot
        {
            Status = situacion,
            Message = string.IsNullOrWhiteSpace(estado.Message) ? Describir(situacion, estado, ahora) : estado.Message,
            Holder = string.IsNullOrWhiteSpace(estado.Holder) ? null : estado.Holder,
            KeySuffix = string.IsNullOrWhiteSpace(_manager.KeySuffix) ? null : _manager.KeySuffix,
            IsTrial = estado.IsTrial,
            DaysLeft = estado.DaysLeft(ahora),
            ExpiresOn = estado.ExpiresUtc,
            MaxActivations = estado.MaxActivations,
            ActiveDevices = estado.ActiveDevices,
            MachineFingerprint = _manager.Fingerprint,
        };
    }

    /// <summary>
    /// Blank or whitespace-only becomes null, so the manager never receives an empty company.
    /// </summary>
    private static string? Clean(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>Texto en castellano para cada estado, con los días dentro.</summary>
    private static string Describir(LicenseStatus situacion, LicenseState estado, DateTimeOffset ahora) => situacion switch
    {
        LicenseStatus.Trial => estado.DaysLeft(ahora) is { } dias
            ? $"Prueba gratuita en curso: quedan {dias} día(s)."
            : "Prueba gratuita en curso.",
        LicenseStatus.Licensed => estado.ExpiresUtc is { } fin
            ? $"Licencia activa hasta el {fin.ToLocalTime():dd/MM/yyyy}."
            : "Licencia perpetua activa en este equipo.",
        LicenseStatus.RevalidationAdvised =>
            "La licencia sigue siendo válida, pero conviene revalidarla contra el servidor la próxima vez que haya conexión.",
        LicenseStatus.RevalidationOverdue =>
            "Hay que revalidar la licencia contra el servidor para poder seguir ejecutando cambios.",
        LicenseStatus.Expired => "La licencia o la prueba han caducado.",
        LicenseStatus.Revoked => "El servidor dio esta licencia por revocada o suspendida.",
        LicenseStatus.Invalid => "La licencia guardada no es válida para este equipo o para este producto.",
        _ => "Este equipo no tiene ninguna licencia activada.",
    };
}
