/*
 * Turns incoming on-demand control messages into playback tasks and player commands, with one
 * player per target. HandleMessage passes every message to all handlers, and each handler returns
 * early unless its OnDemandFilter check matches. A start request builds a RemoteTaskInfo for one
 * term, one group or all terms. It reads the priority and sample rate from system config, asks
 * PlayTaskService for an on-demand task, and records it as an OnDemandPlayer. Later control
 * messages find that player by the target type and target id in the data bytes, then forward a
 * command string to it or stop it.
 */
using Furion;

using Microsoft.Extensions.Logging;

using Swan.IPACS.Command.Controller.PlayService;
using Swan.IPCAS.Command;
using Swan.IPCAS.Protobuf;
using Swan.IPCAS.Server.Database.Entitys.GroupArea;
using Swan.IPCAS.Server.Database.Entitys.Medias;
using Swan.IPCAS.Server.Database.Entitys.Terms;
using Swan.IPCAS.Server.Services.AutoMapper;
using Swan.IPCAS.Server.Services.Config;
using Swan.IPCAS.Server.Services.GroupArea;
using Swan.IPCAS.Server.Services.Medias;
using Swan.IPCAS.Server.Services.Network;
using Swan.IPCAS.Server.Services.Terms;

using System.Net;
using System.Runtime.CompilerServices;

namespace Swan.IPACS.Command.Controller.OnDemand;
/// <summary>
/// Apart from the logger, its only state is the static player list, which is shared by every
/// instance of this class.
/// </summary>
public class OnDemandPlayService : IOnDemandService
{
    private readonly ILogger<OnDemandPlayService> logger;

    /// <summary>
    /// Keyed by target type and target id, with at most one entry per pair kept by OnDemand. Each
    /// constructor call replaces the list, so players recorded before that are no longer reachable
    /// here.
    /// </summary>
    private static List<OnDemandPlayer> players;
    public OnDemandPlayService(ILogger<OnDemandPlayService> logger)
    {
        this.logger = logger;
        OnDemandPlayService.players = new List<OnDemandPlayer>();
    }
    /// <summary>
    /// Each handler checks the message kind itself, so the order here does not choose a handler.
    /// OnDemand is async void, so this method can return while OnDemand is still awaiting config
    /// reads.
    /// </summary>
    public void HandleMessage(byte[] message, IPEndPoint iPEndPoint)
    {
        OnDemand(message, iPEndPoint);
        OnDemandPrev(message);
        OnDemandNext(message);
        OnDemandPause(message);
        OnDemandResume(message);
        OnDemandStop(message);
        OnDemandSingle(message);
        OnDemandSingleCircle(message);
        OnDemandCycle(message);
        OnDemandInOrder(message);
        OnDemandRandom(message);
    }

