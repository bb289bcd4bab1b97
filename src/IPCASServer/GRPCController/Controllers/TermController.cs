/*
 * Exposes terminal management over gRPC. Each RPC turns the request into device command bytes and
 * sends them through the shared ConnectionPool or the socket service, updates stored terminal data
 * through services resolved in the constructor, or does both. Large payloads such as LED images
 * and firmware are cut into packets and sent in order: a start packet, numbered data frames, then
 * an end packet, with short delays between sends. Scanning and upgrading are server streams that
 * report progress while they send. Several methods call ConnectionPool.DeleteDb after deletes,
 * scans or changes to a terminal's name or address.
 */
using AutoMapper;

using Furion;
using Furion.DatabaseAccessor;

using Google.Protobuf;
using Google.Protobuf.Collections;

using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

using Swan.IPCAS.Audio;
using Swan.IPCAS.Command;
using Swan.IPCAS.Protobuf;
using Swan.IPCAS.Server.Core.Utils;
using Swan.IPCAS.Server.Database.Entitys.Command;
using Swan.IPCAS.Server.Database.Entitys.Terms;
using Swan.IPCAS.Server.Services.AutoMapper;
using Swan.IPCAS.Server.Services.Command;
using Swan.IPCAS.Server.Services.Network;
using Swan.IPCAS.Server.Services.Terms;

using System.Net;
using Swan.IPCAS.Server.Services.GroupArea;
using Grpc.Core;
using Google.Protobuf.WellKnownTypes;
using System;
using Enum = System.Enum;

namespace Swan.IPACS.Server.GRPCController.Controllers
{
    /// <summary>
    /// 终端gRPC服务
    /// </summary>
    [Authorize(AuthenticationSchemes = "Bearer")]
    public class TermController : TermRpc.TermRpcBase
    {
        private readonly ILogger<TermController> _logger;
        private readonly IServiceProvider serviceProvider;
        private readonly IMapper _mapper;
        private readonly IMemoryCache cache;
        private readonly ITermEQService eQService;
        private readonly IGroupService groupservice;
        private readonly IAlarmLogService alarmLogService;
        private readonly ConfigurantionHandler configuration;
        private ISocketService socketService;

        private ITermService _termService { get; set; }
        private ICommandMessageService cmdService { get; set; }
        private ConnectionPool connectPool;



        /// <summary>
        /// 终端管理gRPC服务
        /// </summary>
        /// <param name="logger"></param>
        /// <param name="serviceProvider"></param>
        /// <param name="mapper"></param>
        /// <param name="cache"></param>
        public TermController(ILogger<TermController> logger, IServiceProvider serviceProvider, IMapper mapper, IMemoryCache cache)
        {
            _logger = logger;
            this.serviceProvider = serviceProvider;
            _mapper = mapper;
            this.cache = cache;
            // Services are resolved from the provider once, when the controller is constructed, so
            // every RPC handled by this instance shares the same service objects.
            _termService = serviceProvider.GetRequiredService<ITermService>();
            cmdService = serviceProvider.GetRequiredService<ICommandMessageService>();
            configuration = serviceProvider.GetRequiredService<ConfigurantionHandler>();
            eQService = serviceProvider.GetRequiredService<ITermEQService>();
            groupservice = serviceProvider.GetRequiredService<IGroupService>();
            alarmLogService = serviceProvider.GetRequiredService<IAlarmLogService>();
            socketService = serviceProvider.GetRequiredService<ISocketService>();
            // Later methods also call ConnectionPool.GetInstance() directly, so this field and
            // those calls use the same pool instance.
            connectPool = ConnectionPool.GetInstance();
        }

