
/*
 * Runs a file transcription through AppRuntime.VoiceTranscriber, which must be set beforehand, and
 * writes the resulting record's logs. It returns the record together with host and participant
 * text and their translations. useSecondaryTranslation chooses which transcriber call is used.
 */
namespace LannoVio.App.Services;

/// <summary>
/// Transcribes a recorded audio file, optionally with secondary translation.
/// </summary>
public class AudioFileTranscriptionRunner : IAudioFileTranscriptionRunner
{
    public async Task<(Transcript Record, string HostText, string ParticipantText, string? HostTranslation, string? ParticipantTranslation)> TranscribeFileAsync(
        string filePath,
        SpeechTranslationOptions options,
        bool useSecondaryTranslation,
        CancellationToken cancellationToken = default)
    {
        // This path builds the tuple from the record's own transcript and translated-transcript
        // fields.
        if (!useSecondaryTranslation)
        {
            var record = await AppRuntime.VoiceTranscriber!.ExecuteFileAsync(filePath, options, cancellationToken);
            AppRuntime.VoiceTranscriber.WriteLogs(record);

            return (record,
                record.HostTranscript,
                record.ParticipantTranscript,
                record.TranslatedHostTranscript,
                record.TranslatedParticipantTranscript);
        }

        // This path returns the transcriber's tuple unchanged after logging its record.
        var result = await AppRuntime.VoiceTranscriber!.ExecutePonyLanguageFileAsync(filePath, options, cancellationToken);
        AppRuntime.VoiceTranscriber.WriteLogs(result.Record);
        return result;
    }
}
