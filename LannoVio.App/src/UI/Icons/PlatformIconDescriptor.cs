/*
 * Names one icon per platform, with regular and filled glyphs for Android and Windows but only a
 * name for iOS.
 */
namespace LannoVio.App.UI.Icons;

public sealed record PlatformIconDescriptor(
    string AndroidName,
    string IosName,
    string WindowsName,
    string AndroidRegularGlyph,
    string AndroidFilledGlyph,
    string WindowsRegularGlyph,
    string WindowsFilledGlyph);
