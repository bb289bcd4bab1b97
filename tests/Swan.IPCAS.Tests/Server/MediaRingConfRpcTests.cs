/*
 * Integration tests that drive the server's gRPC management services over the shared fixture
 * channel: media upload, rename, libraries and deletion; timed tasks and their in-memory runners;
 * holidays and rings; system settings; pending commands; and trigger tasks. Each test logs in as
 * admin, passes the bearer header on every call, and checks the RPC replies against direct
 * repository reads through server.Db and server.DbAsync. Names carry GUID suffixes and term ids
 * are random, so rows from other tests in the "Server" collection are not matched. Runner state is
 * polled with ServerFixture.Eventually until it reaches the expected value.
 */
using Furion.DatabaseAccessor;
using Google.Protobuf;
using Grpc.Core;
using Microsoft.Extensions.DependencyInjection;
using Swan.IPACS.Command.Controller.Tasks;
using Swan.IPCAS.Protobuf;
using Xunit;
using CommandMessage = Swan.IPCAS.Server.Database.Entitys.Command.CommandMessage;
using MediaEntity = Swan.IPCAS.Server.Database.Entitys.Medias.Media;
using MessageType = Swan.IPCAS.Server.Database.Entitys.Command.MessageType;
using TextTaskEntity = Swan.IPCAS.Server.Database.Entitys.Medias.TextTask;
using TimeTaskEntity = Swan.IPCAS.Server.Database.Entitys.TimeTasks.TimeTask;

namespace Swan.IPCAS.Tests.Server;

/// <summary>
/// 媒体、定时任务与铃声、系统设置、待发送命令、触发任务的 gRPC 管理
/// </summary>
[Collection("Server")]
public class MediaRingConfRpcTests(ServerFixture server)
{
    /// <summary>
    /// Logs in as admin/admin and asserts success. Returns "Authorization: Bearer &lt;token&gt;"
    /// metadata for later calls, plus the user id that tests use as the owning UserId.
    /// </summary>
    private async Task<(Metadata Auth, int UserId)> LoginAsync()
    {
        LoginReply reply = await new UserRpc.UserRpcClient(server.Channel).LoginAsync(new LoginRequest { UserName = "admin", Password = "admin" });
        Assert.True(reply.IsSuccess);
        return (new Metadata { { "Authorization", "Bearer " + reply.Token } }, reply.User.Id);
    }

    /// <summary>
    /// 经 BaseConfRpc 修改一项设置，返回新值读回后的设置项
    /// </summary>
    private async Task<Protobuf.SysConfig> SetConfigAsync(Metadata auth, string name, string value)
    {
        var conf = new BaseConfRpc.BaseConfRpcClient(server.Channel);
        // Single throws if the setting is missing or appears twice. Copying item keeps the entry's
        // other fields, so the save targets the existing setting and only Value changes.
        Protobuf.SysConfig item = (await conf.GetAllSysConfigAsync(new GetRequest(), auth)).Configs.Single(c => c.Name == name);
        var list = new SysConfigList();
        list.Configs.Add(new Protobuf.SysConfig(item) { Value = value });
        Assert.True((await conf.SaveSysConfigsAsync(list, auth)).IsSuccess);
        // Returns the value read back after saving rather than the value sent, so callers assert
        // what the server actually stored.
        return (await conf.GetAllSysConfigAsync(new GetRequest(), auth)).Configs.Single(c => c.Name == name);
    }

    /// <summary>
    /// Streams the file as two chunks, and only the first carries Name. With a 16-byte GUID array,
    /// the first chunk holds bytes 0 to 7 and the second holds bytes 8 to 15.
    /// </summary>
    private async Task<MediaData> UploadAsync(Metadata auth, string name, byte[] data)
    {
        using var call = new FileServiceRpc.FileServiceRpcClient(server.Channel).Upload(auth);
        await call.RequestStream.WriteAsync(new FileChunk { Name = name, Data = ByteString.CopyFrom(data[..(data.Length / 2)]) });
        await call.RequestStream.WriteAsync(new FileChunk { Data = ByteString.CopyFrom(data[(data.Length / 2)..]) });
        // Ends the request stream before the response is awaited, so the server has received both
        // chunks when it replies.
        await call.RequestStream.CompleteAsync();
        return await call;
    }

