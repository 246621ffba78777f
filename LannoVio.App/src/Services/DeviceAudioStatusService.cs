using System;
using System.Threading.Tasks;
using Android.Content;
using Android.Media;

namespace LannoVio.App.Services;

public sealed class DeviceAudioStatusService
{
    /// <summary>
    /// Before calling: true when our app is holding the mic (between StartCaptureAsync and StopCaptureAsync).
    /// </summary>
    public bool IsOurAppUsingMicrophone { get; set; }

    public void StartInterruptionMonitor() { }
    public void StopInterruptionMonitor()  { }

    /// <summary>
    /// Returns the music stream level as 0–100, or null when the audio service, a positive max or
    /// the query is unavailable; e.g. current 7 of max 15 gives 47.
    /// </summary>
    public int? GetOutputVolumePercent()
    {
        try
        {
            if (Android.App.Application.Context.GetSystemService(Context.AudioService) is not AudioManager audio)
                return null;
            var max = audio.GetStreamMaxVolume(Android.Media.Stream.Music);
            if (max <= 0)
                return null;
            var current = audio.GetStreamVolume(Android.Media.Stream.Music);
            // Divide as double before scaling, or integer division would floor every partial level
            // to 0.
            var percent = (int)Math.Round((double)current / max * 100);
            return Math.Clamp(percent, 0, 100);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Fails open: any exception reports the mic as available rather than blocking capture.
    /// </summary>
    public Task<bool> IsMicrophoneAvailableAsync()
    {
        try
        {
            // While we hold the mic only InCall counts as taken; InCommunication is rejected just
            // on the probe path below.
            if (IsOurAppUsingMicrophone)
            {
                // Our app holds the mic — just check that no OTHER app stole it by
                // switching the audio mode. An AudioRecord probe would fail here
                // because our mic is legitimately open.
                var audio = Android.App.Application.Context.GetSystemService(Context.AudioService) as AudioManager;
                if (audio?.Mode == Mode.InCall)
                    return Task.FromResult(false);
                return Task.FromResult(true);
            }

            if (Android.App.Application.Context.GetSystemService(Context.AudioService) is AudioManager audioManager)
            {
                if (audioManager.Mode == Mode.InCall || audioManager.Mode == Mode.InCommunication)
                    return Task.FromResult(false);
            }

            // Probe the mic with a short-lived AudioRecord.
            var minBuffer = AudioRecord.GetMinBufferSize(16000, ChannelIn.Mono, Android.Media.Encoding.Pcm16bit);
            // An unusable buffer size means the probe can't be built, so availability is assumed.
            if (minBuffer <= 0)
                return Task.FromResult(true);

            // Opening a real recorder is the only check; an uninitialized state means another
            // client holds the mic or capture is refused.
            using var probe = new AudioRecord(AudioSource.Mic, 16000, ChannelIn.Mono, Android.Media.Encoding.Pcm16bit, minBuffer);
            var initialized = probe.State == State.Initialized;
            probe.Release();
            return Task.FromResult(initialized);
        }
        catch
        {
            return Task.FromResult(true); // fail open — never block on an error
        }
    }
}
