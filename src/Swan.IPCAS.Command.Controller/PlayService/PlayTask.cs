/*
 * Streams a playlist of audio files to remote terminals or groups and reports progress to the play
 * task service. MainThread opens the current file with CreateInputStream, sends the start commands
 * and calls StartRead. StartRead pulls data from the reader about once per ReadDelay, and the
 * reader events turn that data into HCAP messages in messageQueue. StartSend drains the queue at a
 * paced rate through ConnectionPool. When a song ends, PlaybackStoped picks the next one with
 * AutoNext, or with a Prev/Next/SelectMedia command, and loops back into MainThread. Progress
 * comes from the wall clock (startPlayTime, remainTime), not from the reader position.
 */
using Google.Protobuf.Collections;
using Microsoft.Extensions.Logging;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using Swan.IPACS.Command.Controller.PlayService;
using Swan.IPCAS.Audio;
using Swan.IPCAS.Command;
using Swan.IPCAS.Protobuf;
using Swan.IPCAS.Server.Core;
using Swan.IPCAS.Server.Core.Objects;
using Swan.IPCAS.Server.Database.Entitys.TimeTasks;
using Swan.IPCAS.Server.Services.AutoMapper;
using Swan.IPCAS.Server.Services.Network;
using Swan.IPCAS.Server.Services.Terms;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using static Swan.IPCAS.Command.CommandHandler;
using AudioFormat = Swan.IPCAS.Protobuf.AudioFormat;

namespace Swan.IPACS.Command.Controller.PlayService;

/// <summary>
/// 播放任务
/// </summary>
public class PlayTask : IDisposable
{
    /// <summary>
    /// Called with the on-demand name packet about two seconds after SendCurrentMusicName sends it
    /// to the terminals.
    /// </summary>
    public Action<byte[]> SendMediaNameDelegate;
    #region 播放进度计算相关


    /// <summary>
    /// 开始播放的时间
    /// </summary>
    DateTime startPlayTime;

    /// <summary>
    /// 剩余的要播放的时间
    /// </summary>
    TimeSpan remainTime;

    /// <summary>
    /// 记录读取数据的时间
    /// </summary>
    DateTime? readTime = null;

    #endregion



    /// <summary>
    /// Assigned only by StartPlay; the streaming path in MainThread never creates a local output
    /// device.
    /// </summary>
    private IWavePlayer player;
    /// <summary>
    /// Filled by the reader callbacks and drained by StartSend. Enqueue and dequeue also lock the
    /// queue object, so a Clear from a command can run between a peek and a dequeue.
    /// </summary>
    private ConcurrentQueue<byte[]> messageQueue;
    /// <summary>
    /// Set by Close so that a PlaybackStoped arriving from the ending read loop stops there instead
    /// of starting another song.
    /// </summary>
    bool IsClose = false;
    /// <summary>
    /// The last Prev, Next or SelectMedia command. PlaybackStoped reads it to decide whether the
    /// command already chose the file.
    /// </summary>
    PlayControlCommand PlayControlCommand;
    /// <summary>
    /// Replaced on every MainThread call. StartSend and WaitPlayEnd check the current instance, so
    /// a cancelled token means the task has stopped and must be restarted through MainThread.
    /// </summary>
    private CancellationTokenSource cts;
    private HCAPAudioConvert convert;
    public Action PlayStopAction;
    /// <summary>
    /// Pause in milliseconds between sent messages, taken from the converter in CreateInputStream.
    /// </summary>
    int delay = 0;

    /// <summary>
    /// PCM path only: converts decoded audio to the target format and raises OnAudioBufferReaded.
    /// </summary>
    MyWaveFormatConversionProvider conversionProvider;
    SwanAudioFileReader audioFileReader;
    /// <summary>
    /// 播放历史记录，如果随机播放就不播放历史记录的歌曲
    /// </summary>
    Stack<MediaData> playHistroy;
    /// <summary>
    /// Stays 0 when no sourceId is passed.
    /// </summary>
    private readonly int onDemandSourceId;
    MediaData PlayingFile;
    /// <summary>
    /// True while a Prev, Next or SelectMedia stop is in progress. It makes StartRead skip
    /// WaitPlayEnd and lets PlaybackStoped restart without AutoNext.
    /// </summary>
    bool IsCommand;
    ILogger<PlayTask> logger;

