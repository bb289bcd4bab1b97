/*
 * Reacts to alarm-control commands from the network by pausing playback, starting or stopping
 * alarms in the connection pool, and tracking each term's alarm state. The receive handler drops
 * messages of other command types, extracts the source id and payload, then runs the alarm handler
 * and the alarm-channel handler in that order. The alarm handler updates the matching term's
 * IsAlarm flag and writes one alarm log per alarm period. Two memory-cache entries hold shared
 * state: the "alarmTerm" list of alarming terms, and "alarm"+term Id entries that suppress
 * duplicate logs. The new state is then pushed to clients.
 */
using Microsoft.Extensions.Logging;
using Swan.IPCAS.Command;
using Swan.IPCAS.Server.Core.Utils;
using Furion;
using Swan.IPACS.Command.Controller.Interface;
using Swan.IPACS.Command.Controller.PlayService;
using Swan.IPCAS.Server.Database.Entitys.Terms;
using Swan.IPCAS.Server.Services.Network;
using Microsoft.Extensions.Caching.Memory;
using Swan.IPCAS.Protobuf;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Google.Protobuf;
using Swan.IPCAS.Server.Services.Terms;

namespace Swan.IPACS.Command.Controller.Impl
{
    /// <summary>
    /// 警报指令服务封装类
    /// </summary>
    public class AlarmController : IBaseController
    {
        private readonly Microsoft.Extensions.Logging.ILogger<AlarmController> logger;
        private readonly ConfigurantionHandler config;
        /// <summary>
        /// Shared cache holding the "alarmTerm" list and the per-term "alarm"+Id log entries used
        /// to suppress duplicate logging.
        /// </summary>
        private IMemoryCache memoryCache;
        /// <summary>
        /// Taken from the PlayTaskService singleton; its players are paused when an alarm starts.
        /// </summary>
        private PlayTaskService playTaskController;

        public AlarmController(Microsoft.Extensions.Logging.ILogger<AlarmController> logger, ConfigurantionHandler config, IMemoryCache memoryCache)
        {
            this.logger = logger;
            this.config = config;
            this.memoryCache = memoryCache;
            this.playTaskController = PlayTaskService.GetInstance();

        }

        public void CommandReciveHandler(IPEndPoint senderIp, CommandReciveEventArgs e)
        {
            // Returns before any parsing, so payload extraction only happens for alarm-control
            // commands.
            if (!isAlarmMessage(e.message)) return;

            int sourceId = CommandHandler.GetSourcesId(e.message);
            byte[] data = (CommandHandler.GetData(e.message));
            try
            {
                AlarmHandler(sourceId, data);
                AlarmChannelTermHandler(senderIp, sourceId, data);
            }
            catch
            {

            }
        }



        /// <summary>
        /// Returns unless the payload marks an alarm channel, then finds the term whose IdAddress
        /// equals the source id.
        /// </summary>
        private void AlarmChannelTermHandler(IPEndPoint iPEndPoint, int sourceId, byte[] subCmd)
        {
            if (!AlarmBuilder.IsAlarmChannel(subCmd)) return;

            ITermService termService = App.GetRequiredService<ITermService>();
            var term = termService.Terms.FirstOrDefault(t => t.IdAddress == sourceId);

        }

        private void AlarmTermHandler(IPEndPoint iPEndPoint, byte[] subCmd)
        {
            if (!AlarmBuilder.IsAlarmTerm(subCmd)) return;

        }

