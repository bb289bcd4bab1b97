namespace Swan.IPCAS.Command;

/// <summary>
/// 按需广播子命令（<see cref="CommandType.OnDemand"/> 数据[0]），应答原样带回子命令。
/// 控制类请求数据：子命令 目标类型(1, <see cref="TermCode"/>/<see cref="GroupCode"/>) 目标ID(2) [参数]
/// </summary>
public static class OnDemandSubCmd
{
    /// <summary>
    /// 目标类型：终端
    /// </summary>
    public const byte TermCode = 0x00;

    /// <summary>
    /// 目标类型：分区
    /// </summary>
    public const byte GroupCode = 0x01;

    /// <summary>
    /// 点播：参数 音乐ID(2)
    /// </summary>
    public const byte OnDemand = 0x10;

    /// <summary>
    /// 点播：参数 音乐ID(4)
    /// </summary>
    public const byte MusicPlay = 0x11;
    public const byte Prev = 0x12;
    public const byte Next = 0x13;
    public const byte Pause = 0x14;
    public const byte Resume = 0x15;
    public const byte Stop = 0x16;
    public const byte MusicPause = 0x17;
    public const byte MusicResume = 0x18;
    public const byte MusicStop = 0x19;
    public const byte Single = 0x1A;
    public const byte SingleCycle = 0x1B;
    public const byte Cycle = 0x1C;
    public const byte InOrder = 0x1D;
    public const byte Random = 0x1E;

    /// <summary>
    /// 音量：参数 音量(1, 0-100)
    /// </summary>
    public const byte SetVolume = 0x1F;

    /// <summary>
    /// 当前歌曲名（主机下发）：名称(GB2312)
    /// </summary>
    public const byte MusicName = 0x20;

    /// <summary>
    /// 取名称：请求 类型(1) ID(2)；应答 ID(2) 名称(GB2312)
    /// </summary>
    public const byte TermName = 0x21;

    /// <summary>
    /// 列表：请求无参数时多帧应答（帧号(2)，第0帧为总数(2)），请求 页码(1) 页大小(1) 时单帧分页应答
    /// </summary>
    public const byte MusicListUTF8 = 0x30;
    public const byte MusicListGB2312 = 0x31;
    public const byte MenuList = 0x32;

    /// <summary>
    /// 媒体库内音乐分页：请求 媒体库ID(4) 页码(1) 页大小(1)
    /// </summary>
    public const byte MusicListPage = 0x33;
    public const byte MusicCount = 0x34;
    public const byte TermList = 0x40;
    public const byte GetGroupAndTermListPage = 0x41;
    public const byte GroupListPage = 0x42;
    public const byte TermListPage = 0x43;
    public const byte SpeakTermListPage = 0x44;
    public const byte GroupCount = 0x45;
    public const byte TermCount = 0x46;
    public const byte SpeakTermCount = 0x47;
    public const byte GroupAndTermCount = 0x48;

    /// <summary>
    /// 通知带缓存的终端更新列表
    /// </summary>
    public const byte DeleteDb = 0x50;
}