    /// <summary>
    /// The request's WaveFormat overrides the 44100/16/2 defaults used for PCM output. State must
    /// be built before CurrentIndex is read, because CurrentIndex is State.Index.
    /// </summary>
    public PlayTask(RemoteTaskRequest request, TimeTask timeTask = null, int? sourceId = null)
    {
        this.playHistroy = new Stack<MediaData>();
        this.messageQueue = new ConcurrentQueue<byte[]>();
        logger = Furion.App.GetService<ILogger<PlayTask>>();
        TimeTask = timeTask;
        if (sourceId != null) this.onDemandSourceId = sourceId.Value;
        RemoteTaskInfo = request.RemoteTaskInfo;
        if (request.PlayRequestInfo.WaveFormat != null)
        {
            sampleRate = request.PlayRequestInfo.WaveFormat.SampleRate;
            bitDepth = request.PlayRequestInfo.WaveFormat.BitDepth;
            channel = request.PlayRequestInfo.WaveFormat.Channel;
        }
        #region 对State变量进行 初始化
        // CurrentTime and TotalTime start at 0 and are filled by CreateInputStream once a file is
        // open.
        State = new RemoteTaskState()
        {
            TaskId = request.RemoteTaskInfo.TaskId,
            TargetType = request.RemoteTaskInfo.TargetType,
            CurrentTime = 0,
            TotalTime = 0,
            Index = request.PlayRequestInfo.Index,
            PlayMode = request.PlayRequestInfo.PlayMode,
            IsPlaying = false,
            UsePCM = request.PlayRequestInfo.UsePCM,
        };
        #endregion 

        #region 点播全部终端时，添加终端列表数据
        // For TargetType.All, every known terminal is copied into Terms, so TargetIds and the
        // on-demand name send cover them all.
        if (RemoteTaskInfo.TargetType == TargetType.All)
        {
            var service = Furion.App.GetService<ITermService>();
            var terms = service.Terms;
            RemoteTaskInfo.Terms.AddRange(terms.AutoMap<List<TermInfo>>());
        }

        #endregion
        // An out-of-range requested index falls back to the first media, e.g. Index 5 with 3
        // medias becomes 0.
        if (CurrentIndex < 0 || CurrentIndex >= medias.Count)
        {
            CurrentIndex = 0;
        }
        PlayingFile = medias[CurrentIndex];
        // Sends a Notice-type copy of the initial state, unless this is an on-demand task.
        this.SendInfo();
    }
    bool sendName = false;
    public RemoteTaskInfo RemoteTaskInfo { get; private set; }
    PlayTaskService playTaskController = PlayTaskService.GetInstance();
    /// <summary>
    /// Read interval in milliseconds. It is also the retry wait after a failed open, and it scales
    /// the per-read byte count in StartRead.
    /// </summary>
    int ReadDelay = 1000;


    /// <summary>
    /// 播放线程
    /// </summary>
    public async void MainThread()
    {
        // A fresh token per song lets a restart after Close or after the playlist ends work again.
        this.cts = new CancellationTokenSource();

        #region 播放流程
        // Opening the file also sets AudioFormat, the converter and delay, so the start command
        // below knows whether to announce MP3 or PCM.
        bool isSuccess = CreateInputStream(this.PlayingFile.FilePath);
        if (isSuccess)
        {
            // A 1 ms system timer resolution keeps the Thread.Sleep pacing in StartSend close to
            // the requested intervals.
            if (OperatingSystem.IsWindows()) MM_BeginPeriod(1);//修改Windows系统的最小定时器间隔     

            await this.SendPlayControlCommand(PlayControlCommand.Start, 0);
            // musicNameCode must be set before SendCurrentMusicName, which only sends the stored
            // bytes.
            musicNameCode = OnDemandBuilder.MusicName(this.PlayingFile.MediaName, OnDemandBuilder.GB2312);
            this.SendCurrentMusicName();

            await Task.Delay(1);
            logger.LogInformation("开始播放:" + this.PlayingFile.MediaName);
            State.IsPlaying = true;

            this.StartRead();

        }
        else
        {
            //打不开的文件稍候再换下一首，免得循环播放时无限递归
            await Task.Delay(ReadDelay);
            // In Loop mode AutoNext would pick the same unopenable file again, so the task simply
            // ends here.
            if (PlayMode != PlayMode.Loop)
                this.PlaybackStoped();
            else
                return;
        }
        #endregion
    }
    byte[] musicNameCode;
    #region 点播


