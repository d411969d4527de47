namespace MibeTo.Licensing.Melretix;

/// <summary>
/// Todo lo que la interfaz necesita de la licencia de Melretix.
/// </summary>
public interface ILicense360Service
{
    /// <summary>
    /// Product code that licences are requested against.
    /// </summary>
    string SoftwareCode { get; }

    string MachineFingerprint { get; }

    /// <summary>Dirección configurada del servidor de licencias; vacía si no se fijó.</summary>
    string ServerAddress { get; }

    /// <summary>Lo que hay ahora mismo, sin hablar con el servidor salvo que toque.</summary>
    LicenseSnapshot Evaluate();

    /// <summary>
    /// The implementation throws on blank email or name. A blank company counts as absent, and
    /// success means the resulting status is Trial.
    /// </summary>
    Task<LicenseOperationResult> StartTrialAsync(string email, string name,
        string? company = null, CancellationToken cancellationToken = default);

    Task<LicenseOperationResult> ActivateAsync(string key, string email, string name,
        string? company = null, CancellationToken cancellationToken = default);

    Task<LicenseOperationResult> RevalidateAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Succeeds only when the status afterwards is NotActivated.
    /// </summary>
    Task<LicenseOperationResult> ReleaseAsync(CancellationToken cancellationToken = default);

    /// <summary>¿Conviene renovar ya la última comprobación contra el servidor?</summary>
    bool ShouldRevalidate(LicenseSnapshot state);
}
