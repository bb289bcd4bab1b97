// 替身：代替 NuGet 包 SingleInstanceHelper 的 ApplicationActivator.LaunchOrReturn；
// 第一个实例持有命名互斥量并在本机命名管道上等待，之后启动的实例把参数交给它
using System.IO.Pipes;
using System.Text.Json;

namespace SingleInstanceHelper
{
    public static class ApplicationActivator
    {
        private static Mutex mutex;

        /// <summary>
        /// 第一个实例返回 true；否则把 args 交给第一个实例（它在启动时的同步上下文中执行 otherInstanceCallback）并返回 false
        /// </summary>
        public static bool LaunchOrReturn(Action<string[]> otherInstanceCallback, string[] args)
        {
            var name = $"SingleInstance_{Environment.UserName}_{Path.GetFileNameWithoutExtension(Environment.ProcessPath)}";
            mutex = new Mutex(true, name, out var first);
            if (!first)
            {
                using var client = new NamedPipeClientStream(".", name, PipeDirection.Out);
                client.Connect(3000);
                JsonSerializer.Serialize(client, args);
                return false;
            }
            var ctx = SynchronizationContext.Current;
            Task.Run(async () =>
            {
                while (true)
                {
                    using var server = new NamedPipeServerStream(name, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
                    await server.WaitForConnectionAsync();
                    var other = await JsonSerializer.DeserializeAsync<string[]>(server);
                    if (ctx != null)
                        ctx.Post(_ => otherInstanceCallback(other), null);
                    else
                        otherInstanceCallback(other);
                }
            });
            return true;
        }
    }
}
