/*
 * Streams queued audio for one task to its target terminals and sends that task's play-control
 * commands. Other code enqueues AudioBuffer items into AudioBuffers. StartSendAudio runs a
 * background loop until Cts is cancelled: it drops repeated keys, wraps the data in HCAP messages
 * via HCAPAudioConvert, and sends them through the ConnectionPool singleton with the task's
 * priority and targets, pacing each send with a delay. SendPlayControlCommand builds command bytes
 * with PlayControlBuilder or ConfigBuilder and sends them through the same pool; commands that
 * start playback clear the queue afterwards.
 */
using Furion;

using Microsoft.Extensions.Logging;

using Swan.IPCAS.Audio;
using Swan.IPCAS.Command;
using Swan.IPCAS.Protobuf;
using Swan.IPCAS.Server.Services.Network;
using Swan.IPCAS.Server.Services.Terms;

using System.Collections.Concurrent;
using System.Runtime.InteropServices;

using AudioFormat = Swan.IPCAS.Protobuf.AudioFormat;

namespace Swan.IPCAS.Server.Services
{
    public class SendAudioHandler
    {
        /// <summary>
        /// The loop reads this field on every pass, so cancelling it, or replacing it with a
        /// cancelled source, ends sending.
        /// </summary>
        public CancellationTokenSource Cts;
        /// <summary>
        /// Thread-safe queue, so producers can enqueue while the send loop dequeues on another
        /// thread.
        /// </summary>
        public readonly ConcurrentQueue<AudioBuffer> AudioBuffers;
        public readonly TargetType TargetType;
        public readonly List<int> TargetIds;
        public readonly int Id;
        public readonly int Priority;
        public bool IsPause { get; private set; } = false;
        private readonly HCAPAudioConvert hCAPAudioConvert;
        private readonly AudioFormat audioFormat;
        /// <summary>
        /// Pause in milliseconds between paced sends, taken from the converter at construction.
        /// </summary>
        private int delay;

        private readonly ILogger logger;
        private readonly ITermService termServer;

        /// <summary>
        /// Services come from Furion's App rather than constructor injection. TargetIds is copied
        /// into its own list, so later changes to the request do not affect it.
        /// </summary>
        public SendAudioHandler(CancellationTokenSource cts, AudioPackageRequest audioPackage)
        {
            logger = App.GetService<ILogger<SendAudioHandler>>();
            termServer = App.GetService<ITermService>();
            Cts = cts;
            AudioBuffers = new ConcurrentQueue<AudioBuffer>();
            TargetType = audioPackage.TargetType;
            TargetIds = audioPackage.TargetIds.ToList();
            Priority = audioPackage.Priority;
            audioFormat = audioPackage.AudioFormat;
            Id = audioPackage.TaskId;

            hCAPAudioConvert =
                new HCAPAudioConvert(audioPackage.WaveFormat.SampleRate,
                                    audioPackage.WaveFormat.BitDepth,
                                    audioPackage.WaveFormat.Channel,
                                    audioPackage.AudioFormat,
                                    audioPackage.Priority);
            delay = hCAPAudioConvert.delay;
            // timeBeginPeriod(1) asks Windows for 1 ms timer resolution, so the short Task.Delay
            // and Thread.Sleep waits used for pacing land closer to their requested length. It is
            // guarded because winmm.dll exists only on Windows.
            if (OperatingSystem.IsWindows()) _ = MM_BeginPeriod(1);

        }

        [DllImport("winmm.dll", EntryPoint = "timeBeginPeriod")]
        public static extern uint MM_BeginPeriod(uint uMilliseconds);
        [DllImport("winmm.dll", EntryPoint = "timeEndPeriod")]
        public static extern uint MM_EndPeriod(uint uMilliseconds);

        public void Pause()
        {
            IsPause = true;
        }

        public void Resume()
        {
            IsPause = false;
        }