    /// <summary>
    /// Searches a list copy of TaskRunner.MemoryTaskRunner for the runner whose TimeTask has this
    /// id. Returns null when there is none.
    /// </summary>
    private static TaskRunner? Runner(int id) => TaskRunner.MemoryTaskRunner.ToList().Find(r => r.TimeTask.Id == id);

    [Fact]
    public async Task Media_UploadRenameLibrariesDelete_ReindexesLibrariesAndTasks_TextGetDelete()
    {
        var (auth, userId) = await LoginAsync();
        // Gives each run its own media folder under the fixture folder, using the first 8 hex
        // characters of a GUID. Setting MediaPath to it makes the uploads below land there.
        string folder = Path.Combine(server.Folder.FullName, "media-" + Guid.NewGuid().ToString("N")[..8]);
        Assert.Equal(folder, (await SetConfigAsync(auth, "MediaPath", folder)).Value);
        var media = new MediaRpc.MediaRpcClient(server.Channel);

        // 上传：文件存入 MediaPath，加入媒体
        MediaData b = await UploadAsync(auth, "b.mp3", Guid.NewGuid().ToByteArray());
        // c is not used until the text-task section, where it becomes the text task's audio.
        MediaData c = await UploadAsync(auth, "c.mp3", Guid.NewGuid().ToByteArray());
        // The uploaded name contains "../", yet the next line expects the file directly inside the
        // folder as a.mp3.
        MediaData a = await UploadAsync(auth, "../a.mp3", Guid.NewGuid().ToByteArray());
        Assert.Equal(Path.Combine(folder, "a.mp3"), a.FilePath);
        Assert.True(File.Exists(b.FilePath));
        // 同名不同内容另存，原文件不被覆盖
        Assert.NotEqual(b.FilePath, (await UploadAsync(auth, "b.mp3", Guid.NewGuid().ToByteArray())).FilePath);
        // The reported MD5 must equal the MD5 of the stored file, which shows the two chunks were
        // written whole and in order.
        Assert.Equal(b.MD5, Swan.IPCAS.Server.Core.Utils.MD5AlgorithmUtil.GetMD5HashCodeFromFile(b.FilePath));
        string rename = "renamed-" + a.Id;
        Assert.True((await media.EditMediaAsync(new MediaData(a) { MediaName = rename }, auth)).IsSuccess);
        MediaDatas all = await media.GetAllMediaAsync(new GetRequest(), auth);
        Assert.Contains(all.Items, m => m.Id == a.Id && m.MediaName == rename);
        Assert.Contains(all.Items, m => m.Id == b.Id);

        // 媒体库：添加、编辑、保存列表、查询
        string libName = "lib-" + Guid.NewGuid();
        // Path is left empty.
        Assert.True((await media.AddMediaLibAsync(new MediaLibInfo { Name = libName, UserId = userId, Describe = "d", Path = "" }, auth)).IsSuccess);
        MediaLibInfo lib = (await media.GetAllMediaLibAsync(new GetRequest(), auth)).MediaLibs.Single(l => l.Name == libName);
        Assert.True((await media.EditMediaLibAsync(new MediaLibInfo(lib) { Describe = "edited" }, auth)).IsSuccess);
        // Copies the library and adds a at Index 0 and b at Index 1. The read-back then has to
        // show exactly that order.
        var save = new MediaLibInfo(lib);
        save.MediaList.Add(new MediaLibMediaDto { MediaLibId = lib.Id, MediaId = a.Id, Index = 0 });
        save.MediaList.Add(new MediaLibMediaDto { MediaLibId = lib.Id, MediaId = b.Id, Index = 1 });
        Assert.True((await media.SaveMediaListAsync(save, auth)).IsSuccess);
        lib = (await media.GetAllMediaLibAsync(new GetRequest(), auth)).MediaLibs.Single(l => l.Id == lib.Id);
        Assert.Equal("edited", lib.Describe);
        // Compares MediaIds ordered by Index, so the check does not depend on the order in which
        // the list is returned.
        Assert.Equal(new[] { a.Id, b.Id }, lib.MediaList.OrderBy(m => m.Index).Select(m => m.MediaId));

        // Only requires that at least one drive entry is reported.
        Assert.NotEmpty((await media.GetDriveInfoAsync(new GetRequest(), auth)).Item);

        // 定时任务引用两个媒体；删除 a 后媒体库与任务的序号重排，运行器随之更新
        var task = new TimeTaskInfo { Name = "media-task-" + Guid.NewGuid(), Freeze = true, StartDate = "2099-01-01", StopDate = "2099-01-01", StartTime = "08:00:00", UserId = userId };
        task.TaskMedias.Add(new TaskMedia { MediaId = a.Id, Index = 0 });
        task.TaskMedias.Add(new TaskMedia { MediaId = b.Id, Index = 1 });
        var ring = new RingRpc.RingRpcClient(server.Channel);
        Assert.True((await ring.SaveTaskAsync(task, auth)).IsOK);
        int taskId = (await ring.GetAllTaskAsync(new GetRequest(), auth)).Tasks.Single(t => t.Name == task.Name).Id;
        // Waits until the runner holds one file per TaskMedia, which is two here.
        Assert.True(await ServerFixture.Eventually(() => Runner(taskId)?.Files.Count == 2));

        var delete = new DeleteMediaRequest();
        delete.Medias.Add(a);
        Assert.True((await media.DeleteAsync(delete, auth)).IsSuccess);
        Assert.False(File.Exists(a.FilePath));
        Assert.DoesNotContain((await media.GetAllMediaAsync(new GetRequest(), auth)).Items, m => m.Id == a.Id);
        Assert.False(server.Db(sp => sp.GetRequiredService<IRepository<MediaEntity>>().Any(m => m.Id == a.Id)));
        lib = (await media.GetAllMediaLibAsync(new GetRequest(), auth)).MediaLibs.Single(l => l.Id == lib.Id);
        // a was at Index 0, so after it is deleted b, formerly Index 1, must be the library's only
        // entry at Index 0.
        Assert.Equal((b.Id, 0), (lib.MediaList.Single().MediaId, lib.MediaList.Single().Index));
        TimeTaskInfo saved = (await ring.GetAllTaskAsync(new GetRequest(), auth)).Tasks.Single(t => t.Id == taskId);
        // The timed task's media are renumbered the same way: b moves from 1 to 0.
        Assert.Equal((b.Id, 0), (saved.TaskMedias.Single().MediaId, saved.TaskMedias.Single().Index));
        // The runner must drop a's file and keep only b's.
        Assert.True(await ServerFixture.Eventually(() => Runner(taskId)?.Files.Count == 1));
        // Changing only Volume to 77 must leave the remaining media reference intact, as the next
        // assertion checks.
        Assert.True((await ring.UpdateTaskAsync(new TimeTaskInfo(saved) { Volume = 77 }, auth)).IsOK);
        saved = (await ring.GetAllTaskAsync(new GetRequest(), auth)).Tasks.Single(t => t.Id == taskId);
        Assert.Equal((77, b.Id), (saved.Volume, saved.TaskMedias.Single().MediaId));
        Assert.True((await ring.DeleteTaskByIdAsync(new DeleteTaskByIdRequest { Id = taskId }, auth)).IsOK);

        // Only Id is set, so the library is identified by id alone.
        Assert.True((await media.DeleteMediaLibAsync(new MediaLibInfo { Id = lib.Id }, auth)).IsSuccess);
        Assert.DoesNotContain((await media.GetAllMediaLibAsync(new GetRequest(), auth)).MediaLibs, l => l.Id == lib.Id);

        // 文本任务：get 与 delete；insert/update 需 Windows 的语音合成，这里回报错误而服务不崩溃
        string textName = "text-" + Guid.NewGuid();
        // The text task is inserted straight into the repository because an insert over RPC would
        // need speech synthesis. Its TextMedia points at upload c.
        await server.DbAsync(sp => sp.GetRequiredService<IRepository<TextTaskEntity>>().InsertNowAsync(new TextTaskEntity { Name = textName, Text = "hello", Voice = "", Path = "", TextMedia = new() { MediaId = c.Id } }));
        TextReply got = await media.TextControlAsync(new TextRequest { Request = "get" }, auth);
        Protobuf.TextTask text = Assert.Single(got.TextTasks, t => t.Name == textName);
        Assert.Equal(c.FilePath, text.TextMedia.Media.FilePath);
        foreach (string request in new[] { "insert", "update" })
        {
            // With IsUpdateMedia true and TextMedia cleared, both requests go down the synthesis
            // path. Each must come back with IsSuccess false and a non-empty Message.
            TextReply failed = await media.TextControlAsync(new TextRequest { Request = request, IsUpdateMedia = true, TextTask = new Protobuf.TextTask(text) { Name = "tts", TextMedia = null } }, auth);
            Assert.False(failed.IsSuccess);
            Assert.NotEmpty(failed.Message);
        }
        // 不更新音频的修改无需合成
        var renameText = new TextRequest { Request = "update", TextTask = new Protobuf.TextTask(text) { Name = textName + "-2" } };
        // Names lists the changed fields. Only Name is listed and IsUpdateMedia stays false, so
        // this update succeeds without synthesis.
        renameText.Names.Add("Name");
        Assert.True((await media.TextControlAsync(renameText, auth)).IsSuccess);
        Assert.Contains((await media.TextControlAsync(new TextRequest { Request = "get" }, auth)).TextTasks, t => t.Id == text.Id && t.Name == textName + "-2");
        Assert.True((await media.TextControlAsync(new TextRequest { Request = "delete", TextTask = text }, auth)).IsSuccess);
        Assert.DoesNotContain((await media.TextControlAsync(new TextRequest { Request = "get" }, auth)).TextTasks, t => t.Id == text.Id);
        // Deleting the text task also removes its audio: both c's file and its Media row must be
        // gone.
        Assert.False(File.Exists(c.FilePath));
        Assert.False(server.Db(sp => sp.GetRequiredService<IRepository<MediaEntity>>().Any(m => m.Id == c.Id)));
    }