        /// <summary>
        /// 设置 led 图片
        /// </summary>
        /// <param name="request"></param>
        /// <param name="context"></param>
        /// <returns></returns>
        public override async Task<SuccessReply> SetImage(SetImageRequest request, ServerCallContext context)
        {
            // Any exception during packet building or sending becomes IsSuccess = false rather
            // than an RPC error, and packets already sent before the failure are not recalled.
            try
            {
                await SendImage(request.Buffer.ToByteArray(), request.Width, request.Height, request.IdAddress);
                return new SuccessReply { IsSuccess = true };
            }
            catch
            {
                return new SuccessReply { IsSuccess = false };
            }
        }
        /// <summary>
        /// ⭐下发led图片命令，进行分包
        /// </summary>
        /// <param name="buffer">流</param>
        /// <param name="width">宽度</param>
        /// <param name="height">高度</param>
        /// <param name="idAddress">终端id</param>
        private async Task SendImage(byte[] buffer, int width, int height, int idAddress)
        {
            // All packets are built before any is sent. For example, a 25,000-byte buffer with a
            // 10,240-byte step gives data frames 0 and 1 of 10,240 bytes and frame 2 of 4,520
            // bytes, so five messages go out with the start and end packets. An empty buffer skips
            // the loop and sends only the start and end packets.
            int offset = 0;
            int frame = 0;//报数
            int step = 1024 * 10;//要分包的大小
            List<int> target = new List<int>() { idAddress };
            List<byte[]> msgs = new List<byte[]>();
            byte[] start = ConfigBuilder.SetImageStart(HeadType.HostToTerm, idAddress, 0, width, height);
            msgs.Add(start);
            while (offset < buffer.Length)
            {
                // When the remaining bytes equal the step exactly, the else branch runs and copies
                // the same full-size chunk, so both branches give the same frame.
                if (buffer.Length - offset > step)
                {
                    var sub = new byte[step];
                    Array.Copy(buffer, offset, sub, 0, step);
                    offset += step;
                    var data = ConfigBuilder.SetImageData(HeadType.HostToTerm, idAddress, 0, frame++, sub);
                    msgs.Add(data);
                }
                else
                {
                    var sub = new byte[buffer.Length - offset];
                    Array.Copy(buffer, offset, sub, 0, buffer.Length - offset);
                    offset += sub.Length;
                    var data = ConfigBuilder.SetImageData(HeadType.HostToTerm, idAddress, 0, frame++, sub);
                    msgs.Add(data);
                }

            }
            byte[] end = ConfigBuilder.SetImageEnd(HeadType.HostToTerm, idAddress, 0);
            msgs.Add(end);

            //发送所有分包
            for (int i = 0; i < msgs.Count; i++)
            {
                // Every packet goes to a single point target. The 10 ms pause after each send
                // paces the terminal, so send time grows with packet count, about 50 ms for the
                // five-packet example above.
                connectPool.SendCommand(msgs[i], TargetType.Point, target, 0, false);
                await Task.Delay(10);
            }
        }

        /// <summary>
        /// 设置终端的音量
        /// </summary>
        /// <param name="request"></param>
        /// <param name="context"></param>
        /// <returns></returns>
        public override async Task<SuccessReply> SetVolume(TermInfo request, ServerCallContext context)
        {
            SuccessReply reply = new();
            try
            {
                // The whole TermInfo is mapped to a Term. The volume is saved before the device
                // command is sent, so if saving throws, no command is sent. If the command throws
                // after a successful save, the reply reports failure while the stored volume has
                // already changed.
                Term term = request.AutoMap<Term>();
                await _termService.UpdateVolume(term);
                await cmdService.Volume(term, term.Volume);
                reply.IsSuccess = true;
            }
            catch
            {
                reply.IsSuccess = false;
            }

            return reply;
        }

        /// <summary>
        /// 结束终端的告警
        /// </summary>
        /// <param name="request"></param>
        /// <param name="context"></param>
        /// <returns></returns>
        public override Task<SuccessReply> StopAlarm(AlarmRequest request, ServerCallContext context)
        {
            // The request's content is ignored. StopAlarm gets TargetType.Term with a null target
            // list, and the reply always reports success.
            connectPool.StopAlarm(TargetType.Term, null);
            return Task.FromResult(new SuccessReply { IsSuccess = true });
        }


