/*
 * Wraps a PlayTask so on-demand playback can be driven by command names. CommandHandler looks up a
 * public method of this class by name through reflection and queues it, and a background loop
 * started in the constructor takes queued methods one at a time and invokes them with a 100 ms gap
 * between them. playbackState follows Playing, Paused and Stopped, so Pause and Resume act only
 * from the matching state, and the task's PlayStopAction sets it back to Stopped. Stop closes the
 * task, drops pending commands and ends the loop.
 */
using System.Collections.Generic;
using System.Reflection;
using NAudio.Wave;
using Swan.IPCAS.Protobuf;

namespace Swan.IPACS.Command.Controller.PlayService;

public class OnDemandPlayer
{
    /// <summary>
    /// PlayTask实例
    /// </summary>
    private PlayTask task;

    /// <summary>
    /// 开始播放时间
    /// </summary>
    public DateTime StartTime { get; private set; }

    public int TargetId;

    /// <summary>
    /// 当前播放的终端类型或者群组ID
    /// </summary>
    public int termType { get; private set; }

    /// <summary>
    /// Returns null while no task is held, and an assignment is then ignored.
    /// </summary>
    public Action<byte[]> SendMediaNameDelegate
    {
        get => task?.SendMediaNameDelegate;
        set
        {
            if (task != null) task.SendMediaNameDelegate = value;
        }
    }

    /// <summary>
    /// CommandHandler fills this queue, the loop in StartInvokeCommad drains it, and Stop empties
    /// it.
    /// </summary>
    private Queue<MethodInfo> methodQueue = new Queue<MethodInfo>();

    public OnDemandPlayer(PlayTask task, int targetType, int targetId)
    {
        this.task = task;
        // cts has to exist before StartInvokeCommad runs, because its loop checks cts on every
        // pass.
        cts = new();
        termType = targetType;
        this.StartTime = DateTime.Now;
        TargetId = targetId;
        // When the task ends on its own, playbackState becomes Stopped, so a later Resume restarts
        // through StartPlay instead of resuming.
        this.task.PlayStopAction += PlayStopHandler;
        StartInvokeCommad();
    }

    private CancellationTokenSource cts;

    private async void StartInvokeCommad()
    {
        await Task.Run(async () =>
        {
            while (!cts.IsCancellationRequested)
            {
                // While the queue is empty the loop polls about once a millisecond until Stop
                // cancels cts.
                if (methodQueue.Count > 0 && methodQueue.TryDequeue(out var command) && command != null)
                {
                    // Commands are invoked with no arguments, so the useful names are
                    // parameterless methods such as "Pause" or "Next".
                    command.Invoke(this, null);
                    //防止EnumPlay()与EnumPause()相互打断
                    await Task.Delay(100);
                }
                else
                {
                    await Task.Delay(1);
                }
            }
        });
    }

    /// <summary>
    /// 处理播放控制指令
    /// </summary>
    /// <param name="commandName"></param>
    public void CommandHandler(string commandName)
    {
        // An unknown name gives null and is dropped without queuing anything.
        MethodInfo methodInfo = GetType().GetMethod(commandName);
        if (methodInfo == null) return;
        methodQueue.Enqueue(methodInfo);
    }

    /// <summary>
    /// 播放完成事件处理
    /// </summary>
    private void PlayStopHandler()
    {
        playbackState = PlaybackState.Stopped;
    }

    /// <summary>
    /// 开始播放
    /// </summary>
    public void StartPlay()
    {
        playbackState = PlaybackState.Playing;
        this.task.MainThread();
    }

    /// <summary>
    /// 停止播放
    /// </summary>
    public void Stop()
    {
        task.Close();
        methodQueue.Clear();
        // After this no later command is processed, because the loop has ended.
        cts.Cancel();
    }

    /// <summary>
    /// 暂停
    /// </summary>
    public void Pause()
    {
        if (playbackState == PlaybackState.Playing)
        {
            playbackState = PlaybackState.Paused;
            this.task.Pause();
        }
    }

    /// <summary>
    /// 继续
    /// </summary>
    public void Resume()
    {
        if (playbackState == PlaybackState.Paused)
        {
            playbackState = PlaybackState.Playing;
            this.task.Resume();
        }
        else if (playbackState == PlaybackState.Stopped)
        {
            this.StartPlay();
        }
    }

    /// <summary>
    /// 下一首
    /// </summary>
    public void Next()
    {
        // Next and Prev mark Playing whatever the earlier state was, including Paused or Stopped.
        playbackState = PlaybackState.Playing;
        task.Next(PlayControlCommand.PlayControlNext);
    }

    /// <summary>
    /// 上一首
    /// </summary>
    public void Prev()
    {
        playbackState = PlaybackState.Playing;
        task.Prev(PlayControlCommand.PlayControlLast);
    }

    /// <summary>
    /// 顺序播放
    /// </summary>
    public void InOrder()
    {
        // The play-mode setters leave playbackState unchanged.
        task.SetPlayMode(PlayMode.Normal);
    }

    /// <summary>
    /// 随机播放
    /// </summary>
    public void Ramdon()
    {
        task.SetPlayMode(PlayMode.Random);
    }

    /// <summary>
    /// 单曲循环
    /// </summary>
    public void SingleCycle()
    {
        task.SetPlayMode(PlayMode.CurrentLoop);
    }

    /// <summary>
    /// 列表循环
    /// </summary>
    public void Cycle()
    {
        task.SetPlayMode(PlayMode.AllLoop);
    }

    public void Single()
    {
        task.SetPlayMode(PlayMode.Single);
    }
    /// <summary>
    /// 播放状态
    /// </summary>
    public PlaybackState playbackState;
}
