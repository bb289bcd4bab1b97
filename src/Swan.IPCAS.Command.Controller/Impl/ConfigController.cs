/*
 * Handles incoming configuration commands. CommandReciveHandler drops any message whose command
 * type is not a config command and passes the rest to a host branch and a terminal branch. The
 * terminal branch hands the same message to a series of sub-handlers. Each sub-handler reads the
 * first data byte as the sub-command and returns unless it matches its own value. The enumeration
 * reply adds a new terminal to the database or refreshes a known one, then answers with an
 * enumeration result. The date request is answered with the current local time. The version and
 * volume replies update the terminal record or pass ids to the command message service.
 * ITermService and ICommandMessageService are resolved from a fresh DI scope on each call.
 */
using AutoMapper;

using Furion;
using Furion.DatabaseAccessor;

using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

using Swan.IPACS.Command.Controller.Interface;
using Swan.IPCAS.Command;
using Swan.IPCAS.Protobuf;
using Swan.IPCAS.Server.Database.Entitys.ActionTasks;
using Swan.IPCAS.Server.Database.Entitys.Terms;
using Swan.IPCAS.Server.Services.Command;
using Swan.IPCAS.Server.Services.Network;
using Swan.IPCAS.Server.Services.Terms;

using System;
using System.Buffers;
using System.Collections.Generic;
using System.Linq;
using System.Net;

#nullable disable

namespace Swan.IPACS.Command.Controller.Impl
{
    /// <summary>
    /// 系统配置模块
    /// </summary>
    public class ConfigController : IBaseController
    {
        /// <summary>
        /// 控制器日志
        /// </summary>
        private readonly ILogger<ConfigController> _logger;

        private readonly IMapper mapper;

        /// <summary>
        /// EnumResponseHandler, VolumeConfResponseHandler and TermVersionResponseHandler each use
        /// this factory to create their own scope, so scoped services are resolved per call and not
        /// kept in fields.
        /// </summary>
        private readonly IServiceScopeFactory scopeFactory;

        private Dictionary<string, DateTime> filter;

        public ConfigController(ILogger<ConfigController> logger, IServiceScopeFactory scopeFactory, IMapper mapper)
        {
            filter = new Dictionary<string, DateTime>();
            this.scopeFactory = scopeFactory;
            _logger = logger;
            this.mapper = mapper;
        }

        /// <summary>
        /// Entry point for every received command. Messages that are not config commands return
        /// here; config messages go to both branches, and each branch checks the head type for
        /// itself.
        /// </summary>
        public void CommandReciveHandler(IPEndPoint iPEndPoint, CommandReciveEventArgs e)
        {
            var message = e.message;
            if (!IsConfigCmd(message))
                return;
            // The order of these two calls does not matter, because each one re-reads the head
            // type and returns if it does not apply.
            HostResponseHandler(iPEndPoint, message);
            TermResponseHandler(iPEndPoint, message);
        }

        /// <summary>
        /// 系统对话
        /// </summary>
        private void HostResponseHandler(IPEndPoint iPEndPoint, byte[] message)
        {
            var headType = CommandHandler.GetHeadType(message);
            if (HeadType.IsHostToHost(headType))
            {
            }
        }

