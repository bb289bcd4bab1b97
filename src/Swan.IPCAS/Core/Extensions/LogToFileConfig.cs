/*
 * Writes a text prefix and the bytes as uppercase hex with no separators, at Debug level.
 */
using Microsoft.Extensions.Logging;

namespace Swan.IPCAS.Server.Core.Extensions;

public static class LogToFileConfig
{
    /// <summary>
    /// 以十六进制记录字节报文
    /// </summary>
    public static void LogByteMessage(ILogger logger, string message, byte[] data)
    {
        logger.LogDebug("{Message}{Data}", message, Convert.ToHexString(data));
    }
}