    /// <summary>
    /// Only terminals of DeviceType MCS1070 or MCS1010 receive the name packet. An empty list is
    /// passed when none of the targets have those types.
    /// </summary>
    public async void SendCurrentMusicName()
    {
        logger.LogDebug("发送歌曲名字。");
        var musicNameMessage = CommandHandler.BuildHPBCP(HeadType.HostToTerm, 65535, 0, CommandType.OnDemand, musicNameCode);

        var demandTermIds = new List<int>();
        foreach (var item in RemoteTaskInfo.Terms)
        {
            if (item.DeviceType == DeviceType.MCS1070 || item.DeviceType == DeviceType.MCS1010)
            {
                demandTermIds.Add(item.IdAddress);
            }
        }
        ConnectionPool.GetInstance().Send(musicNameMessage, Priority, TargetType.Term, demandTermIds);
        // The delegate gets the same packet two seconds after the direct send.
        await Task.Delay(2000);
        SendMediaNameDelegate?.Invoke(musicNameMessage);
    }
    #endregion
    /// <summary>
    /// 选择歌曲播放
    /// </summary>
    /// <returns>有无可播放就返回true</returns>
    bool AutoNext()
    {
        #region 添加播放历史记录
        // The song that just ended goes on the history stack, which Prev pops and the Play-task
        // random choice avoids.
        if (CurrentIndex != -1 && CurrentIndex < medias.Count)
        {
            playHistroy.Push(medias[CurrentIndex]);
        }
        #endregion

        #region 根据播放模式选择要播放的歌曲
        // Play tasks (timed tasks) count history against the playlist length. With 3 medias, after
        // the third push the count reaches 3, and the task ends unless the TimeTask has TimeLimit
        // set; in that case history is cleared and playback goes on.
        if (RemoteTaskInfo.TaskType == TaskType.Play)
        {
            if (playHistroy.Count >= medias.Count)
            {
                if (TimeTask?.TimeLimit ?? false)
                    playHistroy.Clear();
                else
                    return false;
            }
            // The index is re-drawn until it names a media not in history. The count check above
            // keeps at least one such media in most cases.
            if (PlayMode == PlayMode.Random)
            {
                var random = new System.Random();
                int index = random.Next(medias.Count);
                while (playHistroy.Contains(medias[index]))
                {
                    index = random.Next(medias.Count);
                }
                CurrentIndex = index;
                PlayingFile = medias[index];
            }
            else
            {
                //此处可能是脚本播放
                CurrentIndex++;
                if (CurrentIndex >= medias.Count)
                {
                    CurrentIndex = 0;
                }
                PlayingFile = medias[CurrentIndex];
                return true;
            }
            return true;
        }
        // The remaining branches are for other task types and follow PlayMode without a history
        // limit.
        if (PlayMode == PlayMode.Single)
        {
            //单曲播放,无下一首
            return false;
        }
        else if (PlayMode == PlayMode.Loop)
        {
            // Loop keeps the index and PlayingFile, so the same song plays again.
            if (CurrentIndex < 0 || CurrentIndex >= medias.Count)
            {
                CurrentIndex = 0;
            }
            //单曲循环
            return true;
        }
        else if (PlayMode == PlayMode.InOrder)
        {
            //顺序播放
            this.CurrentIndex++;
            if (CurrentIndex >= medias.Count)
            {
                // In order: after the last song the index resets to 0 and playback ends.
                CurrentIndex = 0; return false;
            }
            PlayingFile = medias[CurrentIndex];
            return true;
        }
        else if (PlayMode == PlayMode.ListLoop)
        {
            CurrentIndex++;
            if (CurrentIndex >= medias.Count)
            {
                CurrentIndex = 0;
            }
            
            PlayingFile = medias[CurrentIndex];
            return true;
        }
        else//随机播放
        {
            var random = new System.Random();
            int index = random.Next(medias.Count);
            // With more than one media the draw avoids repeating the current index; with a single
            // media it is chosen again.
            while (index == CurrentIndex && medias.Count > 1)
            {
                index = random.Next(medias.Count);
            }
            CurrentIndex = index;
            PlayingFile = medias[CurrentIndex];
            return true;
        }
        #endregion
    }

