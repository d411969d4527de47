using MibeTo.Impact.Model;

namespace MibeTo.Impact.Abstractions;

/// <summary>
/// Localiza el fuente de un programa/módulo/SQL y lo lee por IFS. Solo se recompila lo
/// reconducible a un fuente exacto.
/// </summary>
public interface ISourceLocator
{
    /// <summary>Localiza el fuente de un objeto por nombre y tipo IBM i (PGM, MODULE, PNLGRP, QRYDFN).</summary>
    Task<SourceLocation> LocateAsync(
        string library,
        string name,
        string objectType,
        CancellationToken cancellationToken = default);

    /// <summary>Lee el contenido del fuente a través de la localización dada.</summary>
    Task<string> ReadSourceAsync(SourceLocation location, CancellationToken cancellationToken = default);
}
