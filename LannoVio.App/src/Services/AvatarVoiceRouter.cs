using LannoVio.Azure;

namespace LannoVio.App.Services;

/// <summary>
/// The avatar's voice for a speech locale, from the Azure neural voice tables. A locale neither
/// table holds gives an empty voice, which the avatar cannot lip-sync.
/// </summary>
public static class AvatarVoiceRouter
{
    public static (string voice, bool female) Resolve(string speechLocale, string gender) =>
        (AzureTextToSpeechService.ResolveVoiceName(speechLocale, gender) ?? string.Empty, gender == "female");
}
