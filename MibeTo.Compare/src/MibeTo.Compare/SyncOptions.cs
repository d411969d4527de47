namespace MibeTo.Compare;

/// <summary>
/// Opciones que gobiernan cómo se sincroniza una biblioteca destino con la de origen.
/// </summary>
public sealed class SyncOptions
{
    /// <summary>Crear los objetos que existen en el origen y faltan en el destino.</summary>
    public bool CreateMissingObjects { get; set; } = true;

    /// <summary>Modificar en el destino los objetos que difieren en estructura.</summary>
    public bool AlterDifferentObjects { get; set; } = true;

    /// <summary>Sincronizar también los textos (TEXT) de archivos, tablas, vistas y columnas.</summary>
    public bool SynchronizeTexts { get; set; } = true;

    /// <summary>Eliminar en el destino los objetos que no existen en el origen. Por defecto desactivado.</summary>
    public bool DropObjectsOnlyInTarget { get; set; }

    /// <summary>Biblioteca de destino.</summary>
    public string? TargetLibrary { get; set; }

    /// <summary>Buscar diferencias únicamente entre los objetos seleccionados.</summary>
    public bool OnlySelected { get; set; } = true;

    /// <summary>Emitir sentencias COMMIT entre los bloques de DDL.</summary>
    public bool IncludeCommit { get; set; }
}
