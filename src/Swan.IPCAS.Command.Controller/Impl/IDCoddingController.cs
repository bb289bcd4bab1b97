/*
 * Handles replies to the ID-addressing command: when a terminal answers the host, the header's
 * source id is its new id and the first two payload bytes carry the old one, and the term service
 * is asked to change the stored id address from old to new. Other messages are ignored and
 * failures are logged.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Swan.IPCAS.Command;
using Swan.IPCAS.Server.Services.Network;
using Swan.IPCAS.Server.Services.Terms;
using System.Net;

namespace Swan.IPACS.Command.Controller.Impl
{
    public class IDCoddingController : Interface.IBaseController
    {
        private readonly ILogger<IDCoddingController> _logger;
        private readonly IServiceScopeFactory scopeFactory;

        public IDCoddingController(ILogger<IDCoddingController> logger, IServiceScopeFactory scopeFactory)
        {
            _logger = logger;
            this.scopeFactory = scopeFactory;
        }

        public async void CommandReciveHandler(IPEndPoint iPEndPoint, CommandReciveEventArgs e)
        {
            var message = e.message;
            if (!IsIDCodingResponse(message))
                return;
            _logger.LogDebug(this.GetType().Name + "ID编址协议");
            if (HeadType.IsTermToHost(CommandHandler.GetHeadType(message)))
            {
                try
                {
                    var newID = CommandHandler.GetSourcesId(message);
                    var data = CommandHandler.GetData(message);
                    // Big-endian old id: bytes 0x01, 0x2C give 1 * 256 + 44 = 300. A payload
                    // shorter than two bytes throws and is caught and logged.
                    var oldId = data[0] * 256 + data[1];

                    //更新数据库id
                    using var scope = scopeFactory.CreateScope();
                    // The scope lives until the end of the try block, after the awaited update
                    // finishes.
                    var termService = scope.ServiceProvider.GetRequiredService<ITermService>();
                    var isOk = await termService.UpDateIdAddress(oldId, newID);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex.Message);
                }
            }
            if (HeadType.IsTermToPc(CommandHandler.GetHeadType(message)))
            {
            }
        }


        /// <summary>
        /// 是不是ID编址协议回复
        /// </summary>
        /// <param name="message"></param>
        /// <returns></returns>
        public static bool IsIDCodingResponse(byte[] message)
        {
            var cmd = CommandHandler.GetCommandType(message);
            return cmd == CommandType.IDCoddingControl;

        }
    }
}
