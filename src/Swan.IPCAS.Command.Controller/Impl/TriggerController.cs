/*
 * Reacts to trigger-channel reports that terminals send over UDP. Each report stores the channel's
 * Triggered state and cancels any run already active for that channel. When the channel opened and
 * is bound to an unfrozen trigger task, that task is started in the background. Active runs are
 * kept in a static map keyed by the channel's TermTrigger Id, so an off report or a fresh on
 * report from the same channel stops the previous run. CreateRequest builds the playback request,
 * and Run drives its timeline of delay, power on, playback and power off.
 */
using Furion.DatabaseAccessor;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Swan.IPACS.Command.Controller.Interface;
using Swan.IPACS.Command.Controller.PlayService;
using Swan.IPCAS.Protobuf;
using Swan.IPCAS.Server.Database.Entitys.ActionTasks;
using Swan.IPCAS.Server.Services.AutoMapper;
using Swan.IPCAS.Server.Services.Config;
using Swan.IPCAS.Server.Services.Network;
using System.Collections.Concurrent;
using System.Net;
using DbTargetType = Swan.IPCAS.Server.Database.TargetType;

namespace Swan.IPCAS.Command.Controller.Impl
{
    /// <summary>
    /// 触发控制：MCS1090 终端上报触发通道（0-15）的开关，开时播放通道绑定的触发任务，关时停止
    /// </summary>
    public class TriggerController : IBaseController
    {
        /// <summary>
        /// 正在执行的触发任务，键为终端触发通道的Id
        /// </summary>
        private static readonly ConcurrentDictionary<int, CancellationTokenSource> Runnings = new();
        private readonly ILogger<TriggerController> _logger;
        private readonly IServiceScopeFactory scopeFactory;

        public TriggerController(ILogger<TriggerController> logger, IServiceScopeFactory scopeFactory)
        {
            _logger = logger;
            this.scopeFactory = scopeFactory;
        }

        /// <summary>
        /// This is async void because IBaseController's handler returns void; the listener cannot
        /// await it, so the outer catch here is where failures after the first await end up.
        /// </summary>
        public async void CommandReciveHandler(IPEndPoint senderEndPoint, CommandReciveEventArgs e)
        {
            try
            {
                byte[] message = e.message;
                // Only TriggerControl messages sent from a terminal to the host are handled; every
                // other message the listener passes to all controllers is ignored here.
                if (CommandHandler.GetCommandType(message) != CommandType.TriggerControl || !HeadType.IsTermToHost(CommandHandler.GetHeadType(message))) return;
                byte[] data = CommandHandler.GetData(message);
                // data[0] is the channel number (0 to 15) and data[1] the new state, with zero
                // meaning off; shorter payloads and channels above 15 are dropped.
                if (data.Length < 2 || data[0] > 15) return;
                // A new scope per message provides the repositories and is disposed when this
                // handler returns; Run afterwards uses only the untracked task and the finished
                // request.
                using var scope = scopeFactory.CreateScope();
                var triggerRepo = scope.ServiceProvider.GetRequiredService<IRepository<TermTrigger>>();
                int idAddress = CommandHandler.GetSourcesId(message);
                // The channel is found by the sender's id address from the message header, not by
                // its IP endpoint; unknown terminals and channels without a row stop here.
                TermTrigger? trigger = triggerRepo.Include(t => t.Term).FirstOrDefault(t => t.Term.IdAddress == idAddress && t.ChannelId == data[0]);
                if (trigger == null) return;
                // 记录通道状态
                trigger.Triggered = data[1];
                // The trigger query above is tracked (no AsNoTracking), so saving the context
                // persists the new Triggered value before any task work starts.
                await triggerRepo.SaveNowAsync();
                _logger.LogDebug($"终端{idAddress}触发通道{data[0]}{(data[1] == 0 ? "关闭" : "打开")}");
                // Any earlier run for this channel is cancelled whether the new state is on or
                // off, so an on report during a run restarts the task from its delay.
                if (Runnings.TryRemove(trigger.Id, out var running)) running.Cancel();
                if (data[1] == 0 || trigger.TaskId == null) return;
                TriggerTask? task = scope.ServiceProvider.GetRequiredService<IRepository<TriggerTask>>().Entities.AsNoTracking()
                    .Include(t => t.TaskMedias).ThenInclude(m => m.Media)
                    .Include(t => t.TaskGroups).ThenInclude(g => g.Group)
                    .Include(t => t.TaskTerms).ThenInclude(t => t.Term)
                    .FirstOrDefault(t => t.Id == trigger.TaskId);
                // A task that is missing or frozen leaves the channel with nothing running.
                if (task == null || task.Freeze) return;
                var cts = new CancellationTokenSource();
                // The run is registered before the request is built. If an off report cancels it
                // while CreateRequest is awaited, Run starts with a cancelled token, its first
                // Delay throws and no power command is sent.
                Runnings[trigger.Id] = cts;
                var request = await CreateRequest(scope.ServiceProvider, task);
                // Fire and forget: the handler returns while Run goes on in the background.
                _ = Run(task, request, cts.Token);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "处理触发消息失败");
            }
        }

