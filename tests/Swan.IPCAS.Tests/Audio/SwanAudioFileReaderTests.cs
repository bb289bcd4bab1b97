/*
 * Checks that SwanAudioFileReader decodes a WAV file and an MP3 file to their whole length. For
 * MP3 it also checks that, while decoding, the reader raises OnMp3FrameReaded with the file's raw
 * frames, each exactly once. ReadAll drains a reader through a 4096-byte buffer until Read returns
 * 0, so every byte count below is the full decoded output. The WAV test writes and deletes its own
 * temporary file; the MP3 test reads Data/tone.mp3 from the test output folder.
 */
using NAudio.Wave;
using Swan.IPCAS.Audio;
using Xunit;

namespace Swan.IPCAS.Tests.Audio;

public class SwanAudioFileReaderTests
{
    private static byte[] ReadAll(WaveStream reader)
    {
        var pcm = new MemoryStream();
        var buffer = new byte[4096];
        int read;
        while ((read = reader.Read(buffer, 0, buffer.Length)) > 0) pcm.Write(buffer, 0, read);
        return pcm.ToArray();
    }

    [Fact]
    public void WavReadsToFullLength()
    {
        string path = Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid()}.wav");
        // 8000 Hz, 16-bit, mono is 8000 × 2 = 16000 bytes a second, so the 16000 zero bytes
        // written here are exactly one second of audio. The asserts below expect that second as
        // TotalTime and as the decoded length.
        using (var writer = new WaveFileWriter(path, new WaveFormat(8000, 16, 1)))
            writer.Write(new byte[16000], 0, 16000);
        using (var reader = new SwanAudioFileReader(path))
        {
            Assert.Equal(TimeSpan.FromSeconds(1), reader.TotalTime);
            Assert.Equal(16000, ReadAll(reader).Length);
            // Reading to the end must leave the position at the end, so CurrentTime must then
            // equal TotalTime.
            Assert.Equal(reader.TotalTime, reader.CurrentTime);
        }
        // The file is deleted only after both using blocks have closed the writer and the reader,
        // since an open handle would block the deletion on Windows.
        File.Delete(path);
    }

    /// <summary>
    /// Data/tone.mp3：1 秒 440Hz 正弦，22050Hz 单声道 32kbps（lame -t，无标签），每帧 576 个采样
    /// </summary>
    [Fact]
    public void Mp3ReadsToFullLengthAndPassesEachFrameOnce()
    {
        string path = Path.Combine(AppContext.BaseDirectory, "Data", "tone.mp3");
        var frames = new MemoryStream();
        int events = 0;
        using var reader = new SwanAudioFileReader(path);
        // Each event appends only the first count bytes of the frame buffer, and events counts the
        // frames passed on.
        reader.OnMp3FrameReaded += (frame, count) => { frames.Write(frame, 0, count); events++; };

        byte[] pcm = ReadAll(reader);

        Assert.Equal(new WaveFormat(22050, 16, 1), reader.WaveFormat);
        Assert.InRange(reader.TotalTime.TotalSeconds, 1.0, 1.2);
        // The Length the reader reports up front must match the bytes actually decoded.
        Assert.Equal(reader.Length, pcm.Length);
        // Each frame decodes to 576 samples of 2 bytes (16-bit mono), so the PCM must be events ×
        // 1152 bytes; for example 39 frames would give 44928 bytes, a little over one second at
        // 22050 Hz.
        Assert.Equal(events * 576 * 2, pcm.Length);
        // The file has no tags, so the frames passed on must put back the whole file byte for
        // byte; a skipped, repeated or partial frame would change the result.
        Assert.Equal(File.ReadAllBytes(path), frames.ToArray());
        //解出的是正弦波而不是静音
        Assert.InRange(Enumerable.Range(0, pcm.Length / 2).Max(i => Math.Abs((int)BitConverter.ToInt16(pcm, i * 2))), 6000, 10000);
    }
}