        /// <summary>
        /// 终端对话
        /// </summary>
        private void TermResponseHandler(IPEndPoint iPEndPoint, byte[] message)
        {
            var headType = CommandHandler.GetHeadType(message);
            // Accepts only messages sent by a terminal, either to the host or to a PC. Any other
            // direction stops here.
            if (!(HeadType.IsTermToHost(headType) || HeadType.IsTermToPc(headType)))
                return;
            // Every sub-handler gets the same message and acts only when the sub-command byte
            // matches its own value. The async ones (enumeration, volume and version) are started
            // without being awaited, so their work can continue after this method returns.
            CheckResponseHandler(iPEndPoint, message);
            EnumResponseHandler(iPEndPoint, message);
            LanguageConfResponseHandler(iPEndPoint, message);
            MicSensitivityResponseHanler(iPEndPoint, message);
            VolumeConfResponseHandler(iPEndPoint, message);
            EQConfigResponseHendler(iPEndPoint, message);
            AGCOrMUTEConfigResponseHendler(iPEndPoint, message);
            CameraConfResponseHendler(iPEndPoint, message);
            PasswordConfResponseHendler(iPEndPoint, message);
            DateCofigResponseHandler(iPEndPoint, message);
            TermParametersConfResponseHandler(iPEndPoint, message);
            TermRoleConfResponseHandler(iPEndPoint, message);
            TermVersionResponseHandler(iPEndPoint, message);
        }

        private bool IsConfigCmd(byte[] message)
        {
            // Reads the command-type field through CommandHandler and asks CommandType whether it
            // is a configuration command.
            var cmd = CommandHandler.GetCommandType(message);
            return CommandType.IsConfig(cmd);
        }

        /// <summary>
        /// The sub-command is the first byte of the data section. If the data section is empty, the
        /// index throws, and the first sub-handler called (CheckResponseHandler) passes that
        /// exception synchronously out of CommandReciveHandler.
        /// </summary>
        private byte GetSubCMD(byte[] mesaage)
        {
            var data = CommandHandler.GetData(mesaage);
            return data[0];
        }

        /// <summary>
        /// 检查回复
        /// </summary>
        /// <param name="message"></param>
        private void CheckResponseHandler(IPEndPoint iPEndPoint, byte[] message)
        {
            if (GetSubCMD(message) != ConfigType.CheckResponse)
                return;
        }