    /// <summary>
    /// Returns false only when the reader cannot be created. Everything after that assumes
    /// audioFileReader is set.
    /// </summary>
    private bool CreateInputStream(string fileName)
    {
        try
        {
            audioFileReader = new SwanAudioFileReader(fileName);
        }
        catch (Exception e)
        {
            logger.LogError(e.Message);
            return false;
        }
        // MP3 files are forwarded as raw frames unless PCM was requested, and the stream format
        // then comes from the file. Everything else is decoded and converted to
        // sampleRate/bitDepth/channel.
        if (fileName.EndsWith(".mp3", StringComparison.OrdinalIgnoreCase) && UsePCM == false)
        {
            AudioFormat = AudioFormat.Mp3;

            sampleRate = audioFileReader.WaveFormat.SampleRate;
            bitDepth = audioFileReader.WaveFormat.BitsPerSample;
            channel = audioFileReader.WaveFormat.Channels;

            audioFileReader.OnMp3FrameReaded += OnMp3FrameReaded;
        }
        else
        {
            AudioFormat = AudioFormat.PCM;

            // Decode chain: samples, then 16-bit PCM, then conversion to the target WaveFormat,
            // which raises OnAudioBufferReaded with the converted data.
            var sampleChannel = new SampleChannel(audioFileReader, true);
            var sampleToWaveProvider16 = new SampleToWaveProvider16(sampleChannel);
            conversionProvider = new MyWaveFormatConversionProvider(new WaveFormat(sampleRate, bitDepth, channel), sampleToWaveProvider16);
            conversionProvider.OnAudioBufferReaded += OnAudioBufferReaded;
        }
        // The converter is built with the final format values, so in MP3 mode it uses the file's
        // own format.
        this.convert = new HCAPAudioConvert(sampleRate, bitDepth, channel, AudioFormat, Priority);
        delay = convert.delay;
        if (State != null)
        {
            State.TotalTime = audioFileReader.TotalTime.TotalSeconds;
            State.CurrentTime = 0;
            State.RemoteTaskReplyType = RemoteTaskReplyType.Ack;
            if (RemoteTaskInfo.TaskType != TaskType.OnDemand)
                playTaskController.RemotePalyInfoDelegate?.Invoke(State);
        }
        // A new song resets the wall-clock progress baseline: elapsed 0, remaining equal to the
        // full duration.
        this.startPlayTime = DateTime.Now;
        this.remainTime = audioFileReader.TotalTime;
        return true;
    }

    /// <summary>
    /// 当前音乐播放停止
    /// </summary>
    public void PlaybackStoped()
    {
        // Releases the finished song's reader first; the next MainThread creates a new one.
        Dispose();
        if (this.IsClose) return;
        #region 指令播放操作
        if (IsCommand == true)
        {
            IsCommand = false;
            // These commands have already set PlayingFile, so the queued audio of the old song is
            // dropped and the chosen file starts directly. Next in Random mode falls through so
            // that AutoNext draws the random song.
            if (PlayControlCommand == PlayControlCommand.Prev || PlayControlCommand == PlayControlCommand.SelectMedia || (PlayControlCommand == PlayControlCommand.Next && PlayMode != PlayMode.Random))
            {
                this.messageQueue.Clear();
                this.MainThread();
                return;
            }
        }
        #endregion
        bool hasNext = AutoNext();
        if (!hasNext)
        {
            // Cancelling ends the StartSend loop and marks the task stopped, so Resume and the
            // commands restart it through MainThread.
            this.cts?.Cancel();
            if (State != null)
            {
                State.RemoteTaskReplyType = RemoteTaskReplyType.Ack;
                State.IsPlaying = false;
                if (this.RemoteTaskInfo.TaskType != TaskType.OnDemand)
                    playTaskController.RemotePalyInfoDelegate?.Invoke(State);
            }
            this.PlayStopAction?.Invoke();
        }
        else
            MainThread();//如果还有下一首就立即播放
    }


    /// <summary>
    /// Splits one converted buffer into messages of at most convert.MaxLen bytes. With a MaxLen of
    /// 1024, a count of 2500 gives chunks of 1024, 1024 and 452. The work runs on Task.Run so the
    /// reader callback returns at once.
    /// </summary>
    private void OnAudioBufferReaded(byte[] buffer, int count)
    {
        TimeSpan? interval = readTime != null ? DateTime.Now - readTime : null;
        readTime = DateTime.Now;
        //保证第一次刚读取出的数据不会卡顿
        Task.Run(() =>
        {
            int index = 0;
            byte[] bytes = new byte[this.convert.MaxLen];
            int readLen = convert.MaxLen;
            while (index < count)
            {
                if ((index + convert.MaxLen) > count)
                {
                    readLen = count - index;
                }
                // The chunk buffer is reused, and only the first readLen bytes are passed to the
                // converter. A short last chunk is therefore sent without the stale tail.
                Array.Copy(buffer, index, bytes, 0, readLen);
                index += readLen;
                var message = this.convert.ConvertToHCAPMessage(bytes, readLen);
                lock (messageQueue)
                {
                    this.messageQueue.Enqueue(message);
                }
            }
        });
    }
    /// <summary>
    /// In MP3 mode each frame becomes one message, with no splitting.
    /// </summary>
    private void OnMp3FrameReaded(byte[] buffer, int count)
    {
        var message = convert.ConvertToHCAPMessage(buffer, count);
        lock (messageQueue)
        {
            this.messageQueue.Enqueue(message);
        }
    }

