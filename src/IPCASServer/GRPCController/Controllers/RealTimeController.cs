/*
 * Takes live audio from clients over bidirectional gRPC streams, hands it to per-task senders kept
 * in the PlayTaskService singleton, and streams play-state updates back. AudioStream creates a
 * SendAudioHandler the first time a task id appears, after closing existing players and streams
 * for the same targets and priority. It then either queues audio buffers on that handler or passes
 * control commands to it. When the call ends, it cancels and removes only the senders it created.
 * PlayControlStream hands incoming remote task requests to the singleton, collects states raised
 * through RemotePalyInfoDelegate in a locked list, and sends them to the client in batches until
 * the call is cancelled.
 */
using AutoMapper;
using Google.Protobuf;
using Grpc.Core;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Primitives;
using NAudio.CoreAudioApi;
using Swan.IPACS.Command.Controller.PlayService;
using Swan.IPCAS.Audio;
using Swan.IPCAS.Protobuf;
using Swan.IPCAS.Server.Core.Utils;
using Swan.IPCAS.Server.Database.Entitys.Medias;
using Swan.IPCAS.Server.Database.Entitys.Terms;
using Swan.IPCAS.Server.Database.Entitys.TimeTasks;
using Swan.IPCAS.Server.Services;
using Swan.IPCAS.Server.Services.Medias;
using Swan.IPCAS.Server.Services.Terms;
using Swan.IPCAS.Server.Services.TimeTasks;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Swan.IPACS.Server.GRPCController.Controllers;

/// <summary>
/// Every RPC in this controller requires a caller authenticated with the Bearer scheme.
/// </summary>
[Authorize(AuthenticationSchemes = "Bearer")]
public class RealTimeController : RealTimeRpc.RealTimeRpcBase
{
    private readonly ILogger<RealTimeController> _logger;
    private readonly IServiceProvider serviceProvider;

    /// <summary>
    /// Cached from the singleton when the controller is built; AudioStream throws
    /// ArgumentNullException when GetInstance gave null.
    /// </summary>
    private PlayTaskService? playTaskController;
    public RealTimeController(ILogger<RealTimeController> logger, IServiceProvider serviceProvider)
    {
        this.serviceProvider = serviceProvider;
        this.playTaskController = PlayTaskService.GetInstance();
        _logger = logger;
    }

    public override async Task AudioStream(IAsyncStreamReader<AudioPackageRequest> requestStream, IServerStreamWriter<PlayingReply> responseStream, ServerCallContext context)
    {
        Metadata requestHeaders = context.RequestHeaders;
        var token = context.CancellationToken;

        if (playTaskController == null)
            throw new ArgumentNullException();

        // The singleton holds one response writer, so each AudioStream call replaces whatever
        // writer an earlier call set.
        playTaskController.streamWriter = responseStream;
        var senders = playTaskController?.Senders;
        if (senders == null)
            throw new ArgumentNullException();

        var time = DateTime.Now;
        // 本次调用建立的发送任务
        var ownTaskIds = new List<int>();
        try
        {
            while (!token.IsCancellationRequested && await requestStream.MoveNext())
            {
                AudioPackageRequest req = requestStream.Current;
                var taskId = req.TaskId;
                // A task id of 0 marks a package without a task: it is logged, with its Priority
                // value printed as the count, and skipped, so id 0 never gets a sender.
                if (taskId == 0)
                {
                    _logger.LogDebug($"empty package count :{req.Priority}");
                    continue;
                }

                // On the first package of a task id, older playback for the same target type, ids
                // and priority is closed first. The id is then recorded in ownTaskIds so the
                // finally block removes only this call's senders. Packages with ids 5, 5, 7 create
                // exactly two senders, for 5 and 7.
                if (!senders.ContainsKey(taskId))
                {
                    playTaskController?.CloseExistPlayer(req.TargetType, req.TargetIds.ToList(), req.Priority);
                    playTaskController?.CloseExistStream(req.TargetType, req.TargetIds.ToList(), req.Priority);
                    // Each sender gets its own CancellationTokenSource, so stopping one task
                    // leaves the others running.
                    var cts = new CancellationTokenSource();
                    var sendAudioHandler = new SendAudioHandler(cts, req);
                    senders.Add(taskId, sendAudioHandler);
                    ownTaskIds.Add(taskId);
                    sendAudioHandler.StartSendAudio();
                }
                var count = 0;
                // The id is present here because it was either just added or already known. After
                // a StopPlay removes it, the next package with that id goes through the creation
                // branch again and gets a fresh sender.
                SendAudioHandler? sender = senders[taskId];

                foreach (var item in req.Data)
                {
                    if (item.IsControlMessage)
                    {
                        // StopPlay cancels and unregisters the sender but still forwards the
                        // command to it. Later items in the same package keep using this sender
                        // reference.
                        if (item.Command == PlayControlCommand.StopPlay)
                        {
                            sender?.Cts?.Cancel();
                            senders.Remove(taskId);
                        }
                        sender?.SendPlayControlCommand(item.Command, item.CommandValue);
                        continue;
                    }
                    var data = item.Data.ToByteArray();           // 这里有一次内存拷贝
                    // Each audio item keeps its Key and Count and is queued on the sender in the
                    // order the client sent it.
                    var audioBuffer = new AudioBuffer()
                    {
                        Key = item.Key,
                        Count = item.Count,
                        Data = data
                    };
                    sender?.AudioBuffers?.Enqueue(audioBuffer);
                    count += data.Length;
                }
                var span = DateTime.Now - time;
                time = DateTime.Now;
            }
        }
        finally
        {
            // 客户端断开（含异常断开）时只结束本次调用的发送任务，其他客户端的不受影响
            foreach (var sender in senders.Values.Where(s => ownTaskIds.Contains(s.Id)).ToList())
            {
                // The matching senders are copied with ToList before this loop removes entries, so
                // the loop never enumerates the collection it changes.
                sender.Cts.Cancel();
                senders.Remove(sender.Id);
            }
        }
    }