    /// <summary>
    /// 点播
    /// </summary>
    /// <param name="message"></param>
    /// <param name="iPEndPoint"></param>
    /// <returns></returns>
    private async void OnDemand(byte[] message, IPEndPoint iPEndPoint)
    {
        // Both on-demand start and music-play messages start playback.
        if (!OnDemandFilter.IsOnDemand(message) && !OnDemandFilter.IsMusicPlay(message))
            return;

        logger.LogDebug("点播");

        int sourceId = CommandHandler.GetSourcesId(message);
        byte[] data = CommandHandler.GetData(message);
        if (data == null)
            return;
        // Data layout: byte 1 is the target type, bytes 2–3 are the target id, then the music id
        // takes 2 bytes (length 6) or 4 bytes (length 8); other lengths are dropped.
        if (data.Length != 6 && data.Length != 8)
            return;

        int termType = 0;
        try
        {
            termType = data[1];
        }
        catch
        {
        }

        int targetId = CommandHandler.Convert2bitBack(data[2..4]);
        int musicId = 0;
        if (data.Length == 6)
            musicId = CommandHandler.Convert2bitBack(data[4..6]);
        if (data.Length == 8)
            musicId = CommandHandler.Convert4bitBack(data[4..8]);
        // A music id of 0 is treated as no selection and the request is ignored.
        if (musicId == 0)
            return;

        try
        {
            // Any existing player for the same target is stopped and removed before a new one
            // starts. A repeat within 2 seconds of its start is ignored instead: a start at 10.0s
            // followed by one at 11.5s is dropped, but one at 12.1s replaces it.
            OnDemandPlayer? playing = players?.FirstOrDefault(pc => pc.termType == termType && pc.TargetId == targetId);
            if (playing != null)
            {
                if (DateTime.Now - playing.StartTime < TimeSpan.FromSeconds(2))
                    return;

                playing.Stop();
                players?.Remove(playing);
            }
        }
        catch
        {
        }
        // Services are resolved from the Furion App container on every start request rather than
        // injected.
        var baseConfService = App.GetRequiredService<IBaseConfService>();
        var mediumService = App.GetRequiredService<IMediumService>();
        var termService = App.GetService<ITermService>();
        var groupService = App.GetService<IGroupService>();
        var playTaskController = PlayTaskService.GetInstance();
        var baseConfigService = App.GetService<IBaseConfService>();
        // Term priority key by default; the group and all branches switch it. A target type
        // matching none of the three branches adds no terms or groups and keeps this key.
        string configName = "PriorityPlayOnDemandToSelectedTerm";
        RemoteTaskInfo taskInfo = new()
        {
            TaskType = TaskType.OnDemand
        };
        // The task carries the full list of existing media, not only the requested one.
        taskInfo.MediaDatas.AddRange(mediumService.GetExistMedia().AutoMap<List<MediaData>>());
        if (termType == (int)TargetType.Term)
        {
            // A term target is matched by IdAddress; an unknown address ends the request without
            // starting anything.
            Term? term = termService.Terms.FirstOrDefault(t => t.IdAddress == targetId);
            if (term == null)
                return;

            taskInfo.TargetType = TargetType.Term;
            taskInfo.Terms.Add(term.AutoMap<TermInfo>());
        }
        else if (termType == (int)TargetType.Group)
        {
            configName = "PriorityPlayOnDemandToGroup";
            // A group target is looked up by channel number, using the target id as that channel.
            Group? group = groupService.GetByChannel(targetId);
            if (group == null)
                return;

            taskInfo.TargetType = TargetType.Group;
            taskInfo.Groups.Add(group.AutoMap<GroupData>());
        }
        else if (termType == (int)TargetType.All)
        {
            configName = "PriorityPlayOnDemandToAll";
            List<Term> terms = termService.Terms;

            // With no terms at all, an all-terms request is dropped.
            if (terms.Count() == 0)
                return;

            taskInfo.TargetType = TargetType.All;
            taskInfo.Terms.AddRange(terms.AutoMap<List<TermInfo>>());
        }

        var priorityConfig = await baseConfigService.GetSysConfigByName(configName);
        // A non-numeric priority value falls back to priority 0.
        if (!int.TryParse(priorityConfig.Value, out var priority))
        {
            taskInfo.Priority = 0;
        }
        else
        {
            taskInfo.Priority = priority;
        }
        var sampleRateConfig = await baseConfigService.GetSysConfigByName("SampleRate");
        // A non-numeric sample rate falls back to 22050 Hz.
        if (!int.TryParse(sampleRateConfig.Value, out var sampleRate))
        {
            sampleRate = 22050;
        }
        List<Media> medias = mediumService.GetExistMedia();
        if (medias.Count == 0)
            return;
        // An unknown music id falls back to the first media. For example, id 7 not in the list
        // gives index 0 below.
        Media? media = medias.FirstOrDefault(m => m.IdCode == musicId);
        if (media == null)
            media = medias[0];
        // Index is the media's position in the list read just above. The request plays in a loop
        // with 16-bit stereo at the configured sample rate and UsePCM off.
        RemoteTaskRequest request = new()
        {
            PlayRequestInfo = new PlayRequestInfo
            {
                UsePCM = false,
                Index = medias.IndexOf(media),
                WaveFormat = new WaveFormatInfo
                {
                    BitDepth = 16,
                    Channel = 2,
                    SampleRate = sampleRate
                },
                PlayMode = PlayMode.Loop,
            },
            Command = PlayControlCommand.Stop,
            RemoteTaskInfo = taskInfo,
        };


        PlayTask? task = playTaskController.NewOnDemandTask(request, sourceId);
        // A null task means the controller created nothing, so no player is recorded.
        if (task == null)
            return;

        OnDemandPlayer player = new(task, termType, targetId);
        // Media-name notifications from the player are sent back to the term that sent the request
        // (sourceId) through the connection pool.
        player.SendMediaNameDelegate += (e) =>
        {
            var pool = ConnectionPool.GetInstance();
            pool.SendCommand(e, TargetType.Term, sourceId);
        };
        // The player is added before StartPlay so that control messages arriving right after can
        // already find it.
        players?.Add(player);
        player.CommandHandler("StartPlay");
    }

