/*
 * Recognises detection-control messages. The instance handler accepts a detection message only
 * when its source id equals the nullable int cached under "detection"; past those checks it takes
 * no further action. The static predicates, usable without an instance, classify a detection
 * message by its first two data bytes. With a target of 0, 01 01 means detected and 01 02 means
 * not detected. In a terminal-to-host message, 00 00 is a start notice and 00 FF an end notice.
 */
using AutoMapper;


using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

using Swan.IPACS.Command.Controller.Interface;
using Swan.IPCAS.Command;
using Swan.IPCAS.Server.Database.Entitys.Terms;
using Swan.IPCAS.Server.Services.Command;
using Swan.IPCAS.Server.Services.Network;
using Swan.IPCAS.Server.Services.Terms;

using System;
using System.Net;
using System.Timers;

namespace Swan.IPACS.Command.Controller.Impl
{
    public class DetectionController : IBaseController
    {
        private readonly ILogger<DetectionController> _logger;

        private readonly IMemoryCache cache;

        public DetectionController(ILogger<DetectionController> logger, IMemoryCache cache)
        {
            _logger = logger;
            this.cache = cache;
        }

        public void CommandReciveHandler(IPEndPoint iPEndPoint, CommandReciveEventArgs e)
        {
            var message = e.message;
            if (!IsDetectionCmd(message))
                return;
            var sourceId = CommandHandler.GetSourcesId(message);
            // TryGetValue returns false when the key is absent or holds a value that is not an
            // int?, and the handler stops.
            var result = cache.TryGetValue<int?>("detection", out var id);
            if (!result)
                return;
            // sourceId is lifted to int? for the comparison, so a stored null or a different id
            // ends processing.
            if (id == null || sourceId != id)
                return;

        }

        /// <summary>
        /// 终端检测的消息
        /// </summary>
        /// <param name="message"></param>
        /// <returns></returns>

        public static bool IsDetectionCmd(byte[] message)
        {
            // Shared by all the other predicates as their first test.
            var cmdType = CommandHandler.GetCommandType(message);
            return cmdType == CommandType.DetectionControl;
        }

        public static bool IsTermDetectioned(byte[] message)
        {
            if (IsDetectionCmd(message))
            {
                var targetId = CommandHandler.GetTarget(message);
                // Only 0 is tested, so the byte order that BitConverter uses does not affect the
                // result.
                var tId = BitConverter.ToInt16(targetId);
                if (tId == 0)
                {
                    var data = CommandHandler.GetData(message);
                    // Detected (01 01) and not detected (01 02) differ only in the second data
                    // byte. Both require a target of 0, and both throw if the data has fewer than
                    // 2 bytes.
                    if (data[0] == 0x01 && data[1] == 0x01)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        public static bool IsTermNotDetectioned(byte[] message)
        {
            if (IsDetectionCmd(message))
            {
                var targetId = CommandHandler.GetTarget(message);
                var tId = BitConverter.ToInt16(targetId);
                if (tId == 0)
                {
                    var data = CommandHandler.GetData(message);
                    if (data[0] == 0x01 && data[1] == 0x02)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// 终端通知开始检测
        /// </summary>
        /// <param name="message"></param>
        /// <returns></returns>
        public static bool IsDetectionStartFromTerm(byte[] message)
        {
            if (IsDetectionCmd(message))
            {
                var headtype = CommandHandler.GetHeadType(message);
                // The head type is compared by its first two bytes with TermToHost. Start is 00 00
                // and end is 00 FF.
                if (headtype[0] == HeadType.TermToHost[0] && headtype[1] == HeadType.TermToHost[1])
                {
                    var data = CommandHandler.GetData(message);
                    if (data[0] == 0x00 && data[1] == 0x00)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// 终端通知结束检测
        /// </summary>
        /// <param name="message"></param>
        /// <returns></returns>
        public static bool IsDetectionEndFromTerm(byte[] message)
        {
            if (IsDetectionCmd(message))
            {
                var headtype = CommandHandler.GetHeadType(message);
                if (headtype[0] == HeadType.TermToHost[0] && headtype[1] == HeadType.TermToHost[1])
                {
                    var data = CommandHandler.GetData(message);
                    if (data[0] == 0x00 && data[1] == 0xFF)
                    {
                        return true;
                    }
                }
            }
            return false;
        }
    }
}
