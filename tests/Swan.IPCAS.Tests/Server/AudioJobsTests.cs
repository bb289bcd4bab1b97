/*
 * Runs audio jobs end to end against the shared server from ServerFixture. It covers on-demand
 * requests sent by simulated terminals, the real-time audio and play-control gRPC streams, timed
 * tasks saved through RingRpc, trigger tasks bound through TriggerTaskRpc, and direct calls to
 * TaskRunner.RunLatestTaskList and TermLinkInfo.Send. Most tests copy Data/tone.mp3 to a new,
 * uniquely named media entry and link a SimTerminal under a number of their own. They then drain
 * its pending frames with CollectAsync, send a request, and assert on the HPBCP control frames and
 * HCAP audio packets that arrive within a time window. The windows and delays are sized to the
 * pacing the test summaries describe.
 */
using Grpc.Core;
using Microsoft.Extensions.DependencyInjection;
using Swan.IPCAS.Command;
using Swan.IPCAS.Server.Database.Entitys.Medias;
using Swan.IPCAS.Protobuf;
using Swan.IPACS.Command.Controller.Tasks;
using Swan.IPCAS.Server.Database.Entitys.Terms;
using TimeTask = Swan.IPCAS.Server.Database.Entitys.TimeTasks.TimeTask;
using Swan.IPCAS.Server.Services.Medias;
using Swan.IPCAS.Server.Services.Network;
using Swan.IPCAS.Server.Services.Terms;
using Xunit;

namespace Swan.IPCAS.Tests.Server;

/// <summary>
/// 音频作业：点播、实时流、定时任务、触发任务；模拟终端计数控制帧与 HCAP 音频包
/// </summary>
[Collection("Server")]
public class AudioJobsTests(ServerFixture server)
{
    /// <summary>
    /// A packet counts as HCAP audio when it starts with the ASCII letters H and C and is longer
    /// than 13 bytes. In the real-time stream test, a packet carrying 100 audio bytes is 113 bytes
    /// long, 13 more than its payload.
    /// </summary>
    private static bool IsHcap(byte[] b) => b.Length > 13 && b[0] == 'H' && b[1] == 'C';

    /// <summary>
    /// Gives the song name carried by an OnDemand frame whose first data byte is MusicName,
    /// decoding the remaining bytes as GB2312. Any other frame gives null, which Names then drops
    /// with OfType&lt;string&gt;.
    /// </summary>
    private static string? MusicName(byte[] b) => CommandHandler.IsHPBCP(b) && CommandHandler.GetCommandType(b) == CommandType.OnDemand
        && CommandHandler.GetData(b)[0] == OnDemandSubCmd.MusicName ? OnDemandBuilder.GB2312.GetString(CommandHandler.GetData(b)[1..]) : null;

    /// <summary>
    /// 复制 1 秒的 tone.mp3 为新媒体，经 IMediumService 入库
    /// </summary>
    private async Task<Media> AddMediaAsync(string name)
    {
        // The copy goes into the fixture's folder and overwrites any file of the same name.
        string path = Path.Combine(server.Folder.FullName, name + ".mp3");
        File.Copy(Path.Combine(AppContext.BaseDirectory, "Data", "tone.mp3"), path, true);
        using var scope = server.Host.Services.CreateScope();
        var media = new Media { MediaName = name, FilePath = path, Type = "mp3", Artist = "", Size = "1", Time = "00:00:01", CreateTime = "", EditTime = "", MD5 = name, Tag = "" };
        // The returned Media supplies the Id and IdCode that the requests below refer to.
        return (await scope.ServiceProvider.GetRequiredService<IMediumService>().InsertAsync(media))!;
    }

    /// <summary>
    /// The data is the sub-command, then the target type, then the id as converted by Convert2bit,
    /// then any extra parameters, such as a media IdCode for OnDemand.
    /// </summary>
    private static byte[] OnDemandData(byte sub, byte type, int id, params byte[] param) => [sub, type, .. CommandHandler.Convert2bit(id), .. param];

    /// <summary>
    /// Looks the terminal up by address in the term service's cache. First throws if the server has
    /// not registered the terminal yet, so call this only after LinkAsync or EnumerateAsync.
    /// </summary>
    private int TermDbId(int idAddress)
    {
        using var scope = server.Host.Services.CreateScope();
        return scope.ServiceProvider.GetRequiredService<ITermService>().QueryCache(true).First(t => t.IdAddress == idAddress).Id;
    }

    /// <summary>
    /// 经 GroupRpc.SaveGroupData 建一个含该终端的分组，返回频道
    /// </summary>
    private async Task<int> GroupAsync(SimTerminal term)
    {
        // Next excludes its upper bound, so the channel lies between 1000 and 9998; the same
        // number also names the group.
        int channel = Random.Shared.Next(1000, 9999);
        var group = new GroupData { Name = "g" + channel, Channel = channel, UserId = 1 };
        // The group member is given by the terminal's database Id, not by its address.
        group.TermInfos.Add(new TermInfo { Id = TermDbId(term.IdAddress) });
        // Each RPC call takes fresh headers from server.LoginAsync.
        Assert.True((await new GroupRpc.GroupRpcClient(server.Channel).SaveGroupDataAsync(group, await server.LoginAsync())).IsSuccess);
        return channel;
    }

    private static List<string> Names(List<byte[]> got) => got.Select(MusicName).OfType<string>().ToList();

    /// <summary>
    /// 终端点播到终端、分组、全部：目标收到播放命令与音频包，停止后不再有音频包
    /// </summary>
    [Theory]
    [InlineData(OnDemandSubCmd.TermCode)]
    [InlineData(OnDemandSubCmd.GroupCode)]
    [InlineData(2)]
    public async Task OnDemand_ToTarget_PlaysUntilStopped(byte targetType)
    {
        // Six hex characters of a new GUID keep media names apart across tests and runs.
        Media media = await AddMediaAsync("od-" + Guid.NewGuid().ToString("N")[..6]);
        // Adding the target type to 60 gives each case its own terminal.
        using var term = await new SimTerminal(server, 60 + targetType).LinkAsync();
        // The group case addresses the new group's channel; the other two cases send the
        // terminal's own address as the id.
        int targetId = targetType == OnDemandSubCmd.GroupCode ? await GroupAsync(term) : term.IdAddress;
        // Frames left over from linking are drained, so the window below holds only what the
        // request causes.
        await term.CollectAsync(200);
        term.Send(CommandType.OnDemand, OnDemandData(OnDemandSubCmd.OnDemand, targetType, targetId, CommandHandler.Convert2bit(media.IdCode)));
        List<byte[]> got = await term.CollectAsync(1500);
        Assert.Contains(got, b => SimTerminal.Is(CommandType.PlayControl, 0x01)(b));
        Assert.Contains(got, b => SimTerminal.Is(CommandType.PlayControl, 0x10)(b));
        // More than ten audio packets must arrive within 1.5 seconds; the message shows the actual
        // count.
        Assert.True(got.Count(IsHcap) > 10, $"hcap {got.Count(IsHcap)}");
        // The song name is checked only when the terminal itself is the target.
        if (targetType == OnDemandSubCmd.TermCode) Assert.Contains(media.MediaName, Names(got));
        // The stop request uses the same target type and id as the request that started playback.
        term.Send(CommandType.OnDemand, OnDemandData(OnDemandSubCmd.Stop, targetType, targetId));
        got = await term.CollectAsync(800);
        Assert.Contains(got, b => SimTerminal.Is(CommandType.PlayControl, 0x13)(b));
        // The first window after the stop may still hold packets already under way, so silence is
        // checked in a second window.
        got = await term.CollectAsync(800);
        Assert.DoesNotContain(got, IsHcap);
    }

