/*
 * Keeps a table of per-terminal command frames (CommandMessage rows) and builds each frame with
 * CommandHandler, ConfigBuilder or GroupBuilder, storing the bytes as base64 in Message. Each
 * method resolves its repository from the service provider per call rather than holding one. Most
 * setters follow one pattern: delete the terminal's existing rows of the same message type, pick
 * the lowest free CommandId for that terminal counting up from 0, build the frame, then insert it.
 * SaveVolume and SaveGroup instead update the matching row or insert a new one with an id searched
 * across the whole table, then send it over UDP. Volume and VolumeRange also push the frame
 * through the connection pool, while Channel, EQ and intercom setters only store it here.
 */
using System.Collections.Immutable;
using System.Net;
using Furion.DatabaseAccessor;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Swan.IPCAS.Command;
using static Swan.IPCAS.Command.ConfigBuilder;
using Swan.IPCAS.Protobuf;
using Swan.IPCAS.Server.Database.Entitys.Command;
using Swan.IPCAS.Server.Database.Entitys.Terms;
using Swan.IPCAS.Server.Database.Extensions;
using Swan.IPCAS.Server.Services.Network;
using IsolationLevel = System.Data.IsolationLevel;

namespace Swan.IPCAS.Server.Services.Command.Impl;

public class CommandMessageService : ICommandMessageService
{
    /// <summary>
    /// Process-wide pool obtained from ConnectionPool.GetInstance; used to push frames to terminals
    /// by IdAddress or endpoint.
    /// </summary>
    private readonly ConnectionPool connectionPool;
    /// <summary>
    /// Used in every method to resolve a repository at call time, so no repository instance
    /// outlives a single call.
    /// </summary>
    private readonly IServiceProvider serviceProvider;
    private readonly ILogger<CommandMessageService> logger;

    /// <summary>
    ///     构造方法
    /// </summary>
    /// <param name="serviceProvider">获取瞬时范围的服务对象提供者接口</param>
    /// <param name="commandSet">Command仓储</param>
    /// <param name="logger">日志记录</param>
    public CommandMessageService(IServiceProvider serviceProvider, IRepository<CommandMessage> commandSet,
        ILogger<CommandMessageService> logger)
    {
        // The injected command repository is not kept; each method resolves its own from
        // serviceProvider instead.
        connectionPool = ConnectionPool.GetInstance();
        this.serviceProvider = serviceProvider;
        this.logger = logger;
    }

    /// <summary>
    /// 获取所有命令
    /// </summary>
    /// <returns></returns>
    public List<CommandMessage> GetAllCommand()
    {
        var repository = serviceProvider.GetRepository<CommandMessage>();
        // AsNoTracking returns detached entities, so editing them changes nothing in the database
        // unless they are passed to Update.
        return repository.Entities.AsNoTracking().ToList();
    }

    /// <summary>
    /// 根据命令ID获取命令
    /// </summary>
    /// <param name="cmdId"></param>
    /// <returns></returns>
    public CommandMessage? GetCommandByCmdId(int cmdId)
    {
        var repository = serviceProvider.GetRepository<CommandMessage>();
        // Matches on CommandId alone, and most setters number CommandId per terminal, so several
        // terminals can share an id; this returns whichever matching row the query yields first,
        // or null.
        var command = repository.FirstOrDefault(b => b.CommandId == cmdId);
        return command;
    }

    /// <summary>
    /// 命令回报成功后删除
    /// </summary>
    /// <param name="commandId"></param>
    /// <param name="idAddress"></param>
    public async Task CommandSuccessDel(int commandId, int idAddress)
    {
        try
        {
            var commandSet = serviceProvider.GetRepository<CommandMessage>();
            // Both CommandId and IdAddress must match, because command ids repeat across terminals
            // and the IdAddress pins the reply to one terminal.
            var command = await commandSet.FirstOrDefaultAsync(cmd =>
                cmd.CommandId == commandId && cmd.IdAddress == idAddress);
            // No matching row means nothing is deleted and no error is raised.
            if (command != null)
            {
                await commandSet.DeleteNowAsync(command);
            }
        }
        catch (Exception e)
        {
            // Failures are logged and swallowed, so callers never see an exception from this
            // method.
            logger.LogError(e.Message);
        }
    }

