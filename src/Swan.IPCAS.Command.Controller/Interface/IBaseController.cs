using Swan.IPCAS.Command;

using System.Net;

namespace Swan.IPACS.Command.Controller.Interface
{
    /// <summary>
    /// 终端指令控制器，监听器收到的每条HPBCP指令都交给它
    /// </summary>
    public interface IBaseController
    {
        /// <summary>
        /// 处理收到的指令
        /// </summary>
        void CommandReciveHandler(IPEndPoint iPEndPoint, CommandReciveEventArgs e);
    }
}