    /// <summary>
    /// The order returned here is the one Next and Prev step through. The expected neighbour is
    /// names[(index + 1) % names.Count], which wraps to the first entry after the last.
    /// </summary>
    private List<string> ExistMediaNames()
    {
        using var scope = server.Host.Services.CreateScope();
        return scope.ServiceProvider.GetRequiredService<IMediumService>().GetExistMedia().Select(m => m.MediaName).ToList();
    }

    /// <summary>
    /// 点播中的下一首、上一首、暂停、继续
    /// </summary>
    [Fact]
    public async Task OnDemand_NextPrevPauseResume()
    {
        string tag = Guid.NewGuid().ToString("N")[..6];
        // The -2 media is added first, and it is the one requested first.
        Media first = await AddMediaAsync("odc-" + tag + "-2");
        await AddMediaAsync("odc-" + tag + "-1");
        List<string> names = ExistMediaNames();
        // The test takes the expected next name from the list rather than assuming one. For
        // example, if the first media sits at index 4 of 6, Next must play index 5; from index 5
        // it would wrap to 0.
        int index = names.IndexOf(first.MediaName);
        using var term = await new SimTerminal(server, 63).LinkAsync();
        await term.CollectAsync(200);
        // Every control in this test targets the terminal itself, with any parameters appended.
        void Send(byte sub, params byte[] param) => term.Send(CommandType.OnDemand, OnDemandData(sub, OnDemandSubCmd.TermCode, term.IdAddress, param));
        Send(OnDemandSubCmd.OnDemand, CommandHandler.Convert2bit(first.IdCode));
        Assert.NotNull(await term.ReceiveAsync(b => MusicName(b) == first.MediaName, 1000));
        Send(OnDemandSubCmd.Next);
        // Switching songs is given a longer wait than the first start.
        Assert.NotNull(await term.ReceiveAsync(b => MusicName(b) == names[(index + 1) % names.Count], 2000));
        Send(OnDemandSubCmd.Prev);
        Assert.NotNull(await term.ReceiveAsync(b => MusicName(b) == first.MediaName, 2000));
        Send(OnDemandSubCmd.Pause);
        // Pausing must bring the 0x11 play control within 0.5 seconds, followed by 0.3 seconds
        // without audio.
        List<byte[]> got = await term.CollectAsync(500);
        Assert.Contains(got, b => SimTerminal.Is(CommandType.PlayControl, 0x11)(b));
        Assert.DoesNotContain(await term.CollectAsync(300), IsHcap);
        Send(OnDemandSubCmd.Resume);
        // Resuming must bring the 0x12 play control and audio again.
        got = await term.CollectAsync(800);
        Assert.Contains(got, b => SimTerminal.Is(CommandType.PlayControl, 0x12)(b));
        Assert.Contains(got, IsHcap);
        Send(OnDemandSubCmd.Stop);
        // The frames caused by the stop are drained so that nothing is left waiting on the socket.
        await term.CollectAsync(300);
    }

    /// <summary>
    /// 点播的播放模式（PlayTask.AutoNext）：一首放完之后放什么
    /// </summary>
    [Theory]
    [InlineData(OnDemandSubCmd.Single, 0)]       // 不再播放
    [InlineData(OnDemandSubCmd.SingleCycle, 1)]  // 同一首
    [InlineData(OnDemandSubCmd.InOrder, 2)]      // 下一首
    [InlineData(OnDemandSubCmd.Random, 3)]       // 另一首
    public async Task OnDemand_PlayMode_ChoosesWhatFollows(byte mode, int expect)
    {
        string tag = Guid.NewGuid().ToString("N")[..6];
        // 媒体按名称降序排列：-2 之后是 -1
        Media first = await AddMediaAsync("odm-" + tag + "-2");
        await AddMediaAsync("odm-" + tag + "-1");
        List<string> names = ExistMediaNames();
        int index = names.IndexOf(first.MediaName);
        using var term = await new SimTerminal(server, 64).LinkAsync();
        await term.CollectAsync(200);
        void Send(byte sub, params byte[] param) => term.Send(CommandType.OnDemand, OnDemandData(sub, OnDemandSubCmd.TermCode, term.IdAddress, param));
        Send(OnDemandSubCmd.OnDemand, CommandHandler.Convert2bit(first.IdCode));
        // The first song is given 200 ms to start before the mode is changed.
        await Task.Delay(200);
        Send(mode);
        // 随机可能先抽到打不开的媒体（略过前等 1 秒）：随机时收到另一首即止，最多等 6 秒
        bool random = mode == OnDemandSubCmd.Random;
        var got = new List<byte[]>();
        // The predicate records every frame. It returns true, ending the wait early, only in
        // random mode and only once two different names have arrived. The other modes therefore
        // always collect for the full 3 seconds.
        await term.ReceiveAsync(b => { got.Add(b); return random && Names(got).Distinct().Count() == 2; }, random ? 6000 : 3000);
        // Stopping only after the window has closed fixes what gets counted.
        Send(OnDemandSubCmd.Stop);
        // 每首开始时发 开始 命令；歌曲名 2 秒后再发给点播终端一次
        int starts = got.Count(b => SimTerminal.Is(CommandType.PlayControl, 0x10)(b));
        // Names are made distinct because one song's name can arrive more than once.
        List<string> played = Names(got).Distinct().ToList();
        Assert.Equal(first.MediaName, played[0]);
        // The one-second tone finishes within the 3-second window. Single must start once and play
        // one name, and SingleCycle must start twice with the same name. InOrder must move on to
        // the list's next name, and Random must reach a second name.
        if (expect == 0) Assert.Equal((1, 1), (starts, played.Count));
        else if (expect == 1) Assert.Equal((2, 1), (starts, played.Count));
        else if (expect == 2) Assert.Equal(names[(index + 1) % names.Count], played[1]);
        else Assert.Equal(2, played.Count);
        // Frames left after the stop are drained.
        await term.CollectAsync(300);
    }