    /// <summary>
    /// 读取线程
    /// </summary>
    private async void StartRead()
    {
        // Bytes for ReadDelay of audio. With 16 bits, 44100 Hz and 2 channels at 1000 ms this is
        // 16*44100*2*1/8 = 176400. ReadDelay/1000 is integer division, so a delay below 1000 would
        // give 0.
        int count = (bitDepth * sampleRate * channel * (ReadDelay / 1000)) / 8;
        int readDelay = ReadDelay;
        this.PlaybackState = PlaybackState.Playing;
        // Starts the send loop; its isSendding guard keeps a loop from an earlier song from being
        // doubled.
        this.StartSend();
        // 40*768 = 30720 extra bytes, so each read asks for 207120 bytes at the default format.
        // That is more than one interval of audio, so the queue stays ahead of the sender.
        var buffer = new byte[count + 40 * 768];
        int readLen = count + 40 * 768;
        while (!this.cts.IsCancellationRequested && PlaybackState != PlaybackState.Stopped)
        {
            if (PlaybackState == PlaybackState.Playing)
            {
                try
                {
                    // The bytes returned here are not used further. The messages come from the
                    // reader events subscribed in CreateInputStream.
                    int len = Read(buffer, readLen);
                    UpdateProgress();
                    // End of file. Reading runs ahead of real time, so the song has not finished
                    // sounding yet.
                    if (len == 0)
                    {
                        this.PlaybackState = PlaybackState.Stopped;
                    }
                    await Task.Delay(readDelay);
                }
                catch (Exception e)
                {
                    //读取出错则结束当前歌曲
                    logger.LogError(e.Message);
                    this.PlaybackState = PlaybackState.Stopped;
                }
            }
            else if (PlaybackState == PlaybackState.Paused)
            {
                await Task.Delay(1);
            }
        }
        // After a natural end, waits until the wall clock says the song is over. A command stop
        // skips the wait so the new song starts at once.
        if (!IsCommand)
            await WaitPlayEnd();
        logger.LogDebug("播放结束");
        this.PlaybackStoped();
    }
    void StartPlay()
    {
        this.player = new WasapiOut();
        if (AudioFormat == AudioFormat.Mp3)
        {
            this.player.Init(this.audioFileReader);
        }
        else
        {
            this.player.Init(this.conversionProvider);
        }
        this.player.PlaybackStopped += (object s, StoppedEventArgs e) =>
        {
            this.PlaybackStoped();
        };
        this.StartSend();
        this.player.Play();
    }

    /// <summary>
    /// Reads from the raw reader in MP3 mode, or from the conversion chain in PCM mode.
    /// </summary>
    private int Read(byte[] buffer, int readLen)
    {
        int result = 0;
        if (AudioFormat == AudioFormat.Mp3)
        {
            result = audioFileReader.Read(buffer, 0, readLen);
        }
        else
        {
            result = conversionProvider.Read(buffer, 0, readLen);
        }
        return result;
    }
    async Task WaitPlayEnd()
    {
        // Loops until the remaining time has passed since startPlayTime, updating progress every
        // 500 ms, then waits another 500 ms. Cancellation from Close ends it early.
        while (!this.cts.IsCancellationRequested && DateTime.Now - this.startPlayTime <= this.remainTime)
        {
            await Task.Delay(500);
            this.UpdateProgress();
        }
        await Task.Delay(500);
    }

    /// <summary>
    /// 工控机发送线程
    /// </summary>
    private async void StartSend()
    {
        //上次发送的时间
        var sendtime = DateTime.Now;
        // lastSleepTime and sendtime are assigned but not read for pacing.
        var lastSleepTime = DateTime.Now;
        int count = 0;
        // Only one send loop runs at a time, and it keeps running across songs because it checks
        // the current cts.
        if (isSendding) return;
        while (!this.cts.IsCancellationRequested)
        {
            isSendding = true;
            if (PlaybackState == PlaybackState.Paused)
            {
                await Task.Delay(1);
                continue;
            }
            // Peek, then dequeue under the lock. The peeked message is sent even if a concurrent
            // Clear removed it first.
            if (messageQueue.Count > 0 && messageQueue.TryPeek(out var message))
            {
                try
                {
                    lock (messageQueue)
                    {
                        messageQueue.TryDequeue(out _);
                    }
                }
                catch (Exception e)
                {
                    logger.LogError(e.Message);
                }

                if (message == null) continue;
                try
                {
                    ConnectionPool.GetInstance().Send(message, Priority, TargetType, TargetIds.ToList());
                }
                catch (Exception e)
                {
                    logger.LogError(e.Message);
                }
                // MP3 pacing alternates 14 ms and delay after each message. PCM waits delay after
                // every message. Thread.Sleep blocks the thread running the loop.
                if (this.AudioFormat == AudioFormat.Mp3)
                    if (count == 1)
                    {
                        Thread.Sleep(delay);
                        count = 0;
                    }
                    else
                    {
                        Thread.Sleep(14);
                        count++;
                    }
                else
                {
                    Thread.Sleep(delay);
                }
                sendtime = DateTime.Now;
                continue;
            }
            else
            {
                await Task.Delay(1);
                continue;
            }
        }
        isSendding = false;
    }

