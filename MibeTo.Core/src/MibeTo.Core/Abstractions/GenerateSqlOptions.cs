namespace MibeTo.Core.Abstractions;

/// <summary>
/// Opciones para generar el SQL de un objeto. Volcar una biblioteca a SQL
/// es una migración, y una migración sin comentarios ni privilegios no se
/// puede rehacer en la máquina de destino.
/// </summary>
public sealed class GenerateSqlOptions
{
    /// <summary>Escribir el comentario del objeto y el de cada columna.</summary>
    public bool IncludeComments { get; set; } = true;

    /// <summary>Calificar cada objeto con su biblioteca (BIBLIOTECA.OBJETO).</summary>
    public bool QualifyNames { get; set; } = true;

    /// <summary>Incluir las restricciones (PRIMARY KEY, FOREIGN KEY, CHECK, UNIQUE).</summary>
    public bool IncludeConstraints { get; set; } = true;

    /// <summary>Incluir los nombres del sistema de cada objeto y columna.</summary>
    public bool IncludeSystemNames { get; set; } = true;

    /// <summary>Escribir un DROP delante de cada CREATE: el script vuelve a lanzarse.</summary>
    public bool IncludeDrop { get; set; }

    /// <summary>
    /// Usar la nomenclatura del sistema en lugar de la SQL.
    /// </summary>
    public bool UseSystemNaming { get; set; }

    /// <summary>
    /// Escribir los GRANT de cada objeto. En una migración un objeto sin
    /// sus autorizaciones es un objeto que al pasar no deja entrar a
    /// nadie.
    /// </summary>
    public bool IncludeAuthorizations { get; set; }

    /// <summary>
    /// Cambiar la biblioteca de cada objeto al crearlo: se vuelca la
    /// biblioteca PROD a una PRUEBA sin tocar los archivos del origen.
    /// </summary>
    public string? ReplaceLibraryWith { get; set; }
}
