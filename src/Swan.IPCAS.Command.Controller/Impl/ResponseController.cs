/*
 * Handles response messages from terminals to the host or PC: each is reduced to its target and
 * source ids, duplicates from the same pair within 10 seconds are dropped, and otherwise the pair
 * is passed to the command service's CommandSuccessDel. The filter dictionary is the only state
 * kept between messages.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Swan.IPCAS.Command;
using Swan.IPCAS.Server.Services.Command;
using System.Net;

namespace Swan.IPACS.Command.Controller.Impl
{
    public class ResponseController : Interface.IBaseController
    {
        private readonly ILogger<ResponseController> _logger;
        private readonly IServiceProvider serviceProvider;
        /// <summary>
        /// Maps (targetId, sourceId) to the time the last response from that pair was processed;
        /// entries are only added or overwritten here, never removed.
        /// </summary>
        private Dictionary<(int, int), DateTime> filter;
        public ResponseController(ILogger<ResponseController> logger, IServiceProvider serviceProvider)
        {
            _logger = logger;
            this.serviceProvider = serviceProvider;
            filter = new();
        }

        public async void CommandReciveHandler(IPEndPoint iPEndPoint, CommandReciveEventArgs e)
        {
            var message = e.message;
            if (!IsResponse(message))
                return;



            if (HeadType.IsTermToHost( CommandHandler.GetHeadType(message))|| HeadType.IsTermToPc(CommandHandler.GetHeadType(message)))
            {
                try
                {
                    var targetId = CommandHandler.GetTargetId(message);
                    var sourceId = CommandHandler.GetSourcesId(message);
                    //过滤重复的响应
                    if (filter.TryGetValue((targetId, sourceId), out DateTime time))
                    {
                        // Only processed responses refresh the time: responses at 0 s, 4 s and 12
                        // s are processed, dropped and processed, because the 4 s one returns
                        // before the assignment.
                        if (DateTime.Now - time < TimeSpan.FromSeconds(10))
                        {
                            return;
                        }
                    }
                    //记录最新发送的时间
                    filter[(targetId, sourceId)] = DateTime.Now;
                    //服务

                    var cmdService = serviceProvider.CreateScope().ServiceProvider.GetRequiredService<ICommandMessageService>();
                    await cmdService.CommandSuccessDel(targetId, sourceId);
                }
                catch (Exception)
                {
                    _logger.LogError("出错！！！！");
                }

            }

        }

        private byte GetSubCmd(byte[] message)
        {
            return CommandHandler.GetData(message)[0];
        }

        /// <summary>
        /// 判断是不是响应
        /// </summary>
        /// <param name="message"></param>
        /// <returns></returns>
        public bool IsResponse(byte[] message)
        {
            var commandType = CommandHandler.GetCommandType(message);
            return commandType == CommandType.responseControl;
        }
        /// <summary>
        /// 响应成功
        /// </summary>
        /// <returns></returns>
        public bool IsOK(byte[] message)
        {
            var data = CommandHandler.GetData(message);

            // True only for a one-byte payload equal to 0; any longer payload is false, and an
            // empty one throws at data[0].
            if (data.Length > 1)
            {
                return false;
            }
            else
            {
                if (data[0] == 0)
                {
                    return true;

                }
                else
                {
                    return false;
                }
            }
        }
    }
}
