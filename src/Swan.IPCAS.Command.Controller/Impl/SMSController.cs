/*
 * Recognises broadcast-service control messages, which carry an alarm code in the first payload
 * byte: 0 cancels the alarm, 1 is fire, 2 drowning and 3 theft. The receive handler only tests the
 * message type.
 */
using Microsoft.Extensions.Logging;
using Swan.IPCAS.Command;
using System.Net;

namespace Swan.IPACS.Command.Controller.Impl
{
    public class SMSController : Interface.IBaseController
    {
        private readonly ILogger<SMSController> _logger;
        /// <summary>
        /// The values match the payload byte codes that the helpers below compare through an int
        /// cast.
        /// </summary>
        private enum SOS
        {
            /// <summary>
            /// 解除告警
            /// </summary>
            Cancel = 0,

            /// <summary>
            /// 火灾告警
            /// </summary>
            FireAlarm = 1,

            /// <summary>
            /// 溺水告警
            /// </summary>
            WarterAlarm = 2,

            /// <summary>
            /// 防盗告警
            /// </summary>
            StealAlarm = 3
        }
        public SMSController(ILogger<SMSController> logger)
        {
            _logger = logger;
        }

        public void CommandReciveHandler(IPEndPoint iPEndPoint, CommandReciveEventArgs e)
        {
            var message = e.message;
            //告警请求广播
            if (IsSMS(message))
            {
            }
        }
        private void TermCommandRecive(object sender, CommandReciveEventArgs e)
        {
        }

        /// <summary>
        /// 协议解释
        /// </summary>
        /// <param name="message"></param>
        /// <returns></returns>
        private bool IsSMS(byte[] message)
        {
            var cmd = CommandHandler.GetCommandType(message);
            return cmd == CommandType.BroadcastServiceControl;
        }
        /// <summary>
        /// Each alarm helper checks IsSMS first; the &amp;&amp; short-circuits, so the payload is
        /// only read for broadcast-service messages.
        /// </summary>
        private bool IsCancel(byte[] message)
        {
            //是不是短信广播且为解除告警
            return IsSMS(message) && CommandHandler.GetData(message)[0] == (int)SOS.Cancel;
        }
        private bool IsFireAlarm(byte[] message)
        {
            //是不是短信广播且为火灾告警
            return IsSMS(message) && CommandHandler.GetData(message)[0] == (int)SOS.FireAlarm;
        }

        private bool IsWarterAlarm(byte[] message)
        {
            //是不是短信广播且为溺水告警
            return IsSMS(message) && CommandHandler.GetData(message)[0] == (int)SOS.WarterAlarm;
        }

        private bool IsStealAlarm(byte[] message)
        {
            //是不是短信广播且为防盗告警
            return IsSMS(message) && CommandHandler.GetData(message)[0] == (int)SOS.StealAlarm;
        }


    }
}