    /// <summary>
    /// 实时音频流：客户端的音频包以 HCAP 包到达目标终端，停止控制消息结束流
    /// </summary>
    [Fact]
    public async Task RealTime_AudioStream_ReachesTerminal_UntilStop()
    {
        using var term = await new SimTerminal(server, 65).LinkAsync();
        await term.CollectAsync(200);
        var headers = await server.LoginAsync();
        using var call = new RealTimeRpc.RealTimeRpcClient(server.Channel).AudioStream(headers);
        // A random task id keeps this stream's task apart from the tasks other tests start.
        int taskId = Random.Shared.Next(1000, 100000);
        // Every message repeats the task id, priority 5, the terminal as target, and MP3 at 22050
        // Hz, 16-bit, mono.
        AudioPackageRequest Request(params AudioPackageRequest.Types.AudioPackage[] data)
        {
            var req = new AudioPackageRequest { TaskId = taskId, Priority = 5, TargetType = TargetType.Term, AudioFormat = AudioFormat.Mp3,
                WaveFormat = new WaveFormatInfo { SampleRate = 22050, BitDepth = 16, Channel = 1 } };
            req.TargetIds.Add(term.IdAddress);
            req.Data.AddRange(data);
            return req;
        }
        var control = (PlayControlCommand c) => new AudioPackageRequest.Types.AudioPackage { IsControlMessage = true, Command = c };
        // The stream begins with a Play control message on its own.
        await call.RequestStream.WriteAsync(Request(control(PlayControlCommand.Play)));
        // Play 发出开始命令后清空缓存的音频
        await Task.Delay(200);
        // Ten packets of 100 bytes, with keys 1 to 10, follow in separate messages.
        for (int key = 1; key <= 10; key++)
        {
            await call.RequestStream.WriteAsync(Request(new AudioPackageRequest.Types.AudioPackage { Key = key, Count = 100, Data = Google.Protobuf.ByteString.CopyFrom(new byte[100]) }));
        }
        List<byte[]> got = await term.CollectAsync(1000);
        Assert.Contains(got, b => SimTerminal.Is(CommandType.PlayControl, 0x01)(b));
        Assert.Contains(got, b => SimTerminal.Is(CommandType.PlayControl, 0x10)(b));
        List<byte[]> audio = got.Where(IsHcap).ToList();
        // Exactly ten audio packets must arrive, one per message.
        Assert.Equal(10, audio.Count);
        // Each packet must have byte 2 equal to 1 and byte 3 equal to 5, and be 100 payload bytes
        // plus 13, that is 113 bytes; in the PCM test below byte 2 is 0 instead.
        Assert.All(audio, b => Assert.Equal((1, 5, 113), (b[2], b[3], b.Length)));

        // 停止之后同一请求里的音频不再发出
        await call.RequestStream.WriteAsync(Request(control(PlayControlCommand.StopPlay),
            new AudioPackageRequest.Types.AudioPackage { Key = 99, Count = 100, Data = Google.Protobuf.ByteString.CopyFrom(new byte[100]) }));
        got = await term.CollectAsync(1000);
        // The stop must reach the terminal as 0x13 within one second.
        Assert.Contains(got, b => SimTerminal.Is(CommandType.PlayControl, 0x13)(b));
        Assert.DoesNotContain(got, IsHcap);
        await call.RequestStream.CompleteAsync();
    }

    /// <summary>
    /// 播放控制流：收集推回的状态，按条件等待
    /// </summary>
    private sealed class ControlStream : IDisposable
    {
        /// <summary>
        /// The duplex call carries commands out and brings the state pushes back.
        /// </summary>
        private readonly AsyncDuplexStreamingCall<RemoteTaskRequest, RemoteTaskReply> call;
        /// <summary>
        /// Holds every pushed state since the last Clear; the reader task shares this list, so it
        /// is only touched under its lock.
        /// </summary>
        private readonly List<RemoteTaskState> states = [];

        public ControlStream(ServerFixture server, Metadata headers)
        {
            call = new RealTimeRpc.RealTimeRpcClient(server.Channel).PlayControlStream(headers);
            // The reader runs for the life of the call. An RpcException, such as the cancellation
            // caused by Dispose, ends it quietly.
            _ = Task.Run(async () =>
            {
                try
                {
                    while (await call.ResponseStream.MoveNext(CancellationToken.None))
                        lock (states) states.AddRange(call.ResponseStream.Current.RemoteTaskStates);
                }
                catch (RpcException)
                {
                }
            });
        }

        /// <summary>
        /// A PlayRequestInfo is always sent, empty when none is given. The tests pass taskId 0 for
        /// NewTask and for a Close that names no task.
        /// </summary>
        public Task Send(PlayControlCommand command, int taskId = 0, PlayRequestInfo? info = null, RemoteTaskInfo? task = null) =>
            call.RequestStream.WriteAsync(new RemoteTaskRequest { Command = command, TaskId = taskId, PlayRequestInfo = info ?? new PlayRequestInfo(), RemoteTaskInfo = task });

        /// <summary>
        /// Polls every 20 ms and returns the first collected state that matches, so a state from
        /// before the command can satisfy it unless Clear ran first. After about timeoutMs it
        /// throws TimeoutException; 3000 ms, for example, gives 150 polls.
        /// </summary>
        public async Task<RemoteTaskState> WaitAsync(Func<RemoteTaskState, bool> match, int timeoutMs = 3000)
        {
            for (int waited = 0; waited < timeoutMs; waited += 20)
            {
                lock (states)
                {
                    RemoteTaskState? state = states.FirstOrDefault(match);
                    if (state != null) return state;
                }
                await Task.Delay(20);
            }
            throw new TimeoutException("no such state");
        }

        public void Clear()
        {
            lock (states) states.Clear();
        }

        public int Count(Func<RemoteTaskState, bool> match)
        {
            lock (states) return states.Count(match);
        }

        /// <summary>
        /// Disposing cancels the call, which ends the reader through an RpcException.
        /// </summary>
        public void Dispose() => call.Dispose();
    }

    /// <summary>
    /// Builds a play task for one terminal, given by address and model, with the media in the given
    /// order; the Index in pushed states counts in that order.
    /// </summary>
    private static RemoteTaskInfo PlayInfo(SimTerminal term, int priority, params Media[] medias)
    {
        var info = new RemoteTaskInfo { TaskType = TaskType.Play, TargetType = TargetType.Term, Priority = priority };
        info.Terms.Add(new TermInfo { IdAddress = term.IdAddress, DeviceType = term.Model });
        info.MediaDatas.AddRange(medias.Select(m => new MediaData { Id = m.Id, MediaName = m.MediaName, FilePath = m.FilePath }));
        return info;
    }

    /// <summary>
    /// The wave format matches tone.mp3: 22050 Hz, 16-bit, mono.
    /// </summary>
    private static PlayRequestInfo Mode(PlayMode mode) => new() { PlayMode = mode, WaveFormat = new WaveFormatInfo { SampleRate = 22050, BitDepth = 16, Channel = 1 } };

    /// <summary>
    /// Matches a Config frame whose first data byte is VolConfig.
    /// </summary>
    private static bool IsVolume(byte[] b) => CommandHandler.IsHPBCP(b) && CommandHandler.GetCommandType(b) == CommandType.Config
        && CommandHandler.GetData(b)[0] == ConfigType.VolConfig;

