namespace Swan.IPCAS.Server.Database.Entitys.Terms;

/// <summary>
/// 终端会话状态
/// </summary>
public enum SpeakStatus
{
    Idle,
    Applied,
    Speak
}

/// <summary>
/// EQ 场景（EQ1=轻音乐，EQ2=摇滚，EQ3=流行，EQ4=钢琴，EQ5=金属乐），名称与 MessageType、ConfigBuilder.EQ 相同
/// </summary>
public enum EQName
{
    /// <summary>
    /// Values 0..4 differ from MessageType's EQ1..EQ5 (3..7), so convert by name.
    /// </summary>
    EQ1,
    EQ2,
    EQ3,
    EQ4,
    EQ5
}

/// <summary>
/// EQ 频段：每个场景 4 段，值 = 场景 * 4 + 段号
/// </summary>
public enum Frequency
{
    EQ1_1, EQ1_2, EQ1_3, EQ1_4,
    EQ2_1, EQ2_2, EQ2_3, EQ2_4,
    /// <summary>
    /// Scene and band count from zero: EQ3_2 = 2 * 4 + 1 = 9.
    /// </summary>
    EQ3_1, EQ3_2, EQ3_3, EQ3_4,
    EQ4_1, EQ4_2, EQ4_3, EQ4_4,
    EQ5_1, EQ5_2, EQ5_3, EQ5_4
}

/// <summary>
/// EQ 带宽
/// </summary>
public enum BandWidth
{
    Narrow,
    Mid,
    Wide
}
