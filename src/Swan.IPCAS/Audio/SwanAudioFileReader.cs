/*
 * Opens an audio file as a PCM WaveStream. Paths ending in .mp3 go through NAudio's
 * Mp3FileReaderBase with a custom decompressor; other paths go through WaveFileReader. For each
 * MP3 frame NAudio asks to decode, FrameDecompressor first raises OnMp3FrameReaded with the raw
 * frame. It then wraps the frame in FrameWrapper so NLayer's MpegFrameDecoder can pull its bits,
 * and writes the float output as 16-bit little-endian PCM. Subscribers therefore see raw frames in
 * decoding order, only as Read is called.
 */
using NAudio.Wave;
using NLayer;

namespace Swan.IPCAS.Audio;

/// <summary>
/// 读取 MP3/WAV 文件，输出 PCM；MP3 用 NLayer 托管解码（不依赖 ACM），
/// 每解码一帧就以原始帧触发 <see cref="OnMp3FrameReaded"/>，供 MP3 直通发送
/// </summary>
public class SwanAudioFileReader : WaveStream
{
    private readonly WaveStream reader;

    public event Action<byte[], int>? OnMp3FrameReaded;

    public SwanAudioFileReader(string path)
    {
        // The choice rests on the extension alone, compared case-insensitively. The factory lambda
        // captures this, so each frame event is raised on this reader instance.
        reader = path.EndsWith(".mp3", StringComparison.OrdinalIgnoreCase)
            ? new Mp3FileReaderBase(path, format => new FrameDecompressor(format, this))
            : new WaveFileReader(path);
    }

    public override WaveFormat WaveFormat => reader.WaveFormat;

    public override long Length => reader.Length;

    public override long Position { get => reader.Position; set => reader.Position = value; }

    public override int Read(byte[] buffer, int offset, int count) => reader.Read(buffer, offset, count);

    protected override void Dispose(bool disposing)
    {
        if (disposing) reader.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>
    /// 用 NLayer 把一帧解为 16 位 PCM
    /// </summary>
    private class FrameDecompressor : IMp3FrameDecompressor
    {
        private readonly SwanAudioFileReader owner;
        private readonly MpegFrameDecoder decoder = new();
        private readonly FrameWrapper frame = new();
        /// <summary>
        /// Room for the largest MPEG frame, 1152 samples per channel, times two channels.
        /// </summary>
        private readonly float[] samples = new float[1152 * 2];

        public FrameDecompressor(WaveFormat mp3Format, SwanAudioFileReader owner)
        {
            this.owner = owner;
            OutputFormat = new WaveFormat(mp3Format.SampleRate, 16, mp3Format.Channels);
        }

        public WaveFormat OutputFormat { get; }

        public int DecompressFrame(Mp3Frame mp3Frame, byte[] dest, int destOffset)
        {
            // Raised before decoding, so subscribers receive the raw frame even if NLayer then
            // fails on it.
            owner.OnMp3FrameReaded?.Invoke(mp3Frame.RawData, mp3Frame.FrameLength);
            frame.Reset(mp3Frame);
            int count = decoder.DecodeFrame(frame, samples, 0);
            for (int i = 0; i < count; i++)
            {
                // Scales float samples around ±1 to 16-bit and clamps. For example, 1.0 gives
                // 32768, which clamps to 32767, and -1.0 gives -32768.
                short sample = (short)Math.Clamp(samples[i] * 32768f, short.MinValue, short.MaxValue);
                // Low byte first (little-endian), as NAudio PCM expects; -2 (0xFFFE) is written as
                // FE FF.
                dest[destOffset + 2 * i] = (byte)sample;
                dest[destOffset + 2 * i + 1] = (byte)(sample >> 8);
            }
            // Two bytes are written for each of the count float values NLayer produced.
            return count * 2;
        }

        /// <summary>
        /// Clears NLayer's decoder state; Dispose has nothing to release.
        /// </summary>
        public void Reset() => decoder.Reset();

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// 把 NAudio 的 Mp3Frame 交给 NLayer 解码（头部各域的取值与 NLayer 枚举一一对应）
    /// </summary>
    private class FrameWrapper : IMpegFrame
    {
        private Mp3Frame frame;
        private int readOffset;
        private int bitsRead;
        private ulong bitBucket;

        public void Reset(Mp3Frame mp3Frame)
        {
            frame = mp3Frame;
            Reset();
        }

        public void Reset()
        {
            // Skips the 4-byte frame header, plus the 2-byte CRC when present, so the first bits
            // read are the side information. bitBucket needs no clearing, because with bitsRead at
            // 0 the mask keeps only newly loaded bits.
            readOffset = frame.CrcPresent ? 6 : 4;
            bitsRead = 0;
        }

        /// <summary>
        /// Returns the next bitCount bits, most significant first, loading whole bytes into
        /// bitBucket as needed. For example, starting empty and reading 3 bits from byte 0xB0
        /// (10110000) leaves bitsRead at 5 and returns 101 = 5.
        /// </summary>
        public int ReadBits(int bitCount)
        {
            while (bitsRead < bitCount)
            {
                // Reading past the frame's own length ends the frame with EndOfStreamException
                // instead of running into the next frame.
                if (readOffset == frame.FrameLength) throw new EndOfStreamException();
                bitBucket = (bitBucket << 8) | frame.RawData[readOffset++];
                bitsRead += 8;
            }
            bitsRead -= bitCount;
            return (int)((bitBucket >> bitsRead) & ((1UL << bitCount) - 1));
        }

        public int SampleRate => frame.SampleRate;
        /// <summary>
        /// Bits 2–3 of the third header byte hold the MPEG sampling-frequency index.
        /// </summary>
        public int SampleRateIndex => (frame.RawData[2] >> 2) & 3;
        public int FrameLength => frame.FrameLength;
        public int BitRate => frame.BitRate;
        public NLayer.MpegVersion Version => frame.MpegVersion switch
        {
            NAudio.Wave.MpegVersion.Version1 => NLayer.MpegVersion.Version1,
            NAudio.Wave.MpegVersion.Version2 => NLayer.MpegVersion.Version2,
            NAudio.Wave.MpegVersion.Version25 => NLayer.MpegVersion.Version25,
            _ => NLayer.MpegVersion.Unknown,
        };
        /// <summary>
        /// NAudio numbers layers as in the header bits (Layer3 = 1, Layer1 = 3), so 4 minus the
        /// value gives 3 for Layer III and 1 for Layer I.
        /// </summary>
        public NLayer.MpegLayer Layer => (NLayer.MpegLayer)(4 - (int)frame.MpegLayer);
        public MpegChannelMode ChannelMode => (MpegChannelMode)(int)frame.ChannelMode;
        public int ChannelModeExtension => frame.ChannelExtension;
        public int SampleCount => frame.SampleCount;
        public int BitRateIndex => frame.BitRateIndex;
        public bool IsCopyrighted => frame.Copyright;
        public bool HasCrc => frame.CrcPresent;
        public bool IsCorrupted => false;
    }
}
