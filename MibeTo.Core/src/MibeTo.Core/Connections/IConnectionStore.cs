using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace MibeTo.Core.Connections;

/// <summary>
/// Password calls are synchronous while profile calls are async; an empty password means none
/// stored.
/// </summary>
public interface IConnectionStore
{
    Task<IReadOnlyList<ConnectionProfile>> LoadAsync(CancellationToken cancellationToken = default);

    Task SaveAsync(IEnumerable<ConnectionProfile> profiles, CancellationToken cancellationToken = default);

    /// <summary>Inserta o sustituye un perfil por su Id.</summary>
    Task UpsertAsync(ConnectionProfile profile, CancellationToken cancellationToken = default);

    /// <summary>Elimina el perfil y su secreto. Devuelve true si existía.</summary>
    Task<bool> DeleteAsync(Guid id, CancellationToken cancellationToken = default);

    /// <summary>Guarda la contraseña vinculada al perfil; cadena vacía la elimina.</summary>
    void SetPassword(ConnectionProfile profile, string password);

    /// <summary>Recupera la contraseña vinculada; cadena vacía si no existe o no se puede descifrar.</summary>
    string GetPassword(ConnectionProfile profile);
}