    /// <summary>
    /// 上一首
    /// </summary>
    /// <param name="requestMessage"></param>
    private void OnDemandPrev(byte[] requestMessage)
    {
        if (!OnDemandFilter.IsOnDemandPrev(requestMessage))
            return;

        logger.LogDebug("上一首");

        // With no players recorded there is nothing to move, so the data is not parsed.
        if (players == null || players.Count <= 0)
            return;

        byte[]? data = CommandHandler.GetData(requestMessage);
        // At least 4 data bytes are needed to read the target type and the 2-byte target id.
        if (data == null || data.Length < 4)
            return;

        int termType = data[1];
        int termId = CommandHandler.Convert2bitBack(data[2..4]);
        // A message for a target with no player is silently ignored.
        OnDemandPlayer? player = players.FirstOrDefault(pc => pc.termType == termType && pc.TargetId == termId);
        if (player != null)
        {
            player.CommandHandler("Prev");
        }
    }

    /// <summary>
    /// 下一首
    /// </summary>
    /// <param name="requestMessage"></param>
    private void OnDemandNext(byte[] requestMessage)
    {
        if (!OnDemandFilter.IsOnDemandNext(requestMessage))
            return;

        logger.LogDebug("下一首");

        if (players == null || players.Count <= 0)
            return;

        byte[]? data = CommandHandler.GetData(requestMessage);
        if (data == null || data.Length < 4)
            return;

        int termType = data[1];
        int termId = CommandHandler.Convert2bitBack(data[2..4]);
        // Same lookup as Prev; only the command string differs.
        OnDemandPlayer? player = players.FirstOrDefault(pc => pc.termType == termType && pc.TargetId == termId);
        if (player != null)
        {
            player.CommandHandler("Next");
        }
    }

    private void OnDemandPause(byte[] message)
    {
        // Accepts both on-demand and music pause messages. Unlike Prev and Next, it does not
        // return early on an empty list and relies on the null-conditional lookup instead.
        if (!OnDemandFilter.IsOnDemandPause(message) && !OnDemandFilter.IsMusicPause(message))
            return;

        logger.LogDebug("暂停");

        byte[]? data = CommandHandler.GetData(message);
        if (data == null || data.Length < 4)
            return;
        int termType = 0;
        try
        {
            termType = data[1];
        }
        catch
        {
        }
        int termId = CommandHandler.Convert2bitBack(data[2..4]);
        OnDemandPlayer? player = players?.FirstOrDefault(pc => pc.termType == termType && pc.TargetId == termId);
        if (player != null)
        {
            player.CommandHandler("Pause");
        }
    }

    private void OnDemandResume(byte[] message)
    {
        // Accepts both on-demand and music resume messages.
        if (!OnDemandFilter.IsOnDemandResume(message) && !OnDemandFilter.IsMusicResume(message))
            return;

        logger.LogDebug("恢复");

        byte[]? data = CommandHandler.GetData(message);
        if (data == null || data.Length < 4)
            return;
        int termType = 0;
        try
        {
            termType = data[1];
        }
        catch
        {
            // Because the length check above guarantees at least 4 bytes, reading byte 1 succeeds
            // and this branch is not taken.
            return;
        }
        int termId = CommandHandler.Convert2bitBack(data[2..4]);
        OnDemandPlayer? player = players?.FirstOrDefault(pc => pc.termType == termType && pc.TargetId == termId);
        if (player != null)
        {
            player.CommandHandler("Resume");
        }
    }

