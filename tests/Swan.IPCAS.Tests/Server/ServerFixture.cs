/*
 * Starts one shared server for the "Server" test collection. It moves the working directory into a
 * fresh temp folder and builds the host through IPCASServerHost.Build, using in-memory settings
 * that put every port on loopback. It then starts the host, waits until the command listeners are
 * bound and opens a gRPC channel. Tests reach the running host through Channel for RPCs,
 * CommandEndPoint for raw command frames, and Db or DbAsync for scoped services. DisposeAsync
 * undoes these steps in reverse and restores the working directory. InitializeAsync must therefore
 * run before anything reads Host or Channel.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Grpc.Core;
using Grpc.Net.Client;
using Microsoft.AspNetCore.Builder;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Swan.IPCAS.Protobuf;
using Swan.IPCAS.Server;
using Xunit;

// 服务器用进程级单例（ConnectionPool、PlayTaskService…）与相对路径的数据库：测试依次运行
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Swan.IPCAS.Tests.Server;

/// <summary>
/// xUnit creates a single ServerFixture for every class marked [Collection("Server")] and shares it
/// among them; the body stays empty because only the attribute and the interface matter.
/// </summary>
[CollectionDefinition("Server")]
public class ServerCollection : ICollectionFixture<ServerFixture>
{
}

/// <summary>
/// 由 Program.cs 的 IPCASServerHost 建起的服务器，全部端口在回环上，数据库在临时目录
/// </summary>
public sealed class ServerFixture : IAsyncLifetime
{
    /// <summary>
    /// Captured when the fixture is constructed, before InitializeAsync changes the process-wide
    /// working directory, so DisposeAsync can put it back.
    /// </summary>
    private readonly string oldDirectory = Environment.CurrentDirectory;
    public DirectoryInfo Folder { get; } = Directory.CreateTempSubdirectory("ipcas");
    public WebApplication Host { get; private set; } = null!;
    /// <summary>
    /// Each port property calls FreePort once at construction, so the same number goes into the
    /// server configuration and to the tests for the fixture's whole lifetime.
    /// </summary>
    public int GrpcPort { get; } = FreePort();
    public int CommandPort { get; } = FreePort();
    public int EnumPort { get; } = FreePort();
    public int MulticastPort { get; } = FreePort();
    public GrpcChannel Channel { get; private set; } = null!;
    public IPEndPoint CommandEndPoint => new(IPAddress.Loopback, CommandPort);

    public async Task InitializeAsync()
    {
        // The server opens its database by a relative path, so switching here places database.db
        // inside Folder, where StartTests looks for it.
        Environment.CurrentDirectory = Folder.FullName;
        Host = IPCASServerHost.Build([], c => c.AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["GrpcPort"] = GrpcPort.ToString(),
            ["CommandRecivePort"] = CommandPort.ToString(),
            ["CommandServerEnumPort"] = EnumPort.ToString(),
            ["CommandMulticastPort"] = MulticastPort.ToString(),
            ["MulticastAddress"] = "127.0.0.1",
            ["Logging:LogLevel:Default"] = "Warning",
        }));
        await Host.StartAsync();
        // 监听器在后台服务里绑定端口：等到 UDP 与 TCP 都在监听
        IPGlobalProperties net = IPGlobalProperties.GetIPGlobalProperties();
        // Polls every 100 ms for at most 100 rounds (about 10 seconds) until CommandPort shows
        // both a UDP and a TCP listener; if that never happens the loop just ends and setup
        // carries on.
        for (int i = 0; i < 100 && !(net.GetActiveUdpListeners().Any(e => e.Port == CommandPort) && net.GetActiveTcpListeners().Any(e => e.Port == CommandPort)); i++)
        {
            await Task.Delay(100);
        }
        // The http scheme makes the channel use unencrypted HTTP/2 to GrpcPort.
        Channel = GrpcChannel.ForAddress($"http://127.0.0.1:{GrpcPort}");
    }

    public async Task DisposeAsync()
    {
        Channel.Dispose();
        // Stopping gets 5 seconds before the token cancels it.
        await Host.StopAsync(new CancellationTokenSource(5000).Token);
        await Host.DisposeAsync();
        // Pooled SQLite connections can keep the database file open after the host is gone;
        // clearing the pools releases them before the working directory is restored.
        SqliteConnection.ClearAllPools();
        Environment.CurrentDirectory = oldDirectory;
    }

    /// <summary>
    /// 通过 UserRpc.Login 登录，返回带 Bearer 令牌的调用头
    /// </summary>
    public async Task<Metadata> LoginAsync(string user = "admin", string password = "admin")
    {
        LoginReply reply = await new UserRpc.UserRpcClient(Channel).LoginAsync(new LoginRequest { UserName = user, Password = password });
        // A refused login fails the test here, so callers only ever receive a usable header.
        Assert.True(reply.IsSuccess);
        return new Metadata { { "Authorization", "Bearer " + reply.Token } };
    }

    /// <summary>
    /// 在主机的一个新作用域里读写（如同一次请求）
    /// </summary>
    public T Db<T>(Func<IServiceProvider, T> use)
    {
        using IServiceScope scope = Host.Services.CreateScope();
        // Services resolved from the provider are disposed with the scope as soon as use returns,
        // so the result should not keep hold of them.
        return use(scope.ServiceProvider);
    }

    public async Task DbAsync(Func<IServiceProvider, Task> use)
    {
        using IServiceScope scope = Host.Services.CreateScope();
        // Awaited inside the using block so the scope stays alive until the asynchronous work has
        // finished.
        await use(scope.ServiceProvider);
    }

    /// <summary>
    /// 等到条件成立，最多 ms 毫秒
    /// </summary>
    public static async Task<bool> Eventually(Func<bool> check, int ms = 3000)
    {
        // Checks every 50 ms and counts only the delays, so ms = 3000 allows at most 60 waits; the
        // final check on return decides the result even after a timeout.
        for (int waited = 0; waited < ms && !check(); waited += 50)
        {
            await Task.Delay(50);
        }
        return check();
    }

    private static int FreePort()
    {
        // Binding to port 0 lets the operating system pick an unused port; the socket is released
        // on return so the server can bind that number.
        using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        return ((IPEndPoint)udp.Client.LocalEndPoint!).Port;
    }
}
