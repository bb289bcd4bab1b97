using Microsoft.Extensions.Configuration;

namespace Swan.IPCAS.Server.Core.Utils;

/// <summary>
/// 服务端口与多播地址配置（appsettings.json 顶层同名键），以单例注入
/// </summary>
public class ConfigurantionHandler
{
    private readonly IConfiguration configuration;

    public ConfigurantionHandler(IConfiguration configuration)
    {
        this.configuration = configuration;
    }

    /// <summary>
    /// 接收终端命令的端口
    /// </summary>
    public string CommandRecivePort => configuration[nameof(CommandRecivePort)];

    /// <summary>
    /// 向终端发送命令的端口
    /// </summary>
    public string CommandSendPort => configuration[nameof(CommandSendPort)];

    /// <summary>
    /// 服务器枚举端口
    /// </summary>
    public string CommandServerEnumPort => configuration[nameof(CommandServerEnumPort)];

    /// <summary>
    /// 多播命令端口
    /// </summary>
    public string CommandMulticastPort => configuration[nameof(CommandMulticastPort)];

    /// <summary>
    /// gRPC 端口
    /// </summary>
    public string GrpcPort => configuration[nameof(GrpcPort)];

    /// <summary>
    /// 多播地址（未配置时为本机回环地址）
    /// </summary>
    public string MulticastAddress => configuration[nameof(MulticastAddress)] ?? "127.0.0.1";
}
