/*
 * Enums naming the choices for speech output, pulse style and session device mode.
 */
using Microsoft.Maui.Storage;

namespace LannoVio.App.Services;

public enum TextToSpeechPreference
{
    Ai,
    Native,
}

public enum PulseStyle
{
    Off,
    Subtle,
    Strong,
}

public enum SessionMode
{
    SharedDevice,
    TwoDevice,
}