        /// <summary>
        /// 终端枚举回复
        /// </summary>
        private async void EnumResponseHandler(IPEndPoint iPEndPoint, byte[] message)
        {
            // Data layout of an enumeration message, as read below: byte 0 is the sub-command, 1
            // the role, 2 the function, 3 a volume index, 4–15 the serial number, 16–17 the model
            // and 18–21 the version.
            if (GetSubCMD(message) != ConfigType.SelfEnum)
                return;
            var sourceId = CommandHandler.GetSourcesId(message);
            // GetRote, GetFun and GetVolume run before the try block, so a data section of fewer
            // than 4 bytes makes them throw outside the catch below.
            var rote = GetRote(message);//终端角色
            var fun = GetFun(message);//终端功能

            var volume = GetVolume(message);
            int vol = 0;
            try
            {
                // The raw volume byte is used as a key into VolumeMap.ShowVolumes. If the lookup
                // throws, the error is logged and vol stays 0, so the terminal is still processed
                // and is stored with volume 0.
                vol = VolumeMap.GetInstence().ShowVolumes[volume];
            }
            catch(Exception ex)
            {
                _logger.LogError(ex.Message);
            }
            //每条消息一个作用域，并发的处理不共用数据库上下文
            using var scope = scopeFactory.CreateScope();
            var termService = scope.ServiceProvider.GetRequiredService<ITermService>();
            try
            {
                // Throws when the data section has fewer than 16 bytes. The catch at the end logs
                // it, and no reply is sent.
                var base64SNCode = GetSNCodeBase64String(message);
                // For short payloads, model falls back to 0 (under 18 data bytes) and version
                // falls back to an empty string (under 22 bytes), so those fields are simply
                // absent instead of causing a failure.
                var model = GetModel(message);
                var version = GetVersion(message);
                // Terminals are matched by the Base64 form of their 12-byte serial number, which
                // is the same form stored in SNCode.
                var term = termService.Terms.FirstOrDefault(t => t.SNCode == base64SNCode);
                if (term == null)
                {
                    term = new Term();
                    // A model of 0 is also what GetModel returns for a short payload. In that case
                    // the new record gets no generated name and no device type. A model of 5, for
                    // example, gives the name "MCS5" and DeviceType 5.
                    if (model != 0)
                    {
                        term.Name = $"MCS{model}";
                        term.DeviceType = model;
                    }
                    term.SNCode = base64SNCode;
                    term.TermRote = rote;
                    term.Fun = fun;
                    term.IPAddress = iPEndPoint.Address.ToString();
                    term.OnlineTime = DateTime.Now;
                    term.Volume = vol;
                    term.Port = iPEndPoint.Port;
                    term.Version = version;
                    // No IdAddress is set on the new record here. If it is still 0 the next time
                    // this terminal enumerates, the else branch below assigns one.
                    term = await termService.InSertAsync(term);
                    _logger.LogDebug($"检测到新的终端{base64SNCode},地址{iPEndPoint.Address}");
                }
                else
                {
                    // For a known terminal with an assigned number, each reported field is
                    // compared with the stored one. The names of changed fields are collected so
                    // that only those columns are written.
                    if (term.IdAddress != 0)//编号不为0
                    {
                        var names = new List<string>();

                        if (term.Volume != vol)
                        {
                            term.Volume = vol;
                            names.Add("Volume");
                        }
                        if (term.TermRote != rote)
                        {
                            term.TermRote = rote;
                            names.Add("TermRote");
                        }
                        if (term.Fun != fun)
                        {
                            term.Fun = fun;
                            names.Add("Fun");
                        }
                        if (term.Port != iPEndPoint.Port)
                        {
                            term.Port = iPEndPoint.Port;
                            names.Add("Port");
                        }
                        if (term.IPAddress != iPEndPoint.Address.ToString())
                        {
                            term.IPAddress = iPEndPoint.Address.ToString();
                            names.Add("IPAddress");
                        }
                        // A model of 0 never overwrites a stored device type.
                        if (model != 0 && term.DeviceType != model)
                        {
                            term.DeviceType = model;
                            names.Add("DeviceType");
                        }
                        if (term.Version != version)
                        {
                            term.Version = version;
                            names.Add("Version");
                        }
                        // Changes are saved and pushed to clients only when at least one field
                        // differs. A repeat enumeration with identical values issues no update.
                        if (names.Count > 0)
                        {
                            _logger.LogDebug($"参数已更新：{names.Count}");
                            await termService.UpdateIncludeAsync(term, names.ToArray());
                            termService.CallClient(ReplyType.EditTerm, term);
                            if (names.Contains("IPAddress"))
                            {
                            }
                        }
                        // OnlineTime is set on the object after the partial update above and is
                        // not in the names list, so that update does not include it.
                        term.OnlineTime = DateTime.Now;
                        _logger.LogDebug($"已存在的终端{base64SNCode},地址{iPEndPoint.Address}");
                        // MCS1090 terminals also get trigger channels. CreateTrigers is not
                        // awaited and does nothing if the terminal already has triggers.
                        if(term.DeviceType == Swan.IPCAS.Server.Core.Objects.DeviceType.MCS1090)
                        {
                            CreateTrigers(term);
                        }
                    }
                    else
                    {
                        // The serial number is known but the terminal number is still 0. A number
                        // is taken from CreateIdAddress, the current endpoint and online time are
                        // recorded, only these four columns are saved, and clients are told a
                        // terminal was added.
                        if (term.IdAddress == 0)
                        {
                            term.Port = iPEndPoint.Port;
                            term.IPAddress = iPEndPoint.Address.ToString();
                            term.OnlineTime = DateTime.Now;
                            term.IdAddress = termService.CreateIdAddress();
                            var newT = await termService.UpdateIncludeAsync(term, nameof(term.Port),nameof(term.IPAddress), nameof(term.OnlineTime), nameof(term.IdAddress));
                            // Clients are notified only if the update returned a record.
                            if (newT != null) termService.CallClient(ReplyType.AddTerm, newT);
                        }
                    }
                }

                // Reply payload: the EnumResult sub-command, then the encoded IdAddress of the
                // terminal, then the 12 raw serial bytes decoded back from Base64.
                List<byte> temp = new List<byte>();
                temp.Add(ConfigType.EnumResult);//6.1.4.1.1 枚举返回
                temp.AddRange(CommandHandler.Convert2bit(term.IdAddress));
                temp.AddRange(Convert.FromBase64String(base64SNCode));
                var data = temp.ToArray();
                // This reply goes to the endpoint the enumeration came from, head type
                // host-to-terminal, with both numeric arguments set to 0. New, updated and newly
                // numbered terminals all get it.
                var responseMessage = CommandHandler.BuildHPBCP(HeadType.HostToTerm, 0, 0, CommandType.Config, data);
                ConnectionPool.GetInstance().SendCommand(responseMessage, iPEndPoint);
            }
            catch (Exception ex)
            {
                // Any exception in the try block, such as a short payload or a database error, is
                // logged. If it happens before SendCommand, no reply is sent.
                _logger.LogError(ex.Message);
            }
        }

