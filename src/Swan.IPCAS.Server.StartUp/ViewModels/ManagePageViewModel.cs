using CommunityToolkit.Mvvm.ComponentModel;

namespace Swan.IPCAS.Server.StartUp.ViewModels
{
    /// <summary>
    /// ManagePage 的数据上下文
    /// </summary>
    public class ManagePageViewModel : ObservableObject
    {
    }
}
