// Stand-in del cliente de licencias del fabricante (Orion.Licencias.Cliente), escrito a partir de
// sus llamadas en 010_MibeToLicensing; no es el producto.
namespace Orion.Licencias.Cliente;

/// <summary>Estado de la licencia de este equipo, tal como lo deja la última operación o el almacén local.</summary>
public sealed record LicenseState
{
    public LicenseStatus Status { get; init; }

    /// <summary>Texto del servidor (o del cliente); <c>null</c> si no hay ninguno.</summary>
    public string? Message { get; init; }

    public string? Holder { get; init; }

    public bool IsTrial { get; init; }

    public DateTimeOffset? ExpiresUtc { get; init; }

    public int MaxActivations { get; init; }

    public int ActiveDevices { get; init; }

    /// <summary>Días que quedan hasta <see cref="ExpiresUtc"/>; <c>null</c> si no caduca.</summary>
    public int? DaysLeft(DateTimeOffset now) => ExpiresUtc is { } fin
        ? Math.Max(0, (int)Math.Ceiling((fin - now).TotalDays))
        : null;
}