    bool isSendding = false;
    /// <summary>
    /// 修改Windows系统的最小定时器间隔
    /// </summary>
    [DllImport("winmm.dll", EntryPoint = "timeBeginPeriod")]
    public static extern uint MM_BeginPeriod(uint uMilliseconds);
    /// <summary>
    /// 修改Windows系统的最小定时器间隔
    /// </summary>
    [DllImport("winmm.dll", EntryPoint = "timeEndPeriod")]
    public static extern uint MM_EndPeriod(uint uMilliseconds);
    /// <summary>
    /// Elapsed = TotalTime - remainTime + time since startPlayTime. With a 200 s song paused at 50
    /// s (remain 150 s) and resumed 10 s ago, this gives 60 s, capped at TotalTime.
    /// </summary>
    private void UpdateProgress()
    {
        if (State != null)
        {
            var currentTime = TotalTime - this.remainTime + (DateTime.Now - startPlayTime);
            if (currentTime > TotalTime) currentTime = TotalTime;//当点击设置CurrentTime会导致currentTime计算出来超出实际时间
            State.CurrentTime = currentTime.TotalSeconds;
            State.TotalTime = audioFileReader.TotalTime.TotalSeconds;
            State.IsPlaying = true;
            State.RemoteTaskReplyType = RemoteTaskReplyType.Ack;
            if (this.RemoteTaskInfo.TaskType != TaskType.OnDemand)
                playTaskController.RemotePalyInfoDelegate?.Invoke(State);
        }
    }

    /// <summary>
    /// Sends a Clone carrying the task info with reply type Notice, so the live State object is not
    /// changed.
    /// </summary>
    public void SendInfo()
    {
        if (this.RemoteTaskInfo.TaskType == TaskType.OnDemand) return;
        var remoteTaskState = State.Clone();
        remoteTaskState.RemoteTaskInfo = RemoteTaskInfo;
        remoteTaskState.RemoteTaskReplyType = RemoteTaskReplyType.Notice;
        playTaskController?.RemotePalyInfoDelegate?.Invoke(remoteTaskState);
        
    }


    /// <summary>
    /// 结束播放
    /// </summary>
    public async void Close()
    {
        // IsClose is set first so that the PlaybackStoped triggered by the ending read loop does
        // not start another song.
        this.IsClose = true;
        this.cts?.Cancel();
        this.PlaybackState = PlaybackState.Stopped;
        this.player?.Stop();
        messageQueue.Clear();
        // Exception is the reply type reported for a closed task.
        State.RemoteTaskReplyType = RemoteTaskReplyType.Exception;
        if (this.RemoteTaskInfo.TaskType != TaskType.OnDemand)
            playTaskController.RemotePalyInfoDelegate?.Invoke(State);
        // The Stop command also schedules a power-off command ten seconds later.
        await SendPlayControlCommand(PlayControlCommand.Stop, 0);
        playTaskController.Players.Remove(this);
        playTaskController.SendMusicName();
        this.Dispose();
    }
    /// <summary>
    /// 暂停播放
    /// </summary>
    public void Pause()
    {
        this.PlaybackState = PlaybackState.Paused;
        this.player?.Pause();
        State.RemoteTaskReplyType = RemoteTaskReplyType.Ack;
        State.IsPlaying = false;
        if (this.RemoteTaskInfo.TaskType != TaskType.OnDemand)
            playTaskController.RemotePalyInfoDelegate?.Invoke(State);
        // Freezes progress. With a 200 s song, remain 200 s and 30 s played, remainTime becomes
        // 170 s. Resume then resets startPlayTime.
        TimeSpan currentTime = TotalTime - this.remainTime + (DateTime.Now - startPlayTime);
        this.remainTime = TotalTime - currentTime;
        this.SendPlayControlCommand(PlayControlCommand.Pause, 0);
    }

    /// <summary>
    /// 继续播放
    /// </summary>
    public async void Resume()
    {
        this.player?.Play();
        this.startPlayTime = DateTime.Now;
        // cts is null or cancelled when no song is running; the current PlayingFile then starts
        // from the beginning.
        if (this.cts == null || this.cts.IsCancellationRequested)//如果播放线程停止了,就要重新启动播放线程
        {
            this.MainThread();
        }
        else
        {
            this.SendPlayControlCommand(PlayControlCommand.Resume, 0);
            // The send loop stays paused for 300 ms after the Resume command goes out.
            await Task.Delay(300);
            this.PlaybackState = PlaybackState.Playing;
        }
    }
    /// <summary>
    /// 设置音量
    /// </summary>
    public void SetVolume(int volume)
    {
        ConnectionPool.GetInstance().SetVolume(volume, Priority, TargetType, TargetIds.ToList());
    }