        /// <summary>
        /// Inserts 16 triggers for the terminal: channels 0 to 15, named "0" to "15", all with
        /// Triggered 0, and saves them with one SaveNowAsync. The repository comes from Furion's
        /// App service locator, not from the scope created in EnumResponseHandler.
        /// </summary>
        private async void CreateTrigers(Term term)
        {
            try
            {
                var triggerRepo = App.GetRequiredService<IRepository<TermTrigger>>();
                // If any trigger row already exists for this term id, nothing is created, so
                // enumerating the same terminal again does not add another 16 rows.
                if (triggerRepo.Any(t => t.TermId == term.Id))//已有通道，不再重复添加
                    return;
                for(var i = 0; i < 16; i++)
                {
                    await triggerRepo.InsertAsync(new TermTrigger()
                    {
                        TermId = term.Id,
                        ChannelId = i,
                        Triggered = 0,
                        Name = $"{i}"
                    });
                }
                await triggerRepo.SaveNowAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.Message);
            }
        }

        /// <summary>
        /// Each of these getters extracts the data section again and reads a fixed offset. If the
        /// data is shorter than the offset, it throws IndexOutOfRangeException.
        /// </summary>
        private byte GetRote(byte[] message)
        {
            var data = CommandHandler.GetData(message);
            return data[1];
        }

        private byte GetFun(byte[] message)
        {
            var data = CommandHandler.GetData(message);
            return data[2];
        }

        private byte GetVolume(byte[] message)
        {
            var data = CommandHandler.GetData(message);
            return data[3];
        }

        private string GetSNCodeBase64String(byte[] message)
        {
            var data = CommandHandler.GetData(message);
            if (data.Length < 16)
            {
                throw new Exception("数据长度不足");
            }
            // The serial number is data bytes 4 to 15. The 16-byte minimum above is exactly offset
            // 4 plus 12 bytes. Base64 of 12 bytes is always 16 characters with no padding.
            byte[] SNDate = new byte[12];
            Array.Copy(data, 4, SNDate, 0, SNDate.Length);
            return Convert.ToBase64String(SNDate);
        }

        private int GetModel(byte[] message)
        {
            var data = CommandHandler.GetData(message);
            if (data.Length < 18)
            {
                return 0;
            }
            else
            {
                // The model is read from data bytes 16 and 17 (the range end 18 is exclusive) and
                // combined by Convert2bitBack.
                var model = CommandHandler.Convert2bitBack(data[16..18]);
                return model;
            }
        }

        private string GetVersion(byte[] message)
        {
            var data = CommandHandler.GetData(message);
            if (data.Length < 22)
            {
                return "";
            }
            else
            {
                var version = $"v{data[18]}.{data[19]}.{data[20]}.{data[21]}";
                return version;
            }
        }