    [Fact]
    public async Task Ring_TaskSaveUpdateDelete_RunnerFollows_StatusesHolidaysRings()
    {
        var (auth, userId) = await LoginAsync();
        var ring = new RingRpc.RingRpcClient(server.Channel);

        // 远在将来且冻结的任务：不会播放
        var task = new TimeTaskInfo { Name = "task-" + Guid.NewGuid(), Freeze = true, StartDate = "2099-01-01", StopDate = "2099-12-31", StartTime = "08:00:00", UserId = userId, Volume = 30 };
        Assert.True((await ring.SaveTaskAsync(task, auth)).IsOK);
        TimeTaskInfo saved = (await ring.GetAllTaskAsync(new GetRequest(), auth)).Tasks.Single(t => t.Name == task.Name);
        Assert.Equal(("2099-01-01", "08:00:00", 30), (saved.StartDate, saved.StartTime, saved.Volume));
        // The server must create a runner for the new task, even though the task is frozen.
        Assert.True(await ServerFixture.Eventually(() => Runner(saved.Id) != null));
        TimeTaskStatus status = (await ring.GetAllTaskStatusAsync(new GetRequest(), auth)).Status.Single(s => s.TimeTask.Id == saved.Id);
        // A task that has not started must report not running and RunStatus.Waiting.
        Assert.Equal((false, RunStatus.Waiting), (status.IsRunning, status.RunStatus));

        Assert.True((await ring.UpdateTaskAsync(new TimeTaskInfo(saved) { StartTime = "09:30:00" }, auth)).IsOK);
        Assert.Equal("09:30:00", (await ring.GetAllTaskAsync(new GetRequest(), auth)).Tasks.Single(t => t.Id == saved.Id).StartTime);
        // The runner must pick up the new start time, not just the database row.
        Assert.True(await ServerFixture.Eventually(() => Runner(saved.Id)?.TimeTask.StartTime == "09:30:00"));

        Assert.True((await ring.DeleteTaskByIdAsync(new DeleteTaskByIdRequest { Id = saved.Id }, auth)).IsOK);
        // Checked at once without Eventually, so the runner must already be gone when the delete
        // reply arrives.
        Assert.Null(Runner(saved.Id));
        Assert.DoesNotContain((await ring.GetAllTaskAsync(new GetRequest(), auth)).Tasks, t => t.Id == saved.Id);
        Assert.False(server.Db(sp => sp.GetRequiredService<IRepository<TimeTaskEntity>>().Any(t => t.Id == saved.Id)));

        // 节假日
        string holiday = "holiday-" + Guid.NewGuid();
        var holidays = new HolidayList();
        // The holiday spans 1 to 3 May 2099. The update below extends it to 5 May.
        holidays.Holidays.Add(new HolidayInfo { Name = holiday, StartDate = "2099-05-01", EndDate = "2099-05-03" });
        Assert.True((await ring.SaveHolidayListAsync(holidays, auth)).IsOK);
        HolidayInfo h = (await ring.GetAllHolidayAsync(new GetRequest(), auth)).Holidays.Single(x => x.Name == holiday);
        Assert.Equal(("2099-05-01", "2099-05-03"), (h.StartDate, h.EndDate));
        var update = new HolidayList();
        // Copying h keeps its Id, so UpdateHolidayListAsync changes that row instead of adding
        // one.
        update.Holidays.Add(new HolidayInfo(h) { EndDate = "2099-05-05" });
        Assert.True((await ring.UpdateHolidayListAsync(update, auth)).IsOK);
        Assert.Equal("2099-05-05", (await ring.GetAllHolidayAsync(new GetRequest(), auth)).Holidays.Single(x => x.Id == h.Id).EndDate);

        // 铃声
        string ringName = "ring-" + Guid.NewGuid();
        // The ring must come back from AllRingsAsync with Active still true.
        Assert.True((await ring.SaveRingAsync(new RingInfo { RingName = ringName, Active = true, UserId = userId }, auth)).IsOK);
        Assert.Contains((await ring.AllRingsAsync(new GetRequest(), auth)).Rings, r => r.RingName == ringName && r.Active);
    }

