/*
 * Enum naming the icons the UI can request, from chat to end session.
 */
namespace LannoVio.App.UI.Icons;

public enum AppIcon
{
    Chat,
    Send,
    Attach,
    Emoji,
    More,
    Search,
    Profile,
    Settings,
    Microphone,
    Stop,
    Speaker,
    Refresh,
    Language,
    Save,
    EndSession,
}
