using MibeTo.Impact.Model;

namespace MibeTo.Impact.Abstractions;

/// <summary>
/// Consultas de catálogo que alimentan el diálogo de impacto. Independiente de
/// <see cref="IDependencyAnalyzer"/>: este habla de vistas lógicas, índices y de los programas
/// que abren un formato directamente, sin confundir formatos con vistas lógicas.
/// </summary>
public interface IImpactInfoReader
{
    /// <summary>Formatos de registro del físico con sus longitudes (orden del archivo).</summary>
    Task<IReadOnlyList<RecordFormatInfo>> ReadRecordFormatsAsync(
        string library, string file, CancellationToken cancellationToken = default);

    /// <summary>Archivos lógicos, índices y vistas que dependen del físico.</summary>
    Task<IReadOnlyList<DependentObject>> ReadDependentsAsync(
        string library, string file, CancellationToken cancellationToken = default);

    /// <summary>
    /// Programas que abren el físico, el lógico o el formato a nivel nativo (DSPPGMREF unido con
    /// sus atributos compilados). El llamador filtra por formato y marca candidatos SQL.
    /// </summary>
    Task<IReadOnlyList<ProgramReference>> ReadProgramReferencesAsync(
        string library, CancellationToken cancellationToken = default);

    /// <summary>
    /// Las queries SQL guardadas en la biblioteca que mencionan el archivo.
    /// <paramref name="library"/> es la biblioteca del físico, así acota bien.
    /// </summary>
    Task<IReadOnlyList<SavedQuery>> ReadSavedQueriesAsync(
        string library, string file, CancellationToken cancellationToken = default);

    /// <summary>
    /// Todas las bibliotecas de usuario del sistema (no QSYS/QSYS2/SYSIBM/QGPL …), ordenadas.
    /// </summary>
    Task<IReadOnlyList<string>> ListUserLibrariesAsync(
        CancellationToken cancellationToken = default);
}