    /// <summary>
    /// 设置改变进度
    /// </summary>
    public void SetProgress(double timeValue)
    {
        // The target is clamped to the range 0 to TotalTime. Queued audio from the old position is
        // discarded before the restart commands and the seek.
        TimeSpan time = TimeSpan.FromSeconds(timeValue);
        if (time < TimeSpan.Zero)
        {
            time = TimeSpan.Zero;
        }
        else if (time > TotalTime)
        {
            time = TotalTime;
        }
        messageQueue?.Clear();
        // SetPosition resends the format and Start commands, as at song start.
        this.SendPlayControlCommand(PlayControlCommand.SetPosition, 0);
        this.CurrentTime = time;
        // The wall-clock baseline is rebuilt so UpdateProgress reports the new position.
        this.remainTime = TotalTime - this.CurrentTime;
        this.startPlayTime = DateTime.Now;
    }

    internal void Prev(PlayControlCommand playControlCommand)
    {
        // Goes back to the last song in history; with no history it steps the index back, wrapping
        // to the last media.
        if (playHistroy.TryPeek(out var result) && result != null)
        {
            playHistroy.Pop();
            PlayingFile = result;
            CurrentIndex = medias.IndexOf(PlayingFile);
        }
        else
        {
            CurrentIndex--;
            if (CurrentIndex < 0)
            {
                CurrentIndex = medias.Count - 1; 

            }
            PlayingFile = medias[CurrentIndex];
        }
        PlayControlCommand = playControlCommand;
        // No song is running: play the chosen file now. Otherwise stop the read loop and let
        // PlaybackStoped start it.
        if (this.cts == null || this.cts.IsCancellationRequested)
        {
            this.MainThread();
        }
        else
        {
            IsCommand = true;
            Stop();
        }
    }

    internal void Next(PlayControlCommand playControlCommand)
    {
        // Random mode leaves the choice to AutoNext in PlaybackStoped; other modes step forward
        // with wraparound here.
        if (PlayMode != PlayMode.Random)
        {
            playHistroy.Push(PlayingFile);
            CurrentIndex++;
            if (CurrentIndex >= medias.Count)
            {
                CurrentIndex = 0;
            }
            PlayingFile = medias[CurrentIndex];
        }
        PlayControlCommand = playControlCommand;
        if (this.cts == null || this.cts.IsCancellationRequested)
        {
            this.MainThread();
        }
        else
        {
            this.IsCommand = true;
            Stop();

        }

    }
    /// <summary>
    /// Only changes the state flag. StartRead sees it, leaves its loop and calls PlaybackStoped.
    /// </summary>
    private void Stop()
    {
        this.PlaybackState = PlaybackState.Stopped;//在线程中选择下一首并播放
    }

    /// <summary>
    /// Takes effect at the next AutoNext, because PlayMode reads State.
    /// </summary>
    public void SetPlayMode(PlayMode playMode)
    {
        State.PlayMode = playMode;
        if (RemoteTaskInfo.TaskType != TaskType.OnDemand)
            playTaskController.RemotePalyInfoDelegate?.Invoke(State);
    }

    /// <summary>
    /// An out-of-range index is logged and ignored, and the current song keeps playing.
    /// </summary>
    internal void SelectMedia(int index, PlayControlCommand playControlCommand)
    {
        if (index < 0 || index >= medias.Count)
        {
            logger.LogWarning("选择的歌曲序号超出范围:" + index);
            return;
        }
        playHistroy.Push(PlayingFile);
        PlayingFile = medias[index];
        CurrentIndex = index;
        this.PlayControlCommand = playControlCommand;
        if (this.cts == null || this.cts.IsCancellationRequested)
        {
            this.MainThread();
        }
        else
        {
            this.IsCommand = true;
            this.Stop();
        }
    }
    /// <summary>
    /// The address values passed to the builders are not interpreted here. Start and SetPosition
    /// share StartPlayCommand; other commands send one message each.
    /// </summary>
    private async Task SendPlayControlCommand(PlayControlCommand cmd, int value)
    {
        if (cmd == PlayControlCommand.Pause)
        {
            var pauseMessage = PlayControlBuilder.Pause(65535, 65535, Priority);
            this.SendCommand(pauseMessage);
        }
        else if (cmd == PlayControlCommand.Resume)
        {
            var resumeMessage = PlayControlBuilder.Resume(65535, 65535, Priority);
            this.SendCommand(resumeMessage);
        }
        else if (cmd == PlayControlCommand.Stop)
        {
            var stopMessage = PlayControlBuilder.Stop(65535, 65535, Priority);
            this.SendCommand(stopMessage);
            var powerOff = ConfigBuilder.PowerOffCmd(0xFFFF, 0);
            // The power-off command runs on a background task ten seconds after Stop, whatever
            // happens to this task in the meantime.
            Task.Run(async () =>
            {
                await Task.Delay(10000);
                this.SendCommand(powerOff);
            });
        }
        else if (cmd == PlayControlCommand.SetVolume)
        {
            var volume = value;
            var setVolume = ConfigBuilder.VolConfCmd(HeadType.HostToTerm, volume, 0, 65535);

            this.SendCommand(setVolume);
        }
        else if (cmd == PlayControlCommand.Start)
        {
            await this.StartPlayCommand();
        }
        else if (cmd == PlayControlCommand.SetPosition)
        {
            await this.StartPlayCommand();
        }
    }