    /// <summary>
    /// 播放控制流：新任务、暂停、继续、下一首、选曲、音量、播放模式、关闭，均反映在推回的状态与终端收到的帧中
    /// </summary>
    [Fact]
    public async Task RealTime_PlayControlStream_ReflectsEachControl()
    {
        string tag = Guid.NewGuid().ToString("N")[..6];
        Media a = await AddMediaAsync("pc-" + tag + "-a"), b = await AddMediaAsync("pc-" + tag + "-b");
        using var term = await new SimTerminal(server, 66).LinkAsync();
        await term.CollectAsync(200);
        using var stream = new ControlStream(server, await server.LoginAsync());
        // Task id 0 asks for a new task, and the server's id for it comes back in the Notice.
        await stream.Send(PlayControlCommand.NewTask, 0, Mode(PlayMode.ListLoop), PlayInfo(term, 4, a, b));
        // Pushed states are not limited to this stream's own tasks, so the Notice is picked out by
        // this terminal's address.
        RemoteTaskState notice = await stream.WaitAsync(s => s.RemoteTaskReplyType == RemoteTaskReplyType.Notice && s.RemoteTaskInfo?.Terms.Any(t => t.IdAddress == term.IdAddress) == true);
        int id = notice.TaskId;
        // The first song's name must arrive, followed by audio.
        Assert.NotNull(await term.ReceiveAsync(x => MusicName(x) == a.MediaName, 1000));
        Assert.NotNull(await term.ReceiveAsync(IsHcap, 1000));

        // Clear drops earlier states, so the wait below can only match a state pushed after the
        // pause.
        stream.Clear();
        await stream.Send(PlayControlCommand.Pause, id);
        await stream.WaitAsync(s => s.TaskId == id && !s.IsPlaying);
        Assert.NotNull(await term.ReceiveAsync(SimTerminal.Is(CommandType.PlayControl, 0x11), 1000));
        await stream.Send(PlayControlCommand.Resume, id);
        Assert.NotNull(await term.ReceiveAsync(SimTerminal.Is(CommandType.PlayControl, 0x12), 1000));
        Assert.NotNull(await term.ReceiveAsync(IsHcap, 1000));

        // 换曲在读取线程的下一轮（至多约 1.5 秒）生效
        stream.Clear();
        await stream.Send(PlayControlCommand.Next, id);
        // Next moves to index 1, the second media, b.
        await stream.WaitAsync(s => s.TaskId == id && s.Index == 1);
        Assert.NotNull(await term.ReceiveAsync(x => MusicName(x) == b.MediaName, 3000));
        stream.Clear();
        // SelectMedia takes its index from PlayRequestInfo; index 0 returns to a.
        await stream.Send(PlayControlCommand.SelectMedia, id, new PlayRequestInfo { Index = 0 });
        await stream.WaitAsync(s => s.TaskId == id && s.Index == 0);
        Assert.NotNull(await term.ReceiveAsync(x => MusicName(x) == a.MediaName, 3000));

        // Only the arrival of a volume Config frame is checked, not the value it carries.
        await stream.Send(PlayControlCommand.SetVolume, id, new PlayRequestInfo { Volume = 40 });
        Assert.NotNull(await term.ReceiveAsync(IsVolume, 1000));
        await stream.Send(PlayControlCommand.SetPlayMode, id, new PlayRequestInfo { PlayMode = PlayMode.Random });
        await stream.WaitAsync(s => s.TaskId == id && s.PlayMode == PlayMode.Random);

        stream.Clear();
        await stream.Send(PlayControlCommand.Close, id);
        // Close must push an Exception-type state for this task and send 0x13 to the terminal.
        await stream.WaitAsync(s => s.TaskId == id && s.RemoteTaskReplyType == RemoteTaskReplyType.Exception);
        Assert.NotNull(await term.ReceiveAsync(SimTerminal.Is(CommandType.PlayControl, 0x13), 1000));
    }

    /// <summary>
    /// 试用版（无加密狗）：同时最多三个播放任务，第四个被拒绝并带提示
    /// </summary>
    [Fact]
    public async Task RealTime_TrialVersion_RefusesFourthTask()
    {
        Media a = await AddMediaAsync("tr-" + Guid.NewGuid().ToString("N")[..6]);
        using var term = await new SimTerminal(server, 67).LinkAsync();
        using var stream = new ControlStream(server, await server.LoginAsync());
        // A Close with no task id is sent first, with 300 ms to settle, before the three tasks
        // below are started.
        await stream.Send(PlayControlCommand.Close);
        await Task.Delay(300);
        // 优先级不同：同目标同优先级的新任务会关闭旧任务
        for (int priority = 1; priority <= 3; priority++)
        {
            // Each task is awaited until its Notice, found by priority, before the next one
            // starts.
            await stream.Send(PlayControlCommand.NewTask, 0, Mode(PlayMode.Loop), PlayInfo(term, priority, a));
            await stream.WaitAsync(s => s.RemoteTaskReplyType == RemoteTaskReplyType.Notice && s.RemoteTaskInfo?.Priority == priority);
        }
        // The fourth task, at priority 4, goes over the limit of three.
        await stream.Send(PlayControlCommand.NewTask, 0, Mode(PlayMode.Loop), PlayInfo(term, 4, a));
        // The refusal arrives as an error state whose message names the trial version.
        RemoteTaskState refused = await stream.WaitAsync(s => s.IsError);
        Assert.Contains("trial version", refused.Message);
        // The refused task must never appear: no state with priority 4 may arrive within 300 ms,
        // so WaitAsync must time out.
        await Assert.ThrowsAsync<TimeoutException>(() => stream.WaitAsync(s => s.RemoteTaskInfo?.Priority == 4, 300));
        await stream.Send(PlayControlCommand.Close);
        await term.CollectAsync(300);
    }

