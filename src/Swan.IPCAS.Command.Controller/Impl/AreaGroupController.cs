/*
 * Handles area and group control commands, dispatching on the first payload byte as a sub-command.
 * For the 0x10 response, a term-to-host header deletes the pending command record that matches the
 * target and source ids, and the area fields are then read and logged. After that block, every
 * area-group message is passed to TermJoinGroup, which acts only on 0x12. It decodes a channel
 * number, moves the term into the group for that channel or out of any group, saves GroupId and
 * pushes the updated term to clients. Services are resolved from new scopes created by the scope
 * factory.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Swan.IPCAS.Command;
using Furion;
using Swan.IPACS.Command.Controller.Interface;
using Swan.IPCAS.Server.Database.Entitys.GroupArea;
using Swan.IPCAS.Server.Services.Command;
using Swan.IPCAS.Server.Services.GroupArea;
using Swan.IPCAS.Server.Services.Terms;
using Swan.IPCAS.Server.Core.Utils;
using Swan.IPCAS.Server.Database.Entitys.Terms;
using System;
using System.Linq;
using System.Text;
using System.Net;
using Swan.IPCAS.Protobuf;

namespace Swan.IPACS.Command.Controller.Impl
{
    public class AreaGroupController : IBaseController
    {
        private readonly ILogger<AreaGroupController> _logger;
        /// <summary>
        /// Each service lookup creates its own new scope.
        /// </summary>
        private readonly IServiceScopeFactory scopeFactory;

        public AreaGroupController(ILogger<AreaGroupController> logger, IServiceScopeFactory scopeFactory)
        {
            _logger = logger;
            this.scopeFactory = scopeFactory;
        }
        public async void CommandReciveHandler(IPEndPoint senderEndPoint, CommandReciveEventArgs e)
        {
            byte[] message = e.message;

            if (!IsAreaGroupCmd(message)) return;

            try
            {
                if (IsGetTermAreaResponse(e.message))
                {
                    if (HeadType.IsTermToHost(CommandHandler.GetHeadType(message)))
                    {
                        // Deletes the stored command record for this target/source pair.
                        ICommandMessageService cmdService = scopeFactory.CreateScope().ServiceProvider.GetRequiredService<ICommandMessageService>();
                        await cmdService.CommandSuccessDel(CommandHandler.GetTargetId(message), CommandHandler.GetSourcesId(message));

                    }
                    if (HeadType.IsHostToPc(CommandHandler.GetHeadType(message)))
                    {

                    }


                    byte[] sourceId = CommandHandler.GetSources(e.message);
                    byte[] data = CommandHandler.GetData(e.message);
                    // Needs at least two payload bytes; a shorter payload throws, and the catch
                    // below logs the error.
                    byte groupId = data[1];

                    byte subCmd = GetSubCmd(message);
                    int id = GetAreaId(message);
                    string name = GetAreaName(message);

                    _logger.LogDebug($"收到分区分组响应来自{sourceId},ip{senderEndPoint.Address},{DateTime.Now}");
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.Message);
            }

            // Called for every area-group message, after the 0x10 block and even if it threw;
            // TermJoinGroup filters for 0x12 itself.
            TermJoinGroup(e.message);
        }

        private async void TermJoinGroup(byte[] message)
        {
            if (!IsTermJoinAreaResponse(message)) return;
            ITermService termService = scopeFactory.CreateScope().ServiceProvider.GetRequiredService<ITermService>();
            IGroupService groupService = scopeFactory.CreateScope().ServiceProvider.GetRequiredService<IGroupService>();
            byte[] data = CommandHandler.GetData(message);
            // Needs the sub-command byte plus two channel bytes.
            if (data.Length < 3) return;
            int id = CommandHandler.GetSourcesId(message);
            Term? term = termService.Terms.FirstOrDefault(t => t.IdAddress == id);
            if (term == null) return;
            // Big-endian 16-bit value offset by 30000: bytes 0x75,0x31 give 117*256+49 = 30001, so
            // channel 1; any value up to 30000 gives a channel of 0 or less and takes the term out
            // of its group.
            int channel = data[1] * 256 + data[2] - 30000;

            if (!(channel > 0))//到0频道时，退出
            {
                term.GroupId = null;
                term.Group = null;
                _logger.LogDebug("退出分区");
            }
            else
            {
                Group? group = groupService.GetByChannel(channel);
                if (group == null || term == null) return;
                term.GroupId = group.Id;
                term.Group = group;
                _logger.LogDebug("终端：" + term.Name + "加入分区：" + group.Name);
            }
            // Set in both branches, so joining or leaving both refresh the online time.
            term.OnlineTime = DateTime.Now;

            try
            {
                // Only "GroupId" is named for the update; clients are notified only when the
                // update returns a term.
                Term? nt = await termService.UpdateIncludeAsync(term, new string[] { "GroupId" });
                if (nt != null)
                    termService.CallClient(Swan.IPCAS.Protobuf.ReplyType.Term, nt);

            }
            catch (Exception ex)
            {

            }


        }


        private bool IsAreaGroupCmd(byte[] message)
        {
            return CommandHandler.GetCommandType(message) == Swan.IPCAS.Command.CommandType.AreaGroupControl;
        }
        /// <summary>
        /// The sub-command is payload byte 0; every Is... check below reads it.
        /// </summary>
        private byte GetSubCmd(byte[] message)
        {
            return CommandHandler.GetData(message)[0];
        }
        private bool IsGetTermAreaResponse(byte[] message)
        {
            return GetSubCmd(message) == 0x10;
        }
        private bool IsTermJoinAreaResponse(byte[] message)
        {
            return GetSubCmd(message) == 0x12;
        }
        /// <summary>
        /// Decodes payload bytes from index 2 onward as UTF-8; needs at least two payload bytes.
        /// </summary>
        private string GetAreaName(byte[] message)
        {
            byte[] source = CommandHandler.GetData(message);
            byte[] data = new byte[source.Length - 2];
            Array.Copy(source, 2, data, 0, data.Length);
            return Encoding.UTF8.GetString(data);
        }
        private int GetAreaId(byte[] message)
        {
            return CommandHandler.GetData(message)[1];
        }
        private bool IsSpeakSpeedNotice(byte[] message)
        {
            return IsAreaGroupCmd(message) && GetSubCmd(message) == 0x20;
        }

        /// <summary>
        /// For sub-command 0x30, sets channel from payload byte 1 and termId from the first two
        /// source bytes, big-endian: {0x01,0x02} gives 258.
        /// </summary>
        private bool IsChannelBusy(byte[] message, ref int? channel, ref int? termId)
        {
            if (IsAreaGroupCmd(message) && GetSubCmd(message) == 0x30)
            {
                channel = CommandHandler.GetData(message)[1];
                byte[] sourcesId = CommandHandler.GetSources(message);
                termId = sourcesId[0] * 256 + sourcesId[1];
                return true;
            }
            else
                return false;
        }
        /// <summary>
        /// True for sub-command 0x31.
        /// </summary>
        private bool IsTermSpeak(byte[] message, ref int? Id)
        {
            return IsAreaGroupCmd(message) && GetSubCmd(message) == 0x31;
        }


        /// <summary>
        /// True for sub-command 0x33.
        /// </summary>
        private bool IsTermStopSpeak(byte[] message)
        {
            return IsAreaGroupCmd(message) && GetSubCmd(message) == 0x33;
        }
    }
}
