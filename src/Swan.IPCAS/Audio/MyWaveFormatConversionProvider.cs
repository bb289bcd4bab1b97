/*
 * Converts any NAudio wave source to a target channel count, sample rate and bit depth by chaining
 * sample providers. The source becomes float samples, is adjusted mono↔stereo, resampled if
 * needed, and turned back into bytes. Read pulls data through that chain and hands each chunk read
 * to OnAudioBufferReaded.
 */
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace Swan.IPCAS.Audio;

/// <summary>
/// 托管的格式转换（声道、采样率、位深），每次读取后以读出的数据触发 <see cref="OnAudioBufferReaded"/>
/// </summary>
public class MyWaveFormatConversionProvider : IWaveProvider, IDisposable
{
    private readonly IWaveProvider sourceProvider;
    private readonly IWaveProvider provider;

    public event Action<byte[], int>? OnAudioBufferReaded;

    public MyWaveFormatConversionProvider(WaveFormat targetFormat, IWaveProvider sourceProvider)
    {
        this.sourceProvider = sourceProvider;
        ISampleProvider samples = sourceProvider.ToSampleProvider();
        // Only 1↔2 channel changes are handled; any other pairing passes the source channel count
        // through unchanged.
        if (samples.WaveFormat.Channels == 1 && targetFormat.Channels == 2)
            samples = new MonoToStereoSampleProvider(samples);
        else if (samples.WaveFormat.Channels == 2 && targetFormat.Channels == 1)
            samples = new StereoToMonoSampleProvider(samples);
        if (samples.WaveFormat.SampleRate != targetFormat.SampleRate)
            samples = new WdlResamplingSampleProvider(samples, targetFormat.SampleRate);
        // 32 bits yields IEEE float output. Any depth other than 24 or 32 (for example 8) yields
        // 16-bit, so WaveFormat can differ from targetFormat.
        provider = targetFormat.BitsPerSample switch
        {
            24 => new SampleToWaveProvider24(samples),
            32 => new SampleToWaveProvider(samples),
            _ => new SampleToWaveProvider16(samples),
        };
    }

    public WaveFormat WaveFormat => provider.WaveFormat;

    public int Read(byte[] buffer, int offset, int count)
    {
        int read = provider.Read(buffer, offset, count);
        // The range slice is a new array holding only the bytes just read, so handlers can keep it
        // after the caller reuses buffer.
        if (read > 0) OnAudioBufferReaded?.Invoke(buffer[offset..(offset + read)], read);
        return read;
    }

    /// <summary>
    /// Only the source is disposed, and only if it implements IDisposable; the converter chain
    /// holds nothing else to release.
    /// </summary>
    public void Dispose() => (sourceProvider as IDisposable)?.Dispose();
}
