/*
 * Contract for building, queuing and removing commands sent to terminals: EQ, volume, channel,
 * intercom targets and ID addressing.
 */
using Swan.IPCAS.Command;
using static Swan.IPCAS.Command.ConfigBuilder;
using Swan.IPCAS.Server.Database.Entitys.Command;
using Swan.IPCAS.Server.Database.Entitys.Terms;

namespace Swan.IPCAS.Server.Services.Command;

/// <summary>
/// 终端命令服务
/// </summary>
public interface ICommandMessageService
{
    List<CommandMessage> GetAllCommand();
    /// <summary>
    /// Returns null or a list of pending commands for the terminal with that ID address.
    /// </summary>
    List<CommandMessage>? GetCommandByTermIdAddress(int idAddress);
    /// <summary>
    /// Removes a pending command once the terminal with that address has acknowledged it.
    /// </summary>
    Task CommandSuccessDel(int commandId, int idAddress);
    Task DelByCmdId(int id);
    Task DeleteByTermId(int id);
    Task EQCommand(Term term, MessageType messageType, TermEQ eQ);
    Task Volume(Term term, int volume);
    /// <summary>
    /// Channel 0 is the default.
    /// </summary>
    Task Channel(Term term, int channel = 0);
    Task ChannelRange(ICollection<Term> terms, int channel);
    /// <summary>
    /// The bool result reports whether the intercom targets were set.
    /// </summary>
    Task<bool> SetIntercom(Term source, List<TargetInfo> ips);
    void IdAddress(Term term);
}