    [Fact]
    public async Task Settings_ChangeReadBack_PendingCommandsListDelete()
    {
        var (auth, _) = await LoginAsync();
        var conf = new BaseConfRpc.BaseConfRpcClient(server.Channel);
        // Keeps the original SampleRate so it can be restored after the change.
        Protobuf.SysConfig sampleRate = (await conf.GetAllSysConfigAsync(new GetRequest(), auth)).Configs.Single(c => c.Name == "SampleRate");
        Assert.Equal("44100", (await SetConfigAsync(auth, "SampleRate", "44100")).Value);
        // Restores the original value so later tests in the shared collection see the setting
        // unchanged.
        Assert.Equal(sampleRate.Value, (await SetConfigAsync(auth, "SampleRate", sampleRate.Value)).Value);

        // The random term id falls between 900000 and 999998, so the command is found by TermId
        // without colliding with commands from other tests.
        int termId = 900000 + Random.Shared.Next(99999);
        // The command is written directly to the repository. Its fields must come back unchanged
        // through GetAllCommandAsync.
        await server.DbAsync(sp => sp.GetRequiredService<IRepository<CommandMessage>>().InsertNowAsync(new CommandMessage { CommandId = 7, TermId = termId, IdAddress = 5, MessageType = MessageType.Volume, Message = "AAEC" }));
        var commands = new CommandRpc.CommandRpcClient(server.Channel);
        CommandInfo command = (await commands.GetAllCommandAsync(new GetRequest(), auth)).Commands.Single(c => c.TermId == termId);
        Assert.Equal((7, 5, "AAEC"), (command.CommandId, command.IdAddress, command.Message));
        // Deletes by the row Id taken from the listing, not by TermId.
        Assert.True((await commands.DeleteCommandAsync(new DeleteByIdRequest { Id = command.Id }, auth)).IsSuccess);
        Assert.DoesNotContain((await commands.GetAllCommandAsync(new GetRequest(), auth)).Commands, c => c.TermId == termId);
    }

