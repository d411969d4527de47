using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using MibeTo.Core.Model;

namespace MibeTo.Core.Abstractions;

/// <summary>
/// Lectura de metadatos de archivos físicos del IBM i.
/// </summary>
public interface IPhysicalFileMetadataService
{
    /// <summary>Comprueba existencia, tipo y atributo de PF sin cargar metadatos.</summary>
    Task<PhysicalFileCheck> CheckAsync(string library, string file, CancellationToken cancellationToken = default);

    /// <summary>
    /// Lee los metadatos del archivo físico.
    /// </summary>
    Task<PhysicalFileMetadata> ReadAsync(string library, string file, CancellationToken cancellationToken = default);

    /// <summary>Lista los archivos físicos de una biblioteca.</summary>
    Task<IReadOnlyList<Db2ObjectInfo>> ListPhysicalFilesAsync(string library, CancellationToken cancellationToken = default);

    /// <summary>Lista los miembros de un archivo físico.</summary>
    Task<IReadOnlyList<PhysicalFileMember>> ListMembersAsync(string library, string file, CancellationToken cancellationToken = default);

    /// <summary>Cuenta los registros de un miembro. "*FIRST" = primer miembro.</summary>
    Task<long> CountRecordsAsync(string library, string file, string member = "*FIRST", CancellationToken cancellationToken = default);
}

/// <summary>Por qué no se puede usar un archivo físico como origen de DDS.</summary>
public enum PhysicalFileProblem
{
    NotFound,
    /// <summary>
    /// The object exists but is not a *FILE.
    /// </summary>
    NotAFile,
    /// <summary>
    /// A file, but not a physical one.
    /// </summary>
    NotPhysical,
    /// <summary>
    /// A physical file, but a source file rather than a data file.
    /// </summary>
    SourceFile,
    /// <summary>
    /// The user profile lacks authority over the file or its description.
    /// </summary>
    NotAuthorized,

    /// <summary>No se pudo comprobar (error al leer el catálogo).</summary>
    Unknown,

    /// <summary>Otro nombre de <see cref="NotPhysical"/>.</summary>
    NotPhysicalFile = NotPhysical,
}