    /// <summary>
    /// 删除无用终端ID的命令
    /// </summary>
    /// <param name="termId"></param>
    public async Task DelNullTerm(int termId)
    {
        var commandSet = serviceProvider.GetRepository<CommandMessage>();
        var commands = commandSet.Where(g => g.TermId == termId);
        if (commands == null) return;
        await commandSet.DeleteNowAsync(commands);
    }

    /// <summary>
    /// 保存音量命令
    /// </summary>
    /// <param name="command"></param>
    public async Task<CommandMessage> SaveVolume(CommandMessage command)
    {
        var commandSet = serviceProvider.GetRepository<CommandMessage>();
        // SaveVolumeToDB opens no transaction of its own, so this one wraps its lookup and write
        // at ReadCommitted.
        await commandSet.Database.BeginTransactionAsync(IsolationLevel.ReadCommitted);
        command = await SaveVolumeToDB(command);
        await commandSet.Database.CommitTransactionAsync();
        // The frame is sent only after the commit returns; if the commit throws, nothing goes out.
        await sendCmd(command);
        return command;
    }

    /// <summary>
    /// 保存分组命令，有则修改无则添加
    /// </summary>
    /// <param name="command"></param>
    public async Task<CommandMessage> SaveGroup(CommandMessage command)
    {
        var commandSet = serviceProvider.GetRepository<CommandMessage>();
        using var transaction = await commandSet.Database.BeginTransactionAsync(IsolationLevel.ReadCommitted);
        // Looks for the terminal's existing row with the same message type, so each terminal keeps
        // at most one such command here.
        var cmd = commandSet.FirstOrDefault(g => g.TermId == command.TermId && (int)g.MessageType == (int)command.MessageType);
        if (cmd != null)
        {
            // Payload is a leading byte of 16 followed by the two bytes from int2bytes; for a
            // Value of 300 the data becomes {16, 1, 44}.
            var data = new List<byte>();
            data.Add(16);
            data.AddRange(int2bytes(Convert.ToInt32(command.Value)));
            // Reuses the stored row's IdAddress and CommandId so the rebuilt frame keeps the same
            // identity as the row being overwritten.
            var message = CommandHandler.BuildHPBCP(HeadType.HostToTerm, cmd.IdAddress, cmd.CommandId,
                CommandType.AreaGroupControl, data.ToArray());        
            cmd.Message = Convert.ToBase64String(message);
            // Copies the rebuilt frame back onto the caller's object, since sendCmd below reads
            // command.Message.
            command.Message = cmd.Message;
        }
        else
        {
            var temp = commandSet.Entities.AsNoTracking();
            var id = 1;
            // With an empty table the id stays 1.
            if (temp != null && temp.Count() > 0)
            {
                var list = temp.ToList();
                // Searches downward from count+1 for the highest unused CommandId across all
                // terminals; with ids 1, 2, 3 it picks 4, with ids 2, 3, 4 it checks 4, 3, 2 and
                // picks 1. As long as CommandIds are distinct, count rows cannot fill all count+1
                // candidates, so a free id is found.
                for (var i = list.Count + 1; i > 0; i--)
                {
                    // Each candidate costs one database query, so the loop can run up to count+1
                    // queries.
                    if (commandSet.Any(t => t.CommandId == i))
                    {
                    }
                    else
                    {
                        id = i;
                        break;
                    }
                }
            }

            command.CommandId = id;
            var data = new List<byte>();
            data.Add(16);
            data.AddRange(int2bytes(Convert.ToInt32(command.Value)));
            var message = CommandHandler.BuildHPBCP(HeadType.HostToTerm, command.IdAddress, command.CommandId,
                CommandType.AreaGroupControl, data.ToArray());
            command.Message = Convert.ToBase64String(message);
            await commandSet.InsertAsync(command);
        }

        // Saves either the tracked modification of the existing row or the pending insert, before
        // committing.
        await commandSet.SaveNowAsync();
        await transaction.CommitAsync();
        await sendCmd(command);
        return command;
    }