    private void OnDemandStop(byte[] message)
    {
        // Accepts both on-demand and music stop messages.
        if (!OnDemandFilter.IsOnDemandStop(message) && !OnDemandFilter.IsMusicStop(message))
            return;

        logger.LogDebug("停止");

        byte[]? data = CommandHandler.GetData(message);
        if (data == null || data.Length < 4)
            return;
        int termType = 0;
        try
        {
            termType = data[1];
        }
        catch
        {
        }
        int termId = CommandHandler.Convert2bitBack(data[2..4]);
        OnDemandPlayer? player = players?.FirstOrDefault(pc => pc.termType == termType && pc.TargetId == termId);
        if (player != null)
        {
            // Besides a replacing start in OnDemand, this is the only place a player leaves the
            // list, so other commands leave it recorded.
            player.Stop();
            players?.Remove(player);
        }
    }

    private void OnDemandSingle(byte[] requestMessage)
    {
        if (!OnDemandFilter.IsOnDemandSingle(requestMessage))
            return;

        if (players == null || players.Count <= 0)
            return;

        byte[]? data = CommandHandler.GetData(requestMessage);
        if (data == null || data.Length < 4)
            return;

        int termType = data[1];
        int termId = CommandHandler.Convert2bitBack(data[2..4]);
        OnDemandPlayer? player = players?.FirstOrDefault(pc => pc.termType == termType && pc.TargetId == termId);
        if (player != null)
        {
            // nameof yields the string "Single". The debug line is written only when a player was
            // found, unlike Prev, Next, Pause, Resume and Stop, which log before the lookup.
            player.CommandHandler(nameof(OnDemandPlayer.Single));
            logger.LogDebug("单曲");
        }
    }

    private void OnDemandSingleCircle(byte[] requestMessage)
    {
        if (!OnDemandFilter.IsOnDemandSingleCycle(requestMessage))
            return;

        if (players == null || players.Count <= 0)
            return;

        byte[]? data = CommandHandler.GetData(requestMessage);
        if (data == null || data.Length < 4)
            return;

        int termType = data[1];
        int termId = CommandHandler.Convert2bitBack(data[2..4]);
        OnDemandPlayer? player = players?.FirstOrDefault(pc => pc.termType == termType && pc.TargetId == termId);
        if (player != null)
        {
            // Sets the found player to repeat one track; the log follows the command only on a
            // match.
            player.CommandHandler("SingleCycle");
            logger.LogDebug("单曲循环");
        }
    }
    private void OnDemandCycle(byte[] requestMessage)
    {
        if (!OnDemandFilter.IsOnDemandCycle(requestMessage))
            return;

        if (players == null || players.Count <= 0)
            return;

        byte[]? data = CommandHandler.GetData(requestMessage);
        if (data == null || data.Length < 4)
            return;

        int termType = data[1];
        int termId = CommandHandler.Convert2bitBack(data[2..4]);
        OnDemandPlayer? player = players?.FirstOrDefault(pc => pc.termType == termType && pc.TargetId == termId);
        if (player != null)
        {
            // Sets the found player to cycle through the list.
            player.CommandHandler("Cycle");
            logger.LogDebug("循环");
        }
    }
    private void OnDemandInOrder(byte[] requestMessage)
    {
        if (!OnDemandFilter.IsOnDemandInOrder(requestMessage))
            return;

        if (players == null || players.Count <= 0)
            return;

        byte[]? data = CommandHandler.GetData(requestMessage);
        if (data == null || data.Length < 4)
            return;

        int termType = data[1];
        int termId = CommandHandler.Convert2bitBack(data[2..4]);
        OnDemandPlayer? player = players?.FirstOrDefault(pc => pc.termType == termType && pc.TargetId == termId);
        if (player != null)
        {
            // Sets the found player to play in order.
            player.CommandHandler("InOrder");
            logger.LogDebug("顺序");
        }
    }
    private void OnDemandRandom(byte[] requestMessage)
    {
        if (!OnDemandFilter.IsOnDemandRandom(requestMessage))
            return;

        if (players == null || players.Count <= 0)
            return;

        byte[]? data = CommandHandler.GetData(requestMessage);
        if (data == null || data.Length < 4)
            return;

        int termType = data[1];
        int termId = CommandHandler.Convert2bitBack(data[2..4]);
        OnDemandPlayer? player = players?.FirstOrDefault(pc => pc.termType == termType && pc.TargetId == termId);
        if (player != null)
        {
            // The string is passed exactly as spelled, "Ramdon", so changing its spelling changes
            // what CommandHandler receives.
            player.CommandHandler("Ramdon");
            logger.LogDebug("随机");
        }
    }
}
