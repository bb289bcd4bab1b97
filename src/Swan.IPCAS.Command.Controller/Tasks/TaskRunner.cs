/*
 * Schedules and runs timed broadcast tasks. The static MemoryTaskRunner list holds one runner per
 * TimeTask: InitTimeTaskNodes fills it, AddTaskRunner, Update, Remove and Stop keep it in step
 * with the database, and RunLatestTaskList, given a look-ahead window, picks the tasks due today
 * and calls StartTaskAtTime. StartTaskAtTime builds the target endpoints and the priority, sends
 * power-on PowerOnTime seconds before the start, waits for the start time, then creates a PlayTask
 * and plays it. Once playback has begun, cancelling cts by any route leads through ControlRunner
 * to PlayStop, which closes playback and sends power-off after PowerOffTime minutes.
 */
using Microsoft.Extensions.Logging;
using NAudio.Wave;
using System.Collections.Concurrent;
using System.Net;
using Swan.IPACS.Command.Controller.PlayService;
using Swan.IPCAS.Command;
using Furion.DatabaseAccessor;
using Swan.IPCAS.Protobuf;
using Swan.IPCAS.Server.Core.Utils;
using Swan.IPCAS.Server.Database.Entitys.Conf;
using Swan.IPCAS.Server.Database.Entitys.Terms;
using Swan.IPCAS.Server.Database.Entitys.TimeTasks;
using Swan.IPCAS.Server.Services.Config;
using Swan.IPCAS.Server.Services.Network;
using Swan.IPCAS.Server.Services.TimeTasks;
using System.Collections.Generic;
using Swan.IPCAS.Server.Core;
using Swan.IPCAS.Server.Database.Entitys.GroupArea;
using Swan.IPCAS.Server.Database.Entitys.Medias;
using Swan.IPCAS.Server.Services.AutoMapper;
using Furion;
using TargetType = Swan.IPCAS.Server.Database.TargetType;
using SysConfig = Swan.IPCAS.Server.Database.Entitys.Conf.SysConfig;

namespace Swan.IPACS.Command.Controller.Tasks
{
    /// <summary>
    /// 任务进程
    /// </summary>
    public class TaskRunner
    {
        /// <summary>
        /// 日志记录器
        /// </summary>
        private ILogger<TaskRunner> logger = App.GetRequiredService<ILogger<TaskRunner>>();
        /// <summary>
        /// 取消标志（用于控制定时任务）
        /// </summary>
        private CancellationTokenSource cts;
        /// <summary>
        /// 单播终端地址列表
        /// </summary>
        public List<IPEndPoint> IPEndPoints;
        /// <summary>
        /// 任务优先级
        /// </summary>
        private int priority;
        /// <summary>
        /// 任务是否正在运行
        /// </summary>
        private bool IsRunning;
        /// <summary>
        /// 最近一次启动的时间（限时任务在同一时段内只启动一次）
        /// </summary>
        private DateTime lastStartTime;

        /// <summary>
        /// Group targets use this address with each group's own port, and all-target broadcasts use
        /// it with MulitcastPort.
        /// </summary>
        private string MulticastAddress = "224.1.1.1";
        private int MulitcastPort = 50912;

        /// <summary>
        /// 播放任务
        /// </summary>
        private PlayTask playTask;

        /// <summary>
        /// 定时任务构造方法
        /// </summary>
        /// <param name="timeTask">定时任务</param>
        public TaskRunner(TimeTask timeTask)
        {
            TimeTask = timeTask;
            IsRunning = false;
            // 获取任务队列
            Files = TimeTask.TaskMedias.Select(tm => tm.Media).ToList();
        }

        /// <summary>
        /// 定时任务
        /// </summary>
        public TimeTask TimeTask { get; private set; }
        /// <summary>
        /// 播放文件列表
        /// </summary>
        public List<Media> Files { get; private set; }

        /// <summary>
        /// 播放目标
        /// </summary>
        public TargetType TargetType => TimeTask.TargetType;