    /// <summary>
    /// Announces MP3 or PCM, then Start, with 10 ms gaps so the two commands go out in that order
    /// before audio follows.
    /// </summary>
    private async Task StartPlayCommand()
    {

        if (AudioFormat == AudioFormat.Mp3)
        {
            var messageMp3 = PlayControlBuilder.PlayMp3(65535, 65535, Priority);
            this.SendCommand(messageMp3);
        }
        else if (AudioFormat == AudioFormat.PCM)
        {
            var messagePcm = PlayControlBuilder.PlayPCM(65535, 65535, Priority);
            this.SendCommand(messagePcm);
        }
        await Task.Delay(10);
        var messageStart = PlayControlBuilder.Start(65535, 65535, Priority);
        this.SendCommand(messageStart);
        await Task.Delay(10);
    }
    private void SendCommand(byte[] message)
    {
        ConnectionPool.GetInstance().SendCommand(message, TargetType, TargetIds.ToList(), Priority, true);
    }

    /// <summary>
    /// Releases only the reader and converter. It runs at every song end, and again on Close.
    /// </summary>
    public void Dispose()
    {
        audioFileReader?.Dispose();
        conversionProvider?.Dispose();
    }

    /// <summary>
    /// Only updates State, so it applies when CreateInputStream next opens a file.
    /// </summary>
    internal void SetAudioFormat(bool isPCM)
    {
        State.UsePCM = isPCM;
    }

    /// <summary>
    /// Groups map to their Id values. Every other target type, including All, maps Terms to
    /// IdAddress.
    /// </summary>
    public IEnumerable<int> TargetIds
    {
        get
        {
            if (TargetType == TargetType.Group)
            {
                return Groups.Select(g => g.Id);
            }
            else
            {
                return Terms.Select(t => t.IdAddress);
            }
        }
    }
    /// <summary>
    /// Applies at the next file open, and only on the PCM path, because MP3 mode takes the format
    /// from the file.
    /// </summary>
    internal void SetWaveFormat(WaveFormatInfo waveFormat)
    {
        sampleRate = waveFormat.SampleRate;
        bitDepth = waveFormat.BitDepth;
        channel = waveFormat.Channel;
    }

    public RepeatedField<GroupData> Groups => RemoteTaskInfo.Groups;
    public RepeatedField<TermInfo> Terms => RemoteTaskInfo.Terms;
    public TargetType TargetType => RemoteTaskInfo.TargetType;

    private RepeatedField<MediaData> medias => RemoteTaskInfo.MediaDatas;
    public TimeTask TimeTask { get; set; }

    public int Priority => RemoteTaskInfo.Priority;
    public bool UsePCM => State.UsePCM;
    public RemoteTaskState State { get; private set; }

    public PlayMode PlayMode => State.PlayMode;

    public PlaybackState PlaybackState { get; set; }
    public AudioFormat AudioFormat { get; private set; }
    /// <summary>
    /// 0 until a file has been opened.
    /// </summary>
    public TimeSpan TotalTime => audioFileReader?.TotalTime ?? TimeSpan.Zero;
    /// <summary>
    /// The setter seeks the open reader and requires one to exist.
    /// </summary>
    public TimeSpan CurrentTime { get => audioFileReader?.CurrentTime ?? TimeSpan.Zero; set => audioFileReader.CurrentTime = value; }

    private int sampleRate = 44100;
    private int bitDepth = 16;
    private int channel = 2;

    /// <summary>
    /// Stored in State so that index changes are part of the reported state.
    /// </summary>
    public int CurrentIndex { get => State.Index; set => State.Index = value; }

    public int TaskId => RemoteTaskInfo.TaskId;
}
