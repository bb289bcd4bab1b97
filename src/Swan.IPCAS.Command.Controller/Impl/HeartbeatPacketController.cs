/*
 * Handles heartbeats from terminals: the sender is found in the term cache by its id address,
 * added to the connection pool, and given its current endpoint, online time and speak state before
 * a server heartbeat is sent back whose status byte carries exam-mode and broadcast-request bits.
 * A changed endpoint is saved and announced; otherwise a heartbeat status event is raised. Stored
 * commands are then resent, and a check command goes out when the IPv4 last octet disagrees with
 * the id. A broadcast-request heartbeat may schedule a spoken connection announcement;
 * playingTerm, shared with the play task's stop callback, limits each terminal to one at a time.
 */
using AutoMapper;
using Google.Protobuf;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Swan.IPACS.Command.Controller.PlayService;
using Swan.IPCAS.Audio;
using Swan.IPCAS.Command;
using Swan.IPCAS.Protobuf;
using Swan.IPCAS.Server.Core.Utils;
using Swan.IPCAS.Server.Database.Entitys.Command;
using Swan.IPCAS.Server.Database.Entitys.Conf;
using Swan.IPCAS.Server.Database.Entitys.Terms;
using Swan.IPCAS.Server.Services.AutoMapper;
using Swan.IPCAS.Server.Services.Command;
using Swan.IPCAS.Server.Services.Config;
using Swan.IPCAS.Server.Services.GroupArea;
using Swan.IPCAS.Server.Services.Network;
using Swan.IPCAS.Server.Services.Terms;
using System.Net;
using Protobuf = Swan.IPCAS.Protobuf;
using Server = Swan.IPCAS.Server;

namespace Swan.IPACS.Command.Controller.Impl
{







    public class HeartbeatPacketController : Interface.IBaseController
    {

        /// <summary>
        /// 请求广播的标志
        /// </summary>
        public static int RequestToBroadcast = 0b1;

        /// <summary>
        /// 请求讲话的标志
        /// </summary>
        public static int RequestToSpeak = 0b100;

        /// <summary>
        /// 终端请求申请的标志
        /// </summary>
        public static int RequestToApply = 0b10;

        /// <summary>
        /// 日志
        /// </summary>
        private readonly ILogger<HeartbeatPacketController> _logger;

        /// <summary>
        /// udp服务
        /// </summary>
        private readonly ISocketService udpService;

        /// <summary>
        /// 作用域工厂
        /// </summary>
        private readonly IServiceScopeFactory scopeFactory;

        /// <summary>
        /// 当前正在播放开机语音终端
        /// </summary>
        private List<int> playingTerm;

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="logger">日志</param>
        /// <param name="scopeFactory">作用域</param>
        public HeartbeatPacketController(ILogger<HeartbeatPacketController> logger, IServiceScopeFactory scopeFactory)
        {
            udpService = scopeFactory.CreateScope().ServiceProvider.GetRequiredService<ISocketService>();
            playingTerm = new();
            _logger = logger;
            this.scopeFactory = scopeFactory;
        }

