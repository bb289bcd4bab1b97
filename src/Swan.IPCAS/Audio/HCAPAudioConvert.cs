/*
 * Packs raw audio into HCAP packets for terminals. The constructor fixes format, sample rate, bit
 * depth, channel count and priority, and derives MaxLen and delay from them. ConvertToHCAPMessage
 * then puts the same 13-byte header in front of each chunk it is given.
 */
using System.Buffers.Binary;

namespace Swan.IPCAS.Audio;

/// <summary>
/// 把音频数据打成发往终端的 HCAP 包：
/// "HC"(2) 格式(1, 0 PCM 1 MP3) 优先级(1) 采样率(4) 位深(1) 声道(1) 插播(1) 数据长度(2) 数据，多字节为大端
/// </summary>
public class HCAPAudioConvert
{
    /// <summary>
    /// 2 + 1 + 1 + 4 + 1 + 1 + 1 + 2 = 13 header bytes, matching the layout in the class summary.
    /// </summary>
    private const int HeadLen = 13;
    private readonly int bitDepth;
    private readonly int channel;
    private readonly int priority;

    /// <summary>
    /// PCM 每包最大字节数（10ms 音频）
    /// </summary>
    public int MaxLen { get; }

    /// <summary>
    /// 发包间隔(ms)：PCM 为每包时长；MP3 每两帧一组，组内隔 14ms，组间隔 delay
    /// </summary>
    public int delay;

    public AudioFormat AudioFormat { get; }

    public int SampleRate { get; }

    public HCAPAudioConvert(int sampleRate, int bitDepth, int channel, AudioFormat format, int priority)
    {
        SampleRate = sampleRate;
        this.bitDepth = bitDepth;
        this.channel = channel;
        this.priority = priority;
        AudioFormat = format;
        // Division by 100 comes first and truncates. For example, 44100 Hz stereo 16-bit gives 441
        // * 2 * 16 / 8 = 1764 bytes, while 22050 Hz gives 220 rather than 220.5 samples per
        // channel.
        MaxLen = sampleRate / 100 * channel * bitDepth / 8;
        int frameSamples = sampleRate >= 32000 ? 1152 : 576;
        // Two MP3 frames' duration minus the 14 ms in-group gap, in integer ms. At 44100 Hz, 2 *
        // 1152 * 1000 / 44100 = 52, so delay is 38. At 16000 Hz with 576-sample frames, 72 - 14 =
        // 58.
        delay = format == AudioFormat.Mp3 ? 2 * frameSamples * 1000 / sampleRate - 14 : 10;
    }

    /// <summary>
    /// 其它同名枚举（如 Protobuf 的 AudioFormat：Mp3、Pcm）按名称对应
    /// </summary>
    public HCAPAudioConvert(int sampleRate, int bitDepth, int channel, Enum format, int priority)
        : this(sampleRate, bitDepth, channel, Enum.Parse<AudioFormat>(format.ToString(), true), priority)
    {
    }

    /// <summary>
    /// Copies the first count bytes of buffer, so buffer must hold at least count bytes or
    /// Array.Copy throws. insert fills header byte 10 and keeps only its low 8 bits.
    /// </summary>
    public byte[] ConvertToHCAPMessage(byte[] buffer, int count, int insert = 0)
    {
        var message = new byte[HeadLen + count];
        message[0] = (byte)'H';
        message[1] = (byte)'C';
        message[2] = (byte)AudioFormat;
        message[3] = (byte)priority;
        BinaryPrimitives.WriteInt32BigEndian(message.AsSpan(4), SampleRate);
        message[8] = (byte)bitDepth;
        message[9] = (byte)channel;
        message[10] = (byte)insert;
        // The length field is two bytes, so it equals count only up to 65535.
        BinaryPrimitives.WriteUInt16BigEndian(message.AsSpan(11), (ushort)count);
        Array.Copy(buffer, 0, message, HeadLen, count);
        return message;
    }
}
