/*
 * One chunk of audio data pushed by a client.
 */
namespace Swan.IPCAS.Audio;

/// <summary>
/// 客户端推送的一段音频
/// </summary>
public class AudioBuffer
{
    public int Key { get; set; }

    public int Count { get; set; }

    public byte[] Data { get; set; }
}
