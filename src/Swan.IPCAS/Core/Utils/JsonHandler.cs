/*
 * Reads and writes whole JSON files with System.Text.Json default options, replacing any existing
 * file on write.
 */
using System.Text.Json;

namespace Swan.IPCAS.Server.Core.Utils;

public static class JsonHandler
{
    /// <summary>
    /// 从Json文件读取对象
    /// </summary>
    public static T? FromJsonFile<T>(string path)
    {
        // A JSON literal null gives null.
        return JsonSerializer.Deserialize<T>(File.ReadAllText(path));
    }

    /// <summary>
    /// 将对象写入Json文件
    /// </summary>
    public static void ToJsonFile<T>(T obj, string path)
    {
        File.WriteAllText(path, JsonSerializer.Serialize(obj));
    }
}
