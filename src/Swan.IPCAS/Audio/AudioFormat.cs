namespace Swan.IPCAS.Audio;

/// <summary>
/// 发往终端的音频格式（HCAP 包的格式字节）
/// </summary>
public enum AudioFormat
{
    PCM = 0,
    Mp3 = 1,
}