        /// <summary>
        /// 执行触发任务：延时、预开电源、播放、限时停止、延时关闭电源
        /// </summary>
        private async Task Run(TriggerTask task, RemoteTaskRequest request, CancellationToken token)
        {
            var targetType = request.RemoteTaskInfo.TargetType;
            // Term.IdAddress can be read here because the task query used ThenInclude(t =>
            // t.Term); group targets use GroupId instead.
            List<int> targetIds = targetType == TargetType.Group ? task.TaskGroups.Select(g => g.GroupId).ToList()
                : task.TaskTerms.Select(t => t.Term.IdAddress).ToList();
            PlayTask? playTask = null;
            bool powerOn = false;
            try
            {
                // Task.Delay takes milliseconds, so DelayTime 2000 followed by PowerOnTime 3000
                // starts playback about five seconds after the channel opened.
                await Task.Delay(task.DelayTime, token);
                ConnectionPool.GetInstance().SendCommand(ConfigBuilder.PowerOnCmd(0xffff, 0), targetType, targetIds, 0, false);
                // powerOn marks that a power-on was sent, which makes the cleanup below send the
                // matching power-off.
                powerOn = true;
                //是否仅控制功放：电源开到触发关闭
                if (task.OnlyControlPower) await Task.Delay(Timeout.Infinite, token);
                await Task.Delay(task.PowerOnTime, token);
                if (request.RemoteTaskInfo.MediaDatas.Count == 0) return;
                playTask = PlayTaskService.GetInstance()?.NewPlayTask(request);
                if (playTask == null) return;
                var stopped = new TaskCompletionSource();
                // PlayStopAction completes stopped when playback ends by itself; TrySetResult
                // makes repeated calls harmless.
                playTask.PlayStopAction += () => stopped.TrySetResult();
                playTask.SetPlayMode(task.Ramdon ? PlayMode.Random : PlayMode.Normal);
                playTask.MainThread();
                _logger.LogDebug("触发任务" + task.Name + "开始播放");
                // With StopTime > 0, the run ends at whichever comes first, playback end or the
                // time limit. A cancelled delay inside WhenAny does not throw, so cleanup still
                // runs. With StopTime 0, only playback end or cancellation ends the wait.
                await (task.StopTime > 0 ? Task.WhenAny(stopped.Task, Task.Delay(task.StopTime, token)) : stopped.Task.WaitAsync(token));
            }
            catch (OperationCanceledException)
            {
            }
            // Cancellation during the first delay means nothing was switched on, so there is
            // nothing to undo.
            if (!powerOn) return;
            playTask?.Close();
            _logger.LogDebug("触发任务" + task.Name + "停止");
            // PowerOffTime is awaited without the token, so a cancelled run still finishes its
            // delay; for example, PowerOffTime 5000 sends power off five seconds after the stop.
            await Task.Delay(task.PowerOffTime);
            ConnectionPool.GetInstance().SendCommand(ConfigBuilder.PowerOffCmd(0xffff, 0), targetType, targetIds, 0, false);
        }

        /// <summary>
        /// 创建播放请求，与定时任务相同
        /// </summary>
        private static async Task<RemoteTaskRequest> CreateRequest(IServiceProvider provider, TriggerTask task)
        {
            // SampleRate comes from the system settings, and a missing setting or a non-numeric
            // value falls back to 22050.
            var sampleRateConfig = await provider.GetRequiredService<IBaseConfService>().GetSysConfigByName("SampleRate");
            if (!int.TryParse(sampleRateConfig?.Value, out int sampleRate)) sampleRate = 22050;
            var info = new RemoteTaskInfo { TaskType = Protobuf.TaskType.TaskTimed };
            // Media rows with no loaded Media are skipped, and the rest are added in ascending
            // Index.
            foreach (var taskMedia in task.TaskMedias.Where(m => m.Media != null).OrderBy(m => m.Index))
            {
                var media = taskMedia.Media.AutoMap<MediaData>();
                media.Index = taskMedia.Index;
                info.MediaDatas.Add(media);
            }
            // The task's target type decides which list is sent: groups, terms, or, for any other
            // value, none, with the target set to all.
            if (task.TargetType == DbTargetType.TargetTypeToGroup)
            {
                info.Groups.AddRange(task.TaskGroups.Select(g => g.Group).AutoMap<IEnumerable<GroupData>>());
                info.TargetType = TargetType.TargetToGroup;
            }
            else if (task.TargetType == DbTargetType.TargetTypeToTerm)
            {
                info.Terms.AddRange(task.TaskTerms.Select(t => t.Term).AutoMap<IEnumerable<TermInfo>>());
                info.TargetType = TargetType.TargetToTerm;
            }
            else
            {
                info.TargetType = TargetType.TargetToAll;
            }
            return new RemoteTaskRequest
            {
                Command = PlayControlCommand.PlayControlStart,
                RemoteTaskInfo = info,
                PlayRequestInfo = new PlayRequestInfo { UsePCM = false, WaveFormat = new WaveFormatInfo { BitDepth = 16, Channel = 2, SampleRate = sampleRate } },
            };
        }
    }
}