        /// <summary>
        /// 更新定时任务
        /// </summary>
        /// <param name="timeTask">定时任务</param>
        private void Update(TimeTask timeTask)
        {
            // 取消当前任务
            cts?.Cancel();
            // 更新属性
            IsRunning = false;
            // Resetting to MinValue makes the time-limited check in RunLatestTaskList
            // (lastStartTime < stime) pass again, so the updated task can start within its current
            // window.
            lastStartTime = DateTime.MinValue;

            TimeTask = timeTask;
            // 获取任务队列
            Files = TimeTask.TaskMedias.Select(tm => tm.Media).ToList();
        }

        /// <summary>
        /// 获取定时任务优先级
        /// </summary>
        private async Task GetPriority()
        {
            // The config key depends on the target type, and any type other than all or term is
            // read as group. int.Parse throws if the stored value is not an integer.
            var configService = App.GetRequiredService<IBaseConfService>();

            // 判断TargetType是否是全体
            if (TimeTask.TargetType == TargetType.TargetTypeToAll)
            {
                // 获取配置文件中的优先级
                SysConfig config = await configService.GetSysConfigByName("PriorityTimedPlaybackToAll");
                priority = int.Parse(config.Value);
            }
            else if (TimeTask.TargetType == TargetType.TargetTypeToTerm)
            {
                SysConfig config = await configService.GetSysConfigByName("PriorityTimedPlaybackToSelectedTerm");
                priority = int.Parse(config.Value);
            }
            else
            {
                SysConfig config = await configService.GetSysConfigByName("PriorityTimedPlaybackToGroup");
                priority = int.Parse(config.Value);
            }
        }

        /// <summary>
        /// 返回定时任务的状态
        /// </summary>
        public TaskStatus TaskStatus
        {
            get
            {
                TaskStatus status = new TaskStatus();
                status.TimeTask = TimeTask;
                status.IsRunning = IsRunning;
                // The playback fields keep their defaults (0 and TimeSpan.Zero) while the runner
                // is idle or still counting down before a PlayTask exists.
                if (IsRunning && playTask != null)
                {
                    status.FileIndex = playTask.CurrentIndex;
                    status.TotalTime = playTask.TotalTime;
                    status.CurrentTime = playTask.CurrentTime;
                }

                return status;
            }
        }