    public async Task<CommandMessage> SaveVolumeToDB(CommandMessage command)
    {
        var commandSet = serviceProvider.GetRepository<CommandMessage>();
        // Same update-or-insert lookup as SaveGroup, keyed on terminal and message type.
        var cmd = commandSet.FirstOrDefault(g => g.TermId == command.TermId && (int)g.MessageType == (int)command.MessageType);
        if (cmd != null)
        {
            // Volume frames here use PcToTerm and CommandType.Config with payload {VolConfig,
            // volume}; the cast to byte keeps only the low eight bits, so a Value of 300 is sent
            // as 44.
            var message = CommandHandler.BuildHPBCP(HeadType.PcToTerm, cmd.IdAddress, cmd.CommandId,
                CommandType.Config, new byte[] { ConfigType.VolConfig, (byte)Convert.ToInt32(command.Value) });
            cmd.Message = Convert.ToBase64String(message);
            command.Message = cmd.Message;
        }
        else
        {
            var temp = commandSet.Entities.AsNoTracking();
            var id = 1;
            if (temp != null && temp.Count() > 0)
            {
                var list = temp.ToList();

                // Same downward search as in SaveGroup for the highest free CommandId in the whole
                // table.
                for (var i = list.Count + 1; i > 0; i--)
                {
                    if (commandSet.Any(t => t.CommandId == i))
                    {
                    }
                    else
                    {
                        id = i;
                        break;
                    }
                }
            }

            command.CommandId = id;
            var message = CommandHandler.BuildHPBCP(HeadType.PcToTerm, command.IdAddress, command.CommandId,
                CommandType.Config, new byte[] { ConfigType.VolConfig, (byte)Convert.ToInt32(command.Value) });
            command.Message = Convert.ToBase64String(message);
            await commandSet.InsertAsync(command);
        }

        // Writes immediately; when called from SaveVolume the write still sits inside that
        // method's open transaction.
        await commandSet.SaveNowAsync();
        return command;
    }

    /// <summary>
    /// 把int转换成byte[2]
    /// </summary>
    /// <param name="s"></param>
    public byte[] int2bytes(int s)
    {
        // Writes big-endian: index 1 gets the low byte, then the value shifts right and index 0
        // gets the next byte. For 300, b[1] = 44, s becomes 1, b[0] = 1, giving {1, 44}.
        var b = new byte[2];
        for (var i = 1; i >= 0; i--)
        {
            b[i] = (byte)(s % 256);
            // Only the low 16 bits survive; 65536 yields {0, 0}.
            s >>= 8;
        }

        return b;
    }


    /// <summary>
    /// 发送命令
    /// </summary>
    /// <param name="command"></param>
    public async Task sendCmd(CommandMessage command)
    {
        var repository = serviceProvider.GetRequiredService<IRepository<Term>>();
        // Resolves the target endpoint from the Term row that the command's TermId points to.
        var term = await repository.FirstOrDefaultAsync(g => g.Id == command.TermId);
        var ipAddress = System.Net.IPAddress.Parse(term.IPAddress);
        var endPoint = new System.Net.IPEndPoint(ipAddress, term.Port);
        var message = Convert.FromBase64String(command.Message);
        // A new UdpSender is created per send; this path bypasses the connection pool and
        // addresses the terminal's stored IP and port directly.
        var sender = new UdpSender(endPoint);
        sender.Send(message);
    }

    /// <summary>
    /// 更新终端命令
    /// </summary>
    /// <param name="command"></param>
    public async Task Update(CommandMessage command)
    {
        var commandSet = serviceProvider.GetRepository<CommandMessage>();
        // Persists the given entity at once instead of waiting for a later save.
        await commandSet.UpdateNowAsync(command);
    }

    /// <summary>
    /// 设置终端输出命令
    /// </summary>
    /// <param name="term">目标终端</param>
    /// <param name="commandType">命令类型</param>
    /// <param name="eQValue">-12-+12</param>
    public async Task EQCommand(Term term, MessageType commandType, int eQValue)
    {
        var commandSet = serviceProvider.GetRepository<CommandMessage>();
        try
        {
            //删除当前表 相同命令
            await commandSet.DeleteAsync(commandSet
                .Where(c => c.TermId == term.Id && (int)c.MessageType == (int)commandType).ToArray());

            int commandId = 0;
            // Finds the lowest CommandId not yet used by this terminal, starting at 0; with ids 0,
            // 1 and 3 taken it settles on 2, querying the database once per step.
            while (commandSet.Where(c => c.TermId == term.Id).Any(c => c.CommandId == commandId))
            {
                commandId++;
            }

            // Clamps the EQ level into 0 to 24.
            if (eQValue > 24) eQValue = 24;
            if (eQValue < 0) eQValue = 0;
        }
        catch (Exception e)
        {
            logger.LogError(e.Message);
            // Logs and rethrows, so callers still see the failure.
            throw;
        }
    }

