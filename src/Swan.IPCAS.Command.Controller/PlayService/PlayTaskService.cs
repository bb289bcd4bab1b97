/*
 * Routes remote play-control requests to play tasks kept in the shared Players list, and creates
 * new tasks for live, scheduled and on-demand play. Each creation path first calls
 * CloseExistPlayer, which closes tasks and audio senders that aim at the same targets with the
 * same priority. It then calls NewTaskId, which returns the lowest unused positive id, or -1 after
 * reporting an error through RemotePalyInfoDelegate. Control commands look up a task by TaskId and
 * forward the call to it, and do nothing when no task has that id. The constructor asks Windows
 * for a 1 ms timer resolution.
 */
using Furion;
using Grpc.Core;
using Microsoft.Extensions.Logging;
using Swan.IPCAS.Protobuf;
using Swan.IPCAS.Server.Database.Entitys.TimeTasks;
using Swan.IPCAS.Server.Services;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using Swan.IPCAS.Server.Core.Service;

namespace Swan.IPACS.Command.Controller.PlayService
{
    public class PlayTaskService
    {
        /// <summary>
        /// Set lazily by GetInstance from the service container; the constructor does not assign
        /// it, so a separately constructed instance is not the one returned here.
        /// </summary>
        static PlayTaskService? Instance;
        /// <summary>
        /// Audio senders by int key; CloseExistStream only reads the values, cancelling them and
        /// announcing their close, and does not remove entries.
        /// </summary>
        public Dictionary<int, SendAudioHandler> Senders;
        /// <summary>
        /// Used to tell the client that a sender was closed; when null, the ?. call skips the
        /// write.
        /// </summary>
        public IServerStreamWriter<PlayingReply> streamWriter;
        /// <summary>
        /// Receives an error state when NewTaskId refuses to hand out an id.
        /// </summary>
        public Action<RemoteTaskState>? RemotePalyInfoDelegate;
        /// <summary>
        /// Tasks are added by the three New*Task methods and removed only by CloseExistPlayer;
        /// Close(taskId) closes a task but does not remove it here.
        /// </summary>
        public List<PlayTask> Players;
        readonly ILogger<PlayTaskService> logger;
        /// <summary>
        /// timeBeginPeriod sets the minimum Windows timer resolution in milliseconds; the matching
        /// timeEndPeriod is declared below.
        /// </summary>
        [DllImport("winmm.dll", EntryPoint = "timeBeginPeriod")]
        public static extern uint MM_BeginPeriod(uint uMilliseconds);
        [DllImport("winmm.dll", EntryPoint = "timeEndPeriod")]
        public static extern uint MM_EndPeriod(uint uMilliseconds);
        public PlayTaskService()
        {
            logger = App.GetService<ILogger<PlayTaskService>>();
            Players = new List<PlayTask>();
            Senders=new();
            // Guarded by the OS check because winmm.dll exists only on Windows; a 1 ms period
            // sharpens sleep and timer precision for the whole process.
            if (OperatingSystem.IsWindows()) MM_BeginPeriod(1);
        }
        public static PlayTaskService? GetInstance()
        {
            // The first call resolves the service from Furion's container and caches it; later
            // calls return the cached object.
            return Instance ??= App.GetService<PlayTaskService>();
        }
        public void SendMusicName()
        {
            foreach (PlayTask task in Players)
            {
                task.SendCurrentMusicName();
            }
        }

        public void RequestHandler(RemoteTaskRequest requestMessage)
        {

            // Commands not listed here fall through and are ignored.
            switch (requestMessage.Command)
            {
                case PlayControlCommand.NewTask:
                    // Null when NewTaskId refused an id, so MainThread runs only for a task that
                    // was really created.
                    PlayTask? playTask = NewPlayTask(requestMessage);
                    playTask?.MainThread();
                    break;
                case PlayControlCommand.Close:
                    // A TaskId of 0 means every running task.
                    if (requestMessage.TaskId == 0)
                    {
                        // Iterating a copy keeps the loop valid even if closing a task changes
                        // Players.
                        List<PlayTask> players = new List<PlayTask>();
                        players.AddRange(Players);
                        foreach (var play in players)
                        {
                            play.Close();
                        }
                    }
                    else
                        Close(requestMessage.TaskId);
                    logger.LogDebug($"停止任务：{requestMessage.TaskId}");
                    break;
                case PlayControlCommand.Pause:
                    Pause(requestMessage.TaskId);
                    break;
                case PlayControlCommand.Resume:

                    Resume(requestMessage.TaskId);
                    break;
                case PlayControlCommand.Prev:
                    Prev(requestMessage.TaskId, requestMessage.Command);
                    break;
                case PlayControlCommand.Next:
                    Next(requestMessage.TaskId, requestMessage.Command);
                    break;
                case PlayControlCommand.ChangeProcess:
                    // The ChangeProcess command carries the new playback position in
                    // PlayRequestInfo.CurrentTime.
                    SetProgress(requestMessage.TaskId, requestMessage.PlayRequestInfo.CurrentTime);
                    break;
                case PlayControlCommand.SetPlayMode:
                    SetPlayMode(requestMessage.TaskId, requestMessage.PlayRequestInfo.PlayMode);
                    break;
                case PlayControlCommand.SetVolume:
                    SetVolume(requestMessage.TaskId, requestMessage.PlayRequestInfo.Volume);
                    break;
                case PlayControlCommand.SelectMedia:
                    SelectMedia(requestMessage.TaskId, requestMessage.Command, requestMessage.PlayRequestInfo.Index);
                    break;
                case PlayControlCommand.ChangeFormat:
                    SetWaveFormat(requestMessage.TaskId, requestMessage.PlayRequestInfo.WaveFormat);
                    break;
                case PlayControlCommand.ChangeEncodeType:
                    SetAudioFormat(requestMessage.TaskId, requestMessage.PlayRequestInfo.UsePCM);
                    break;
                case PlayControlCommand.GetInfo:
                    GetInfo(requestMessage.TaskId);
                    break;
            }
        }

