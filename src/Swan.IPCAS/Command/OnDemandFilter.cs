/*
 * Classifies received frames by OnDemand sub-command. Every check goes through Is, which requires
 * command type OnDemand, a non-zero data length and a first data byte equal to the sub-command.
 * The sub-command constants tested are all distinct, so at most one check is true for a given
 * frame. GetData slices by the declared length, so messages should first pass
 * CommandHandler.IsHPBCP.
 */
namespace Swan.IPCAS.Command;

/// <summary>
/// 按需广播请求的判断：命令类型为 <see cref="CommandType.OnDemand"/> 且子命令相符
/// </summary>
public static class OnDemandFilter
{
    /// <summary>
    /// Reads byte 6 only; a buffer shorter than 7 bytes throws.
    /// </summary>
    public static bool IsOnDemandCmd(byte[] message) => CommandHandler.GetCommandType(message) == CommandType.OnDemand;

    /// <summary>
    /// The length test runs first and short-circuits, so a frame with empty data returns false
    /// instead of indexing an empty array.
    /// </summary>
    private static bool Is(byte[] message, byte subCmd) =>
        IsOnDemandCmd(message) && CommandHandler.GetDataLen(message) > 0 && CommandHandler.GetData(message)[0] == subCmd;

    /// <summary>
    /// OnDemand (0x10) and MusicPlay (0x11) are separate checks because their requests carry music
    /// IDs of different widths.
    /// </summary>
    public static bool IsOnDemand(byte[] message) => Is(message, OnDemandSubCmd.OnDemand);
    public static bool IsMusicPlay(byte[] message) => Is(message, OnDemandSubCmd.MusicPlay);
    public static bool IsOnDemandPrev(byte[] message) => Is(message, OnDemandSubCmd.Prev);
    public static bool IsOnDemandNext(byte[] message) => Is(message, OnDemandSubCmd.Next);
    public static bool IsOnDemandPause(byte[] message) => Is(message, OnDemandSubCmd.Pause);
    public static bool IsOnDemandResume(byte[] message) => Is(message, OnDemandSubCmd.Resume);
    public static bool IsOnDemandStop(byte[] message) => Is(message, OnDemandSubCmd.Stop);
    public static bool IsMusicPause(byte[] message) => Is(message, OnDemandSubCmd.MusicPause);
    public static bool IsMusicResume(byte[] message) => Is(message, OnDemandSubCmd.MusicResume);
    public static bool IsMusicStop(byte[] message) => Is(message, OnDemandSubCmd.MusicStop);
    public static bool IsOnDemandSingle(byte[] message) => Is(message, OnDemandSubCmd.Single);
    public static bool IsOnDemandSingleCycle(byte[] message) => Is(message, OnDemandSubCmd.SingleCycle);
    public static bool IsOnDemandCycle(byte[] message) => Is(message, OnDemandSubCmd.Cycle);
    public static bool IsOnDemandInOrder(byte[] message) => Is(message, OnDemandSubCmd.InOrder);
    public static bool IsOnDemandRandom(byte[] message) => Is(message, OnDemandSubCmd.Random);
    public static bool IsOnDemanSetVolume(byte[] message) => Is(message, OnDemandSubCmd.SetVolume);
    public static bool IsGetTermName(byte[] message) => Is(message, OnDemandSubCmd.TermName);
    /// <summary>
    /// The UTF-8 and GB2312 list requests differ only in the sub-command byte; no page parameters
    /// are parsed here.
    /// </summary>
    public static bool IsGetMuiscListUTF8(byte[] message) => Is(message, OnDemandSubCmd.MusicListUTF8);
    public static bool IsGetMuiscListGB2312(byte[] message) => Is(message, OnDemandSubCmd.MusicListGB2312);
    public static bool IsGetMenuListPage(byte[] message) => Is(message, OnDemandSubCmd.MenuList);
    public static bool IsGetMusicListPage(byte[] message) => Is(message, OnDemandSubCmd.MusicListPage);
    /// <summary>
    /// TermList (0x40) and its paged form GetGroupAndTermListPage (0x41) are different
    /// sub-commands, so a paged request never matches this check.
    /// </summary>
    public static bool IsGetGroupAndTermList(byte[] message) => Is(message, OnDemandSubCmd.TermList);
    public static bool IsGetGroupAndTermListPage(byte[] message) => Is(message, OnDemandSubCmd.GetGroupAndTermListPage);
    public static bool IsGetGroupPageList(byte[] message) => Is(message, OnDemandSubCmd.GroupListPage);
    public static bool IsGetTermPageList(byte[] message) => Is(message, OnDemandSubCmd.TermListPage);
    public static bool IsSpeakTermPageList(byte[] message) => Is(message, OnDemandSubCmd.SpeakTermListPage);
}