        /// <summary>
        /// 收到消息的回调
        /// </summary>
        /// <param name="e">消息参数</param>
        public async void CommandReciveHandler(IPEndPoint iPEndPoint, CommandReciveEventArgs e)
        {
            var message = e.message;

            if (!IsHeartbeatPacket(message))
                return;
            if (HeadType.IsTermToPc(CommandHandler.GetHeadType(message)) || HeadType.IsTermToHost(CommandHandler.GetHeadType(message)))
            {
                // The header's source id is the terminal's id address; it keys the cache lookup,
                // the playingTerm guard, every command sent back and the last-octet check.
                var idAddress = CommandHandler.GetSourcesId(message);
                //找到发出心跳包的终端
                using var scope = scopeFactory.CreateScope();
                var termService = scope.ServiceProvider.GetRequiredService<ITermService>();
                // An id missing from the cached term list is only logged at debug level and gets
                // no reply.
                var term = termService.QueryCache(false).FirstOrDefault(t => t.IdAddress == idAddress);
                if (term == null)
                {
                    _logger.LogDebug($"未记录的终端");
                    return;
                }
                //添加到终端连接池
                ConnectionPool.GetInstance().Add(term);


                //判断地址是否发生改变
                var isUpdateDB = false;
                // The endpoint the packet came from replaces the stored one; a port change alone
                // is enough to set isUpdateDB.
                if (term.IPAddress != iPEndPoint.Address.ToString() || term.Port != iPEndPoint.Port)
                {
                    _logger.LogDebug($"ip已改变");
                    term.IPAddress = iPEndPoint.Address.ToString();
                    term.Port = iPEndPoint.Port;
                    isUpdateDB = true;
                }


                // Set on every heartbeat, whether or not the endpoint changed; only IPAddress and
                // Port are named in the database update below.
                term.OnlineTime = DateTime.Now;

                // Apply is tested before speak, so Applied wins over Speak, then Idle: a first
                // byte of 0b101 gives Speak, 0b011 gives Applied.
                if (TermIsApply(message))
                {
                    term.SpeakStatus = Server.Database.Entitys.Terms.SpeakStatus.Applied;
                }
                else if (TermIsSpeak(message))
                {
                    term.SpeakStatus = Server.Database.Entitys.Terms.SpeakStatus.Speak;
                }
                else
                {
                    term.SpeakStatus = Server.Database.Entitys.Terms.SpeakStatus.Idle;
                }


                //考试模式
                var confService = scope.ServiceProvider.GetRequiredService<IBaseConfService>();
                // A missing ExamMode entry leaves the exam bit clear; a present one must hold text
                // bool.Parse accepts, True or False in any case, otherwise a FormatException is
                // thrown.
                var examMode = await confService.GetSysConfigByName("ExamMode");
                var status = 0;
                if (examMode!=null)
                {
                    var isexam =bool.Parse(examMode.Value )? 1: 0;
                    // Exam mode sets bit 1 (value 2): exam on plus a broadcast request gives
                    // status 3, exam on alone gives 2, neither gives 0.
                    status |= (isexam << 1);
                }
                    

                //修改请求广播标识 确保是在收到第一个心跳包的时候，剩下的心跳包不再发音乐
                if (IsRequestToBroadcast(message))
                {
                    // The announcement needs PlayLinkSuccessVoice to exist and parse as true; the
                    // broadcast bit in the reply is set either way.
                    var configService = scope.ServiceProvider.GetRequiredService<IBaseConfService>();
                    var conf = await configService.GetSysConfigByName("PlayLinkSuccessVoice");
                    // The check and the add run under one lock so two heartbeats arriving together
                    // cannot both schedule an announcement for the same id.
                    lock (playingTerm)
                    {
                        if (!playingTerm.Contains(idAddress)  && conf != null && bool.Parse(conf.Value))
                        {
                            playingTerm.Add(idAddress);
                            // Fire-and-forget: the reply below does not wait for it; after the
                            // delay PlayStartupVol builds and starts the announcement, and the id
                            // stays in playingTerm until the play task's stop callback runs.
                            Task.Run(async () =>
                            {
                                await Task.Delay(6000); // 延时 6 秒
                                PlayStartupVol(term);
                            });
                        }
                    }
                    status |= RequestToBroadcast;

                }

                if (isUpdateDB)
                {
                    // The terminal is then reported to clients as connected and its intercom
                    // decoder reset so the new address is used.
                    await termService.UpdateIncludeAsync(term, "IPAddress", "Port");
                    termService.CallClient(ReplyType.TerminalConnect, term);

                    //重置解码器
                    await termService.ResetIntercomByDecoder(term);
                    //更新ip之后不再发心跳包，等待下一次更新
                    ConnectionPool.GetInstance().DeleteDb();
                }
                else
                {
                    //数据
                    DataUpdateDelegate.InvokeStatus(ReplyType.TermHeartbeat, new TermInfo { Id = term.Id });
                }
                var heartbeat = HeartbeatPacketBuilder.ServerHeartbeat((byte)status);
                ConnectionPool.GetInstance().SendCommand(heartbeat, TargetType.Term, idAddress);

                //发送在线期间积压的消息
                SendSavedCommand(idAddress, iPEndPoint);




                //判断终端地址是否与ip地址要匹配
                var ipbyte = iPEndPoint.Address.GetAddressBytes();
                // Compares the last byte of the source address with the low byte of the id: id 300
                // gives 300 % 256 = 44, so the address must end in .44, or the check command with
                // 0x0000 and 0xffff is sent.
                if (ipbyte[3] != idAddress % 256)
                {
                    //地址与id不匹配，需要发送终端重置 ,方便管理
                    var resetMessage = ConfigBuilder.CheckCmd(HeadType.HostToTerm, 0x0000, 0xffff);
                    ConnectionPool.GetInstance().SendCommand(resetMessage, TargetType.Term, idAddress);
                }
                //校园广播现在用的点的ip地址，如果要ip统一到电脑这边，则要改到pc收到数据那边
            }

            if (HeadType.IsHostToPc(CommandHandler.GetHeadType(message)))
            {
            }
        }

