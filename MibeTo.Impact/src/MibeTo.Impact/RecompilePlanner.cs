using MibeTo.Impact.Model;

namespace MibeTo.Impact;

/// <summary>
/// Convierte la lista de programas afectados en los pasos concretos que hay que
/// ejecutar para recompilarlos.
/// </summary>
public static class RecompilePlanner
{
    /// <summary>Pasos para dejar al día todos los programas marcados para recompilar.</summary>
    public static List<RecompileStep> Plan(IEnumerable<AffectedProgram> programs)
    {
        ArgumentNullException.ThrowIfNull(programs);

        // Only Recompile programs get a step. Modules sort before programs and programs before
        // service programs. Ties sort ordinally by LIB/NAME, so the same input always gives the
        // same plan.
        return programs
            .Where(p => p.Action == ProgramAction.Recompile)
            .OrderBy(Orden)
            .ThenBy(p => p.QualifiedName, StringComparer.Ordinal)
            .ToList()
            .Select(Paso)
            .ToList();
    }

    /// <summary>Los módulos antes que el programa, y este antes que los programas de servicio.</summary>
    private static int Orden(AffectedProgram p) => p.Reference.ObjectType.ToUpperInvariant() switch
    {
        "*MODULE" => 0,
        "*PGM" => 1,
        "*SRVPGM" => 2,
        _ => 1,
    };

    private static RecompileStep Paso(AffectedProgram programa)
    {
        var notas = new List<string>();
        SourceLocation fuente = programa.Source;

        // If library, file or member is missing, the step holds a "--" comment line instead of a
        // command and carries only this one note.
        if (fuente.Library is null || fuente.File is null || fuente.Member is null)
        {
            return new RecompileStep(programa,
                $"-- No se puede generar el mandato de {programa.QualifiedName}: no se localizó el fuente",
                new[]
                {
                    "Sin fuente localizable.",
                });
        }

        // Tipo real del fuente: el guardado en el objeto si se pudo leer, en su defecto
        // se deduce del nombre del archivo fuente (QCLLESRC -> CLLE...).
        string tipo = (programa.Reference.SourceType ?? Deducir(fuente.File)).ToUpperInvariant();
        // Upper case so the switches in Mandato match whatever case the object reports.
        string objectType = programa.Reference.ObjectType.ToUpperInvariant();

        string mandato = Mandato(tipo, objectType, programa, fuente, notas);

        // This only adds a note; Mandato already builds the module command followed by UPDPGM for
        // this case.
        if (programa.Reference.IsMultiModule)
        {
            notas.Add($"{programa.QualifiedName} se compone de {programa.Reference.Modules.Count} módulos " +
                      $"({string.Join(", ", programa.Reference.Modules)}). Se recompila el módulo y se " +
                      "actualiza el programa, en vez de volver a crearlo: crearlo de nuevo perdería los " +
                      "demás módulos.");
        }

        // A null SourceType means tipo came from Deducir, which falls back to RPGLE for unknown
        // file names.
        if (programa.Reference.SourceType is null)
        {
            notas.Add($"No se pudo leer el tipo de fuente del objeto; se dedujo «{tipo}» del archivo " +
                      $"fuente {fuente.File}. Compruebe el mandato antes de ejecutarlo.");
        }

        // Added to every step that has a source location.
        notas.Add("Las opciones de compilación que no se pudieron leer del objeto quedan con su valor " +
                  "por omisión. Revise grupo de activación, perfil de usuario y versión destino si el " +
                  "programa los necesitaba distintos.");

        return new RecompileStep(programa, mandato, notas);
    }