        /// <summary>
        /// Parses the version reply. The data must be exactly 8 bytes or this throws. Version comes
        /// from bytes 1–4, device is a big-endian 16-bit value from bytes 5 and 6 (0x01, 0x2C gives
        /// 1*256+44 = 300), and function comes from byte 7. It never returns false.
        /// </summary>
        private bool GetDeviceType(byte[] message, out string version, out int device, out int function)
        {
            var data = CommandHandler.GetData(message);
            if (data.Length != 8)
            {
                throw new Exception("校对错误");
            }
            version = $"v{data[1]}.{data[2]}.{data[3]}.{data[4]}";
            device = data[5] * 256 + data[6];
            function = data[7];
            return true;
        }

        /// <summary>
        /// 设置终端语言 回复
        /// </summary>
        /// <param name="message"></param>
        private void LanguageConfResponseHandler(IPEndPoint iPEndPoint, byte[] message)
        {
            if (GetSubCMD(message) != ConfigType.LanguageConf)
                return;
        }

        private enum Language
        {
            SimplifiedChinese = 0x0,    //简体中文
            TraditionalChinese = 0x1,   //繁体中文
            Mongolian = 0x2,    //蒙语
            UighurLanguage = 0x3,   //维语
            Korean = 0x4,   //韩语
            English = 0x10,  //英语
            French = 0x20,  //法语
            Russian = 0x30, //俄语
        }

        /// <summary>
        /// 设置麦克风灵敏度 回复
        /// </summary>
        /// <param name="message"></param>
        private void MicSensitivityResponseHanler(IPEndPoint iPEndPoint, byte[] message)
        {
            if (GetSubCMD(message) != ConfigType.MicSensitivity)
                return;
        }

        /// <summary>
        /// 设置音量 回复
        /// </summary>
        /// <param name="message"></param>
        private async void VolumeConfResponseHandler(IPEndPoint iPEndPoint, byte[] message)
        {
            using var scope = scopeFactory.CreateScope();
            var cmdService = scope.ServiceProvider.GetRequiredService<ICommandMessageService>();
            if (GetSubCMD(message) != ConfigType.VolConfig)
                return;
            // Passes the target and source ids of the message to CommandSuccessDel. The caller
            // does not await this handler.
            await cmdService.CommandSuccessDel(CommandHandler.GetTargetId(message), CommandHandler.GetSourcesId(message));
        }

        /// <summary>
        /// 设置EQ 回复
        /// 1级 EQ1=轻音乐，
        /// 2级 EQ2=摇滚，
        /// 3级 EQ3=流行，
        /// 4级 EQ4=兰钢琴，
        /// 5级 EQ5=金属乐
        /// </summary>
        /// <param name="message"></param>
        private bool IsEQConfigCmd(byte[] message)
        {
            var cmd = GetSubCMD(message);
            // True when the sub-command byte equals any of the five EQ preset values.
            return cmd == ConfigType.EQ1 || cmd == ConfigType.EQ2 || cmd == ConfigType.EQ3 || cmd == ConfigType.EQ4 || cmd == ConfigType.EQ5;
        }

        private void EQConfigResponseHendler(IPEndPoint iPEndPoint, byte[] message)
        {
            if (!IsEQConfigCmd(message))
                return;
        }

        /// <summary>
        /// 设置自动增益，静音 配置回复
        /// </summary>
        /// <param name="message"></param>
        private void AGCOrMUTEConfigResponseHendler(IPEndPoint iPEndPoint, byte[] message)
        {
            if (GetSubCMD(message) != ConfigType.AGCAndMUTE)
                return;
        }

        /// <summary>
        /// Both values are single-bit masks (bit 0 and bit 6), so they can be tested on the same
        /// status byte.
        /// </summary>
        private enum AGCAndMUTE
        {
            AllowAGC = 0x01,    //AGC 该位置 0：不启用 1：启用自动增益
            NotMute = 64    //静音开关 该位置 0：静音 1：不静音
        }