    /// <summary>
    /// 定时任务：经 RingRpc.SaveTask 保存、两分钟内到期的限时任务由 RunTimeTaskController 启动：
    /// 预开电源、播放、到限时停止、关闭电源；冻结的任务不启动
    /// </summary>
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task TimedTask_RunsAtItsTime_UnlessFrozen(bool freeze)
    {
        Media media = await AddMediaAsync("tt-" + Guid.NewGuid().ToString("N")[..6]);
        // Each case uses its own terminal, 69 when frozen and 68 otherwise.
        using var term = await new SimTerminal(server, freeze ? 69 : 68).LinkAsync();
        var headers = await server.LoginAsync();
        var ring = new RingRpc.RingRpcClient(server.Channel);
        // The task runs today only and starts one second from now. It powers on 1 ahead of the
        // start and stops 2 after it; SaveTimedAsync's summary gives these counts as seconds.
        var info = new TimeTaskInfo
        {
            Name = "tt-" + media.MediaName, Freeze = freeze, PowerOnTime = 1, PowerOffTime = 0, TimeLimit = true, StopTime = 2, UserId = 1,
            StartDate = DateTime.Now.ToString("yyyy-MM-dd"), StopDate = DateTime.Now.ToString("yyyy-MM-dd"),
            StartTime = DateTime.Now.AddSeconds(1).ToString("HH:mm:ss"), TargetType = TargetType.Term,
        };
        info.TaskTerms.Add(new TaskTerm { TermId = TermDbId(term.IdAddress) });
        info.TaskMedias.Add(new TaskMedia { MediaId = media.Id, Index = 0 });
        Assert.True((await ring.SaveTaskAsync(info, headers)).IsOK);

        // 终端收到的帧留在套接字缓冲里，先轮询状态
        TimeTaskStatus status = null!;
        // Polls up to 20 times, 200 ms apart (about 4 seconds), until the task runs. The status
        // starts out null, so ?. covers the first round, and a frozen task goes through all 20
        // polls.
        for (int i = 0; i < 20 && status?.IsRunning != true; i++)
        {
            await Task.Delay(200);
            status = (await ring.GetAllTaskStatusAsync(new GetRequest(), headers)).Status.Single(t => t.TimeTask.Name == info.Name);
        }
        // The 3-second collection also picks up the frames that queued up during the polling.
        List<byte[]> got = await term.CollectAsync(3000);
        if (freeze)
        {
            Assert.False(status.IsRunning);
            // A frozen task must not run, power on or send audio.
            Assert.DoesNotContain(got, b => IsHcap(b) || SimTerminal.Is(CommandType.Config, ConfigType.PowerOn)(b));
            return;
        }
        Assert.True(status.IsRunning);
        Assert.Equal(RunStatus.Running, status.RunStatus);
        // The order is checked: power-on, then the first audio packet, then the 0x13 stop.
        // FindIndex gives -1 for a missing frame, which fails these comparisons.
        int powerOn = got.FindIndex(b => SimTerminal.Is(CommandType.Config, ConfigType.PowerOn)(b));
        int firstAudio = got.FindIndex(IsHcap), stop = got.FindIndex(b => SimTerminal.Is(CommandType.PlayControl, 0x13)(b));
        Assert.True(powerOn >= 0 && powerOn < firstAudio && firstAudio < stop, $"{powerOn} {firstAudio} {stop}");
        // No audio may follow the stop, and the power-off must come at or after it.
        Assert.DoesNotContain(got.Skip(stop + 1), IsHcap);
        Assert.Contains(got.Skip(stop), b => SimTerminal.Is(CommandType.Config, ConfigType.PowerOff)(b));
    }

    /// <summary>
    /// 触发任务：MCS1090 通道的触发上报播放经 TriggerTaskRpc 指定给该通道的任务，释放时停止
    /// </summary>
    [Fact]
    public async Task TriggerTask_StartsOnTrigger_StopsOnRelease()
    {
        Media media = await AddMediaAsync("tg-" + Guid.NewGuid().ToString("N")[..6]);
        using var target = await new SimTerminal(server, 70).LinkAsync();
        // The trigger terminal is created as an MCS1090 and is registered by enumeration instead
        // of LinkAsync.
        using var trigger = new SimTerminal(server, 71, 1090);
        await trigger.EnumerateAsync();
        // 已登记的 MCS1090 再次枚举时建立 16 个触发通道
        await trigger.EnumerateAsync();
        await Task.Delay(500);
        var headers = await server.LoginAsync();
        var rpc = new TriggerTaskRpc.TriggerTaskRpcClient(server.Channel);
        var info = new TriggerTaskInfo { Name = "tg-" + media.MediaName, TargetType = TargetType.Term };
        info.TaskTerms.Add(new TriggerTaskTerm { TermId = TermDbId(target.IdAddress) });
        info.TaskMedias.Add(new TriggerTaskMedia { MediaId = media.Id, Index = 0 });
        TriggerTaskInfo saved = await rpc.SaveTriggerTaskAsync(info, headers);
        int triggerTermId = TermDbId(trigger.IdAddress);
        // Picks channel 3 of the trigger terminal, found by that terminal's database Id.
        TermTriggerInfo channel = (await rpc.GetTermTriggersAsync(new GetRequest(), headers)).Triggers.First(t => t.TermId == triggerTermId && t.ChannelId == 3);
        // Binds the saved task to that channel.
        Assert.True((await rpc.SetTermTriggerTaskAsync(new TermTriggerTaskRequest { TriggerId = channel.Id, TaskId = saved.Id }, headers)).IsSuccess);
        await target.CollectAsync(200);

        // Channel 3 reports 1 to start the task; reporting 0 below releases it.
        trigger.Send(CommandType.TriggerControl, 3, 1);
        List<byte[]> got = await target.CollectAsync(1200);
        int powerOn = got.FindIndex(b => SimTerminal.Is(CommandType.Config, ConfigType.PowerOn)(b)), firstAudio = got.FindIndex(IsHcap);
        // Power-on must come before the first audio packet.
        Assert.True(powerOn >= 0 && powerOn < firstAudio, $"{powerOn} {firstAudio}");
        // Read back through GetTermTriggers, the channel must show as triggered.
        Assert.Equal(1, (await rpc.GetTermTriggersAsync(new GetRequest(), headers)).Triggers.Single(t => t.Id == channel.Id).Triggered);

        trigger.Send(CommandType.TriggerControl, 3, 0);
        got = await target.CollectAsync(800);
        int stop = got.FindIndex(b => SimTerminal.Is(CommandType.PlayControl, 0x13)(b));
        Assert.True(stop >= 0);
        Assert.Contains(got.Skip(stop), b => SimTerminal.Is(CommandType.Config, ConfigType.PowerOff)(b));
        // A further 0.8 seconds must pass without audio.
        Assert.DoesNotContain(await target.CollectAsync(800), IsHcap);
    }

    /// <summary>
    /// 实时播放任务（TaskType.Play）不论顺序还是随机，每首只放一次，放完即停（PlayTask.AutoNext 的播放记录）
    /// </summary>
    [Theory]
    [InlineData(PlayMode.InOrder)]
    [InlineData(PlayMode.Random)]
    public async Task PlayTask_PlaysEachMediaOnce_ThenStops(PlayMode mode)
    {
        string tag = Guid.NewGuid().ToString("N")[..6];
        Media a = await AddMediaAsync("pl-" + tag + "-a"), b = await AddMediaAsync("pl-" + tag + "-b");
        using var term = await new SimTerminal(server, 73).LinkAsync();
        await term.CollectAsync(200);
        using var stream = new ControlStream(server, await server.LoginAsync());
        await stream.Send(PlayControlCommand.NewTask, 0, Mode(mode), PlayInfo(term, 4, a, b));
        int id = (await stream.WaitAsync(s => s.RemoteTaskReplyType == RemoteTaskReplyType.Notice && s.RemoteTaskInfo?.Terms.Any(t => t.IdAddress == term.IdAddress) == true)).TaskId;
        // 4.5 seconds cover both songs, and the 0.7 seconds after them must carry no audio.
        List<byte[]> got = await term.CollectAsync(4500);
        List<byte[]> after = await term.CollectAsync(700);
        // The task is closed before the asserts, so it ends even when one of them fails.
        await stream.Send(PlayControlCommand.Close, id);
        // In both modes the names must arrive exactly as a then b, each once.
        Assert.Equal([a.MediaName, b.MediaName], Names(got));
        // Each song starts once, which makes two 0x10 frames.
        Assert.Equal(2, got.Count(SimTerminal.Is(CommandType.PlayControl, 0x10)));
        Assert.DoesNotContain(after, IsHcap);
        await term.CollectAsync(300);
    }