    /// <summary>
    /// 设置终端输出命令
    /// </summary>
    /// <param name="term"></param>
    /// <param name="messageType"></param>
    /// <param name="eQ"></param>
    public async Task EQCommand(Term term, MessageType messageType, TermEQ eQ)
    {
        var commandSet = serviceProvider.GetRepository<CommandMessage>();
        try
        {
            //删除当前表 相同命令
            var commandMessages = commandSet
                .Where(c => c.TermId == term.Id && (int)c.MessageType == (int)messageType);
            // Skips the delete call when the terminal has no earlier row of this type.
            if (commandMessages != null && commandMessages.Count() > 0)
                await commandSet.DeleteAsync(commandMessages);

            int commandId = 0;
            // Same per-terminal lowest-free-id search as the other setters, beginning at 0.
            while (commandSet.Where(c => c.TermId == term.Id).Any(c => c.CommandId == commandId))
            {
                commandId++;
            }

            int eQValue = eQ.Value;
            // Clamps eQ.Value into 0 to 24 before it goes into the frame.
            if (eQValue > 24) eQValue = 24;
            if (eQValue < 0) eQValue = 0;
            var eqName = messageType.ToString();
            // The message type's enum name must also be a member name of ConfigBuilder.EQ;
            // otherwise Enum.Parse throws ArgumentException, which is logged and rethrown below.
            Swan.IPCAS.Command.ConfigBuilder.EQ eq = Enum.Parse<Swan.IPCAS.Command.ConfigBuilder.EQ>(eqName);
            // Reduces the frequency to 0 to 3; a Frequency of 5 becomes 1.
            int frequency = (int)eQ.Frequency % 4;
            int bandwidth = (int)eQ.BandWidth;
            byte[] message =
                ConfigBuilder.EQConfigCmd(HeadType.HostToTerm, eq, eQValue, frequency, bandwidth, commandId,
                    term.IdAddress);
            string base64Message = System.Convert.ToBase64String(message);
            // The terminal's Id and IdAddress are stored with the frame so it can later be looked
            // up by either key.
            await commandSet.InsertNowAsync(new CommandMessage()
                { TermId = term.Id, IdAddress = term.IdAddress, CommandId = commandId, Message = base64Message, MessageType = messageType });
        }
        catch (Exception e)
        {
            logger.LogError(e.Message);
            throw;
        }
    }

    /// <summary>
    /// 批量设置终端音量
    /// </summary>
    /// <param name="terms"></param>
    /// <param name="volume">0-255</param>
    public async Task VolumeRange(ICollection<Term> terms, int volume)
    {
        var commandSet = serviceProvider.GetRepository<CommandMessage>();
        var messages = new List<CommandMessage>();
        foreach (var term in terms)
        {
            try
            {
                // Each terminal is handled separately; a failure for one is logged and the loop
                // moves on to the next.
                var commandMessages = commandSet.Where(c => c.TermId == term.Id && (int)c.MessageType == (int)MessageType.Volume)
                    .ToList();
                if (commandMessages.Count > 0)
                    await commandSet.DeleteAsync(commandMessages.ToArray());
                int commandId = 0;
                while (commandSet.Where(c => c.TermId == term.Id).Any(c => c.CommandId == commandId))
                {
                    commandId++;
                }

                // Clamping changes the shared volume variable, but the clamped value is the same
                // for every terminal.
                if (volume > 255) volume = 255;
                if (volume < 0) volume = 0;
                byte[] message =
                    ConfigBuilder.VolConfCmd(HeadType.HostToTerm, volume, commandId, term.IdAddress);
                string base64Message = System.Convert.ToBase64String(message);
                messages.Add(new CommandMessage()
                    { TermId = term.Id, IdAddress = term.IdAddress, CommandId = commandId, Message = base64Message, MessageType = MessageType.Volume });
                // The frame is sent as soon as it is built, before anything is inserted; new rows
                // are written only after the whole loop.
                connectionPool.SendCommand(message, TargetType.HostToTerm, idAddress: term.IdAddress);
            }
            catch (Exception e)
            {
                logger.LogError(e.Message);
            }
        }

        // Inserts every collected row in one call; terminals that failed above have no row in this
        // batch.
        await commandSet.InsertNowAsync(messages);
    }

