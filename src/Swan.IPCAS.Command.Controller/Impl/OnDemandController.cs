/*
 * Receives on-demand messages and hands each one to every registered IOnDemandService in turn,
 * after first checking whether it is an on-demand volume command. That command names a term or a
 * group and a percentage, which is scaled by the MaxVolume setting, sent to each affected terminal
 * and then saved. The configuration service and the on-demand services are resolved once from a
 * scope made in the constructor, while term, group and command services come from short-lived
 * scopes for each volume change.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Swan.IPACS.Command.Controller.OnDemand;
using Swan.IPCAS.Command;
using Swan.IPCAS.Server.Database.Entitys.Conf;
using Swan.IPCAS.Server.Services.Command;
using Swan.IPCAS.Server.Services.Config;
using Swan.IPCAS.Server.Services.GroupArea;
using Swan.IPCAS.Server.Services.Terms;
using System.Net;

namespace Swan.IPACS.Command.Controller.Impl
{
    public class OnDemandController : Interface.IBaseController
    {
        private readonly ILogger<OnDemandController> logger;
        private readonly IServiceScopeFactory serviceScopeFactory;

        /// <summary>
        /// Holds the sender for the duration of one dispatch: it is added before the services run
        /// and removed after them.
        /// </summary>
        private List<IPEndPoint> iPEndPoints;

        private IEnumerable<IOnDemandService> onDemandServices;

        private IBaseConfService configService;
        public OnDemandController(ILogger<OnDemandController> logger, IServiceScopeFactory serviceScopeFactory)
        {
            this.logger = logger;
            this.serviceScopeFactory = serviceScopeFactory;

            IServiceProvider serviceProvider = this.serviceScopeFactory.CreateScope().ServiceProvider;
            this.configService = serviceProvider.GetRequiredService<IBaseConfService>();
            // Registers code-page encodings for the whole process so Encoding.GetEncoding can
            // return non-Unicode code pages.
            System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
            iPEndPoints = new();
            onDemandServices = serviceProvider.GetRequiredService<IEnumerable<IOnDemandService>>();
        }

        public void CommandReciveHandler(IPEndPoint senderIp, CommandReciveEventArgs e)
        {
            byte[] requestMessage = e.message;
            if (!OnDemandFilter.IsOnDemandCmd(requestMessage))
                return;
            try
            {

                var oldIpEndpoint = iPEndPoints.FirstOrDefault(ip => ip.Address.Equals(senderIp.Address) && ip.Port == senderIp.Port);
                 iPEndPoints.Add(senderIp);
                var sourceId = CommandHandler.GetSourcesId(requestMessage);

                //按需音量设置命令
                OnDemandSetVolume(requestMessage);
                // 按需广播协议命令
                onDemandServices?.ToList()?.ForEach(onDemandService =>
                {
                    // OnDemandSetVolume is async void and not awaited, so these services can run
                    // while the volume change is still in progress; an exception from any of them
                    // ends the loop and is swallowed by the catch below.
                    onDemandService.HandleMessage(requestMessage, senderIp);
                });
                iPEndPoints.Remove(senderIp);
            }
            catch
            {

            }
        }




        /// <summary>
        /// 按需音量设置命令 协议终端id 音量
        /// </summary>
        /// <param name="message"></param>
        /// <returns></returns>
        private async void OnDemandSetVolume(byte[] message)
        {
            //按需音量设置命令 协议终端id 音量
            if (!OnDemandFilter.IsOnDemanSetVolume(message))
                return;
            var data = CommandHandler.GetData(message);

            // A volume command carries exactly five payload bytes: index 1 is the target kind, 2
            // and 3 the target id, 4 the volume in percent.
            if (data == null || data.Length != 5)
                return;

            var termType = 0;
            try
            {
                termType = data[1];
            }
            catch
            {
            }
            var targetId = CommandHandler.Convert2bitBack(data[2..4]);
            var showVolume = data[4];


            try
            {
                var maxVolConf = await configService.GetSysConfigByName("MaxVolume");
                var maxVol = int.Parse(maxVolConf.Value);
                // Integer scaling truncates: 50 percent with MaxVolume 31 gives 1550 / 100 = 15. A
                // missing MaxVolume entry or a non-numeric value throws and is only logged.
                var volume = (showVolume * maxVol) / 100;


                // Any kind other than OnDemandSubCmd.TermCode is treated as a group id.
                if (termType == OnDemandSubCmd.TermCode)
                    await SetTermVolume(targetId, volume);
                else
                    await SetGroupVolume(targetId, volume);
            }
            catch (Exception ex)
            {
                logger.LogError(ex.Message);
            }

        }
        //设置单终端音量
        private async Task SetTermVolume(int idAddress, int vol)
        {
            using var termScope = serviceScopeFactory.CreateScope();
            using var cmdScope = serviceScopeFactory.CreateScope();
            var termService = termScope.ServiceProvider.GetRequiredService<ITermService>();
            var cmdService = cmdScope.ServiceProvider.GetRequiredService<ICommandMessageService>();
            // An unknown id address changes nothing; for a known one the volume command goes out
            // before the new volume is persisted.
            var term = termService.Terms.FirstOrDefault(t => t.IdAddress == idAddress);
            if (term == null)
                return;
            term.Volume = vol;
            //下发终端音量设置命令
            await cmdService.Volume(term, term.Volume);

            await termService.UpdateVolume(term);

        }
        //设置组终端音量
        private async Task SetGroupVolume(int groupId, int vol)
        {
            using var groupScope = serviceScopeFactory.CreateScope();
            using var termScope = serviceScopeFactory.CreateScope();
            using var cmdScope = serviceScopeFactory.CreateScope();
            var groupService = groupScope.ServiceProvider.GetRequiredService<IGroupService>();
            var termService = termScope.ServiceProvider.GetRequiredService<ITermService>();
            var cmdService = cmdScope.ServiceProvider.GetRequiredService<ICommandMessageService>();
            // An unknown group changes nothing; otherwise the group's volume is saved first, then
            // each terminal in it gets the command one after another, and all their volumes are
            // persisted together in one call.
            var group = groupService.GetById(groupId);
            if (group == null)
                return;

            group.Volume = vol;
            await groupService.UpdateAsync(group);

            var terms = termService.Terms.Where(t => t.GroupId == groupId).ToArray();
            foreach (var term in terms)
            {
                term.Volume = vol;
                //下发终端音量设置命令
                await cmdService.Volume(term, vol);
            }
            await termService.UpdateVolume(terms);
        }






        private byte GetSubCMD(byte[] requestMessage)
        {
            return CommandHandler.GetData(requestMessage)[0];
        }

        private int GetTermType(byte[] message)
        {
            var data = CommandHandler.GetData(message);
            // Index 5 requires a payload of at least six bytes.
            return data[5];
        }
        /// <summary>
        /// Payload bytes 3 and 4 form a big-endian id: 0x00, 0x0C gives 12. The music-id readers
        /// below use bytes 1 and 2 the same way.
        /// </summary>
        private int GetOnDemandTermId(byte[] message)
        {
            var data = CommandHandler.GetData(message);
            return data[3] * 256 + data[4];
        }
        private int GetOnDemandMusicId(byte[] message)
        {
            var data = CommandHandler.GetData(message);
            return data[1] * 256 + data[2];
        }
        private int GetDownloadMusicId(byte[] message)
        {
            var data = CommandHandler.GetData(message);
            return data[1] * 256 + data[2];
        }
        private int GetLastPageIndex(int count, int pageSize, out int len)
        {
            // len is the item count on the last page and the result that page's 1-based number:
            // count 25, size 10 gives len 5 and page 3; count 20 gives len 10 and page 2; count 0
            // gives len 10 and page 0. A pageSize of 0 throws DivideByZeroException.
            len = (count % pageSize) == 0 ? pageSize : (count % pageSize);
            if (len == pageSize)
            {
                return count / pageSize;
            }
            else
            {
                return count / pageSize + 1;
            }

        }




    }
}