        public void StartSendAudio()
        {
            // Captured once, so the logged interval is time since the loop started.
            // span.Milliseconds is only the 0–999 millisecond component of that span; for example,
            // 2.5 s logs 500.
            DateTime start = DateTime.Now;
            // Recent buffer keys, used only by the loop below to skip duplicates.
            List<int> keys = new();
            _ = Task.Run(async () =>
              {
                  int insert = 0;
                  while (Cts.IsCancellationRequested == false)
                  {
                      if (AudioBuffers.Count > 0 && AudioBuffers.TryDequeue(out var audioBuffer))
                      {
                          if (audioBuffer is null) { continue; }
                          // A key already in the window is dropped. Once 100 keys are stored, the
                          // list is cleared before adding the next one, so a repeat of a key seen
                          // before the clear is sent again.
                          if (keys.Contains(audioBuffer.Key)) { continue; }
                          if (keys.Count >= 100) keys.Clear();
                          keys.Add(audioBuffer.Key);
                          // In MP3 mode each buffer becomes exactly one message, however large it
                          // is.
                          if (audioFormat == AudioFormat.Mp3)
                          {
                              if (hCAPAudioConvert is not null)
                              {
                                  var message = hCAPAudioConvert.ConvertToHCAPMessage(audioBuffer.Data, audioBuffer.Count, insert);
                                  ConnectionPool.GetInstance().Send(message, Priority, TargetType, TargetIds);
                              }
                              else
                              {
                                  ConnectionPool.GetInstance().Send(audioBuffer.Data, Priority, TargetType, TargetIds);
                              }

                              // insert alternates 0 and 1. After a message sent with 0, the loop
                              // waits 14 ms and sets 1; after one sent with 1, it waits delay and
                              // resets to 0. Two messages therefore go out per cycle of 14 + delay
                              // ms.
                              if (insert == 1)
                              {
                                  await Task.Delay(delay);
                                  insert = 0;
                              }
                              else
                              {
                                  await Task.Delay(14);
                                  insert++;
                              }
                          }
                          else
                          {
                              // For other formats the buffer is cut into chunks of at most MaxLen
                              // bytes. insert is never changed on this path, so it stays 0 for a
                              // handler whose format is not MP3.
                              var temp = audioBuffer.Data;
                              int count = audioBuffer.Count;
                              if (hCAPAudioConvert is not null)
                              {
                                  byte[] messageTemp = new byte[hCAPAudioConvert.MaxLen];
                                  int maxLen = hCAPAudioConvert.MaxLen;
                                  DateTime end = DateTime.Now;
                                  var span = end - start;
                                  logger?.LogDebug($"格式{hCAPAudioConvert.AudioFormat};采样率：{hCAPAudioConvert.SampleRate};缓存数量{AudioBuffers.Count};发送间隔{span.Milliseconds}");
                                  // Example: count 1000 and maxLen 400 give chunks of 400, 400 and
                                  // 200, because for i = 2, 3 × 400 exceeds 1000. A count of 0
                                  // sends nothing.
                                  for (int i = 0; i * maxLen < count; i++)
                                  {
                                      if ((i + 1) * maxLen > count)
                                      {
                                          int len = count - (i * maxLen);
                                          // messageTemp is reused for every chunk, so bytes past
                                          // len keep values from the previous chunk; only len is
                                          // passed to the converter.
                                          Array.Copy(temp, i * maxLen, messageTemp, 0, len);
                                          var hmessage = hCAPAudioConvert.ConvertToHCAPMessage(messageTemp, len, insert);
                                          ConnectionPool.GetInstance().Send(hmessage, Priority, TargetType, TargetIds);
                                      }
                                      else
                                      {
                                          Array.Copy(temp, i * maxLen, messageTemp, 0, maxLen);
                                          var hmessage = hCAPAudioConvert.ConvertToHCAPMessage(messageTemp, maxLen, insert);
                                          ConnectionPool.GetInstance().Send(hmessage, Priority, TargetType, TargetIds);
                                      }
                                      // Thread.Sleep blocks the worker thread for delay after
                                      // every chunk, unlike the awaited delays on the MP3 path.
                                      Thread.Sleep(delay);
                                  }
                              }
                              else
                              {
                                  ConnectionPool.GetInstance().Send(temp, Priority, TargetType, TargetIds);
                              }

                          }

                      }
                      else
                      {
                          // An empty queue is polled every 1 ms rather than awaited.
                          await Task.Delay(1);
                      }
                  }
              });
        }