        /// <summary>
        /// 定时站内任务
        /// </summary>
        public async void StartTaskAtTime()
        {
            // This guard stops repeated RunLatestTaskList calls during a countdown from starting a
            // second run.
            if (IsRunning)
            {
                return;
            }

            IsRunning = true;
            // Recorded at once, so a time-limited task is not started again in the same window.
            lastStartTime = DateTime.Now;

            // 初始化播放目标
            IPEndPoints = new List<IPEndPoint>();
            if (TargetType == TargetType.TargetTypeToGroup)
            {
                foreach (var item in TimeTask.TaskGroups)
                {
                    // Group endpoints share the multicast address and differ only by port.
                    IPEndPoints.Add(new IPEndPoint(IPAddress.Parse(MulticastAddress), item.Group.Port));
                }
            }
            else if (TargetType == TargetType.TargetTypeToTerm)
            {
                foreach (var item in TimeTask.TaskTerms)
                {
                    IPEndPoints.Add(new IPEndPoint(IPAddress.Parse(item.Term.IPAddress), item.Term.Port));
                }
            }
            else
            {
                IPEndPoints.Add(new IPEndPoint(IPAddress.Parse(MulticastAddress), MulitcastPort));
            }

            // Must finish before CreateRequest, because CreateRemoteTaskInfo copies the priority
            // field into the request.
            await GetPriority();

            // 创建任务取消标准
            cts = new CancellationTokenSource();

            // 创建请求信息
            RemoteTaskRequest request = await CreateRequest();

            // 等待指定时间执行任务
            TimeSpan openPowerTime = TimeSpan.FromSeconds(TimeTask.PowerOnTime);
            DateTime startTime = Convert.ToDateTime(TimeTask.StartTime);

            logger.LogDebug("定时任务" + TimeTask.Name + "开始倒计时");
            // Example: StartTime 08:00:00 with PowerOnTime 30 leaves this loop at about 07:59:30.
            // It checks every 100 ms, so Stop, Update or Remove end the wait quickly.
            while ((startTime - openPowerTime - DateTime.Now).TotalSeconds > 0 && !cts.IsCancellationRequested)
            {
                await Task.Delay(100);
            }
            // 倒计时中被停止、删除或更新
            if (cts.IsCancellationRequested)
            {
                IsRunning = false;
                return;
            }

            // 发送预开电源信号
            List<int> targetids = new List<int>();
            // Groups contribute their Id and terms their IdAddress. For all-targets the list stays
            // empty.
            if (TimeTask.TargetType == TargetType.TargetTypeToGroup)
            {
                targetids.AddRange(TimeTask.TaskGroups.Select(g => g.Group.Id));
            }
            else if (TimeTask.TargetType == TargetType.TargetTypeToTerm)
            {
                targetids.AddRange(TimeTask.TaskTerms.Select(t => t.Term.IdAddress));
            }

            byte[] powerOn = ConfigBuilder.PowerOnCmd(0xffff, 0);
            ConnectionPool.GetInstance().SendCommand(powerOn, request.RemoteTaskInfo.TargetType, targetids,0, false);
            logger.LogDebug("定时任务" + TimeTask.Name + "预开电源");
            //是否仅控制功放
            if (TimeTask.OnlyControlPower)
            {
                IsRunning = false;
                return;
            }

            // Second wait, from the power-on moment to the actual start time.
            while ((startTime - DateTime.Now).TotalSeconds > 0 && !cts.IsCancellationRequested)
            {
                await Task.Delay(100);
            }
            if (cts.IsCancellationRequested)
            {
                IsRunning = false;
                // Cancelled between power-on and start, so power-off is sent at once instead of
                // through the delayed PowerOff.
                ConnectionPool.GetInstance().SendCommand(ConfigBuilder.PowerOffCmd(0xffff, 0), request.RemoteTaskInfo.TargetType, targetids, 0, false);
                return;
            }

            var medias = TimeTask.TaskMedias.Select(m => m.Media).ToList();

            // With no media there is nothing to play and the run ends, leaving power as it is.
            if (medias is not { Count: > 0 })
            {
                IsRunning = false;
                return;
            }

            var playTaskController = PlayTaskService.GetInstance();

            if (playTaskController == null || request == null)
            {
                IsRunning = false;
                return;
            }

            playTask = playTaskController.NewTimeTask(request, TimeTask);
            if (playTask == null)
            {
                IsRunning = false;
                return;
            }

            // PlayStop is hooked to the task's end, so a playlist that finishes on its own also
            // triggers cleanup and power-off.
            playTask.PlayStopAction += PlayStop;
            //设置播放模式
            if (playTask != null)
            {
                // Ramdon selects random order, otherwise the list plays in order.
                if (TimeTask.Ramdon)
                {
                    playTask.SetPlayMode(PlayMode.Random);
                }
                else
                {
                    playTask.SetPlayMode(PlayMode.Normal);
                }
            }

            // 根据是否限时设置播放停止时间
            DateTime start = DateTime.Now;
            TimeSpan stoptime = TimeSpan.FromSeconds(TimeTask.StopTime);
            // Example: StopTime 600 makes Limit cancel cts 10 minutes after playback begins.
            // Without TimeLimit only Stop or the task's end stops playback.
            if (TimeTask.TimeLimit)
            {
                TimeSpan limit = TimeSpan.FromSeconds(TimeTask.StopTime);
                Limit(start, limit);
            }
            //等待取消标准
            ControlRunner();
            logger.LogDebug("定时任务" + TimeTask.Name + "开始播放");
            playTask.MainThread();
        }