    /// <summary>
    /// Runs two loops: a background reader that passes each request to RequestHandler, and an
    /// awaited writer that batches states. The call completes only when the writer loop sees
    /// cancellation.
    /// </summary>
    public override async Task PlayControlStream(IAsyncStreamReader<RemoteTaskRequest> requestStream, 
                                                    IServerStreamWriter<RemoteTaskReply> responseStream, 
                                                    ServerCallContext context)
    {
        // This local shadows the field and is fetched from the singleton again.
        var playTaskController = PlayTaskService.GetInstance();
        // The reader task is not awaited. An exception from one request is swallowed inside the
        // loop, so one bad request does not stop later ones.
        _ = Task.Run(async () =>
        {
            while (!context.CancellationToken.IsCancellationRequested && await requestStream.MoveNext())
            {
                try
                {
                    var request = requestStream.Current;
                    if (request is null)
                        continue;
                    playTaskController?.RequestHandler(request);
                }
                catch (Exception)
                {
                }
            }
        });

        var stateList = new List<RemoteTaskState>();

        // Null states are dropped. stateList is locked here and again when the writer drains it,
        // because the callback and the writer loop run separately.
        void callback(RemoteTaskState state)
        {
            if (state == null)
                return;
            lock (stateList)
            {
                stateList.Add(state);
            }
        };

        if (playTaskController != null)
        {
            // Subscribing before asking each player for its info lets any state those SendInfo
            // calls report reach stateList.
            playTaskController.RemotePalyInfoDelegate += callback;


            // 任务添加 发送任务信息
            foreach (var player in playTaskController.Players)
            {
                player.SendInfo();
            }
        }

        // 等待，执行发送 后台常驻
        await Task.Run(async () =>
        {
            while (!context.CancellationToken.IsCancellationRequested)
            {
                try
                {
                    // The unlocked Count check only avoids taking the lock when nothing is
                    // pending. Copying and clearing under one lock means no state can arrive
                    // between the two steps. For example, three queued states go out as one reply
                    // with three entries.
                    if (stateList.Count > 0)
                    {
                        var allStatus = new RemoteTaskReply();
                        lock (stateList)
                        {
                            allStatus.RemoteTaskStates.AddRange(stateList);
                            stateList.Clear();
                        }

                        try
                        {
                            // A failed write is ignored, and that batch is lost because the list
                            // was already cleared.
                            await responseStream.WriteAsync(allStatus);
                        }
                        catch
                        {

                        }
                    }
                    // A 1 ms pause between checks keeps the loop from spinning without yielding.
                    await Task.Delay(1);
                }
                catch
                {
                    // Any other error discards the pending states, and the loop continues until
                    // cancellation.
                    lock (stateList)
                    {
                        stateList.Clear();
                    }
                }
            }
        });

        // 流关闭后取消订阅，不在单例上留下回调
        if (playTaskController != null)
            playTaskController.RemotePalyInfoDelegate -= callback;
    }
}
