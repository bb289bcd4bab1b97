/*
 * Defines the known two-byte frame heads and matches a buffer's first two bytes against them.
 * CommandHandler.IsHPBCP relies on IsHeadType to reject unknown heads. The arrays are shared
 * static instances, so writing into them would alter every frame built afterwards.
 */
namespace Swan.IPCAS.Command;

/// <summary>
/// 帧头：第1字节为发送方，第2字节为接收方（0xAA 主机，0x55 控制台PC，0x66 终端）
/// </summary>
public static class HeadType
{
    public static readonly byte[] HostToTerm = { 0xAA, 0x66 };
    public static readonly byte[] TermToHost = { 0x66, 0xAA };
    public static readonly byte[] PcToTerm = { 0x55, 0x66 };
    public static readonly byte[] TermToPc = { 0x66, 0x55 };
    public static readonly byte[] HostToPc = { 0xAA, 0x55 };
    public static readonly byte[] HostToHost = { 0xAA, 0xAA };

    /// <summary>
    /// 终端之间（发言控制 0x6666）
    /// </summary>
    public static readonly byte[] TermToTerm = { 0x66, 0x66 };

    /// <summary>
    /// IsHeadType accepts only heads listed here; a new head must be added for IsHPBCP to accept
    /// it.
    /// </summary>
    private static readonly byte[][] all = { HostToTerm, TermToHost, PcToTerm, TermToPc, HostToPc, HostToHost, TermToTerm };

    internal static bool IsHeadType(byte[] message) => all.Any(h => Is(message, h));

    /// <summary>
    /// Buffers shorter than two bytes return false instead of throwing.
    /// </summary>
    private static bool Is(byte[] head, byte[] type) => head.Length >= 2 && head[0] == type[0] && head[1] == type[1];

    public static bool IsTermToHost(byte[] head) => Is(head, TermToHost);

    public static bool IsTermToPc(byte[] head) => Is(head, TermToPc);

    public static bool IsHostToPc(byte[] head) => Is(head, HostToPc);

    public static bool IsHostToHost(byte[] head) => Is(head, HostToHost);
}
