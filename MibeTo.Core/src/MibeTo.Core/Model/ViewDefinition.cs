using System.Collections.Generic;

namespace MibeTo.Core.Model;

/// <summary>
/// Representa el contenido y metadata de una vista DB2 for i.
/// </summary>
public sealed class ViewDefinition
{
    /// <summary>Biblioteca propietaria.</summary>
    public string Library { get; set; } = string.Empty;

    /// <summary>Nombre largo de la vista.</summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>Nombre de sistema, si se conoce con SPECIFIC_NAME.</summary>
    public string? SystemName { get; set; }

    /// <summary>Sentencia SELECT que define la vista.</summary>
    public string SelectStatement { get; set; } = string.Empty;

    /// <summary>Nombres de columnas definidas explícitamente en RENAME.</summary>
    public List<string> ColumnNames { get; set; } = [];

    /// <summary>Comentario de vista IBM i.</summary>
    public string? Text { get; set; }

    /// <summary>Comentario largo asociado a la vista.</summary>
    public string? Comment { get; set; }

    /// <summary>Clausula WITH CHECK OPTION, si viene informada por el catalogo.</summary>
    public string? CheckOption { get; set; }

    /// <summary>Crea una copia independiente de la definición.</summary>
    public ViewDefinition Clone() => new()
    {
        Library = Library,
        Name = Name,
        SystemName = SystemName,
        SelectStatement = SelectStatement,
        ColumnNames = [.. ColumnNames],
        Text = Text,
        Comment = Comment,
        CheckOption = CheckOption
    };
}
