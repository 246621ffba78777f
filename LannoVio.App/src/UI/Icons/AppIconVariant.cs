/*
 * Enum choosing between the regular and filled style of an icon.
 */
namespace LannoVio.App.UI.Icons;

public enum AppIconVariant
{
    Regular,
    Filled,
}
