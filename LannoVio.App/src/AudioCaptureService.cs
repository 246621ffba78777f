/*
 * Runs an Android foreground service that records 16-bit mono PCM on its own high-priority Java
 * thread and passes each chunk to General.AudioCaptureHandler. OnStartCommand picks microphone or
 * playback mode from the intent action, posts the capture notification, and starts a
 * RecordingRunner that holds the service's cancellation token. In playback mode the runner builds
 * a MediaProjection from the intent's extras and records other apps' audio alongside the
 * microphone. A stop action or StopCapture cancels the token. If the loop ends without
 * cancellation, the runner stops the service and broadcasts the capture-stopped action itself.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Media;
using Android.OS;
using Android.Util;
using LannoVio.Core.Interfaces;

namespace LannoVio.App;

[Service(Exported = false, ForegroundServiceType = ForegroundService.TypeMicrophone | ForegroundService.TypeMediaProjection)]
public class AudioCaptureService : global::Android.App.Service
{
    /// <summary>
    /// Microphone records a single source. Playback records captured app playback as the remote
    /// stream and the microphone as a second, local stream.
    /// </summary>
    private enum CaptureMode
    {
        Microphone,
        Playback
    }

    /// <summary>
    /// Intent action that OnStartCommand treats as a shutdown request instead of a start.
    /// </summary>
    private const string StopActionName = "LANNOVIO_STOP_CAPTURE";

    /// <summary>
    /// Its token is handed to RecordingRunner. Cancelling it is how both stop paths end the read
    /// loop.
    /// </summary>
    private CancellationTokenSource? _cancellationTokenSource;
    private Java.Lang.Thread? _audioThread;
    private CaptureMode _currentMode = CaptureMode.Microphone;

    public override global::Android.App.StartCommandResult OnStartCommand(global::Android.Content.Intent? intent, global::Android.App.StartCommandFlags flags, int startId)
    {
        if (intent?.Action == StopActionName)
        {
            Log.Info("AndroidAudioCapture", "Stop action received, shutting down.");
            _cancellationTokenSource?.Cancel();
            StopForeground(global::Android.App.StopForegroundFlags.Remove);
            StopSelf();
            
            var stopIntent = new global::Android.Content.Intent(MainActivity.CaptureStoppedBroadcastAction);
            stopIntent.SetPackage(PackageName);
            SendBroadcast(stopIntent);
            return global::Android.App.StartCommandResult.NotSticky;
        }

        Log.Info("AndroidAudioCapture", $"OnStartCommand action: {intent?.Action}, Creating thread...");
        
        // Only the exact ordinal action "LANNOVIO_START_PLAYBACK_CAPTURE" selects playback. Any
        // other action falls back to microphone, including the null intent a sticky restart
        // delivers.
        _currentMode = string.Equals(intent?.Action, "LANNOVIO_START_PLAYBACK_CAPTURE", StringComparison.Ordinal)
            ? CaptureMode.Playback
            : CaptureMode.Microphone;

        _cancellationTokenSource = new CancellationTokenSource();
        
        var notification = NotificationService.CreateCaptureNotification(
            this,
            _currentMode == CaptureMode.Playback ? "Dual capture is active." : "Live consultation audio is being captured.");

        // On Android Q and later the foreground type must be declared. Playback mode adds the
        // media-projection type to the microphone type.
        if (Build.VERSION.SdkInt >= BuildVersionCodes.Q)
        {
            StartForeground(1002, notification, _currentMode == CaptureMode.Playback
                ? ForegroundService.TypeMicrophone | ForegroundService.TypeMediaProjection
                : ForegroundService.TypeMicrophone);
        }
        else
        {
            StartForeground(1002, notification);
        }

        // The intent is passed along so the runner can read the projection result code and data
        // extras.
        var runner = new RecordingRunner(this, _cancellationTokenSource.Token, _currentMode == CaptureMode.Playback, intent);
        _audioThread = new Java.Lang.Thread(runner, "AudioCaptureThread");
        _audioThread.Priority = Java.Lang.Thread.MaxPriority;
        _audioThread.Start();

        // Sticky lets the system restart the service. The restart arrives with a null intent and
        // therefore runs in microphone mode.
        return global::Android.App.StartCommandResult.Sticky;
    }

    public override void OnDestroy()
    {
        Log.Info("AndroidAudioCapture", "OnDestroy");
        StopCapture();
        base.OnDestroy();
    }

    public override global::Android.OS.IBinder? OnBind(global::Android.Content.Intent? intent)
    {
        return null;
    }

    /// <summary>
    /// Cancels the token, then interrupts the thread so a blocking read returns, and waits up to
    /// 3000 ms before dropping the thread reference and leaving the foreground.
    /// </summary>
    public void StopCapture()
    {
        Log.Info("AndroidAudioCapture", "Stopping capture...");
        _cancellationTokenSource?.Cancel();
        
        if (_audioThread != null && _audioThread.IsAlive)
        {
            try
            {
                _audioThread.Interrupt();
                _audioThread.Join(3000);
            }
            catch (Exception ex)
            {
                Log.Error("AndroidAudioCapture", $"Error stopping thread: {ex.Message}");
            }
            _audioThread = null;
        }
        
        StopForeground(global::Android.App.StopForegroundFlags.Remove);
        StopSelf();
    }

    private class RecordingRunner : Java.Lang.Object, Java.Lang.IRunnable
    {
        private readonly global::Android.App.Service _service;
        private readonly CancellationToken _token;
        private readonly bool _playbackMode;
        private readonly global::Android.Content.Intent? _intent;
        /// <summary>
        /// Tried in this order, and the first rate that initialises is kept. The remote and local
        /// records can end up at different rates.
        /// </summary>
        private readonly int[] _sampleRates = { 16000, 44100, 48000 };

        public RecordingRunner(global::Android.App.Service service, CancellationToken token, bool playbackMode, global::Android.Content.Intent? intent)
        {
            _service = service;
            _token = token;
            _playbackMode = playbackMode;
            _intent = intent;
        }

        public void Run()
        {
            Log.Info("AndroidAudioCapture", "PCM capture thread started.");
            global::Android.Media.Projection.MediaProjection? projection = null;
            
            // If the projection cannot be obtained, projection stays null. AttemptInitializeRecord
            // then opens a voice-communication source, so the remote stream is microphone audio.
            if (_playbackMode)
            {
                try 
                {
                    var projManager = _service.GetSystemService(Context.MediaProjectionService) as global::Android.Media.Projection.MediaProjectionManager;
                    var resultCode = _intent?.GetIntExtra("resultCode", 0) ?? 0;
                    
                    global::Android.Content.Intent? dataIntent;
                    // Tiramisu and later use the typed GetParcelableExtra overload. Earlier
                    // versions use the untyped one.
                    if (Build.VERSION.SdkInt >= BuildVersionCodes.Tiramisu) {
                        dataIntent = _intent?.GetParcelableExtra("data", Java.Lang.Class.FromType(typeof(global::Android.Content.Intent))) as global::Android.Content.Intent;
                    } else {
                        dataIntent = _intent?.GetParcelableExtra("data") as global::Android.Content.Intent;
                    }

                    if (projManager != null && dataIntent != null)
                    {
                        projection = projManager.GetMediaProjection(resultCode, dataIntent);
                    }
                }
                catch (Exception ex)
                {
                    Log.Error("AndroidAudioCapture", $"Failed to get MediaProjection: {ex.Message}");
                }
            }

            AudioRecord? remoteRecord = null;
            AudioRecord? localRecord = null;
            
            try
            {
                foreach (var rate in _sampleRates)
                {
                    remoteRecord = AttemptInitializeRecord(rate, projection);
                    if (remoteRecord != null) {
                        Log.Info("AndroidAudioCapture", $"Successfully initialized AudioRecord at {rate}Hz");
                        break;
                    }
                    Log.Warn("AndroidAudioCapture", $"Rate {rate}Hz failed to init, trying next...");
                }

                // Returning here still runs the finally block. Because the token is not cancelled,
                // the service stops itself and broadcasts that capture stopped.
                if (remoteRecord == null) {
                    Log.Error("AndroidAudioCapture", "Failed to initialize AudioRecord at any sample rate.");
                    return;
                }

                if (_playbackMode)
                {
                    // A local record that fails at every rate stays null. Capture then continues
                    // with the remote stream only, and localRead is 0.
                    foreach (var rate in _sampleRates)
                    {
                        localRecord = AttemptInitializeRecord(rate, null);
                        if (localRecord != null) break;
                    }
                }

                remoteRecord.StartRecording();
                localRecord?.StartRecording();

                // 1600 bytes is 800 16-bit samples, which is 50 ms of audio at 16000 Hz.
                var remoteBuffer = new byte[1600];
                var localBuffer = new byte[1600];

                while (!_token.IsCancellationRequested)
                {
                    try
                    {
                        int remoteRead = remoteRecord.Read(remoteBuffer, 0, remoteBuffer.Length);
                        if (remoteRead > 0)
                        {
                            bool isSilence = true;
                            // Steps two bytes at a time. Any sample whose magnitude exceeds 100
                            // marks the chunk as non-silent. A full 1600-byte read checks up to
                            // 800 samples.
                            for(int i=0; i<remoteRead; i+=2) {
                                if (Math.Abs(BitConverter.ToInt16(remoteBuffer, i)) > 100) { isSilence = false; break; }
                            }

                            int localRead = localRecord?.Read(localBuffer, 0, localBuffer.Length) ?? 0;
                            // A chunk is forwarded when the remote audio has sound or the local
                            // record returned data. In microphone mode localRead is always 0, so
                            // silent chunks are dropped.
                            if (!isSilence || localRead > 0) {
                                General.AudioCaptureHandler?.ProcessCapturingAudio(remoteBuffer, remoteRead, localBuffer, localRead);
                            }
                        }
                        else if (remoteRead < 0) {
                            break;
                        }

                        // Short pause between reads to pace the loop.
                        Thread.Sleep(25);
                    }
                    catch (Exception ex)
                    {
                        Log.Error("AndroidAudioCapture", $"Loop error: {ex.Message}");
                        break;
                    }
                }
                Log.Info("AndroidAudioCapture", "PCM capture loop exited normally.");
            }
            finally
            {
                try {
                    // Each record is stopped before it is released. The projection is stopped
                    // last.
                    remoteRecord?.Stop();
                    localRecord?.Stop();
                    remoteRecord?.Release();
                    localRecord?.Release();
                    projection?.Stop();
                } catch (Exception ex) { 
                    Log.Error("AndroidAudioCapture", $"Error releasing resources: {ex.Message}");
                }
                
                Log.Info("AndroidAudioCapture", "PCM capture thread finishing.");

                // When the token is cancelled, the stop action or StopCapture has already left the
                // foreground and stopped the service. This branch covers only self-ended loops.
                if (!_token.IsCancellationRequested)
                {
                    _service.StopForeground(global::Android.App.StopForegroundFlags.Remove);
                    _service.StopSelf();

                    var intent = new global::Android.Content.Intent(MainActivity.CaptureStoppedBroadcastAction);
                    intent.SetPackage(_service.PackageName);
                    _service.SendBroadcast(intent);
                }
            }
        }

        private AudioRecord? AttemptInitializeRecord(int sampleRate, global::Android.Media.Projection.MediaProjection? projection)
        {
            var channelMask = ChannelIn.Mono;
            var encoding = Encoding.Pcm16bit;
            // Request a larger internal buffer (e.g. 4x min) to give the system more breathing room
            var minBufferSize = AudioRecord.GetMinBufferSize(sampleRate, channelMask, encoding) * 4;
            if (minBufferSize <= 0) return null;

            AudioRecord remoteRecord;
            try 
            {
                // Playback capture needs a projection, playback mode and Android Q or later. It
                // matches media, game and unknown usages.
                if (_playbackMode && projection != null && Build.VERSION.SdkInt >= BuildVersionCodes.Q) {
                    var config = new AudioPlaybackCaptureConfiguration.Builder(projection)
                        .AddMatchingUsage(AudioUsageKind.Media)
                        .AddMatchingUsage(AudioUsageKind.Game)
                        .AddMatchingUsage(AudioUsageKind.Unknown)
                        .Build();

                    // The size passed is twice the already quadrupled minimum. For example, a
                    // minimum of 1280 becomes 5120 and then 10240 bytes.
                    remoteRecord = new AudioRecord.Builder()
                        .SetAudioPlaybackCaptureConfig(config)
                        .SetAudioFormat(new AudioFormat.Builder().SetEncoding(encoding).SetSampleRate(sampleRate).SetChannelMask(channelMask).Build())
                        .SetBufferSizeInBytes(minBufferSize * 2)
                        .Build();
                } else {
                    remoteRecord = new AudioRecord(AudioSource.VoiceComm, sampleRate, channelMask, encoding, minBufferSize * 2);
                }
            }
            catch 
            {
                remoteRecord = new AudioRecord(AudioSource.Mic, sampleRate, channelMask, encoding, minBufferSize * 2);
            }

            // An AudioRecord that did not reach Initialized is released and null is returned, so
            // the caller tries the next rate.
            if (remoteRecord.State != State.Initialized) {
                remoteRecord.Release();
                return null;
            }

            return remoteRecord;
        }
    }
}
