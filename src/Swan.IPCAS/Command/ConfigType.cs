namespace Swan.IPCAS.Command;

/// <summary>
/// 配置协议子命令（<see cref="CommandType.Config"/> 数据[0]）
/// </summary>
public static class ConfigType
{
    /// <summary>
    /// 检查（终端重置），终端以同一子命令回复
    /// </summary>
    public const byte CheckResponse = 0x01;

    /// <summary>
    /// 自枚举：主机发 端口(2)；终端回 角色(1) 功能(1) 音量(1) SN(12) 型号(2) 版本(4)
    /// </summary>
    public const byte SelfEnum = 0x02;

    /// <summary>
    /// 枚举返回：ID(2) SN(12)
    /// </summary>
    public const byte EnumResult = 0x03;

    public const byte PowerOn = 0x04;
    public const byte PowerOff = 0x05;

    /// <summary>
    /// 音量：音量(1, 0-255)
    /// </summary>
    public const byte VolConfig = 0x10;
    public const byte LanguageConf = 0x11;
    public const byte MicSensitivity = 0x12;
    public const byte AGCAndMUTE = 0x13;
    public const byte PasswordConf = 0x14;
    public const byte TermParametersConf = 0x15;
    public const byte TermRoleConf = 0x16;

    /// <summary>
    /// 软件版本：终端回 版本(4) 型号(2) 功能(1)
    /// </summary>
    public const byte TermVersion = 0x17;

    /// <summary>
    /// 对讲目标：数量(1) 后接每个目标 类型(1, 0 终端 1 分区) ID(2) IP(4) 端口(2)
    /// </summary>
    public const byte Intercom = 0x18;

    /// <summary>
    /// EQ 场景：频段(1) 增益(1, 0-24) 带宽(1)
    /// </summary>
    public const byte EQ1 = 0x21;
    public const byte EQ2 = 0x22;
    public const byte EQ3 = 0x23;
    public const byte EQ4 = 0x24;
    public const byte EQ5 = 0x25;

    public const byte Camera1Position = 0x31;
    public const byte Camera2Position = 0x32;
    public const byte Camera3Position = 0x33;
    public const byte Camera4Position = 0x34;
    public const byte FullViewCamera1Position = 0x35;
    public const byte FullViewCamera2Position = 0x36;
    public const byte FullViewCamera3Position = 0x37;
    public const byte FullViewCamera4Position = 0x38;

    /// <summary>
    /// LED 图片：开始 宽(2) 高(2)；数据 包号(2) 内容；结束
    /// </summary>
    public const byte ImageStart = 0x40;
    public const byte ImageData = 0x41;
    public const byte ImageEnd = 0x42;

    /// <summary>
    /// 日期：终端请求其一，主机回 YearConf 长度(2)=8 年(2) 月 日 时 分 秒 星期
    /// </summary>
    public const byte YearConf = 0x90;
    public const byte MouthConf = 0x91;
    public const byte DayConf = 0x92;
    public const byte HourConf = 0x93;
    public const byte MinConf = 0x94;
    public const byte SecConf = 0x95;
}