    /// <summary>El mandato completo de recompilación.</summary>
    private static string Mandato(string tipo, string objectType, AffectedProgram programa,
        SourceLocation fuente, List<string> notas)
    {
        string objetivo = programa.QualifiedName.Replace('/', '/');
        string origen = fuente.Library + "/" + fuente.File;
        // Cannot be null here, because Paso returns early when Member is null.
        string miembro = fuente.Member!;

        // Un programa hecho de varios módulos no se recompila en bloque: crearlo de nuevo
        // perdería los demás módulos, así que se vuelve a crear el módulo y se actualiza
        // el programa con él.
        if (programa.Reference.IsMultiModule && objectType == "*PGM")
        {
            // The recursive call passes *MODULE, so it never comes back into this branch. The
            // module command goes on the first line and UPDPGM on the next.
            return Mandato(tipo, "*MODULE", programa, fuente, notas) + Environment.NewLine +
                   $"UPDPGM PGM({objetivo}) MODULE({programa.Reference.Library}/{programa.Reference.Name})";
        }

        // Source types not listed fall back to CRTRPGMOD.
        if (objectType == "*MODULE")
        {
            return tipo switch
            {
                "SQLRPGLE" => $"CRTSQLRPGI OBJ({objetivo}) SRCFILE({origen}) SRCMBR({miembro}) OBJTYPE(*MODULE)",
                "RPGLE" => $"CRTRPGMOD MODULE({objetivo}) SRCFILE({origen}) SRCMBR({miembro})",
                "CLLE" => $"CRTCLMOD MODULE({objetivo}) SRCFILE({origen}) SRCMBR({miembro})",
                "SQLCBLLE" => $"CRTSQLCBLI OBJ({objetivo}) SRCFILE({origen}) SRCMBR({miembro}) OBJTYPE(*MODULE)",
                "CBLLE" => $"CRTCBLMOD MODULE({objetivo}) SRCFILE({origen}) SRCMBR({miembro})",
                _ => $"CRTRPGMOD MODULE({objetivo}) SRCFILE({origen}) SRCMBR({miembro})",
            };
        }

        // This command takes no source parameters. The ordering in Plan already puts any listed
        // modules ahead of the service program.
        if (objectType == "*SRVPGM")
        {
            notas.Add("Un programa de servicio se vuelve a enlazar a partir de sus módulos: recompile antes " +
                      "los módulos que use.");
            return $"UPDSRVPGM SRVPGM({objetivo}) MODULE({objetivo})";
        }

        // Source types not listed fall back to CRTBNDRPG.
        return tipo switch
        {
            "RPG" or "RPG38" => $"CRTRPGPGM PGM({objetivo}) SRCFILE({origen}) SRCMBR({miembro})",
            "RPGLE" => $"CRTBNDRPG PGM({objetivo}) SRCFILE({origen}) SRCMBR({miembro})",
            "SQLRPGLE" => $"CRTSQLRPGI OBJ({objetivo}) SRCFILE({origen}) SRCMBR({miembro}) OBJTYPE(*PGM)",
            "CLP" => $"CRTCLPGM PGM({objetivo}) SRCFILE({origen}) SRCMBR({miembro})",
            "CLLE" => $"CRTBNDCL PGM({objetivo}) SRCFILE({origen}) SRCMBR({miembro})",
            "CBL" or "CBL38" => $"CRTCBLPGM PGM({objetivo}) SRCFILE({origen}) SRCMBR({miembro})",
            "CBLLE" => $"CRTBNDCBL PGM({objetivo}) SRCFILE({origen}) SRCMBR({miembro})",
            "SQLCBLLE" => $"CRTSQLCBLI OBJ({objetivo}) SRCFILE({origen}) SRCMBR({miembro}) OBJTYPE(*PGM)",
            "SQLCBL" => $"CRTSQLCBL OBJ({objetivo}) SRCFILE({origen}) SRCMBR({miembro})",
            _ => $"CRTBNDRPG PGM({objetivo}) SRCFILE({origen}) SRCMBR({miembro})",
        };
    }

    /// <summary>Tipo de fuente deducido del nombre del archivo fuente.</summary>
    private static string Deducir(string sourceFile) => sourceFile.ToUpperInvariant() switch
    {
        "QRPGLESRC" => "RPGLE",
        "QSQLRPGLESRC" or "QSQLSRC" => "SQLRPGLE",
        "QRPGSRC" => "RPG",
        "QCLSRC" => "CLP",
        "QCLLESRC" => "CLLE",
        "QCBLLESRC" => "CBLLE",
        "QCBLSRC" => "CBL",
        _ => "RPGLE",
    };
}
