/*
 * Turns text into an MP3 file on a worker thread. The text is first spoken into a temporary WAV
 * file, then encoded to MP3 through Media Foundation, and the WAV file is deleted afterwards even
 * when encoding fails.
 */
using System.Runtime.Versioning;
using System.Speech.AudioFormat;
using System.Speech.Synthesis;
using NAudio.MediaFoundation;
using NAudio.Wave;

namespace Swan.IPCAS.Audio;

/// <summary>
/// 文字转语音并保存为 MP3（System.Speech 与 Media Foundation，仅 Windows）
/// </summary>
[SupportedOSPlatform("windows")]
public class TextPlayer
{
    private readonly string voice;

    /// <summary>
    /// voice 为已安装语音的名称，未安装时用默认语音
    /// </summary>
    public TextPlayer(string voice)
    {
        this.voice = voice;
    }

    public Task SaveTextToMp3(string text, string path) => Task.Run(() =>
    {
        // The temporary WAV file sits beside the target, so the folder must be writable.
        string temp = path + ".wav";
        using (var synthesizer = new SpeechSynthesizer())
        {
            // A voice that is not installed is ignored silently and the default voice is used.
            if (synthesizer.GetInstalledVoices().Any(v => v.VoiceInfo.Name == voice))
                synthesizer.SelectVoice(voice);
            // The WAV is 22050 Hz, 16-bit stereo.
            synthesizer.SetOutputToWaveFile(temp, new SpeechAudioFormatInfo(22050, AudioBitsPerSample.Sixteen, AudioChannel.Stereo));
            synthesizer.Speak(text);
        }
        MediaFoundationApi.Startup();
        try
        {
            using (var reader = new WaveFileReader(temp))
            {
                // Encoding at 128 kbps overwrites any existing file at the path.
                MediaFoundationEncoder.EncodeToMp3(reader, path, 128000);
            }
        }
        finally
        {
            // Media Foundation is shut down and the temporary WAV removed whether or not encoding
            // succeeded.
            MediaFoundationApi.Shutdown();
            File.Delete(temp);
        }
    });
}
