/*
 * Holds the fixed table that maps each AppIcon to a PlatformIconDescriptor carrying per-platform
 * names and glyph strings, which AppIconProvider reads to draw buttons. The table is built once
 * when the class initializes. The inner dictionary is reachable only through the read-only
 * wrapper, so entries cannot be added or replaced later.
 */
using System.Collections.ObjectModel;

namespace LannoVio.App.UI.Icons;

public static class AppIconRegistry
{
    /// <summary>
    /// Fifteen icons are listed; indexing with any other AppIcon throws KeyNotFoundException, which
    /// Apply turns into a "?" button and Describe passes on. The first string in each entry is the
    /// name that AppIconProvider matches in its fallback switch, so renaming one here sends that
    /// icon to the glyph-string fallback. A repeated key in this index initializer would silently
    /// replace the earlier entry rather than throw.
    /// </summary>
    public static readonly ReadOnlyDictionary<AppIcon, PlatformIconDescriptor> Map =
        new ReadOnlyDictionary<AppIcon, PlatformIconDescriptor>(new Dictionary<AppIcon, PlatformIconDescriptor>
        {
            [AppIcon.Chat] = new PlatformIconDescriptor(
                "chat_bubble", "message", "Chat", "\uE0B7", "\uE7F4",
                "\uE15F", "\uE15F"),
            [AppIcon.Send] = new PlatformIconDescriptor(
                "send", "paperplane.fill", "Send", "\uE163", "\uE163",
                "\uE724", "\uE724"),
            [AppIcon.Attach] = new PlatformIconDescriptor(
                "attach_file", "paperclip", "Attach", "\uE226", "\uE226",
                "\uE723", "\uE723"),
            [AppIcon.Emoji] = new PlatformIconDescriptor(
                "mood", "face.smiling", "Emoji", "\uE7F2", "\uE813",
                "\uE899", "\uE899"),
            [AppIcon.More] = new PlatformIconDescriptor(
                "more_vert", "ellipsis", "More", "\uE5D4", "\uE5D4",
                "\uE712", "\uE712"),
            [AppIcon.Search] = new PlatformIconDescriptor(
                "search", "magnifyingglass", "Search", "\uE8B6", "\uE8B6",
                "\uE721", "\uE721"),
            [AppIcon.Profile] = new PlatformIconDescriptor(
                "account_circle", "person.circle", "Contact", "\uE853", "\uE853",
                "\uE77B", "\uE77B"),
            [AppIcon.Settings] = new PlatformIconDescriptor(
                "settings", "gearshape", "Settings", "\uE8B8", "\uE8B8",
                "\uE713", "\uE713"),
            [AppIcon.Microphone] = new PlatformIconDescriptor(
                "mic", "mic", "Microphone", "\uE029", "\uE029",
                "\uE720", "\uE720"),
            [AppIcon.Stop] = new PlatformIconDescriptor(
                "stop_circle", "stop.circle.fill", "Stop", "\uF08F", "\uF08F",
                "\uE71A", "\uE71A"),
            [AppIcon.Speaker] = new PlatformIconDescriptor(
                "volume_up", "speaker.wave.2", "Volume", "\uE050", "\uE050",
                "\uE995", "\uE995"),
            [AppIcon.Refresh] = new PlatformIconDescriptor(
                "refresh", "arrow.clockwise", "Refresh", "\uE5D5", "\uE5D5",
                "\uE72C", "\uE72C"),
            [AppIcon.Language] = new PlatformIconDescriptor(
                "translate", "globe", "GlobalLanguage", "\uE8E2", "\uE8E2",
                "\uE774", "\uE774"),
            [AppIcon.Save] = new PlatformIconDescriptor(
                "save", "square.and.arrow.down", "Save", "\uE161", "\uE161",
                "\uE74E", "\uE74E"),
            [AppIcon.EndSession] = new PlatformIconDescriptor(
                "call_end", "phone.down.fill", "HangUp", "\uE0B1", "\uE0B1",
                "\uE717", "\uE717")
        });
}