        /// <summary>
        /// Each width is its own bit, 0x01 through 0x08.
        /// </summary>
        private enum AudioDigits
        {
            _8bit = 0x01,
            _16bit = 0x02,
            _24bit = 0x04,
            _32bit = 0x08
        }

        private enum AudioMode
        {
            LeftJustifiedMode = 0x00,
            RightJustifiedMode = 0x01,
            I2S = 0x02,
            DSPModeA = 0x04,
            DSPModeB = 0x08
        }

        /// <summary>
        /// Values up to 0x10 are single bits, but 0x11 and 0x12 are not, so these values cannot be
        /// combined or tested as flags.
        /// </summary>
        private enum SamplingRate
        {
            _8KHZ = 0x01,
            _16KHZ = 0x02,
            _32KHZ = 0x04,
            _44KHZ = 0x08,
            _48KHZ = 0x10,
            _96KHZ = 0x11,
            _192KHZ = 0x12
        }

        /// <summary>
        /// Roles step by 0x10 and use only the high nibble, from 0x00 to 0x50.
        /// </summary>
        private enum TermRole
        {
            BroadcastTerm = 0x00,
            SpeakTerm = 0x10,
            CallTerm = 0x20,
            DibbleTerm = 0x30,
            CodeTerm = 0x40,
            AlarmTerm = 0x50
        }

        /// <summary>
        /// 设置双摄位置 配置回复
        /// </summary>
        /// <param name="message"></param>
        private bool IsCameraConfCmd(byte[] message)
        {
            var cmd = GetSubCMD(message);
            // Matches eight sub-commands: four camera positions and four full-view camera
            // positions.
            return cmd == ConfigType.Camera1Position || cmd == ConfigType.Camera2Position || cmd == ConfigType.Camera3Position ||
                cmd == ConfigType.Camera4Position || cmd == ConfigType.FullViewCamera1Position || cmd == ConfigType.FullViewCamera2Position ||
                cmd == ConfigType.FullViewCamera3Position || cmd == ConfigType.FullViewCamera4Position;
        }

        private void CameraConfResponseHendler(IPEndPoint iPEndPoint, byte[] message)
        {
            //目前不需处理
            if (!IsCameraConfCmd(message))
                return;
        }

        /// <summary>
        /// 设置开机密码 回复
        /// </summary>
        /// <param name="message"></param>
        private void PasswordConfResponseHendler(IPEndPoint iPEndPoint, byte[] message)
        {
            if (GetSubCMD(message) != ConfigType.PasswordConf)
                return;
        }

        /// <summary>
        /// 设置系统日期
        /// </summary>
        /// <param name="message"></param>
        private bool IsDateCofigCmd(byte[] message)
        {
            var cmd = GetSubCMD(message);
            // Any of the six date-field sub-commands leads to the same full date reply below.
            return (cmd == ConfigType.YearConf || cmd == ConfigType.MouthConf || cmd == ConfigType.DayConf || cmd == ConfigType.HourConf || cmd == ConfigType.MinConf || cmd == ConfigType.SecConf);
        }

        private enum DateCmd
        {
            YEAR = 0x90,    //年份
            MOUTH = 0x91,   //月份
            DAY = 0x92, //天
            HOUR = 0x93,    //小时
            MIN = 0x94, //分
            SEC = 0x95  //秒
        }

