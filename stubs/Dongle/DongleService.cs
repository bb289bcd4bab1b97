// 替身：代替加密狗（licence dongle）驱动。本机没有加密狗，CheckKey() 始终返回 false（试用模式）。
using Swan.IPCAS.Server.Core.Service;

namespace Dongle;

public class DongleService : IDongleService
{
    public bool CheckKey()
    {
        return false;
    }
}
