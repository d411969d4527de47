namespace MibeTo.DdlGenerator;

/// <summary>Opciones de formato en las que se genera el DDL.</summary>
public sealed class DdlGeneratorOptions
{
    /// <summary>Terminador de sentencia intercalado entre ellas. El script final siempre termina con salto de línea.</summary>
    public string StatementTerminator { get; set; } = ";";

    /// <summary>Sangría usada dentro del cuerpo de una sentencia.</summary>
    public string Indent { get; set; } = "    ";

    /// <summary>Fin de línea.</summary>
    public string NewLine { get; set; } = "\n";

    /// <summary>Vuelve a envolver cada sentencia a la anchura indicada por <see cref="MaxLineLength"/>.</summary>
    public bool WrapAt80Columns { get; set; }

    /// <summary>Anchura máxima de línea al envolver. Solo aplica si <see cref="WrapAt80Columns"/> está activo.</summary>
    public int MaxLineLength { get; set; } = 80;

    /// <summary>Antepone una sentencia <c>DROP</c> antes de cada <c>CREATE</c>.</summary>
    public bool IncludeDropBeforeCreate { get; set; }

    /// <summary>Antepone un comentario de cabecera a cada objeto generado.</summary>
    public bool IncludeHeaderComment { get; set; } = true;

    /// <summary>Califica los nombres de objeto con su librería.</summary>
    public bool QualifyNames { get; set; } = true;

    /// <summary>Añade la cláusula <c>FOR SYSTEM NAME</c> cuando el nombre de sistema difiere del nombre SQL.</summary>
    public bool IncludeSystemNames { get; set; } = true;

    /// <summary>Librería que sustituye a la del objeto en la salida.</summary>
    public string? OverrideLibrary { get; set; }

    /// <summary>Incluye sentencias <c>LABEL ON</c> si el objeto origen tiene texto descriptivo.</summary>
    public bool IncludeLabels { get; set; } = true;

    /// <summary>Incluye sentencias <c>COMMENT ON</c>.</summary>
    public bool IncludeComments { get; set; } = true;

    /// <summary>Incluye la creación de índices secundarios (<c>CREATE INDEX</c>) tras la tabla base.</summary>
    public bool IncludeIndexes { get; set; } = true;

    /// <summary>
    /// En una recreación, emite las claves foráneas como sentencias <c>ALTER … ADD CONSTRAINT … FOREIGN KEY</c>.
    /// Es lo recomendable: DB2 rechaza los <c>CREATE TABLE</c> en orden arbitrario si una FK referencia una tabla aún inexistente.
    /// </summary>
    public bool ForeignKeysAsAlter { get; set; } = true;

    /// <summary>Incluye el diario (journaling) de la tabla.</summary>
    public bool IncludeJournaling { get; set; } = true;

    /// <summary>Diario por defecto, usado cuando la tabla está diariada pero no se conoce el diario concreto.</summary>
    public string JournalName { get; set; } = "QSQJRN";

    /// <summary>Añade <c>CCSID</c> a las columnas de carácter.</summary>
    public bool IncludeCcsid { get; set; } = true;

    /// <summary>
    /// Returns a new instance on every access, so a caller that changes a property never alters the
    /// defaults seen by other callers.
    /// </summary>
    public static DdlGeneratorOptions Default => new();

    /// <summary>
    /// Same as Default, except that each executable statement is rewrapped to MaxLineLength.
    /// Setting MaxLineLength to 80 repeats the default value.
    /// </summary>
    public static DdlGeneratorOptions ForRunSqlStm => new()
    {
        WrapAt80Columns = true,
        MaxLineLength = 80,
    };

    /// <summary>
    /// Shallow copy. Every property is a string, bool or int, so changing the copy never affects
    /// the source instance.
    /// </summary>
    public DdlGeneratorOptions Clone() => (DdlGeneratorOptions)MemberwiseClone();
}
