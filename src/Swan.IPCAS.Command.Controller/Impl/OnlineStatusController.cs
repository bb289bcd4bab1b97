/*
 * Recognises login and logout control messages and sorts them by direction; for host-to-PC
 * messages it reads the sub-command in the first payload byte and compares it with 0 and 0xff.
 * None of the branches acts on the message further, and no reply is sent.
 */
using Microsoft.Extensions.Logging;
using Swan.IPCAS.Command;
using System.Net;

namespace Swan.IPACS.Command.Controller.Impl
{
    public class OnlineStatusController : Interface.IBaseController
    {
        private readonly ILogger<OnlineStatusController> _logger;

        /// <summary>
        /// 登录注销控制协议  终端和主机  不需要回复
        /// </summary>
        /// <param name="logger"></param>
        public OnlineStatusController(ILogger<OnlineStatusController> logger)
        {
            _logger = logger;
        }




        public void CommandReciveHandler(IPEndPoint iPEndPoint, CommandReciveEventArgs e)
        {
            var message = e.message;
            if (!IsOnlineStatusCmd(message))
                return;

            if (HeadType.IsTermToPc(CommandHandler.GetHeadType(message)))
            {
            }
            else if (HeadType.IsHostToPc(CommandHandler.GetHeadType(message)))
            {
                var subCmd = GetSubCmd(message);
                if (subCmd == 0)
                {

                }
                if (subCmd == 0xff)
                {

                }
            }
        }


        /// <summary>
        /// The sub-command is payload byte 0.
        /// </summary>
        private byte GetSubCmd(byte[] message)
        {
            return CommandHandler.GetData(message)[0];
        }

        /// <summary>
        /// 是不是 登录注销控制协议
        /// </summary>
        /// <param name="message"></param>
        /// <returns></returns>
        private bool IsOnlineStatusCmd(byte[] message)
        {
            var cmd = CommandHandler.GetCommandType(message);
            return CommandType.IsOnlineOfflineControl(cmd);
        }
    }
}
