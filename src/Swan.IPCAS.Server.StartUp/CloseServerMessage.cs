/*
 * A message whose bool tells MainWindow's handler whether to also kill IPCASServer processes.
 */
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace Swan.IPCAS.Server.StartUp
{
    public class CloseServerMessage : ValueChangedMessage<bool>
    {
        public CloseServerMessage(bool value) : base(value)
        {
        }
    }
}
