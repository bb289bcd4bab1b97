namespace Swan.IPCAS.Command;

/// <summary>
/// HPBCP 命令类型（帧的第7字节）
/// </summary>
public static class CommandType
{
    /// <summary>
    /// 配置协议，数据[0]为子命令 <see cref="ConfigType"/>，应答原样带回子命令
    /// </summary>
    public const byte Config = 0x01;

    /// <summary>
    /// 分区分组：0x10 设置分区(端口2字节=频道+30000)，0x12 终端上报加入分区(同格式)
    /// </summary>
    public const byte AreaGroupControl = 0x02;

    /// <summary>
    /// 发言控制
    /// </summary>
    public const byte SpeakControl = 0x03;

    /// <summary>
    /// 心跳包：数据[0]为状态位
    /// </summary>
    public const byte HeartbeatPacketControl = 0x04;

    /// <summary>
    /// ID编址：源ID为新ID，数据为旧ID(2)
    /// </summary>
    public const byte IDCoddingControl = 0x05;

    /// <summary>
    /// 登录注销
    /// </summary>
    public const byte OnlineOfflineControl = 0x06;

    /// <summary>
    /// 终端检测
    /// </summary>
    public const byte DetectionControl = 0x07;

    /// <summary>
    /// 短信广播（告警类别）
    /// </summary>
    public const byte BroadcastServiceControl = 0x08;

    /// <summary>
    /// 通用应答：目标ID为命令ID，源ID为终端ID，数据[0]=0 成功
    /// </summary>
    public const byte responseControl = 0x09;

    /// <summary>
    /// 按需广播（点播），数据[0]为 <see cref="OnDemandSubCmd"/>
    /// </summary>
    public const byte OnDemand = 0x0A;

    /// <summary>
    /// 报警：数据[0] 1 开始 0 停止，可带[1]报警通道
    /// </summary>
    public const byte AlarmControl = 0x0B;

    /// <summary>
    /// 播放控制：数据为 子命令(1) 优先级(1)
    /// </summary>
    public const byte PlayControl = 0x0C;

    /// <summary>
    /// 终端软件升级
    /// </summary>
    public const byte UpdateTerm = 0x0D;

    /// <summary>
    /// 触发器上报（MCS1090）：数据为 通道(1, 0-15) 状态(1, 1 开 0 关)
    /// </summary>
    public const byte TriggerControl = 0x0E;

    public static bool IsConfig(byte cmd) => cmd == Config;

    public static bool IsOnlineOfflineControl(byte cmd) => cmd == OnlineOfflineControl;
}
