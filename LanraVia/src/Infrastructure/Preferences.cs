/*
 * Enumerations of language and theme choices, each with a System option.
 */
namespace LanraVia.Infrastructure;

public enum AppLanguage
{
    System,
    Italian,
    English,
}

public enum AppTheme
{
    System,
    Light,
    Dark,
    SolarizedLight,
    SolarizedDark,
}