        /// <summary>
        /// 获取日志
        /// </summary>
        /// <param name="request"></param>
        /// <param name="context"></param>
        /// <returns></returns>
        public override Task<PagedListDto> GetLog(GetLogRequest request, ServerCallContext context)
        {
            // PageSize and PageIndex are passed through unchecked. The page of AlarmLog entities
            // is mapped to AlarmLogDto items before Success is set.
            var result = alarmLogService.GetPage(request.PageSize, request.PageIndex);
            PagedListDto pagedListDto = result.AutoMap<AlarmLogDto, AlarmLog>();
            pagedListDto.Success = true;
            return Task.FromResult(pagedListDto);
        }


        /// <summary>
        /// 获取设置对讲对象
        /// </summary>
        /// <param name="request"></param>
        /// <param name="context"></param>
        /// <returns></returns>
        public override async Task<SuccessReply> SetIntercom(SetIntercomInfoRequest request, ServerCallContext context)
        {
            List<Intercom> intercom = new List<Intercom>();
            foreach (var item in request.IntercomInfos)
            {
                // Every link gets the request's SourceId as its EncodeTermId, so all rows in one
                // call belong to the same source terminal.
                Intercom broadcastLink = new Intercom
                {
                    EncodeTermId = request.SourceId,
                    TargetId = item.TargetId,
                    IsTerm = item.IsTerm,
                    Index = item.Index,

                };
                intercom.Add(broadcastLink);
            }
            // Links are ordered by Index before saving, so SaveIntercom receives them in index
            // order whatever order the client sent. An empty IntercomInfos passes an empty list.
            intercom = intercom.OrderBy(i => i.Index).ToList();

            // The boolean result of SaveIntercom becomes the reply, and any exception it throws is
            // not caught here.
            var res = await _termService.SaveIntercom(request.SourceId, intercom);
            return new SuccessReply { IsSuccess = res };
        }

        /// <summary>
        /// 升级终端软件
        /// </summary>
        /// <param name="request"></param>
        /// <param name="responseStream"></param>
        /// <param name="context"></param>
        /// <returns></returns>
        public override async Task UpdateSoftwave(UpdateSoftwaveRequest request, IServerStreamWriter<UpdateSoftwaveReply> responseStream, ServerCallContext context)
        {
            var headers = context.RequestHeaders; //请求头

            //远程升级
            var remoteEndPoints = new List<IPEndPoint>();
            foreach (var item in request.TermInfos)
            {
                IPEndPoint remoteEndPoint = new IPEndPoint(IPAddress.Parse(item.IPAddress), item.Port);
                remoteEndPoints.Add(remoteEndPoint);
            }

            // Firmware frame numbers start at 1, unlike the LED image frames, which start at 0.
            var frame = 1;
            List<byte[]> msgs = new List<byte[]>();
            var upStart = UpdateTermBuilder.Start((int)request.DataLen, 0);
            var data = request.Data.ToByteArray();

            int offset = 0;
            while (offset < data.Length)
            {
                // UpdateTermData advances offset through the ref parameter. The loop ends only
                // because of that advance, and zero-length packets are not queued.
                var packet = UpdateTermBuilder.UpdateTermData(frame++, ref offset, data, 1024);
                if (packet.Length != 0)
                    msgs.Add(packet);
            }
            // The end packet takes the next unused frame number. For example, three data packets
            // use frames 1 to 3, so the end packet gets 4.
            byte[] upEnd = UpdateTermBuilder.End(frame);
            // The target list is the IdAddress of every requested terminal. The start packet is
            // followed by a 20 ms pause before the first data packet.
            connectPool.SendCommand(upStart, TargetType.Point, request.TermInfos.Select(t => t.IdAddress).ToList(), 0, false);
            await Task.Delay(20);
            for (int i = 0; i < msgs.Count; i++)
            {
                var msg = msgs[i];
                connectPool.SendCommand(msg, TargetType.Point, request.TermInfos.Select(t => t.IdAddress).ToList(), 0, false);

                // Progress is streamed after each data packet. Current is 1-based and Total is the
                // data packet count, without the start and end packets.
                await responseStream.WriteAsync(new UpdateSoftwaveReply
                {
                    Current = i + 1,
                    Total = msgs.Count,
                    IsEnd = false
                });

                await Task.Delay(10);
            }

            connectPool.SendCommand(upEnd, TargetType.Point, request.TermInfos.Select(t => t.IdAddress).ToList(), 0, false);

            // After the end packet, a version request goes to the same terminals so that they
            // report their software version following the upgrade.
            var versionMessage = ConfigBuilder.TermVersionCmd(HeadType.HostToTerm, 0xffff, 0); //读取终端版本
            connectPool.SendCommand(versionMessage, TargetType.Point, request.TermInfos.Select(t => t.IdAddress).ToList(), 0, false);


            // The final message carries only IsEnd = true, and Current and Total keep their
            // default values.
            await responseStream.WriteAsync(new UpdateSoftwaveReply
            {
                IsEnd = true
            });
        }

