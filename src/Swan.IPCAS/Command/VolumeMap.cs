namespace Swan.IPCAS.Command;

/// <summary>
/// 终端上报的音量字节与显示音量的对照（与 VolConfCmd 下发同一 0-255 刻度）
/// </summary>
public class VolumeMap
{
    private static readonly VolumeMap instence = new();

    public static VolumeMap GetInstence() => instence;

    public int[] ShowVolumes { get; } = Enumerable.Range(0, 256).ToArray();
}