    /// <summary>
    /// RunLatestTaskList 按日期、星期与时间挑选要启动的定时任务（两分钟窗口；限时任务在时段内）
    /// </summary>
    [Theory]
    [InlineData(0, 0, 5, false, 0, false, true)]     // 单次，今天，5 秒后
    [InlineData(0, -1, 5, false, 0, false, false)]   // 单次，昨天
    [InlineData(0, 0, 180, false, 0, false, false)]  // 三分钟后：窗口外
    [InlineData(0, 0, -60, false, 0, false, false)]  // 已过
    [InlineData(0, 0, -10, true, 0, false, true)]    // 限时 60 秒，在时段内
    [InlineData(1, -1, 5, false, 0, false, true)]    // 每周今天
    [InlineData(2, -1, 5, false, 0, false, false)]   // 每周其他日子
    [InlineData(1, 1, 5, false, 0, false, false)]    // 明天才生效
    [InlineData(1, -2, 5, false, -1, false, false)]  // 停止日期已过
    [InlineData(1, -2, 5, false, 1, false, true)]    // 停止日期未到
    [InlineData(0, 0, 5, false, 0, true, false)]     // 冻结
    public async Task RunLatestTaskList_PicksByDayAndTime(int week, int startDay, int startSeconds, bool limit, int stopDay, bool freeze, bool picked)
    {
        // Maps DayOfWeek, where Sunday is 0, onto Monday 0 through Sunday 6 and takes that bit.
        // Wednesday (3) gives (3 + 6) % 7 = 2, which is bit value 4; Sunday gives 6, which is bit
        // value 64.
        int today = 1 << (((int)DateTime.Now.DayOfWeek + 6) % 7);
        var task = new TimeTask
        {
            Name = "rule", RepeadWeekDays = week == 0 ? 0 : week == 1 ? today : 127 & ~today, StartDate = DateTime.Today.AddDays(startDay),
            StartTime = DateTime.Now.AddSeconds(startSeconds).ToString("HH:mm:ss"), TimeLimit = limit, StopTime = 60, Freeze = freeze,
            NotContinue = stopDay != 0, StopDate = DateTime.Today.AddDays(stopDay), TargetType = Swan.IPCAS.Server.Database.TargetType.TargetTypeToTerm,
            TaskTerms = [], TaskGroups = [],
            // 有媒体：启动的限时任务播放到 Stop 为止
            TaskMedias = [new() { Media = new Media { MediaName = "rule", FilePath = Path.Combine(AppContext.BaseDirectory, "Data", "tone.mp3"), Type = "mp3", Artist = "", Size = "1", Time = "00:00:01", CreateTime = "", EditTime = "", MD5 = "rule", Tag = "" } }],
        };
        // The runner goes into the static MemoryTaskRunner list that RunLatestTaskList scans; the
        // finally block stops and removes it, so it cannot affect later tests.
        var runner = new TaskRunner(task);
        TaskRunner.MemoryTaskRunner.Add(runner);
        try
        {
            // StartTaskAtTime 在后台等待开始时间
            Task run = Task.Run(() => TaskRunner.RunLatestTaskList(TimeSpan.FromMinutes(2)));
            // At most 300 ms are allowed. Picked means the status reads running by then, even for
            // a task whose start is 5 seconds away, while RunLatestTaskList may still be waiting.
            await Task.WhenAny(run, Task.Delay(300));
            // For example, the row 1, -2, 5, false, -1 repeats today and began two days ago, but
            // its stop date was yesterday, so it must not be picked.
            Assert.Equal(picked, runner.TaskStatus.IsRunning);
        }
        finally
        {
            runner.Stop();
            TaskRunner.MemoryTaskRunner.Remove(runner);
        }
    }

    /// <summary>
    /// TermLinkInfo.Send：低于当前优先级的包被丢弃（约 1 秒无包后恢复），同级或更高可发，命令不受限
    /// </summary>
    [Theory]
    [InlineData(5, 3, false, 0, false)]
    [InlineData(5, 5, false, 0, true)]
    [InlineData(5, 3, true, 0, true)]
    [InlineData(5, 3, false, 1300, true)]
    public async Task TermLinkInfo_Send_PriorityRule(int first, int second, bool isCommand, int waitMs, bool delivered)
    {
        using var sim = new SimTerminal(server, 72);
        using var link = new TermLinkInfo(new Term { IPAddress = "127.0.0.72", Port = sim.EndPoint.Port });
        link.SetUDPClient();
        // The first packet, a single byte 1, sets the current priority.
        link.Send([1], first);
        Assert.NotNull(await sim.ReceiveAsync(b => b[0] == 1, 1000));
        await Task.Delay(waitMs);
        // After priority 5, a byte 2 sent at 3 is dropped. At equal priority, or as a command, it
        // goes out. After 1300 ms without packets, longer than the roughly one second the summary
        // gives, a lower priority goes out too.
        link.Send([2], second, isCommand);
        // ReceiveAsync gives null when nothing matches within 500 ms, which counts as not
        // delivered.
        Assert.Equal(delivered, await sim.ReceiveAsync(b => b[0] == 2, 500) != null);
    }

    /// <summary>
    /// 实时 MP3 流两帧一组：组内隔 14ms，组间隔 delay（8kHz 为 130ms），10 包跨过 4 个组间隔
    /// </summary>
    [Fact]
    public async Task RealTime_Mp3Stream_PacedInFramePairs()
    {
        using var term = await new SimTerminal(server, 66).LinkAsync();
        await term.CollectAsync(200);
        using var call = new RealTimeRpc.RealTimeRpcClient(server.Channel).AudioStream(await server.LoginAsync());
        // Ten 100-byte MP3 packets at 8000 Hz go out in a single message.
        var req = new AudioPackageRequest { TaskId = Random.Shared.Next(100000, 200000), Priority = 5, TargetType = TargetType.Term, AudioFormat = AudioFormat.Mp3,
            WaveFormat = new WaveFormatInfo { SampleRate = 8000, BitDepth = 16, Channel = 1 } };
        req.TargetIds.Add(term.IdAddress);
        for (int key = 1; key <= 10; key++)
        {
            req.Data.Add(new AudioPackageRequest.Types.AudioPackage { Key = key, Count = 100, Data = Google.Protobuf.ByteString.CopyFrom(new byte[100]) });
        }
        await call.RequestStream.WriteAsync(req);
        var watch = new System.Diagnostics.Stopwatch();
        var times = new List<long>();
        await term.ReceiveAsync(b =>
        {
            // The stopwatch starts at the first audio packet (Start on a running watch has no
            // effect), so times holds each arrival relative to the first.
            if (IsHcap(b)) { watch.Start(); times.Add(watch.ElapsedMilliseconds); }
            return times.Count == 10;
        }, 3000);
        await call.RequestStream.CompleteAsync();
        Assert.Equal(10, times.Count);
        // Ten packets make five pairs with four gaps between them. At 130 ms per gap that is at
        // least 520 ms; the assert asks only for 400 ms.
        Assert.True(times[^1] >= 400, $"10 packets in {times[^1]} ms");
    }

