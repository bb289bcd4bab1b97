/*
 * Checks that each OnDemandFilter predicate accepts an on-demand request carrying its own
 * sub-command and refuses every other one. Filters pairs the predicate's method name with the
 * sub-command it must match; the name is taken with nameof, so a rename breaks the build rather
 * than the lookup. The test calls the static method by reflection on a request built for each
 * OnDemandSubCmd constant. It then tries a request of the wrong command type.
 */
using Swan.IPCAS.Command;
using Xunit;

namespace Swan.IPCAS.Tests.Command;

public class OnDemandFilterTests
{
    public static TheoryData<string, byte> Filters => new()
    {
        { nameof(OnDemandFilter.IsOnDemand), OnDemandSubCmd.OnDemand },
        { nameof(OnDemandFilter.IsMusicPlay), OnDemandSubCmd.MusicPlay },
        { nameof(OnDemandFilter.IsOnDemandPrev), OnDemandSubCmd.Prev },
        { nameof(OnDemandFilter.IsOnDemandNext), OnDemandSubCmd.Next },
        { nameof(OnDemandFilter.IsOnDemandPause), OnDemandSubCmd.Pause },
        { nameof(OnDemandFilter.IsOnDemandResume), OnDemandSubCmd.Resume },
        { nameof(OnDemandFilter.IsOnDemandStop), OnDemandSubCmd.Stop },
        { nameof(OnDemandFilter.IsMusicPause), OnDemandSubCmd.MusicPause },
        { nameof(OnDemandFilter.IsMusicResume), OnDemandSubCmd.MusicResume },
        { nameof(OnDemandFilter.IsMusicStop), OnDemandSubCmd.MusicStop },
        { nameof(OnDemandFilter.IsOnDemandSingle), OnDemandSubCmd.Single },
        { nameof(OnDemandFilter.IsOnDemandSingleCycle), OnDemandSubCmd.SingleCycle },
        { nameof(OnDemandFilter.IsOnDemandCycle), OnDemandSubCmd.Cycle },
        { nameof(OnDemandFilter.IsOnDemandInOrder), OnDemandSubCmd.InOrder },
        { nameof(OnDemandFilter.IsOnDemandRandom), OnDemandSubCmd.Random },
        { nameof(OnDemandFilter.IsOnDemanSetVolume), OnDemandSubCmd.SetVolume },
        { nameof(OnDemandFilter.IsGetTermName), OnDemandSubCmd.TermName },
        { nameof(OnDemandFilter.IsGetMuiscListUTF8), OnDemandSubCmd.MusicListUTF8 },
        { nameof(OnDemandFilter.IsGetMuiscListGB2312), OnDemandSubCmd.MusicListGB2312 },
        { nameof(OnDemandFilter.IsGetMenuListPage), OnDemandSubCmd.MenuList },
        { nameof(OnDemandFilter.IsGetMusicListPage), OnDemandSubCmd.MusicListPage },
        { nameof(OnDemandFilter.IsGetGroupAndTermList), OnDemandSubCmd.TermList },
        { nameof(OnDemandFilter.IsGetGroupAndTermListPage), OnDemandSubCmd.GetGroupAndTermListPage },
        { nameof(OnDemandFilter.IsGetGroupPageList), OnDemandSubCmd.GroupListPage },
        { nameof(OnDemandFilter.IsGetTermPageList), OnDemandSubCmd.TermListPage },
        { nameof(OnDemandFilter.IsSpeakTermPageList), OnDemandSubCmd.SpeakTermListPage },
    };

    /// <summary>
    /// Every request is a terminal-to-host frame from source 5 whose data begins with the
    /// sub-command, followed by TermCode and the bytes 0, 5.
    /// </summary>
    private static byte[] Request(byte commandType, byte subCmd) =>
        CommandHandler.BuildHPBCP(HeadType.TermToHost, 0, 5, commandType, [subCmd, OnDemandSubCmd.TermCode, 0, 5]);

    [Theory, MemberData(nameof(Filters))]
    public void FilterAcceptsOnlyItsRequest(string filter, byte subCmd)
    {
        var method = typeof(OnDemandFilter).GetMethod(filter)!;
        // The filters are static, so Invoke gets null as its target, and the cast expects each
        // filter to return bool.
        bool Accepts(byte[] message) => (bool)method.Invoke(null, [message])!;
        //所有子命令中只认自己的
        foreach (var field in typeof(OnDemandSubCmd).GetFields())
        {
            // Unboxing with (byte) requires every public field of OnDemandSubCmd to be a byte; a
            // field of any other type would throw here.
            var other = (byte)field.GetValue(null)!;
            // Values at or below GroupCode, GroupCode included, are not sent as sub-commands.
            if (other > OnDemandSubCmd.GroupCode)
                Assert.Equal(other == subCmd, Accepts(Request(CommandType.OnDemand, other)));
        }
        // The same sub-command under the Config command type must be refused, so each filter has
        // to check the command type as well.
        Assert.False(Accepts(Request(CommandType.Config, subCmd)));
        // IsOnDemandCmd must accept a request carrying any of these sub-commands.
        Assert.True(OnDemandFilter.IsOnDemandCmd(Request(CommandType.OnDemand, subCmd)));
    }
}