        private async void AlarmHandler(int sourceID, byte[] data)
        {
            byte alarmType = 1;

            // The payload must be exactly one byte, the alarm type; a null or longer payload
            // returns with no effect, so the default of 1 is always overwritten when work
            // continues.
            if (data != null && data.Length==1)
            {
                alarmType = data[0];
            }
            else
                return;

            if (alarmType == AlarmBuilder.AlarmStart)
            {
                // Every player of the shared play task is paused before the connection pool starts
                // the alarm for this source.
                playTaskController?.Players?.ForEach(player => { player.Pause(); });

                //终端上报暂停空放媒体
                ConnectionPool.GetInstance().StartAlarm(sourceID, TargetType.Term);
            }

            if (alarmType == AlarmBuilder.AlarmStop)
            {
                ConnectionPool.GetInstance().StopAlarm(TargetType.Term);
            }

            byte[] message = AlarmBuilder.AlarmCmd(sourceID, alarmType);

            string MulticastAddress = config.MulticastAddress;
            string port = config.CommandSendPort;
            // Parse throws on a malformed configured address or a non-numeric port.
            IPEndPoint iPEndPoint = new IPEndPoint(IPAddress.Parse(MulticastAddress), int.Parse(port));


            ITermService termService = App.GetRequiredService<ITermService>();
            var term = termService.Terms.FirstOrDefault(t => t.IdAddress == sourceID);
            // Unknown source ids stop here: no flag change, no log and no status push.
            if (term != null)
            {
                // Alarm types other than start and stop leave IsAlarm as it was.
                if (alarmType == AlarmBuilder.AlarmStop)
                {
                    term.IsAlarm = false;
                }
                if (alarmType == AlarmBuilder.AlarmStart)
                {
                    term.IsAlarm = true;
                }

                List<Term>? alarmTerms;
                bool success = memoryCache.TryGetValue<List<Term>>("alarmTerm", out alarmTerms);
                // Creates and caches an empty list on first use; later Add and Remove calls change
                // this same cached list.
                if (!success)
                {
                    alarmTerms = new List<Term>();
                    memoryCache.Set<List<Term>>("alarmTerm", alarmTerms);
                }

                if (term.IsAlarm)
                {
                    AlarmLog alarmLog;

                    success = memoryCache.TryGetValue<AlarmLog>("alarm" + term.Id.ToString(), out alarmLog);
                    // An existing entry means this term's alarm is already logged, so the method
                    // returns before inserting a log, adding to the list or pushing status.
                    if (success)
                    {
                        return;
                    }

                    alarmLog = new AlarmLog();
                    alarmLog.TermId = term.Id;
                    alarmLog.AlarmType = AlarmType.TermAlarm;
                    alarmLog.TermName = term.Name;
                    alarmLog.Time = DateTime.Now;
                    if (term.Group != null)
                    {
                        alarmLog.GroupId = term.Group.Id;
                        alarmLog.GroupName = term.Group.Name;
                    }
                    else
                    {
                        alarmLog.GroupName = "";
                    }

                    var alarmlogService = App.GetRequiredService<IAlarmLogService>();
                    await alarmlogService.Insert(alarmLog);
                    // The entry expires after one day, after which a repeated start writes a new
                    // log.
                    memoryCache.Set<AlarmLog>("alarm" + term.Id.ToString(), alarmLog, TimeSpan.FromDays(1));
                    alarmTerms?.Add(term);


                }
                else
                {
                    // Clearing the entry lets the next start be logged again; the list item is
                    // matched by IdAddress rather than by reference.
                    memoryCache.Remove("alarm" + term.Id.ToString());
                    var removeTerm = alarmTerms?.Find(t => t.IdAddress == term.IdAddress);
                    if (removeTerm != null)
                    {
                        alarmTerms?.Remove(removeTerm);
                    }
                    if (alarmTerms?.Count()<=0)
                    {
                        playTaskController?.Players.ForEach(p => {
                        });
                    }
                }

                // Clients receive only the term Id and its new IsAlarm value.
                DataUpdateDelegate.InvokeStatus(ReplyType.Alarm, new IMessage[] { new TermInfo() { Id = term.Id, IsAlarm = term.IsAlarm } });
            }
        }

        private bool isAlarmMessage(byte[] message)
        {
            return CommandHandler.GetCommandType(message) == Swan.IPCAS.Command.CommandType.AlarmControl;


        }


    }
}