        private void GetInfo(int taskId)
        {
            var task = Players.FirstOrDefault(p => p.TaskId == taskId);
            task?.SendInfo();
        }

        private void SetAudioFormat(int taskId, bool isPCM)
        {
            var task = Players.FirstOrDefault(p => p.TaskId == taskId);
            task?.SetAudioFormat(isPCM);
        }

        private void SetWaveFormat(int taskId, WaveFormatInfo waveFormat)
        {
            var task = Players.FirstOrDefault(p => p.TaskId == taskId);
            task?.SetWaveFormat(waveFormat);
        }

        /// <summary>
        /// Live play: closes conflicting players, takes a free id, writes it into the request, then
        /// builds the task with no time task and no source terminal.
        /// </summary>
        public PlayTask? NewPlayTask(RemoteTaskRequest requestMessage)
        {
            logger.LogInformation("运行实时播放任务");
            CloseExistPlayer(requestMessage);
            var taskId = NewTaskId();
            if (taskId == -1)
                return null;
            // The id is stored on the request before the PlayTask is built from that request.
            requestMessage.RemoteTaskInfo.TaskId = taskId;
            PlayTask? newTask = new PlayTask(requestMessage, null, null);
            if (newTask != null)
            {
                Players.Add(newTask);
            }
            return newTask;
        }
        /// <summary>
        /// Same sequence as NewPlayTask, but the task is built with the scheduled TimeTask.
        /// </summary>
        public PlayTask? NewTimeTask(RemoteTaskRequest request, TimeTask timeTask)
        {
            logger.LogInformation("运行定时任务：" + timeTask.Name);
            CloseExistPlayer(request);
            var taskId = NewTaskId();
            if (taskId == -1)
                return null;
            request.RemoteTaskInfo.TaskId = taskId;
            PlayTask? newTask = new PlayTask(request, timeTask, null);
            if (newTask != null)
            {
                Players.Add(newTask);
            }
            return newTask;
        }
        /// <summary>
        /// Same sequence as NewPlayTask, but the task records the terminal sourceId that triggered
        /// it.
        /// </summary>
        public PlayTask? NewOnDemandTask(RemoteTaskRequest request, int sourceId)
        {
            logger.LogInformation($"终端{sourceId}触发了点播任务。");
            CloseExistPlayer(request);
            var taskId = NewTaskId();
            if (taskId == -1)
                return null;
            request.RemoteTaskInfo.TaskId = taskId;
            PlayTask? newTask = new PlayTask(request, null, sourceId);
            if (newTask != null)
            {
                Players.Add(newTask);
            }
            return newTask;
        }

        /// <summary>
        /// Finds the smallest positive id no player uses: with ids 1, 2 and 4 it returns 3, and
        /// with no players it returns 1.
        /// </summary>
        private int NewTaskId()
        {
            var dongleService = App.GetRequiredService<IDongleService>();
            // Refuses only when the dongle check fails, no debugger is attached and three or more
            // players already exist; otherwise any number of tasks may run.
            if (!dongleService.CheckKey() && !Debugger.IsAttached && Players.Count >= 3)
            {
                RemotePalyInfoDelegate?.Invoke(new RemoteTaskState()
                {
                    IsError = true,
                    Message = "{\r\n    \"en-US\":\"This is the trial version. Please insert the dongle to activate the software.\",\r\n    \"zh-CN\":\"当前为试用版本，请插入加密狗以激活软件。\",\r\n}"
                });
                return -1;
            }
            var taskId = 1;
            while (true)
            {
                // Linear scan over Players for each candidate, so the loop ends at most one past
                // the player count.
                if (!Players.Select(p => p.TaskId).Contains(taskId)) break;
                taskId++;
            }

            return taskId;
        }