        /// <summary>
        /// 扫描终端
        /// </summary>
        /// <param name="request"></param>
        /// <param name="responseStream"></param>
        /// <param name="context"></param>
        /// <returns></returns>
        public override async Task ScanStream(GetRequest request, IServerStreamWriter<ScanReply> responseStream, ServerCallContext context)
        {
            int? port = Convert.ToInt32(configuration.CommandSendPort);
            string? iPAddress = configuration.MulticastAddress;
            // The broadcast endpoint is used only in the Development environment. Other
            // environments send only to the configured multicast endpoint.
            IPEndPoint broadcastEndPoint = new IPEndPoint(System.Net.IPAddress.Parse("255.255.255.255"), 50912);
            // If no multicast address is configured, the limited broadcast address is used with
            // the configured port.
            IPEndPoint multicastEndPoint = new IPEndPoint(System.Net.IPAddress.Parse(iPAddress ?? "255.255.255.255"), port ?? 50912);
            //发送自枚举命令，读取终端的发过来的参数，在ws中进行存数据
            var message = ConfigBuilder.EnumCmd(HeadType.HostToTerm, 0, 0xFFFF, 0);

            _logger.LogDebug("开始扫描终端。");

            // Taltal is the number of progress steps. The loop below stops while Count < 5, giving
            // five enumeration rounds, Count 1 to 5, each followed by a 3-second wait, so
            // enumeration takes about 15 seconds.
            ScanReply reply = new()
            {
                Count = 0,
                Taltal = 6,
                IsEnd = false
            };

            while (reply.Count < reply.Taltal - 1)
            {
                reply.Count++;
                // Progress is written before each enumeration send, so the client sees the round
                // count as the round starts.
                await responseStream.WriteAsync(reply);
                if (App.HostEnvironment.IsDevelopment())
                {
                    socketService.MultiNetworkCard(message, broadcastEndPoint);
                }
                socketService.MultiNetworkCard(message, multicastEndPoint);

                _logger.LogDebug($"自枚举第{reply.Count}次。");
                await Task.Delay(3 * 1000);
            }

            //请求终端型号参数
            byte[] VersionMessage = ConfigBuilder.TermVersionCmd(HeadType.HostToTerm, 0xFFFF, 0);
            // This write repeats Count 5. Count becomes 6 only after the version request is sent,
            // and the final IsEnd message reports it.
            await responseStream.WriteAsync(reply);
            if (App.HostEnvironment.IsDevelopment())
            {
                socketService.MultiNetworkCard(VersionMessage, broadcastEndPoint);
            }
            socketService.MultiNetworkCard(VersionMessage, multicastEndPoint);
            reply.Count++;

            _logger.LogDebug("请求型号信息。");

            // When the term service reports an IP conflict, a check command is multicast. The log
            // message describes this as restarting the terminals.
            if (_termService.IPConflict())
            {
                byte[] resetMessage = ConfigBuilder.CheckCmd(HeadType.HostToTerm, 0, 0xFFFF);
                socketService.MulticastCommand(resetMessage);
                _logger.LogDebug("可能存在ip冲突，重启终端。");
            }

            ConnectionPool.GetInstance().DeleteDb();
            _logger.LogDebug("终端扫描结束");
            //终端扫描结束
            reply.IsEnd = true;

            await responseStream.WriteAsync(reply);
        }