        /// <summary>
        /// 创建请求
        /// </summary>
        /// <returns>请求</returns>
        private async Task<RemoteTaskRequest> CreateRequest()
        {
            RemoteTaskRequest message = new RemoteTaskRequest();
            var configService = App.GetRequiredService<IBaseConfService>();
            SysConfig sampleRateConfig = await configService.GetSysConfigByName("SampleRate");
            // A missing or non-numeric SampleRate falls back to 22050. Bit depth and channels are
            // fixed at 16 and 2.
            if (!int.TryParse(sampleRateConfig.Value, out int sampleRate))
            {
                sampleRate = 22050;
            }

            message.PlayRequestInfo = new PlayRequestInfo
            {
                UsePCM = false,
                WaveFormat = new WaveFormatInfo
                {
                    BitDepth = 16,
                    Channel = 2,
                    SampleRate = sampleRate
                }
            };
            // 设置控制命令
            message.Command = PlayControlCommand.PlayControlStart;
            // 从任务中获取节目流信息
            message.RemoteTaskInfo = CreateRemoteTaskInfo();
            return message;
        }

        /// <summary>
        /// 创建节目流信息
        /// </summary>
        /// <returns>节目流信息</returns>
        private RemoteTaskInfo CreateRemoteTaskInfo()
        {
            RemoteTaskInfo info = new RemoteTaskInfo();
            // 设置类型
            info.TaskType = Swan.IPCAS.Protobuf.TaskType.TaskTimed;
            // 添加播放文件
            foreach (var taskMedia in TimeTask.TaskMedias)
            {
                if (taskMedia.Media == null) continue;
                // Media entries with no Media are skipped. The mapped copy takes its Index from
                // the TaskMedia row.
                var media = taskMedia.Media.AutoMap<MediaData>();
                media.Index = taskMedia.Index;
                info.MediaDatas.Add(media);
            }

            // Sorting by Index after mapping puts the play order in the request in task order,
            // whatever order the rows were read in.
            info.MediaDatas.CustomSort("Index");
            // 判断播放目标
            if (TimeTask.TargetType == TargetType.TargetTypeToGroup)
            {
                // 群组
                info.Groups.AddRange(TimeTask.TaskGroups.Select(T => T.Group)
                    .AutoMap<IEnumerable<GroupData>>());
                // Database target types are turned into the protobuf enum, and anything not group
                // or term is sent as TargetToAll.
                info.TargetType = Swan.IPCAS.Protobuf.TargetType.TargetToGroup;
            }
            else if (TimeTask.TargetType == TargetType.TargetTypeToTerm)
            {
                // 终端
                info.Terms.AddRange(TimeTask.TaskTerms.Select(T => T.Term).AutoMap<IEnumerable<TermInfo>>());
                info.TargetType = Swan.IPCAS.Protobuf.TargetType.TargetToTerm;
            }
            else
            {
                info.TargetType = Swan.IPCAS.Protobuf.TargetType.TargetToAll;
            }

            // 添加优先级
            info.Priority = priority;
            return info;
        }

        /// <summary>
        /// 结束任务
        /// </summary>
        public void PlayStop()
        {
            // 触发取消标志
            cts?.Cancel();
            // 更新状态
            logger?.LogDebug("定时任务" + TimeTask.Name + "停止");
            IsRunning = false;
            playTask?.Close();
            // Power-off is not sent at once. PowerOff waits PowerOffTime minutes first.
            PowerOff();
        }

        /// <summary>
        /// 限时
        /// </summary>
        /// <param name="start">开始时间</param>
        /// <param name="limit">限时时间</param>
        private async void Limit(DateTime start, TimeSpan limit)
        {
            await Task.Run(() =>
            {
                // Blocks a pool thread and checks about once a millisecond whether the limit has
                // passed since start.
                while (!cts.IsCancellationRequested)
                {
                    Task.Delay(1).Wait();
                    if (DateTime.Now - start >= limit)
                    {
                        cts.Cancel();
                        break;
                    }
                }
            });
        }