    [Fact]
    public async Task TriggerTasks_SaveListUpdateDelete_ChannelsOfAnMcs1090_AssignTask()
    {
        var (auth, _) = await LoginAsync();
        var triggers = new TriggerTaskRpc.TriggerTaskRpcClient(server.Channel);

        // MCS1090 再次枚举时建起 16 个触发通道
        using var term = new SimTerminal(server, 160, 1090);
        await term.EnumerateAsync();
        await term.EnumerateAsync();
        // Resolves the term's database id from its IdAddress, because trigger channels and task
        // terms refer to that id.
        int termId = server.Db(sp => sp.GetRequiredService<IRepository<Swan.IPCAS.Server.Database.Entitys.Terms.Term>>().First(t => t.IdAddress == term.IdAddress).Id);
        List<TermTriggerInfo> channels = [];
        // Polls until all 16 channels of this term are listed. The synchronous call inside the
        // predicate also captures channels for later use.
        Assert.True(await ServerFixture.Eventually(() =>
        {
            channels = triggers.GetTermTriggers(new GetRequest(), auth).Triggers.Where(t => t.TermId == termId).ToList();
            return channels.Count == 16;
        }));

        var info = new TriggerTaskInfo { Name = "trigger-" + Guid.NewGuid(), DelayTime = 2, StopTime = 60, TargetType = TargetType.Term };
        info.TaskTerms.Add(new TriggerTaskTerm { TermId = termId });
        TriggerTaskInfo saved = await triggers.SaveTriggerTaskAsync(info, auth);
        // A positive Id shows that the server assigned an identity to the new trigger task.
        Assert.True(saved.Id > 0);
        TriggerTaskInfo listed = (await triggers.GetTriggerTasksAsync(new GetRequest(), auth)).Tasks.Single(t => t.Id == saved.Id);
        Assert.Equal((info.Name, termId), (listed.Name, listed.TaskTerms.Single().TermId));

        // 修改：原有的终端作为新记录保存
        Assert.True((await triggers.UpdateTriggerTaskAsync(new TriggerTaskInfo(listed) { DelayTime = 5 }, auth)).IsSuccess);
        listed = (await triggers.GetTriggerTasksAsync(new GetRequest(), auth)).Tasks.Single(t => t.Id == saved.Id);
        Assert.Equal((5, termId), (listed.DelayTime, listed.TaskTerms.Single().TermId));

        // Single requires exactly one channel with ChannelId 3 among the term's 16.
        TermTriggerInfo channel = channels.Single(c => c.ChannelId == 3);
        Assert.True((await triggers.SetTermTriggerTaskAsync(new TermTriggerTaskRequest { TriggerId = channel.Id, TaskId = saved.Id }, auth)).IsSuccess);
        Assert.Equal(saved.Id, (await triggers.GetTermTriggersAsync(new GetRequest(), auth)).Triggers.Single(t => t.Id == channel.Id).TaskId);
        // Assigning a task to trigger id -1, which does not exist, must be reported as a failure.
        Assert.False((await triggers.SetTermTriggerTaskAsync(new TermTriggerTaskRequest { TriggerId = -1, TaskId = saved.Id }, auth)).IsSuccess);

        // 删除任务：通道随之解除
        Assert.True((await triggers.DeleteTriggerTaskAsync(new DeleteByIdRequest { Id = saved.Id }, auth)).IsSuccess);
        Assert.DoesNotContain((await triggers.GetTriggerTasksAsync(new GetRequest(), auth)).Tasks, t => t.Id == saved.Id);
        // TaskId reads back as null once the assigned task is deleted, so the channel no longer
        // references it.
        Assert.Null((await triggers.GetTermTriggersAsync(new GetRequest(), auth)).Triggers.Single(t => t.Id == channel.Id).TaskId);
    }

    [Fact]
    public async Task Media_SaveListOfALibDeletedMeanwhile_ReportsFailure()
    {
        var (auth, _) = await LoginAsync();
        // 列表已被另一客户端删除：保存失败须如实回复
        var media = new MediaRpc.MediaRpcClient(server.Channel);
        // Every id is int.MaxValue, so the library and media do not exist. The save must report
        // failure instead of claiming success.
        var gone = new MediaLibInfo { Id = int.MaxValue, MediaList = { new MediaLibMediaDto { MediaLibId = int.MaxValue, MediaId = int.MaxValue } } };
        Assert.False((await media.SaveMediaListAsync(gone, auth)).IsSuccess);
    }
}