        private void DateCofigResponseHandler(IPEndPoint iPEndPoint, byte[] message)
        {
            if (!IsDateCofigCmd(message)) return;

            // The id of the requesting terminal is passed to BuildHPBCP when the reply is built.
            var sourceId = CommandHandler.GetSourcesId(message);

            // All fields come from a single DateTime.Now read, so they are consistent with each
            // other.
            var date = DateTime.Now;
            var year = date.Year;
            var mouth = date.Month;
            var day = date.Day;
            var hour = date.Hour;
            var min = date.Minute;
            var sec = date.Second;
            var week = date.DayOfWeek;

            List<byte> temp = new List<byte>();
            // The reply is always tagged YearConf, whichever date sub-command came in. After the
            // declared length of 8 come the year (two bytes, to fit that length), month, day,
            // hour, minute, second and weekday.
            temp.Add(ConfigType.YearConf);
            temp.AddRange(new byte[] { 0, 8 });//数据长度 8
            temp.AddRange(CommandHandler.Convert2bit(year));
            temp.Add((byte)mouth);
            temp.Add((byte)day);
            temp.Add((byte)hour);
            temp.Add((byte)min);
            temp.Add((byte)sec);
            // DayOfWeek is cast to a byte, so Sunday is 0 and Saturday is 6.
            temp.Add((byte)week);
            // The head type is PC-to-terminal here, not host-to-terminal as in the enumeration
            // reply.
            var responMes = CommandHandler.BuildHPBCP(HeadType.PcToTerm, sourceId, 0, CommandType.Config, temp.ToArray());
            ConnectionPool.GetInstance().SendCommand(responMes, iPEndPoint);

            _logger.LogDebug($"回复日期:{responMes}");
        }

        /// <summary>
        /// 设置终端参数 回复
        /// 本地内容：输入增益(字节)，输出增益(字节)，IDC配置(字节)
        /// </summary>
        /// <param name="message"></param>
        private void TermParametersConfResponseHandler(IPEndPoint iPEndPoint, byte[] message)
        {
            if (GetSubCMD(message) != ConfigType.TermParametersConf)
                return;
            // Data bytes 1–3 are read. A data section shorter than 4 bytes throws here, and
            // nothing in this method catches it.
            var data = CommandHandler.GetData(message);
            var inGain = data[1];
            var outGain = data[2];
            var idc = data[3];
        }

        /// <summary>
        /// 设置终端角色 配置回复
        /// </summary>
        /// <param name="message"></param>
        private void TermRoleConfResponseHandler(IPEndPoint iPEndPoint, byte[] message)
        {
            if (GetSubCMD(message) != ConfigType.TermRoleConf)
                return;
        }

        /// <summary>
        /// 终端软件版本
        /// </summary>
        /// <param name="iPEndPoint"></param>
        /// <param name="message"></param>
        private async void TermVersionResponseHandler(IPEndPoint iPEndPoint, byte[] message)
        {
            using var scope = scopeFactory.CreateScope();
            var termService = scope.ServiceProvider.GetRequiredService<ITermService>();
            if (GetSubCMD(message) != ConfigType.TermVersion)
                return;
            try
            {
                // GetDeviceType throws for any data length other than 8. The catch below logs this
                // only at Debug level.
                var result = GetDeviceType(message, out string version, out int device, out int function);
                if (!result)
                    return;
                var sourceId = CommandHandler.GetSourcesId(message);
                // The lookup is by assigned number (IdAddress) against the source id, not by
                // serial as in enumeration. If no record matches, it is only logged.
                var term = termService.Terms.FirstOrDefault(t => t.IdAddress == sourceId);
                if (term == null)
                {
                    _logger.LogDebug("未记录的终端");
                    return;
                }
                // Unlike enumeration, these three fields are overwritten and saved
                // unconditionally, and clients get an edit notice even if no value changed.
                term.Version = version;
                term.DeviceType = device;
                term.Fun = (byte)function;
                var nTerm = await termService.UpdateIncludeAsync(term, nameof(term.Version), nameof(term.DeviceType), nameof(term.Fun));
                termService.CallClient(ReplyType.EditTerm, nTerm);
            }
            catch (Exception ex)
            {
                _logger.LogDebug("指令解析错误.");
                _logger.LogDebug(ex.Message);
            }
        }
    }
}
