/*
 * Names the two languages, Spanish and English; Espanol is the default value 0.
 */
namespace MibeTo.Core.Localization;

public enum Idioma
{
    Espanol,
    Ingles
}
