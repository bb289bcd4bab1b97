/*
 * Sends one UDP datagram to a fixed endpoint.
 */
using System.Net;
using System.Net.Sockets;

namespace Swan.IPCAS.Server.Services.Network;

/// <summary>
/// 向单个终端发送一条UDP报文
/// </summary>
public class UdpSender
{
    private readonly IPEndPoint endPoint;

    public UdpSender(IPEndPoint endPoint)
    {
        this.endPoint = endPoint;
    }

    public void Send(byte[] message)
    {
        // A new client is created and disposed for each send, so no socket stays open between
        // calls.
        using var client = new UdpClient();
        client.Send(message, message.Length, endPoint);
    }
}
