/*
 * Supplies the newer .NET members the launcher calls that .NET Framework 4.8 and Polyfill lack:
 * the generated ApplicationConfiguration, SocketsHttpHandler as a plain HttpClientHandler,
 * PeriodicTimer, Task.IsCompletedSuccessfully and Interlocked.Read on an in argument.
 */
namespace ValraVan
{
    static class ApplicationConfiguration
    {
        public static void Initialize()
        {
            System.Windows.Forms.Application.EnableVisualStyles();
            System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
        }
    }

    static class Net48
    {
        extension(System.Threading.Tasks.Task task)
        {
            public bool IsCompletedSuccessfully => task.Status == System.Threading.Tasks.TaskStatus.RanToCompletion;
        }

        extension(System.Threading.Interlocked)
        {
            public static long Read(in long location) =>
                System.Threading.Interlocked.Read(ref System.Runtime.CompilerServices.Unsafe.AsRef(in location));
        }
    }
}

namespace System.Net.Http
{
    sealed class SocketsHttpHandler : HttpClientHandler { }
}

namespace System.Threading
{
    sealed class PeriodicTimer(TimeSpan period) : IDisposable
    {
        public async Tasks.ValueTask<bool> WaitForNextTickAsync(CancellationToken token = default)
        {
            await Tasks.Task.Delay(period, token);
            return true;
        }

        public void Dispose() { }
    }
}
