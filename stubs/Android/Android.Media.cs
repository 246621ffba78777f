// Stand-in for Android's audio members (Android.Media, Android.Media.Projection): the phone's speaker volume and microphone.
using LannoVio.Stubs.Device;

namespace Android.Media
{
    public enum Stream
    {
        VoiceCall = 0,
        Music = 3,
    }

    public enum Mode
    {
        Normal = 0,
        Ringtone = 1,
        InCall = 2,
        InCommunication = 3,
    }

    public enum ChannelIn
    {
        Mono = 16,
        Stereo = 12,
    }

    public enum Encoding
    {
        Pcm16bit = 2,
    }

    public enum AudioSource
    {
        Mic = 1,
        VoiceComm = 7,
    }

    public enum State
    {
        Uninitialized = 0,
        Initialized = 1,
    }

    public enum AudioUsageKind
    {
        Unknown = 0,
        Media = 1,
        Game = 14,
    }

    public sealed class AudioAttributes : Java.Lang.Object { }

    /// <summary>The phone's audio: volume and mode as the device settings give them (volume=N of 15, mode=incall).</summary>
    public sealed class AudioManager : Java.Lang.Object
    {
        private Mode? _mode;

        public Mode Mode
        {
            get => DeviceHost.Setting("mode") == "incall" ? Mode.InCall : _mode ?? Mode.Normal;
            set => _mode = value;
        }

        public bool SpeakerphoneOn { get; set; }
        public bool MicrophoneMute { get; set; }

        public int GetStreamMaxVolume(Stream streamType) => 15;
        public int GetStreamVolume(Stream streamType) => int.TryParse(DeviceHost.Setting("volume"), out var volume) ? volume : 7;
    }

    public sealed class AudioFormat : Java.Lang.Object
    {
        public int SampleRate { get; private init; }

        public sealed class Builder
        {
            private int _sampleRate = 16000;
            public Builder SetEncoding(Encoding encoding) => this;
            public Builder SetSampleRate(int sampleRate) { _sampleRate = sampleRate; return this; }
            public Builder SetChannelMask(ChannelIn channelMask) => this;
            public AudioFormat Build() => new() { SampleRate = _sampleRate };
        }
    }

    public sealed class AudioPlaybackCaptureConfiguration : Java.Lang.Object
    {
        public sealed class Builder
        {
            public Builder(Projection.MediaProjection projection) { }
            public Builder AddMatchingUsage(AudioUsageKind usage) => this;
            public AudioPlaybackCaptureConfiguration Build() => new();
        }
    }

    /// <summary>The microphone: it opens unless the device setting mic=busy says another app holds it; it hears silence.</summary>
    public class AudioRecord : Java.Lang.Object
    {
        private readonly int _sampleRate;

        public AudioRecord(AudioSource audioSource, int sampleRateInHz, ChannelIn channelConfig, Encoding audioFormat, int bufferSizeInBytes)
        {
            _sampleRate = sampleRateInHz;
            State = DeviceHost.Setting("mic") == "busy" ? State.Uninitialized : State.Initialized;
        }

        public State State { get; }

        public static int GetMinBufferSize(int sampleRateInHz, ChannelIn channelConfig, Encoding audioFormat) => sampleRateInHz / 10 * 2;

        public void StartRecording() { }
        public void Stop() { }
        public void Release() { }

        public int Read(byte[] audioData, int offsetInBytes, int sizeInBytes)
        {
            Array.Clear(audioData, offsetInBytes, sizeInBytes);
            Thread.Sleep(sizeInBytes * 1000 / (_sampleRate * 2));
            return sizeInBytes;
        }

        public sealed class Builder
        {
            private int _sampleRate = 16000;
            private int _bufferSize;
            public Builder SetAudioPlaybackCaptureConfig(AudioPlaybackCaptureConfiguration config) => this;
            public Builder SetAudioFormat(AudioFormat format) { _sampleRate = format.SampleRate; return this; }
            public Builder SetBufferSizeInBytes(int bufferSizeInBytes) { _bufferSize = bufferSizeInBytes; return this; }
            public AudioRecord Build() => new(AudioSource.Mic, _sampleRate, ChannelIn.Mono, Encoding.Pcm16bit, _bufferSize);
        }
    }
}

namespace Android.Media.Projection
{
    public sealed class MediaProjection : Java.Lang.Object
    {
        public void Stop() { }
    }

    public sealed class MediaProjectionManager : Java.Lang.Object
    {
        public MediaProjection? GetMediaProjection(int resultCode, Android.Content.Intent resultData) => null;
    }
}
