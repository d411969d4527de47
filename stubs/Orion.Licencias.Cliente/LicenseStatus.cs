// Stand-in del cliente de licencias del fabricante (Orion.Licencias.Cliente), escrito a partir de
// sus llamadas en 010_MibeToLicensing; no es el producto.
namespace Orion.Licencias.Cliente;

public enum LicenseStatus
{
    /// <summary>Ninguna licencia ni prueba en este equipo.</summary>
    NotActivated,
    Licensed,
    Trial,
    RevalidationAdvised,
    RevalidationOverdue,
    Expired,
    Revoked,
    Invalid,
}