        /// <summary>
        /// value is read only for SetVolume. Every command is sent to the handler's TargetType and
        /// TargetIds.
        /// </summary>
        public async Task SendPlayControlCommand(PlayControlCommand cmd, int value)
        {
            if (cmd == PlayControlCommand.Pause)
            {
                var pauseMessage = PlayControlBuilder.Pause(65535, 65535, Priority);
                SendCommand(pauseMessage);
                // The pause command goes out before the local flag is set.
                Pause();
            }
            else if (cmd == PlayControlCommand.Resume)
            {
                var resumeMessage = PlayControlBuilder.Resume(65535, 65535, Priority);
                SendCommand(resumeMessage);
                // The flag is cleared only 300 ms after the resume command is sent.
                await Task.Delay(300);
                Resume();
            }
            else if (cmd == PlayControlCommand.Stop)
            {
                var Stop = PlayControlBuilder.Stop(65535, 65535, Priority);
                SendCommand(Stop);
                var powerOff = ConfigBuilder.PowerOffCmd(65535, 0);
                // Power-off is sent 10 s after stop on a detached task. Cts does not cancel it, so
                // it fires even if later commands follow.
                _ = Task.Run(async () =>
                  {
                      await Task.Delay(10000);
                      SendCommand(powerOff);
                  });



            }

            else if (cmd == PlayControlCommand.SetVolume)
            {
                int volume = value;
                var setVolume = ConfigBuilder.VolConfCmd(HeadType.HostToTerm, volume, 0, 65535);
                SendCommand(setVolume);
            }
            else if (cmd == PlayControlCommand.ChangePlaying)
            {
                // ChangePlaying restarts playback, drops any queued audio and clears the pause
                // flag. Play and Replay below do the same but leave the flag as it is.
                await StartPlayCommand();
                AudioBuffers.Clear();
                Resume();
            }
            else if (cmd == PlayControlCommand.Play)
            {
                await StartPlayCommand();
                AudioBuffers.Clear();
            }
            else if (cmd == PlayControlCommand.Replay)
            {
                await StartPlayCommand();
                AudioBuffers.Clear();
            }
        }
        /// <summary>
        /// Sends the format-specific play command (only MP3 and PCM have one), waits 10 ms, sends
        /// Start, then waits 10 ms more before the caller clears the queue.
        /// </summary>
        private async Task StartPlayCommand()
        {
            if (audioFormat == AudioFormat.Mp3)
            {
                var messageMp3 = PlayControlBuilder.PlayMp3(65535, 65535, Priority);
                SendCommand(messageMp3);
            }
            else if (audioFormat == AudioFormat.Pcm)
            {
                var messagePcm = PlayControlBuilder.PlayPCM(65535, 65535, Priority);
                SendCommand(messagePcm);
            }
            await Task.Delay(10);
            var messageStart = PlayControlBuilder.Start(65535, 65535, Priority);
            SendCommand(messageStart);
            await Task.Delay(10);
        }

        private void SendCommand(byte[] message)
        {
            // Copies TargetIds on each call, so the pool receives its own list.
            ConnectionPool.GetInstance().SendCommand(message, TargetType, TargetIds.ToList(), 0);
        }


    }

    /// <summary>
    /// Holds a byte array together with an offset and count into it; all three are fixed at
    /// construction.
    /// </summary>
    public class SendingEventArgs
    {
        public byte[] Message { get; }
        public int Offset { get; }
        public int Count { get; }

        public SendingEventArgs(byte[] message, int offset, int count)
        {
            Message = message;
            Offset = offset;
            Count = count;
        }
    }
}
