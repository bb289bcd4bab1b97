namespace Swan.IPCAS.Server.Core.Objects;

/// <summary>
/// 终端型号：终端上报的型号值（新终端命名为 MCS+型号值）
/// </summary>
public static class DeviceType
{
    /// <summary>
    /// 对讲终端
    /// </summary>
    public const int MCS1010 = 1010;
    /// <summary>
    /// 对讲终端
    /// </summary>
    public const int MCS1020 = 1020;
    /// <summary>
    /// 总控
    /// </summary>
    public const int MCS1030 = 1030;
    public const int MCS1070 = 1070;
    /// <summary>
    /// HBP-05（触发器）
    /// </summary>
    public const int MCS1090 = 1090;
}
