/*
 * Recognises speak-control frames by head type, data length and data bytes. CommandReciveHandler
 * is the entry point the TCP listener calls for every received frame. It drops anything whose
 * command type is not SpeakControl, then branches on whether the head marks a term-to-PC or a
 * host-to-PC frame. Each private predicate repeats the SpeakControl test and then checks a head
 * value read big-endian from the two head bytes, an exact data length and one or two data bytes;
 * these combinations are what tell the cases apart.
 */
using System.Buffers.Binary;
using System.Net;

using Microsoft.Extensions.Logging;

using Swan.IPACS.Command.Controller.Interface;
using Swan.IPCAS.Command;
using Swan.IPCAS.Server.Database.Entitys.Terms;
using Swan.IPCAS.Server.Services.Network;
using Swan.IPCAS.Server.Services.Terms;

namespace Swan.IPACS.Command.Controller.Impl
{
    /// <summary>
    /// 控制发言的命令
    /// </summary>
    public class SpeakControlController : IBaseController
    {
        /// <summary>
        /// 当主机要求终端允许发言时，终端的回复
        /// </summary>
        /// <param name="message"></param>
        /// <returns></returns>
        private bool AllowSpeakByHostResponse(byte[] message)
        {
            // No data length is checked here, so any 0x6666-head frame whose first data byte is
            // 0x20 matches. That includes the one-byte frame that IsTermStopApplySpeak also
            // accepts.
            if (IsSpeakControlCmd(message))
            {
                byte commandNo = CommandHandler.GetData(message)[0];
                byte[] headType = CommandHandler.GetHeadType(message);
                ushort headTypeValue = BinaryPrimitives.ReadUInt16BigEndian(headType);
                if (headTypeValue == 0x6666 && commandNo == 0x20)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// 允许终端发言
        /// </summary>
        public enum SpeakCommand
        {
            /// <summary>
            /// 停止所有发言
            /// </summary>
            StopAllSpeak = 0x00,

            /// <summary>
            /// 允许终端排队发言
            /// </summary>
            AllowEnqueue = 0x10,

            /// <summary>
            /// 不允许发言
            /// </summary>
            NotAllowSpeak = 0x02,

            /// <summary>
            /// 禁止发言
            /// </summary>
            ForbidSpeak = 0x30,

            /// <summary>
            /// 取消禁止发言
            /// </summary>
            ForbidSpeakCancel = 0x40,
        }

        private readonly ILogger<SpeakControlController> _logger;

        /// <summary>
        /// The TCP listener resolves this controller once, when the listener is built. One instance
        /// therefore serves every connection and can be called at the same time from different
        /// receive threads.
        /// </summary>
        public SpeakControlController(ILogger<SpeakControlController> logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// 是否是V0版本的设置终端发言命令
        /// </summary>
        /// <param name="message"></param>
        /// <returns></returns>
        private bool IsSpeakControlCmd(byte[] message)
        {
            // Every predicate in this class starts with this test, so a frame of any other command
            // type matches none of them.
            var type = CommandHandler.GetCommandType(message);
            return type == CommandType.SpeakControl;
        }

        /// <summary>
        /// 处理消息
        /// </summary>
        /// <param name="iPEndPoint"></param>
        /// <param name="e"></param>
        public void CommandReciveHandler(IPEndPoint iPEndPoint, CommandReciveEventArgs e)
        {
            byte[] message = e.message;
            // Every registered controller receives every frame, so frames meant for other
            // controllers must be dropped here first.
            if (!IsSpeakControlCmd(message)) return;
            // A frame whose head is neither term-to-PC nor host-to-PC fails both tests, and the
            // method simply returns.
            if (HeadType.IsTermToPc(CommandHandler.GetHeadType(message)))
            {
            }
            if (HeadType.IsHostToPc(CommandHandler.GetHeadType(message)))
            {
            }
        }

        /// <summary>
        /// 是否是终端状态应答指令 帧头是终端对主机 数据域长度是2，第一位为0x30 第2位不能确定
        /// </summary>
        /// <param name="message"></param>
        /// <returns></returns>
        private bool IsTermStatusResponse(byte[] message)
        {
            // Status response: the head is term-to-host, tested through HeadType rather than the
            // 0x6666 value used elsewhere, there are exactly two data bytes, and the first is
            // 0x30. The && chain short-circuits, so the length test runs before any data byte is
            // indexed.
            return IsSpeakControlCmd(message) &&
                HeadType.IsTermToHost(CommandHandler.GetHeadType(message)) &&
                CommandHandler.GetDataLen(message) == 2 &&
                CommandHandler.GetData(message)[0] == 0x30;
        }

        /// <summary>
        /// 终端空闲
        /// </summary>
        /// <param name="message"></param>
        /// <returns></returns>
        private bool IsTermFree(byte[] message)
        {
            // The second data byte carries the state. Data 0x30, 0x00 means free, 0x30, 0x01 means
            // speaking (IsTermSpeak) and 0x30, 0x02 means waiting (IsTermWait).
            return IsTermStatusResponse(message) && CommandHandler.GetData(message)[1] == 0x00;
        }

        /// <summary>
        /// 终端发言中
        /// </summary>
        /// <param name="message"></param>
        /// <returns></returns>
        private bool IsTermSpeak(byte[] message)
        {
            return IsTermStatusResponse(message) && CommandHandler.GetData(message)[1] == 0x01;
        }

        /// <summary>
        /// 终端等待中
        /// </summary>
        /// <param name="message"></param>
        /// <returns></returns>
        private bool IsTermWait(byte[] message)
        {
            return IsTermStatusResponse(message) && CommandHandler.GetData(message)[1] == 0x02;
        }

        /// <summary>
        /// 终端申请发言
        /// </summary>
        /// <param name="message"></param>
        /// <returns></returns>
        private bool IsTermApplySpeak(byte[] message)
        {
            // Terminal requests use head 0x6666 and exactly one data byte: 0x10 applies to speak,
            // while IsTermStopApplySpeak and IsTermStopSpeak use the same shape with 0x20 and
            // 0x30.
            return IsSpeakControlCmd(message) && BinaryPrimitives.ReadUInt16BigEndian(CommandHandler.GetHeadType(message)) == 0x6666 &&
                   CommandHandler.GetDataLen(message) == 1 && CommandHandler.GetData(message)[0] == 0x10;
        }

        /// <summary>
        /// 终端申请结束发言
        /// </summary>
        /// <param name="message"></param>
        /// <returns></returns>
        private bool IsTermStopApplySpeak(byte[] message)
        {
            return IsSpeakControlCmd(message) && BinaryPrimitives.ReadUInt16BigEndian(CommandHandler.GetHeadType(message)) == 0x6666 &&
                   CommandHandler.GetDataLen(message) == 1 && CommandHandler.GetData(message)[0] == 0x20;
        }

        /// <summary>
        /// 终端主动结束发言指令
        /// </summary>
        /// <param name="message"></param>
        /// <returns></returns>
        private bool IsTermStopSpeak(byte[] message)
        {
            // The first byte 0x30 is shared with the status response; the one-byte length and the
            // 0x6666 head tell them apart. Data 0x30 alone means a stop, while 0x30, 0x01 under a
            // term-to-host head is a speaking status.
            return IsSpeakControlCmd(message) && BinaryPrimitives.ReadUInt16BigEndian(CommandHandler.GetHeadType(message)) == 0x6666 &&
                   CommandHandler.GetDataLen(message) == 1 && CommandHandler.GetData(message)[0] == 0x30;
        }

        /// <summary>
        /// 控制台禁止终端发言
        /// </summary>
        /// <param name="message"></param>
        /// <returns></returns>
        private bool IsConsoleNotAllowTermSpeak(byte[] message)
        {
            // Console commands use head 0x6666 and two data bytes. 0x31 followed by 0x00, 0x01 or
            // 0x02 selects not allow, allow next or allow this terminal.
            return IsSpeakControlCmd(message) && BinaryPrimitives.ReadUInt16BigEndian(CommandHandler.GetHeadType(message)) == 0x6666
                   && CommandHandler.GetDataLen(message) == 2
                   && CommandHandler.GetData(message)[0] == 0x31
                   && CommandHandler.GetData(message)[1] == 0x00;
        }

        /// <summary>
        /// 控制台允许下一终端发言
        /// </summary>
        /// <param name="message"></param>
        /// <returns></returns>
        private bool IsConsoleAllowNext(byte[] message)
        {
            return IsSpeakControlCmd(message) && BinaryPrimitives.ReadUInt16BigEndian(CommandHandler.GetHeadType(message)) == 0x6666
                   && CommandHandler.GetDataLen(message) == 2
                   && CommandHandler.GetData(message)[0] == 0x31
                   && CommandHandler.GetData(message)[1] == 0x01;
        }

        /// <summary>
        /// 控制台允许终端发言。
        /// </summary>
        /// <param name="message"></param>
        /// <returns></returns>
        private bool IsConsoleAllowTermSpeak(byte[] message)
        {
            return IsSpeakControlCmd(message) && BinaryPrimitives.ReadUInt16BigEndian(CommandHandler.GetHeadType(message)) == 0x6666
                   && CommandHandler.GetDataLen(message) == 2
                   && CommandHandler.GetData(message)[0] == 0x31
                   && CommandHandler.GetData(message)[1] == 0x02;
        }

        /// <summary>
        /// 控制台强行插入发言
        /// </summary>
        /// <param name="message"></param>
        /// <returns></returns>
        private bool IsConsoleInsertSpeak(byte[] message)
        {
            // 0x33 followed by 0xFF starts a forced insert, and 0x33 followed by 0x00 ends it.
            return IsSpeakControlCmd(message) && BinaryPrimitives.ReadUInt16BigEndian(CommandHandler.GetHeadType(message)) == 0x6666
                   && CommandHandler.GetDataLen(message) == 2
                   && CommandHandler.GetData(message)[0] == 0x33
                   && CommandHandler.GetData(message)[1] == 0xFF;
        }

        /// <summary>
        /// 控制台强行插入发言结束
        /// </summary>
        /// <param name="message"></param>
        /// <returns></returns>
        private bool IsConsoleInsertSpeakEnd(byte[] message)
        {
            return IsSpeakControlCmd(message) && BinaryPrimitives.ReadUInt16BigEndian(CommandHandler.GetHeadType(message)) == 0x6666
                   && CommandHandler.GetDataLen(message) == 2
                   && CommandHandler.GetData(message)[0] == 0x33
                   && CommandHandler.GetData(message)[1] == 0x00;
        }

        /// <summary>
        /// 控制台关闭所有的话筒
        /// </summary>
        /// <param name="message"></param>
        /// <returns></returns>
        private bool IsConsoleCloseAll(byte[] message)
        {
            // 0x41 followed by 0xFF closes all microphones. Any other second byte after 0x41
            // matches none of these predicates.
            return IsSpeakControlCmd(message) && BinaryPrimitives.ReadUInt16BigEndian(CommandHandler.GetHeadType(message)) == 0x6666
                   && CommandHandler.GetDataLen(message) == 2
                   && CommandHandler.GetData(message)[0] == 0x41
                   && CommandHandler.GetData(message)[1] == 0xFF;
        }
    }
}