    /// <summary>
    /// 设置终端音量
    /// </summary>
    /// <param name="term">想设置音量的终端</param>
    /// <param name="volume">0-255</param>
    public async Task Volume(Term term, int volume)
    {
        try
        {
            var commandSet = serviceProvider.GetRepository<CommandMessage>();
            var cmds = commandSet.Where(c => c.TermId == term.Id && (int)c.MessageType == (int)MessageType.Volume);
            try
            {
                // A failure while deleting earlier volume rows is logged and does not stop the new
                // command from being built and stored.
                await commandSet.DeleteAsync(cmds);
            }
            catch (Exception e)
            {
                logger.LogError(e.Message);
            }

            int commandId = 0;
            while (commandSet.Where(c => c.TermId == term.Id).Any(c => c.CommandId == commandId))
            {
                commandId++;
            }

            // Clamps the volume into 0 to 255 before building the frame.
            if (volume > 255) volume = 255;
            if (volume < 0) volume = 0;
            byte[] message = ConfigBuilder.VolConfCmd(HeadType.HostToTerm, volume, commandId, term.IdAddress);
            string base64Message = System.Convert.ToBase64String(message);
            await commandSet.InsertNowAsync(new CommandMessage()
                { TermId = term.Id, IdAddress = term.IdAddress, CommandId = commandId, Message = base64Message, MessageType = MessageType.Volume });
            // Sends only after the insert has completed; if the insert throws, nothing is sent and
            // the outer handler logs and rethrows.
            connectionPool.SendCommand(message, TargetType.HostToTerm, idAddress: term.IdAddress);
        }
        catch (Exception e)
        {
            logger.LogError(e.Message);
            throw;
        }
    }

    /// <summary>
    /// 批量设置终端分组
    /// </summary>
    /// <param name="terms"></param>
    /// <param name="channel">0-17</param>
    public async Task ChannelRange(ICollection<Term> terms, int channel)
    {
        var commandSet = serviceProvider.GetRepository<CommandMessage>();
        var messages = new List<CommandMessage>();
        foreach (var term in terms)
        {
            try
            {
                // Same per-terminal pattern as VolumeRange, but the frames are only stored, not
                // sent.
                var commandMessages = commandSet.Where(c => c.TermId == term.Id && (int)c.MessageType == (int)MessageType.Channel)
                    .ToList();
                if (commandMessages.Count > 0)
                    await commandSet.DeleteAsync(commandMessages);
                int commandId = 0;
                while (commandSet.Where(c => c.TermId == term.Id).Any(c => c.CommandId == commandId))
                {
                    commandId++;
                }

                // The channel value is passed to GroupBuilder exactly as given; no clamping
                // happens here.
                byte[] message =
                    GroupBuilder.SetAreaChannelCmd(HeadType.HostToTerm, channel, commandId, term.IdAddress);
                string base64Message = System.Convert.ToBase64String(message);
                messages.Add(new CommandMessage()
                    { TermId = term.Id, IdAddress = term.IdAddress, CommandId = commandId, Message = base64Message, MessageType = MessageType.Channel });
            }
            catch (Exception e)
            {
                logger.LogError(e.Message);
            }
        }

        await commandSet.InsertNowAsync(messages);
    }

