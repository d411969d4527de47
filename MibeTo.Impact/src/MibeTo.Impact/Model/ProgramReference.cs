namespace MibeTo.Impact.Model;

/// <summary>Modo de acceso a un archivo desde un programa.</summary>
[Flags]
public enum FileUsage
{
    /// <summary>
    /// Powers of two, so one use can combine modes; for example, Input | Update = 5.
    /// </summary>
    Unknown = 0,
    Input = 1,
    Output = 2,
    Update = 4
}

/// <summary>
/// Modo de acceso del uso: nativo o SQL.
/// </summary>
[Flags]
public enum FileAccessKind
{
    /// <summary>
    /// A use can be both kinds at once (Native | Sql = 3), and HasFlag(Native) is still true for
    /// it.
    /// </summary>
    None = 0,
    Native = 1,
    Sql = 2
}

/// <summary>
/// Uso del archivo (físico, lógico o formato) por un programa o SQL object: fila de DSPPGMREF
/// unida con los atributos compilados del programa.
///
/// <see cref="CompiledLevelId"/> y <see cref="CompiledAt"/> sirven para comparar con el
/// levelcheck destino que da su registro. <see cref="SourceType"/> es el tipo del fuente
/// (<c>null</c> hasta leerlo).
/// </summary>
public sealed class ProgramReference
{
    public required string Library { get; init; }

    public required string Name { get; init; }

    /// <summary>
    /// The recompile planner compares this in upper case against *MODULE, *PGM and *SRVPGM; any
    /// other value is treated like *PGM.
    /// </summary>
    public required string ObjectType { get; init; }

    /// <summary>Biblioteca del archivo usado (físico o lógico).</summary>
    public required string FileLibrary { get; init; }

    /// <summary>Nombre del archivo usado (físico o lógico).</summary>
    public required string FileName { get; init; }

    /// <summary>Formato de registro usado.</summary>
    public string? RecordFormat { get; init; }

    /// <summary>
    /// Unknown (0) has no flags set, so UsageText shows "sin determinar".
    /// </summary>
    public FileUsage Usage { get; init; }

    /// <summary>Nombre calificado del programa en notación IBM i (<c>LIB/NAME</c>).</summary>
    public string QualifiedName => $"{Library}/{Name}";

    /// <summary>Nombre calificado del archivo en notación IBM i.</summary>
    public string QualifiedFile => $"{FileLibrary}/{FileName}";

    /// <summary>Levelcheck compilado en el programa para este uso.</summary>
    public string? CompiledLevelId { get; init; }

    /// <summary>Fecha de compilación del programa.</summary>
    public DateTime? CompiledAt { get; init; }

    /// <summary>Tipo de fuente del programa.</summary>
    public string? SourceType { get; init; }

    /// <summary>
    /// Módulos del programa: vacía o de un elemento en un programa normal; varios elementos en
    /// un programa ligado de varios módulos.
    /// </summary>
    public IReadOnlyList<string> Modules { get; init; } = Array.Empty<string>();

    /// <summary>¿Es un programa ligado de varios módulos?</summary>
    public bool IsMultiModule => Modules.Count > 1;

    /// <summary>
    /// Modo de acceso del uso (DSPPGMREF): Native (programa RPG/CL/REXX con
    /// OPEN/CLOSE/READ/CHAIN sobre el archivo) o Sql (SQL embebido que lo usa).
    /// </summary>
    public FileAccessKind Access { get; init; }

    /// <summary>
    /// Texto del uso para el grid y la vista: "entrada, actualización", "salida".
    /// </summary>
    public string UsageText
    {
        get
        {
            var parts = new List<string>();
            // Parts always come out in the order input, output, update; for example, Input |
            // Update gives "entrada, actualización".
            if (Usage.HasFlag(FileUsage.Input)) parts.Add("entrada");
            if (Usage.HasFlag(FileUsage.Output)) parts.Add("salida");
            if (Usage.HasFlag(FileUsage.Update)) parts.Add("actualización");
            return parts.Count == 0 ? "sin determinar" : string.Join(", ", parts);
        }
    }

    /// <summary>
    /// ¿El programa opera con LVLCHK(*NO)? Entonces el registro compilado no se comprueba.
    /// </summary>
    public bool LevelCheckDisabled { get; init; }
}
