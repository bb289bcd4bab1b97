using System.Net;

namespace Swan.IPCAS;

/// <summary>
/// 对讲目标（终端或分区），放在 Swan.IPCAS 下使 Services 中各命名空间都能直接使用
/// </summary>
public class TargetInfo
{
    public int Id { get; set; }

    public IPEndPoint IPEndPoint { get; set; }

    public bool isterm { get; set; }

    public string Name { get; set; }
}