    /// <summary>
    /// 设置终端分组
    /// </summary>
    /// <param name="term">想设置分组的终端</param>
    /// <param name="channel">0-17</param>
    public async Task Channel(Term term, int channel = 0)
    {
        try
        {
            var commandSet = serviceProvider.GetRepository<CommandMessage>();
            // Materialises the terminal's earlier channel rows with ToArray before deleting them.
            await commandSet.DeleteAsync(commandSet.Where(c => c.TermId == term.Id && (int)c.MessageType == (int)MessageType.Channel)
                .ToArray());
            int commandId = 0;
            while (commandSet.Where(c => c.TermId == term.Id).Any(c => c.CommandId == commandId))
            {
                commandId++;
            }

            // The default channel is 0 when none is given.
            byte[] message = GroupBuilder.SetAreaChannelCmd(HeadType.HostToTerm, channel, commandId, term.IdAddress);
            string base64Message = System.Convert.ToBase64String(message);
            await commandSet.InsertNowAsync(new CommandMessage()
                { TermId = term.Id, IdAddress = term.IdAddress, CommandId = commandId, Message = base64Message, MessageType = MessageType.Channel });
        }
        catch (Exception e)
        {
            logger.LogError(e.Message);
            throw;
        }
    }

    /// <summary>
    /// 获取命令
    /// </summary>
    /// <param name="idAddress">终端ID地址</param>
    public List<CommandMessage>? GetCommandByTermIdAddress(int idAddress)
    {
        try
        {
            // Resolves the repository through Furion's global App container rather than the
            // injected provider.
            var commandSet = Furion.App.GetRequiredService<IRepository<CommandMessage>>();
            var commands = commandSet.Where(cmd => cmd.IdAddress == idAddress);
            return commands.ToList();
        }
        catch (Exception e)
        {
            // Errors are logged at Debug level and yield null, so callers can tell a failed query
            // (null) from a terminal with no commands (an empty list).
            logger.LogDebug(e.Message);
            return null;
        }
    }

    /// <summary>
    /// 根据命令id删除
    /// </summary>
    /// <param name="id"></param>
    public async Task DelByCmdId(int id)
    {
        var commandSet = serviceProvider.GetRepository<CommandMessage>();
        // Filters on the row's own Id column, not on CommandId.
        await commandSet.DeleteNowAsync(commandSet.Where(c => c.Id == id));
    }

    /// <summary>
    /// 根据终端id删除
    /// </summary>
    /// <param name="id"></param>
    public async Task DeleteByTermId(int id)
    {
        var commandSet = serviceProvider.GetRepository<CommandMessage>();
        // Removes every stored command of the terminal, whatever its message type.
        await commandSet.DeleteNowAsync(commandSet.Where(c => c.TermId == id).ToArray());
    }

    /// <summary>
    /// 设置终端间对讲
    /// </summary>
    /// <param name="source">发起端</param>
    /// <param name="ips">目标终端</param>
    public async Task<bool> SetIntercom(Term source, List<TargetInfo> ips)
    {
        var commandSet = serviceProvider.GetRepository<CommandMessage>();
        try
        {
            // Removes the source terminal's earlier intercom command so its CommandId can be
            // reused.
            await commandSet.DeleteNowAsync(commandSet.Where(c => c.TermId == source.Id && (int)c.MessageType ==
                (int)MessageType.InterCommunication));
            int commandId = 0;
            while (commandSet.Where(c => c.TermId == source.Id).Any(c => c.CommandId == commandId))
            {
                commandId++;
            }

            // The frame carries the source terminal's IdAddress together with the full target
            // list.
            byte[] message = ConfigBuilder.Intercom(HeadType.HostToTerm, source.IdAddress, commandId, ips);
            string base64Message = System.Convert.ToBase64String(message);
            await commandSet.InsertNowAsync(new CommandMessage()
            {
                TermId = source.Id, IdAddress = source.IdAddress, CommandId = commandId, Message = base64Message,
                MessageType = MessageType.InterCommunication
            });
            // Reports the outcome as a bool: true once the row is stored, false on any exception,
            // which is logged instead of thrown.
            return true;
        }
        catch (Exception e)
        {
            logger.LogError(e.Message);
            return false;
        }
    }

    /// <summary>
    /// 设置终端地址
    /// </summary>
    /// <param name="term"></param>
    public void IdAddress(Term term)
    {
        // The enumeration frame is sent straight to the terminal's stored IP and port and is not
        // saved as a CommandMessage row.
        var message = ConfigBuilder.EnumCmd(HeadType.HostToTerm, 0, 65535, 0);
        connectionPool.SendCommand(message, new IPEndPoint(IPAddress.Parse(term.IPAddress), term.Port));
    }
}