        /// <summary>
        /// 等待取消标准
        /// </summary>
        private async void ControlRunner()
        {
            await Task.Run(() =>
            {
                // Waits on a pool thread until any source cancels cts, then runs the shared stop
                // path.
                while (!cts.IsCancellationRequested)
                {
                    Task.Delay(1).Wait();
                }

                PlayStop();
            });
        }

        /// <summary>
        /// 延时关闭电源
        /// </summary>
        private async void PowerOff()
        {
            // Example: PowerOffTime 5 sends power-off 5 minutes after the stop, to the PlayTask's
            // own target type and ids.
            await Task.Run(() =>
            {                
                //开始倒计时
                Task.Delay(TimeSpan.FromMinutes(TimeTask.PowerOffTime)).Wait();

                byte[] powerOff = ConfigBuilder.PowerOffCmd(0xffff, 0);
                ConnectionPool.GetInstance().SendCommand(powerOff, playTask.TargetType, playTask.TargetIds.ToList(),0, false);
            });
        }

        /// <summary>
        /// 停止定时任务
        /// </summary>
        public void Stop()
        {
            // 触发取消标志
            cts?.Cancel();
        }
        //   定时任务列表

        public static List<TaskRunner> MemoryTaskRunner = new List<TaskRunner>();
        /// <summary>
        /// 初始化定时任务表
        /// </summary>
        public static void InitTimeTaskNodes()
        {
            // Loads the enabled tasks from ITaskService and makes one runner per task.
            var taskServices = App.GetRequiredService<ITaskService>();
            // 获取所有开启的定时任务
            var timeTasks = taskServices.GetAllRingTask();
            foreach (var timeTask in timeTasks)
            {
                foreach (var taskMedia in timeTask.TaskMedias)
                {
                    // Copies each link's Index onto its Media so the Media objects carry their
                    // play position.
                    taskMedia.Media.Index = taskMedia.Index;
                }

                // 添加到任务集合
                MemoryTaskRunner.Add(new TaskRunner(timeTask));
            }
        }

        /// <summary>
        /// 更新指定的定时任务
        /// </summary>
        /// <param name="id"></param>
        public static async void Update(int id)
        {
            var taskServices = App.GetRequiredService<ITaskService>();
            // 从数据库获取任务
            TimeTask timeTask = await taskServices.GetById(id);
            // Nothing changes if the id is no longer in the database or has no runner in memory.
            if (timeTask == null)
            {
                return;
            }
            // 查找任务集中的对象
            TaskRunner runner = MemoryTaskRunner.Find(t => t.TimeTask.Id == id);
            if (runner == null) return;
            // 取消后台的任务
            runner.Update(timeTask);
        }

        /// <summary>
        /// Loads the task by id and adds a new runner. No existing runner with the same id is
        /// checked for.
        /// </summary>
        public static async void AddTaskRunner(int id)
        {
            var taskServices = App.GetRequiredService<ITaskService>();
            // 从数据库获取任务
            TimeTask timeTask = await taskServices.GetById(id);
            if (timeTask == null)
            {
                return;
            }
            // 添加到任务集合内
            MemoryTaskRunner.Add(new TaskRunner(timeTask));
        }

        /// <summary>
        /// 删除指定的定时任务
        /// </summary>
        /// <param name="id"></param>
        public static void Remove(int id)
        {
            // 从任务集合内查找并删除
            TaskRunner runner = MemoryTaskRunner.Find(t => t.TimeTask.Id == id);
            if (runner != null)
            {
                // Stopping before removing makes sure a countdown or playback already under way
                // ends.
                runner.Stop();
                MemoryTaskRunner.Remove(runner);
            }
        }

        /// <summary>
        /// 停止指定的定时任务
        /// </summary>
        /// <param name="id"></param>
        public static void Stop(int id)
        {
            TaskRunner runner = MemoryTaskRunner.Find(t => t.TimeTask.Id == id);
            if (runner == null) return;
            // 取消后台的任务
            runner.Stop();
        }