        public void Pause(int taskId)
        {
            var task = Players.FirstOrDefault(p => p.TaskId == taskId);
            task?.Pause();
        }
        public void Resume(int taskId)
        {
            var task = Players.FirstOrDefault(p => p.TaskId == taskId);
            task?.Resume();
        }
        /// <summary>
        /// Closes the task but leaves it in Players.
        /// </summary>
        public void Close(int taskId)
        {
            var task = Players.FirstOrDefault(p => p.TaskId == taskId);
            task?.Close();
        }
        public void Next(int taskId, PlayControlCommand playControlCommand)
        {
            var task = Players.FirstOrDefault(p => p.TaskId == taskId);
            task?.Next(playControlCommand);

        }
        public void Prev(int taskId, PlayControlCommand playControlCommand)
        {
            var task = Players.FirstOrDefault(p => p.TaskId == taskId);
            task?.Prev(playControlCommand);
        }
        public void SetProgress(int taskId, double currentTime)
        {
            var task = Players.FirstOrDefault(p => p.TaskId == taskId);
            task?.SetProgress(currentTime);
        }
        private void SetVolume(int taskId, int volume)
        {
            var task = Players.FirstOrDefault(p => p.TaskId == taskId);
            task?.SetVolume(volume);
        }
        public void SetPlayMode(int taskId, PlayMode playMode)
        {
            var task = Players.FirstOrDefault(p => p.TaskId == taskId);
            task?.SetPlayMode(playMode);
        }
        private void SelectMedia(int taskId, PlayControlCommand playControlCommand, int index)
        {
            var task = Players.FirstOrDefault(p => p.TaskId == taskId);
            task?.SelectMedia(index, playControlCommand);
        }

        /// <summary>
        /// Acts only for a NewTask command that carries RemoteTaskInfo; for any other request
        /// nothing is closed.
        /// </summary>
        private void CloseExistPlayer(RemoteTaskRequest requestMessage)
        {
            if (requestMessage.Command != PlayControlCommand.NewTask || requestMessage.RemoteTaskInfo == null)
                return;
            var ids = new List<int>();
            // Channel targets are matched by each group's Channel and terminal targets by
            // IdAddress; any other target type leaves ids empty.
            if (requestMessage.RemoteTaskInfo.TargetType == TargetType.Channal)
                ids.AddRange(requestMessage.RemoteTaskInfo.Groups.Select(g => g.Channel).ToList());

            else if (requestMessage.RemoteTaskInfo.TargetType == TargetType.Term)
                ids.AddRange(requestMessage.RemoteTaskInfo.Terms.Select(t => t.IdAddress).ToList());
            // Players are closed before senders, each with the same target type, ids and priority.
            CloseExistPlayer(requestMessage.RemoteTaskInfo.TargetType, ids, requestMessage.RemoteTaskInfo.Priority);
            CloseExistStream(requestMessage.RemoteTaskInfo.TargetType, ids, requestMessage.RemoteTaskInfo.Priority);
        }

        /// <summary>
        /// Picks players with the same target type; for All it takes every such player regardless
        /// of ids, otherwise any player sharing at least one id. Of those, only players whose
        /// priority equals Priority are closed: a player on [5, 7] at priority 2 is closed by ids
        /// [7] at priority 2 but kept at priority 1.
        /// </summary>
        public void CloseExistPlayer(TargetType targetType, List<int> ids, int Priority)
        {
            var closeTasks = new List<PlayTask>();
            var allPlayers = Players.Where(p => p.TargetType == targetType);
            if (targetType == TargetType.All)
            {
                closeTasks.AddRange(allPlayers);
            }
            else
            {
                foreach (var player in allPlayers)
                {
                    var anyCheck = player.TargetIds.Any(id => ids.Contains(id));
                    if (anyCheck)
                    {
                        closeTasks.Add(player);
                    }
                }
            }

            // Removal happens in this second loop over a separate list because removing from
            // Players while the Where query enumerates it would break that enumeration.
            foreach (var player in closeTasks)
            {
                if (player.Priority != Priority)
                    continue;
                player.Close();
                Players.Remove(player);
            }

        }
        /// <summary>
        /// Same selection rules as the player overload, applied to the sender values: target type
        /// must match, then an id must overlap unless the type is All, then priority must be equal.
        /// </summary>
        public void CloseExistStream(TargetType targetType, List<int> ids, int priority)
        {
            var closeTasks = new List<SendAudioHandler>();
            var allStreams = Senders.Values.Where(p => p.TargetType == targetType);
            if (targetType == TargetType.All)
            {
                closeTasks.AddRange(allStreams);
            }
            else
            {
                foreach (var stream in allStreams)
                {
                    var anyCheck = stream.TargetIds.Any(id => ids.Contains(id));
                    if (anyCheck)
                    {
                        closeTasks.Add(stream);
                    }
                }
            }

            foreach (var task in closeTasks)
            {
                if (task.Priority != priority)
                    continue;
                // Cancels the sender's token, if it has one, before the client is told it closed.
                task.Cts?.Cancel();
                // 逐个等待写完：流同一时间只允许一个写操作
                try
                {
                    // Blocks until the Close reply is written; a failed write is logged and the
                    // loop moves on to the next sender.
                    streamWriter?.WriteAsync(new PlayingReply()
                    {
                        Type = PlayReplyType.Close,
                        TaskId = task.Id
                    }).GetAwaiter().GetResult();
                }
                catch (Exception e)
                {
                    logger.LogError(e.Message);
                }
            }

        }

    }
}
