/*
 * Hashes a file's full contents with MD5, streaming it, and returns 32 lowercase hex characters.
 */
using System.Security.Cryptography;

namespace Swan.IPCAS.Server.Core.Utils;

public static class MD5AlgorithmUtil
{
    /// <summary>
    /// 计算文件的MD5（小写十六进制）
    /// </summary>
    public static string GetMD5HashCodeFromFile(string filePath)
    {
        using var stream = File.OpenRead(filePath);
        return Convert.ToHexStringLower(MD5.HashData(stream));
    }
}