        /// <summary>
        /// 发送积压的消息
        /// </summary>
        /// <param name="idAddress"></param>
        private async void SendSavedCommand(int idAddress, IPEndPoint iPEndPoint)
        {
            // Stored messages are Base64 text, decoded back to raw bytes and sent one by one with
            // a 10 ms pause; as an async void method the heartbeat handler runs on without
            // waiting, and any failure, such as invalid Base64, is swallowed.
            try
            {
                var cmdService = Furion.App.GetRequiredService<ICommandMessageService>();
                var messages = cmdService.GetCommandByTermIdAddress(idAddress);
                if (messages != null)
                {
                    foreach (var item in messages)
                    {
                        var cmdMessage = Convert.FromBase64String(item.Message);
                        ConnectionPool.GetInstance().SendCommand(cmdMessage, TargetType.Term, idAddress);
                        await Task.Delay(10);
                    }
                }
            }
            catch
            {
            }


        }


        /// <summary>
        /// 播放开机语音
        /// </summary>
        /// <param name="term"></param>
        private async void PlayStartupVol(Term term)
        {
            try
            {

                // The file is named by id, so id 12 gives BaseDirectory\StartupVol\12.mp3; the
                // folder is created on first use.
                string dirPath = AppDomain.CurrentDomain.BaseDirectory + "\\StartupVol\\";
                string filePath = $@"{dirPath}{term.IdAddress}.mp3";

                // 检查目录是否存在
                if (!Directory.Exists(dirPath))
                {
                    // 如果目录不存在，则创建目录
                    Directory.CreateDirectory(dirPath);
                }

                // The speech file is generated once per id and reused afterwards; it is only
                // synthesised on Windows.
                if (!File.Exists(filePath))
                {
                    if (OperatingSystem.IsWindows())
                    {
                        var text = $"设备连接成功，id号为{term.IdAddress}。";
                        var textPlayer = new TextPlayer("SAFT22kHz16BitStereo"); // 设置语音参数
                        await textPlayer.SaveTextToMp3(text, filePath);
                    }

                }

                // One media item and one target term make a broadcast task with priority 0, played
                // in order mode from the file rather than as PCM.
                var media = new Protobuf.MediaData()
                {
                    FilePath = filePath,
                    Id = 1,
                    Index = 0
                };
                var taskInfo = new Protobuf.RemoteTaskInfo()
                {
                    TaskType = Protobuf.TaskType.Broadcast,
                    Priority = 0,
                    TargetType = TargetType.Term
                };

                taskInfo.Terms.Add(term.AutoMap<Protobuf.TermInfo>());

                taskInfo.MediaDatas.Add(media);

                var request = new Protobuf.RemoteTaskRequest()
                {
                    PlayRequestInfo = new Protobuf.PlayRequestInfo()
                    {
                        UsePCM = false,
                        Index = 0,
                        PlayMode = Protobuf.PlayMode.OrderPlay
                    },
                    Command = Protobuf.PlayControlCommand.Play,
                    RemoteTaskInfo = taskInfo
                };
                var playTask = new PlayTask(request);
                // Subscribed before MainThread starts so the id leaves playingTerm when playback
                // stops, letting a later broadcast-request heartbeat announce again.
                playTask.PlayStopAction += () =>
                {
                    lock (playingTerm)
                    {
                        playingTerm.Remove(term.IdAddress);
                    }
                };
                playTask.MainThread();
            }
            catch
            {

            }
        }

        /// <summary>
        /// 是否为阿心跳数据包
        /// </summary>
        /// <param name="message"></param>
        /// <returns></returns>
        public static bool IsHeartbeatPacket(byte[] message)
        {

            if (!CommandHandler.IsHPBCP(message))
                return false;

            return CommandHandler.GetCommandType(message) == CommandType.HeartbeatPacketControl;

        }

        /// <summary>
        /// 判断终端是否讲话
        /// </summary>
        /// <param name="message"></param>
        /// <returns></returns>
        public static bool TermIsSpeak(byte[] message)
        {
            // All three flag readers test bits of the first payload byte: a first byte of 0x05
            // reads as broadcast and speak but not apply.
            var bytes = CommandHandler.GetData(message);
            return (bytes[0] & RequestToSpeak) == RequestToSpeak;
        }

        /// <summary>
        /// 判断终端是否申请讲话
        /// </summary>
        /// <param name="message"></param>
        /// <returns></returns>
        public static bool TermIsApply(byte[] message)
        {
            var bytes = CommandHandler.GetData(message);
            return (bytes[0] & RequestToApply) == RequestToApply;
        }



        /// <summary>
        /// 判断终端是否请求广播
        /// </summary>
        /// <param name="message"></param>
        /// <returns></returns>
        public static bool IsRequestToBroadcast(byte[] message)
        {
            var bytes = CommandHandler.GetData(message);
            return (bytes[0] & RequestToBroadcast) == RequestToBroadcast;
        }




    }
}