    /// <summary>
    /// Shared predicates for power-on and power-off Config frames.
    /// </summary>
    private static readonly Func<byte[], bool> PowerOn = SimTerminal.Is(CommandType.Config, ConfigType.PowerOn), PowerOff = SimTerminal.Is(CommandType.Config, ConfigType.PowerOff);

    /// <summary>
    /// 经 RingRpc.SaveTask 保存指定终端的定时任务（预开电源 1 秒，限时 20 秒），返回 Id
    /// </summary>
    private async Task<int> SaveTimedAsync(SimTerminal term, int startSeconds, bool limit, Media? media)
    {
        // Saves a one-shot task for today that starts startSeconds from now. The save reply
        // carries only IsOK, so the new Id is found again by the task's unique name.
        var ring = new RingRpc.RingRpcClient(server.Channel);
        var info = new TimeTaskInfo
        {
            Name = "tt-" + Guid.NewGuid().ToString("N")[..6], PowerOnTime = 1, TimeLimit = limit, StopTime = 20, UserId = 1, TargetType = TargetType.Term,
            StartDate = DateTime.Now.ToString("yyyy-MM-dd"), StopDate = DateTime.Now.ToString("yyyy-MM-dd"), StartTime = DateTime.Now.AddSeconds(startSeconds).ToString("HH:mm:ss"),
        };
        info.TaskTerms.Add(new TaskTerm { TermId = TermDbId(term.IdAddress) });
        // A task may be saved without media, as the limited-power test does.
        if (media != null) info.TaskMedias.Add(new TaskMedia { MediaId = media.Id, Index = 0 });
        Assert.True((await ring.SaveTaskAsync(info, await server.LoginAsync())).IsOK);
        return (await ring.GetAllTaskAsync(new GetRequest(), await server.LoginAsync())).Tasks.Single(t => t.Name == info.Name).Id;
    }

    private async Task DeleteTimedAsync(int id) => await new RingRpc.RingRpcClient(server.Channel).DeleteTaskByIdAsync(new DeleteTaskByIdRequest { Id = id }, await server.LoginAsync());

    /// <summary>
    /// 一个定时任务的倒计时不挡住较早开始的任务；倒计时中删除的任务不开电源、不播放
    /// </summary>
    [Fact]
    public async Task TimedTask_Countdown_DoesNotHoldOthers_AndEndsWhenDeleted()
    {
        Media media = await AddMediaAsync("tc-" + Guid.NewGuid().ToString("N")[..6]);
        using var late = await new SimTerminal(server, 74).LinkAsync();
        using var early = await new SimTerminal(server, 75).LinkAsync();
        // The late task starts at 10 seconds and the early one at 4, so the early one reaches its
        // start while the late one is still counting down.
        int lateId = await SaveTimedAsync(late, 10, false, media), earlyId = await SaveTimedAsync(early, 4, false, media);
        // The early terminal must get audio within 7 seconds.
        Assert.NotNull(await early.ReceiveAsync(IsHcap, 7000));
        // The late task is deleted before its start, and its terminal must then stay free of
        // power-on and audio for 6 seconds.
        await DeleteTimedAsync(lateId);
        Assert.DoesNotContain(await late.CollectAsync(6000), b => PowerOn(b) || IsHcap(b));
        await DeleteTimedAsync(earlyId);
    }

    /// <summary>
    /// 无媒体的限时任务：开一次电源即结束，不再显示运行，同一时段内不再启动
    /// </summary>
    [Fact]
    public async Task TimedTask_LimitedWithoutMedia_EndsOnceInItsWindow()
    {
        using var term = await new SimTerminal(server, 76).LinkAsync();
        // The task starts now, is time-limited and has no media.
        int id = await SaveTimedAsync(term, 0, true, null);
        // Exactly one power-on frame must arrive in 4 seconds: the task runs once and is not
        // started again within its window.
        Assert.Single(await term.CollectAsync(4000), b => PowerOn(b));
        var status = await new RingRpc.RingRpcClient(server.Channel).GetAllTaskStatusAsync(new GetRequest(), await server.LoginAsync());
        // Once finished, the task must no longer show as running.
        Assert.False(status.Status.Single(t => t.TimeTask.Id == id).IsRunning);
        await DeleteTimedAsync(id);
    }

    /// <summary>
    /// 随机播放的实时任务以 8 kHz 单声道 PCM（每秒数据少于读取余量）播放：发出音频包，状态的序号随曲目变化
    /// </summary>
    [Fact]
    public async Task PlayTask_RandomLowRatePcm_SendsAudio_IndexFollows()
    {
        string tag = Guid.NewGuid().ToString("N")[..6];
        Media a = await AddMediaAsync("lr-" + tag + "-a"), b = await AddMediaAsync("lr-" + tag + "-b");
        // 3 秒：首次读取多于 8 kHz 下一秒数据的两倍
        byte[] tone = File.ReadAllBytes(a.FilePath);
        // tone.mp3 has no tags, so three copies of its bytes in a row make one file of three
        // seconds.
        File.WriteAllBytes(a.FilePath, [.. tone, .. tone, .. tone]);
        using var term = await new SimTerminal(server, 77).LinkAsync();
        using var stream = new ControlStream(server, await server.LoginAsync());
        // 8000 Hz, 16-bit, mono PCM comes to 16000 bytes a second.
        var pcm = new PlayRequestInfo { PlayMode = PlayMode.Random, UsePCM = true, WaveFormat = new WaveFormatInfo { SampleRate = 8000, BitDepth = 16, Channel = 1 } };
        await stream.Send(PlayControlCommand.NewTask, 0, pcm, PlayInfo(term, 4, a, b));
        // PCM packets have byte 2 equal to 0, against 1 in the MP3 stream test.
        Assert.NotNull(await term.ReceiveAsync(x => IsHcap(x) && x[2] == 0, 2000));
        // Waiting up to 8 seconds for Index 1 while playing checks that the state's index follows
        // the track being played.
        await stream.WaitAsync(s => s.Index == 1 && s.IsPlaying, 8000);
        await stream.Send(PlayControlCommand.Close);
        await term.CollectAsync(300);
    }

