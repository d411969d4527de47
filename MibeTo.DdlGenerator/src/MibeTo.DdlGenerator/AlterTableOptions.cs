namespace MibeTo.DdlGenerator;

/// <summary>Opciones con las que <see cref="AlterTableGenerator"/> transforma una tabla existente.</summary>
public sealed class AlterTableOptions
{
    /// <summary>Columnas renombradas: nombre original → nombre nuevo.</summary>
    public Dictionary<string, string> ColumnRenames { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Usa <c>CASCADE</c> en lugar de <c>RESTRICT</c> al eliminar restricciones y columnas.</summary>
    public bool UseCascade { get; set; }

    /// <summary>Elimina y vuelve a crear los índices que han cambiado.</summary>
    public bool SynchronizeIndexes { get; set; } = true;

    /// <summary>Actualiza los textos (<c>LABEL ON</c>) y comentarios (<c>COMMENT ON</c>) que han cambiado.</summary>
    public bool UpdateLabelsAndComments { get; set; } = true;

    /// <summary>Permite eliminar las columnas que ya no están en la definición editada.</summary>
    public bool AllowDropColumn { get; set; }

    /// <summary>Filas actuales de la tabla, si se conocen, para avisar de las recreaciones costosas.</summary>
    public long? RowCount { get; set; }

    /// <summary>Número de archivos lógicos dependientes, si se conoce, que se reconstruirán.</summary>
    public int? DependentLogicalFiles { get; set; }
}
