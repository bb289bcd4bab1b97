/*
 * Contract for sending command bytes over every network card or by multicast.
 */
using System.Net;

namespace Swan.IPCAS.Server.Services.Network;

/// <summary>
/// 多网卡发送服务
/// </summary>
public interface ISocketService
{
    /// <summary>
    /// Sends the message to the endpoint through each network card.
    /// </summary>
    void MultiNetworkCard(byte[] message, IPEndPoint iPEndPoint);
    void MulticastCommand(byte[] message);
}
