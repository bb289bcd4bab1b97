using System.Net;

namespace Swan.IPACS.Command.Controller.OnDemand
{
    /// <summary>
    /// 点播指令处理服务
    /// </summary>
    public interface IOnDemandService
    {
        /// <summary>
        /// 处理终端的点播指令
        /// </summary>
        void HandleMessage(byte[] message, IPEndPoint iPEndPoint);
    }
}