        /// <summary>
        /// 执行10秒内的定时任务
        /// </summary>
        /// <param name="timeSpan"></param>
        public static void RunLatestTaskList(TimeSpan timeSpan)
        {
            if (MemoryTaskRunner.Count == 0)
            {
                return;
            }

            // Maps DayOfWeek to Day values so today can be tested against the RepeadWeekDays
            // bitmask.
            Dictionary<DayOfWeek, Day> weekValue = new Dictionary<DayOfWeek, Day>()
            {
                {DayOfWeek.Monday, Day.Monday},
                {DayOfWeek.Tuesday, Day.Tuesday},
                {DayOfWeek.Wednesday, Day.Wednesday},
                {DayOfWeek.Thursday, Day.Thursday},
                {DayOfWeek.Friday, Day.Friday},
                {DayOfWeek.Saturday, Day.Saturday},
                {DayOfWeek.Sunday, Day.Sunday}
            };
            // 筛选不重复的定时任务
            List<TaskRunner> todayRunners = MemoryTaskRunner.Where(t => t.TimeTask.RepeadWeekDays == (int)Day.None &&
                                                              t.TimeTask.StartDate.Year == DateTime.Now.Year &&
                                                              t.TimeTask.StartDate.DayOfYear == DateTime.Now.DayOfYear)
                .ToList();

            // A repeating task matches when its mask has today's bit, it started before now, and
            // either it is not NotContinue or its StopDate is still ahead.
            int daycode = (int)weekValue[DateTime.Now.DayOfWeek];
            // 筛选重复的定时任务
            List<TaskRunner> repeatRunners = MemoryTaskRunner.Where(t => t.TimeTask.RepeadWeekDays != (int)Day.None && t.TimeTask.StartDate < DateTime.Now)
                .Where(t => (t.TimeTask.RepeadWeekDays & daycode) != 0)
                .Where(t =>
                    t.TimeTask.NotContinue && t.TimeTask.StopDate > DateTime.Now ||
                    t.TimeTask.NotContinue == false)
                .ToList();

            todayRunners.AddRange(repeatRunners);

            if (todayRunners.Count > 0)
            {
                foreach (TaskRunner taskRunner in todayRunners)
                {
                    // 判断定时任务是否被冻结
                    if (taskRunner.TimeTask.Freeze)
                    {
                        continue;
                    }
                    // 获取定时任务开始与结束时间
                    DateTime stime = Convert.ToDateTime(taskRunner.TimeTask.StartTime);
                    DateTime etime = stime + TimeSpan.FromSeconds(taskRunner.TimeTask.StopTime);
                    // 判断是否限时，限时则判断当前时间是否在时段内，且本时段内尚未启动
                    if (taskRunner.TimeTask.TimeLimit && taskRunner.TimeTask.OnlyControlPower == false)
                    {
                        // A limited task can start at any point inside its window, but only once.
                        // Example: stime 08:00 with StopTime 3600 starts it at the first call
                        // between 08:00 and 09:00, provided lastStartTime is before 08:00.
                        if (stime < DateTime.Now && DateTime.Now < etime && taskRunner.lastStartTime < stime)
                        {
                            taskRunner.StartTaskAtTime();
                        }
                    }
                    // 不限时则判断是否到达了执行时间
                    else
                    {
                        // Other tasks start when stime is still ahead but within timeSpan.
                        // Example: with a 10 s window, stime 08:00:00 is picked up from 07:59:50,
                        // and StartTaskAtTime's own wait lines up the start. Power-only tasks
                        // always take this branch.
                        if (stime - DateTime.Now is { TotalSeconds: > 0 } 
                            && 
                            stime - DateTime.Now < timeSpan)
                        {
                            taskRunner.StartTaskAtTime();
                        }
                    }
                }
            }
        }
    }
}
