/*
 * Builds frames with CommandHandler.BuildHPBCP and the command builder helpers, then checks that
 * CommandHandler's getters read back the head, target id, source id, command type, data length and
 * data. It also checks that IsHPBCP refuses malformed input. Built pairs each frame with the
 * values it must parse back to, so its expected columns also record where each builder puts its
 * arguments. Bad derives broken frames mostly from Valid. UpdateDataSplitsByOffset checks how
 * update data is cut into chunks through a ref offset.
 */
using System.Net;
using Swan.IPCAS.Audio;
using Swan.IPCAS.Command;
using Xunit;

namespace Swan.IPCAS.Tests.Command;

public class CommandHandlerTests
{
    /// <summary>
    /// A small well-formed terminal-to-host Config frame with three data bytes, from which most Bad
    /// cases are derived.
    /// </summary>
    private static readonly byte[] Valid = CommandHandler.BuildHPBCP(HeadType.TermToHost, 1, 2, CommandType.Config, [1, 2, 3]);

    public static TheoryData<byte[], byte[], int, int, byte, byte[]> Built => new()
    {
        { CommandHandler.BuildHPBCP(HeadType.TermToHost, 0x1234, 0xFFFE, CommandType.AreaGroupControl, [0x12, 0x75, 0x35]), HeadType.TermToHost, 0x1234, 0xFFFE, CommandType.AreaGroupControl, [0x12, 0x75, 0x35] },
        { ConfigBuilder.VolConfCmd(HeadType.HostToTerm, 200, 7, 300), HeadType.HostToTerm, 300, 7, CommandType.Config, [ConfigType.VolConfig, 200] },
        { ConfigBuilder.EnumCmd(HeadType.HostToTerm, 0, 0xFFFF, 5000), HeadType.HostToTerm, 0xFFFF, 0, CommandType.Config, [ConfigType.SelfEnum, 0x13, 0x88] },
        { ConfigBuilder.EQConfigCmd(HeadType.HostToTerm, ConfigBuilder.EQ.EQ2, 12, 1, 2, 4, 6), HeadType.HostToTerm, 6, 4, CommandType.Config, [ConfigType.EQ2, 1, 12, 2] },
        { ConfigBuilder.Intercom(HeadType.HostToTerm, 6, 4, [new TargetInfo { Id = 2, IPEndPoint = new IPEndPoint(IPAddress.Loopback, 30001) }]), HeadType.HostToTerm, 6, 4, CommandType.Config, [ConfigType.Intercom, 1, 1, 0, 2, 127, 0, 0, 1, 0x75, 0x31] },
        { GroupBuilder.SetAreaChannelCmd(HeadType.HostToTerm, 5, 3, 12), HeadType.HostToTerm, 12, 3, CommandType.AreaGroupControl, [0x10, 0x75, 0x35] },
        { AlarmBuilder.StartAlarmCmd(9), HeadType.HostToTerm, 0xFFFF, 9, CommandType.AlarmControl, [AlarmBuilder.AlarmStart] },
        { HeartbeatPacketBuilder.ServerHeartbeat(3), HeadType.HostToTerm, 0xFFFF, 0, CommandType.HeartbeatPacketControl, [3] },
        { PlayControlBuilder.Pause(65535, 65535, 3), HeadType.HostToTerm, 65535, 65535, CommandType.PlayControl, [0x11, 3] },
        { OnDemandBuilder.CreateMessage(8, [OnDemandSubCmd.MusicCount, 0, 2]), HeadType.HostToTerm, 8, 0, CommandType.OnDemand, [OnDemandSubCmd.MusicCount, 0, 2] },
        { UpdateTermBuilder.Start(70000, 0), HeadType.HostToTerm, 0xFFFF, 0, CommandType.UpdateTerm, [0x01, 0, 1, 0x11, 0x70] },
    };

    [Theory, MemberData(nameof(Built))]
    public void BuiltFrameParsesBack(byte[] frame, byte[] head, int targetId, int sourceId, byte commandType, byte[] data)
    {
        Assert.True(CommandHandler.IsHPBCP(frame));
        Assert.Equal(head, CommandHandler.GetHeadType(frame));
        Assert.Equal(targetId, CommandHandler.GetTargetId(frame));
        Assert.Equal(sourceId, CommandHandler.GetSourcesId(frame));
        Assert.Equal(commandType, CommandHandler.GetCommandType(frame));
        // The data length field must agree with the number of data bytes returned.
        Assert.Equal(data.Length, CommandHandler.GetDataLen(frame));
        Assert.Equal(data, CommandHandler.GetData(frame));
    }

    /// <summary>
    /// The cases are: empty input; a bare six-byte sequence; Valid without its last byte; Valid
    /// with an extra trailing zero; Valid with the low bit of byte 10 flipped; Valid with its first
    /// byte changed to 0x12; and an HCAP audio packet built from 10 PCM bytes, which must not pass
    /// as HPBCP.
    /// </summary>
    public static TheoryData<byte[]> Bad => new()
    {
        Array.Empty<byte>(),
        new byte[] { 0xF0, 0x0F, 0x00, 0x05, 0x00, 0x00 },
        Valid[..^1],
        Valid.Append((byte)0).ToArray(),
        Valid.Select((b, i) => i == 10 ? (byte)(b ^ 1) : b).ToArray(),
        Valid.Select((b, i) => i == 0 ? (byte)0x12 : b).ToArray(),
        new HCAPAudioConvert(8000, 16, 1, AudioFormat.PCM, 0).ConvertToHCAPMessage(new byte[10], 10),
    };

    /// <summary>
    /// IsHPBCP must return false for each case; throwing instead, for example on the empty or short
    /// input, would fail the test.
    /// </summary>
    [Theory, MemberData(nameof(Bad))]
    public void CorruptOrShortFrameIsRefused(byte[] frame) => Assert.False(CommandHandler.IsHPBCP(frame));

    [Fact]
    public void UpdateDataSplitsByOffset()
    {
        int offset = 0;
        var data = new byte[1500];
        // The ref offset moves on by what each call takes. 1500 bytes in chunks of at most 1024
        // give 1024 bytes, then 1500 − 1024 = 476 bytes, each chunk with 3 more data bytes
        // besides. The third call, with the offset already at 1500, returns an empty array.
        Assert.Equal(1024 + 3, CommandHandler.GetDataLen(UpdateTermBuilder.UpdateTermData(1, ref offset, data, 1024)));
        Assert.Equal(476 + 3, CommandHandler.GetDataLen(UpdateTermBuilder.UpdateTermData(2, ref offset, data, 1024)));
        Assert.Empty(UpdateTermBuilder.UpdateTermData(3, ref offset, data, 1024));
    }
}