    /// <summary>
    /// 放完的实时任务：上一首重新播放；选曲只播放一次
    /// </summary>
    [Fact]
    public async Task PlayTask_PrevAndSelect_AfterFinished()
    {
        string tag = Guid.NewGuid().ToString("N")[..6];
        Media a = await AddMediaAsync("pf-" + tag + "-a"), b = await AddMediaAsync("pf-" + tag + "-b");
        using var term = await new SimTerminal(server, 78).LinkAsync();
        using var stream = new ControlStream(server, await server.LoginAsync());
        await stream.Send(PlayControlCommand.NewTask, 0, Mode(PlayMode.InOrder), PlayInfo(term, 4, a, b));
        // Index 1 with IsPlaying false means the list has finished after the second media; the
        // wait allows 8 seconds for both songs.
        int id = (await stream.WaitAsync(s => s.Index == 1 && !s.IsPlaying, 8000)).TaskId;
        await term.CollectAsync(300);
        // Prev on the finished task must play b, the last media, again.
        await stream.Send(PlayControlCommand.Prev, id);
        Assert.NotNull(await term.ReceiveAsync(x => MusicName(x) == b.MediaName, 3000));
        // 一首 1 秒的歌曲约 2.5 秒放完
        await term.CollectAsync(3500);
        // SelectMedia on the finished task plays index 0.
        await stream.Send(PlayControlCommand.SelectMedia, id, new PlayRequestInfo { Index = 0 });
        // Only one 0x10 may arrive in 4 seconds: after a, playback must not go on to b.
        Assert.Single(await term.CollectAsync(4000), x => SimTerminal.Is(CommandType.PlayControl, 0x10)(x));
        await stream.Send(PlayControlCommand.Close, id);
        await term.CollectAsync(300);
    }

    /// <summary>
    /// 触发任务在预开电源期间释放、或仅控制功放的任务释放：已开的电源随即关闭
    /// </summary>
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task TriggerTask_ReleasedAfterPowerOn_PowersOff(bool onlyPower)
    {
        Media media = await AddMediaAsync("tp-" + Guid.NewGuid().ToString("N")[..6]);
        using var target = await new SimTerminal(server, 79).LinkAsync();
        using var trigger = new SimTerminal(server, 80, 1090);
        await trigger.EnumerateAsync();
        await trigger.EnumerateAsync();
        await Task.Delay(500);
        var headers = await server.LoginAsync();
        var rpc = new TriggerTaskRpc.TriggerTaskRpcClient(server.Channel);
        // A power-on lead of 3000 keeps the task in its power-on stage when the release comes;
        // with OnlyControlPower, the task only switches power.
        var info = new TriggerTaskInfo { Name = "tp-" + media.MediaName, TargetType = TargetType.Term, PowerOnTime = 3000, OnlyControlPower = onlyPower };
        info.TaskTerms.Add(new TriggerTaskTerm { TermId = TermDbId(target.IdAddress) });
        info.TaskMedias.Add(new TriggerTaskMedia { MediaId = media.Id, Index = 0 });
        TriggerTaskInfo saved = await rpc.SaveTriggerTaskAsync(info, headers);
        int triggerTermId = TermDbId(trigger.IdAddress);
        TermTriggerInfo channel = (await rpc.GetTermTriggersAsync(new GetRequest(), headers)).Triggers.First(t => t.TermId == triggerTermId && t.ChannelId == 5);
        Assert.True((await rpc.SetTermTriggerTaskAsync(new TermTriggerTaskRequest { TriggerId = channel.Id, TaskId = saved.Id }, headers)).IsSuccess);
        trigger.Send(CommandType.TriggerControl, 5, 1);
        // Power-on must reach the target within 2 seconds of the trigger.
        Assert.NotNull(await target.ReceiveAsync(PowerOn, 2000));
        // The release comes at once, inside the power-on lead.
        trigger.Send(CommandType.TriggerControl, 5, 0);
        List<byte[]> got = await target.CollectAsync(1500);
        // The release must switch power off, and no audio may be sent.
        Assert.Contains(got, b => PowerOff(b));
        Assert.DoesNotContain(got, IsHcap);
    }

    /// <summary>
    /// 两个实时音频客户端：一个断开不停止另一个的发送；控制流收到并发推送的全部状态，关闭后取消订阅
    /// </summary>
    [Fact]
    public async Task RealTime_ClientsCloseIndependently()
    {
        using var term = await new SimTerminal(server, 81).LinkAsync();
        await term.CollectAsync(200);
        var headers = await server.LoginAsync();
        var client = new RealTimeRpc.RealTimeRpcClient(server.Channel);
        // Two audio stream calls are opened; a carries the task, while b sends a single empty
        // request.
        using var a = client.AudioStream(headers);
        using var b = client.AudioStream(headers);
        var req = new AudioPackageRequest { TaskId = Random.Shared.Next(100000, 200000), Priority = 5, TargetType = TargetType.Term, AudioFormat = AudioFormat.Mp3,
            WaveFormat = new WaveFormatInfo { SampleRate = 22050, BitDepth = 16, Channel = 1 }, TargetIds = { term.IdAddress } };
        req.Data.Add(new AudioPackageRequest.Types.AudioPackage { IsControlMessage = true, Command = PlayControlCommand.Play });
        await a.RequestStream.WriteAsync(req);
        // 开始命令之后清空缓存的音频
        Assert.NotNull(await term.ReceiveAsync(SimTerminal.Is(CommandType.PlayControl, 0x10), 2000));
        await Task.Delay(200);
        req.Data.Clear();
        for (int key = 1; key <= 30; key++)
            req.Data.Add(new AudioPackageRequest.Types.AudioPackage { Key = key, Count = 100, Data = Google.Protobuf.ByteString.CopyFrom(new byte[100]) });
        await a.RequestStream.WriteAsync(req);
        // b sends one empty message and closes 50 ms later, while a's 30 packets are still being
        // paced out.
        await b.RequestStream.WriteAsync(new AudioPackageRequest());
        await Task.Delay(50);
        await b.RequestStream.CompleteAsync();
        // All 30 packets from a must still arrive after b has closed.
        Assert.Equal(30, (await term.CollectAsync(2500)).Count(IsHcap));
        await a.RequestStream.CompleteAsync();

        // PlayTaskService is a single shared instance whose RemotePalyInfoDelegate fans states
        // out; Subscribed counts the handlers attached to it.
        var service = Swan.IPACS.Command.Controller.PlayService.PlayTaskService.GetInstance()!;
        int Subscribed() => service.RemotePalyInfoDelegate?.GetInvocationList().Length ?? 0;
        // This stream is not in a using block, because it has to be disposed at a known point to
        // check that it unsubscribes.
        var stream = new ControlStream(server, headers);
        // Subscribing happens after the stream opens, so the handler count is polled until it
        // rises.
        Assert.True(await ServerFixture.Eventually(() => Subscribed() > 0));
        int id = Random.Shared.Next(200000, 300000);
        // 200000 states with one random task id are pushed straight from this thread, and the
        // stream must receive every one of them.
        for (int i = 0; i < 200000; i++) service.RemotePalyInfoDelegate?.Invoke(new RemoteTaskState { TaskId = id, Index = i });
        Assert.True(await ServerFixture.Eventually(() => stream.Count(s => s.TaskId == id) == 200000));
        stream.Dispose();
        // After Dispose, the handler count must fall back to 0.
        Assert.True(await ServerFixture.Eventually(() => Subscribed() == 0));
    }
}