        /// <summary>
        /// 更新终端信息
        /// </summary>
        /// <param name="termInfo"></param>
        /// <param name="context"></param>
        /// <returns></returns>
        public override async Task<SuccessReply> UpdateTermInfo(TermInfo termInfo, ServerCallContext context)
        {
            try
            {
                // The terminal is looked up in _termService.Terms by Id. If it is not found, the
                // RpcException below is caught by this method's own handler and becomes IsSuccess
                // = false.
                var term = _termService.Terms.FirstOrDefault(t => t.Id == termInfo.Id);
                if (term is null)
                {
                    throw new RpcException(Grpc.Core.Status.DefaultCancelled);
                }

                bool eqUpdate = false;
                bool isUpdate = false;
                // Each changed field is recorded here so that UpdateIncludeAsync writes only those
                // properties. Device commands are sent before anything is saved, so a later
                // failure can leave devices changed while the stored record is not.
                List<string> propertyNames = new List<string> { };

                if (term.Volume != termInfo.Volume)
                {
                    // The volume command is sent with the new value before the term is changed, so
                    // a failing command leaves the term's volume as it was.
                    await cmdService.Volume(term, termInfo.Volume);
                    term.Volume = termInfo.Volume;
                    isUpdate = true;
                    propertyNames.Add(nameof(term.Volume));
                }

                if (term.Name != termInfo.Name)
                {
                    isUpdate = true;
                    term.Name = termInfo.Name;
                    propertyNames.Add(nameof(term.Name));
                }

                if (termInfo.Group is not null)
                {
                    // When the group changes, the channel command uses the channel from the
                    // request. The group is then loaded by id, and if no group is found the term
                    // ends up with no group at all.
                    if (term.GroupId != termInfo.Group.Id)
                    {
                        await cmdService.Channel(term, termInfo.Group.Channel);
                        var group = groupservice.GetById(termInfo.Group.Id);
                        if (group is not null)
                        {
                            term.GroupId = group.Id;
                            term.Group = group;
                        }
                        else
                        {
                            term.Group = null;
                            term.GroupId = null;
                        }

                        isUpdate = true;
                        propertyNames.Add(nameof(term.GroupId));
                    }
                }
                else
                {
                    // A request with no group removes the terminal from its current group and
                    // sends channel 0. If the terminal had no group, nothing is done.
                    if (term.Group is not null)
                    {
                        await cmdService.Channel(term, 0);
                        term.GroupId = null;
                        term.Group = null;
                        isUpdate = true;
                        propertyNames.Add(nameof(term.GroupId));
                    }
                }

                if (term.IdAddress != termInfo.IdAddress)
                {
                    int oldIdAddress = term.IdAddress;
                    int newIdAddress = termInfo.IdAddress;
                    term.IdAddress = newIdAddress;
                    isUpdate = true;
                    propertyNames.Add(nameof(term.IdAddress));
                    // The old address is removed from the pool before the IdAddress command is
                    // sent with the term that already carries the new address.
                    connectPool.Remove(oldIdAddress);
                    cmdService.IdAddress(term);
                }

                if (term.EQ == null)
                    term.EQ = new List<TermEQ>();

                foreach (var item in termInfo.EQ)
                {
                    TermEQ eqInfo = item.AutoMap<TermEQ>();
                    var eQName = eqInfo.Name;
                    var eq = term.EQ.Find(e => e.Id == eqInfo.Id);
                    // The EQ name must match a MessageType member name. Otherwise Enum.Parse
                    // throws, the remaining EQ entries are skipped, and the reply reports failure
                    // even though earlier commands were already sent.
                    var messageType = Enum.Parse<Swan.IPCAS.Server.Database.Entitys.Command.MessageType>(eQName.ToString());
                    // An EQ entry whose Id is not on the term is added as new. An existing entry
                    // has its Value, Frequency, BandWidth and Current copied from the request only
                    // where they differ.
                    if (eq == null)
                    {
                        eqUpdate = true;
                        term.EQ.Add(eqInfo);
                    }
                    else
                    {
                        if (eq.Value != eqInfo.Value)
                        {
                            eq.Value = eqInfo.Value;
                            eqUpdate = true;
                        }

                        if (eq.Frequency != eqInfo.Frequency)
                        {
                            eq.Frequency = eqInfo.Frequency;
                            eqUpdate = true;
                        }

                        if (eq.BandWidth != eqInfo.BandWidth)
                        {
                            eq.BandWidth = eqInfo.BandWidth;
                            eqUpdate = true;
                        }

                        if (eq.Current != eqInfo.Current)
                        {
                            eq.Current = eqInfo.Current;
                            eqUpdate = true;
                        }
                    }

                    // The EQ command is sent for every entry marked Current, whether or not
                    // anything in that entry changed.
                    if (eqInfo.Current == true)
                    {
                        await cmdService.EQCommand(term, messageType, eqInfo);
                    }
                }
                if (eqUpdate)
                {
                    // The whole EQ list is saved once, and only if some entry was added or
                    // changed.
                    await eQService.Update(term.EQ);
                }

                if (isUpdate)
                {
                    // The term is replaced by the value returned from the update, which is the one
                    // passed to CallClient below.
                    term = await _termService.UpdateIncludeAsync(term, propertyNames.ToArray());
                    // DeleteDb runs only when Name or IdAddress changed. Volume and group changes
                    // do not trigger it.
                    if (propertyNames.Contains(nameof(term.Name)) || propertyNames.Contains(nameof(term.IdAddress)))
                    {
                        ConnectionPool.GetInstance().DeleteDb();
                    }
                }
                // CallClient is called with ReplyType.TermRelete whenever the term is not null,
                // including when no field changed.
                if (term != null) _termService.CallClient(ReplyType.TermRelete, term);
            }
            catch (Exception)
            {
                return new SuccessReply { IsSuccess = false };
            }

            return new SuccessReply { IsSuccess = true };
        }

        /// <summary>
        /// 删除终端
        /// </summary>
        /// <returns></returns>
        public override async Task<SuccessReply> DelTermInfo(TermInfo termInfo, ServerCallContext context)
        {
            try
            {
                var intercomService = App.GetRequiredService<IRepository<Intercom>>();
                // Intercom links that target this terminal are read before the terminal is
                // deleted, so their source terminals are still known afterwards.
                var intercoms = intercomService.Where(t => t.IsTerm && t.TargetId == termInfo.Id).ToList();
                var term = termInfo.AutoMap<Term>();

                // The terminal is deleted before its command messages. A failure in any later step
                // returns false after the terminal is already gone.
                await _termService.Delete(termInfo.Id);

                await cmdService.DeleteByTermId(termInfo.Id);

                foreach (var item in intercoms)
                {
                    // Each link resets its source terminal's intercom setup. A source with several
                    // links to this terminal is reset once per link.
                    await _termService.RestIntercomBySourceId(item.EncodeTermId);
                }
                ConnectionPool.GetInstance().DeleteDb();
            }
            catch
            {
                return new SuccessReply { IsSuccess = false };
            }

            return new SuccessReply { IsSuccess = true };
        }
    }
}
