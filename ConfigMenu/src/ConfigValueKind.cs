/*
 * Kinds of configuration value a setting can be classified as.
 */
namespace ConfigMenu;

internal enum ConfigValueKind
{
    Bool,
    Choice,
    Range,
    Number,
    ReadOnly
}
