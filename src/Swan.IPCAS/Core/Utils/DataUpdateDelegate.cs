/*
 * Static broadcast point: callers of InvokeStatus pass a reply type and messages, and each
 * UpdateStatus subscriber receives every message.
 */
using Google.Protobuf;
using Swan.IPCAS.Protobuf;

namespace Swan.IPCAS.Server.Core.Utils;

/// <summary>
/// 数据更新通知：服务层发出，客户端状态流订阅
/// </summary>
public static class DataUpdateDelegate
{
    public static event Action<ReplyType, IMessage>? UpdateStatus;

    /// <summary>
    /// 通知所有订阅者（一条或多条消息）
    /// </summary>
    public static void InvokeStatus(ReplyType type, params IMessage[] messages)
    {
        // Snapshotting the list once means subscriptions changed mid-delivery don't affect this
        // call; no subscribers means nothing happens.
        var handlers = UpdateStatus?.GetInvocationList();
        if (handlers == null) return;
        foreach (var message in messages)
        {
            foreach (Action<ReplyType, IMessage> handler in handlers)
            {
                try
                {
                    handler(type, message);
                }
                catch
                {
                    // 某个订阅流出错不影响其它订阅者与调用方
                }
            }
        }
    }
}
