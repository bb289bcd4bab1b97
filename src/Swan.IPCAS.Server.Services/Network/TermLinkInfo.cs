/*
 * Represents one terminal connection: the Term it serves, the socket used to reach it, a priority
 * gate for streamed data and a queue of commands. Data goes out over TCP when SetTCPClient was
 * called and the client is connected, otherwise through UdpClient to Term.IPAddress:Port, and
 * lastly through a bare connected TcpClient. The Term constructor starts two background loops that
 * share cts: one counts the priority hold down every 20 ms, and the other sends one queued command
 * per 20 ms. Dispose cancels both loops, releases the sockets and drops any queued commands.
 */
using Microsoft.Extensions.Logging;
using Swan.IPCAS.Protobuf;
using Furion;
using Swan.IPCAS.Server.Database.Entitys.Terms;
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Net;

namespace Swan.IPCAS.Server.Services.Network
{
    public class TermLinkInfo : IDisposable
    {
        private ILogger<TermLinkInfo> logger;
        public TcpClient? TcpClient { get; private set; }
        /// <summary>
        /// Stays Udp until SetTCPClient switches it; the TcpClient constructor leaves it as Udp.
        /// </summary>
        private ProtocolType ProtocolType = ProtocolType.Udp;
        private UdpClient? UdpClient { get; set; }
        public Term Term { get; private set; }

        /// <summary>
        /// Countdown in 20 ms steps. Each accepted Send sets it to 50, so a priority is held for
        /// about one second after the last accepted send. tick and CurrentPriority are changed
        /// under tickLock.
        /// </summary>
        private int tick = 0;
        public int CurrentPriority = 0;
        private readonly object tickLock = new object();

        private ConcurrentQueue<CommandInfo> commandQueue = new ConcurrentQueue<CommandInfo>();

        CancellationTokenSource cts;

        public TermLinkInfo(Term term)
        {
            logger = App.GetService<ILogger<TermLinkInfo>>();
            Term = term;
            TimeTick();
        }

        public TermLinkInfo(TcpClient client)
        {
            logger = App.GetService<ILogger<TermLinkInfo>>();
            TcpClient = client;
            // Placeholder Term with IdAddress 0 until UpdateTerm is called. No loops are started
            // for this kind of link.
            Term = new Term
            {
                Id = 0,
                IdAddress = 0,
                Name = ""
            };
        }

        /// <summary>
        /// 设置使用udp链接
        /// </summary>
        public void SetUDPClient()
        {
            if (UdpClient == null)
                UdpClient = new UdpClient();
        }

        public void SetTCPClient(TcpClient tcpClient)
        {
            this.TcpClient = tcpClient;
            this.ProtocolType = ProtocolType.Tcp;
            // Disables Nagle batching, so small packets are sent immediately instead of waiting to
            // be combined.
            tcpClient.NoDelay = true;
        }
        public void StopTick()
        {
            cts?.Cancel();
        }

        private void TimeTick()
        {
            cts = new CancellationTokenSource();

            Task.Factory.StartNew(async () =>
            {
                while (!cts.IsCancellationRequested)
                {
                    await Task.Delay(20);
                    lock (tickLock)
                    {
                        if (tick > 0)
                            tick--;
                        // When the countdown reaches 0, any priority is accepted again. For
                        // example, a priority-5 send sets tick to 50; after about 50 iterations
                        // (longer if the timer is coarse), CurrentPriority drops to 0.
                        if (tick == 0)
                        {
                            CurrentPriority = 0;
                        }
                    }
                }
            });
            Task.Run(async () =>
            {
                while (!cts.IsCancellationRequested)
                {
                    // Only one command is sent per iteration, which caps the rate at roughly 50
                    // commands per second per link.
                    if (commandQueue.Count > 0)
                    {
                        if (commandQueue.TryDequeue(out CommandInfo? command)&&command!=null)
                        {
                            // Commands that use priority go through the gate and can be dropped;
                            // the others are written unconditionally.
                            if (command.UsePriority)
                            {
                                Send(command.Message, command.Priority);
                            }
                            else
                            {
                                Send(command.Message);
                            }
                        }
                    }
                    await Task.Delay(20);
                }
            });
        }

        public void CommandEnqueue(byte[] message, int priority = 0,bool usePriority =true)
        {
            var commandInfo = new CommandInfo
            {
                Message = message,
                Priority = priority,
                UsePriority = usePriority
            };
            commandQueue.Enqueue(commandInfo);
        }

        public void UpdateTerm(Term term)
        {
            this.Term = term;
        }

        /// <summary>
        /// IsCommand bypasses the gate. Otherwise data is sent only when priority &gt;=
        /// CurrentPriority, and an accepted send takes the gate. For example, with the current
        /// priority at 3, a send at 2 is dropped, while a send at 3 goes out and resets tick to 50.
        /// </summary>
        public void Send(byte[] message, int priority = 0,bool IsCommand =false)
        {
            if (IsCommand)
            {
                Send(message);
            }
            else
            {
                lock (tickLock)
                {
                    if (priority >= this.CurrentPriority)
                    {
                        this.tick = 50;
                        this.CurrentPriority = priority;
                        Send(message);
                    }
                }
            }
        }

        /// <summary>
        /// This is async void, so the write is started inside the caller's lock but finishes later;
        /// errors are only logged.
        /// </summary>
        private async void Send(byte[] message)
        {
            try
            {
                if (ProtocolType == ProtocolType.Tcp && TcpClient != null && TcpClient.Connected)
                {
                    await TcpClient.GetStream().WriteAsync(message);
                    return;
                }
                else if (UdpClient != null)
                {
                    // Reads the address and port from the current Term, so an UpdateTerm that
                    // changes them redirects later sends.
                    await UdpClient.SendAsync(message, message.Length, Term.IPAddress, Term.Port);
                    return;
                }
                else if (TcpClient != null && TcpClient.Connected)
                {
                    await TcpClient.GetStream().WriteAsync(message);
                    return;
                }
            }
            catch (Exception e)
            {
                logger.LogError(e.Message);
            }
        }

        public void Dispose()
        {
            this.StopTick();
            UdpClient?.Dispose();
            TcpClient?.Dispose();

            commandQueue.Clear();
        }
    }

    /// <summary>
    /// One queued item: the bytes, plus the priority used only when UsePriority is true.
    /// </summary>
    internal class CommandInfo
    {
        public byte[] Message { get; set; }
        public int Priority { get; set; }
        public bool UsePriority { get; set; }
    }
}
