using System.IO;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Ralberel.Windows;

/// <summary>
/// One primary per portable root: the mutex and pipe names come from a hash of the root, so two
/// portable copies do not collide. Later starts hand their arguments to the primary.
/// </summary>
public sealed class SingleInstance : IDisposable
{
    const int MaximumMessage = 64 * 1024;
    readonly Mutex mutex;
    readonly string pipeName;
    readonly CancellationTokenSource stop = new();
    bool owned;

    public bool IsPrimary => owned;

    public SingleInstance(string root)
    {
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Path.GetFullPath(root).ToUpperInvariant())))[..32];
        pipeName = "Ralberel-" + hash;
        mutex = new Mutex(true, @"Local\Ralberel-" + hash, out owned);
    }

    /// <summary>Sends the arguments, paths made absolute, to the primary.</summary>
    public async Task ForwardAsync(string[] args)
    {
        var absolute = args.Select(a => a.StartsWith("--", StringComparison.Ordinal) ? a : Path.GetFullPath(a)).ToArray();
        await using var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.Out, PipeOptions.Asynchronous);
        await pipe.ConnectAsync(5000);
        await pipe.WriteAsync(JsonSerializer.SerializeToUtf8Bytes(absolute));
    }

    /// <summary>Serves the pipe on a background task until Dispose.</summary>
    public void Listen(Action<string[]> onArgs, Action<Exception> onError) => _ = Task.Run(async () =>
    {
        while (!stop.IsCancellationRequested)
        {
            try
            {
                await using var pipe = new NamedPipeServerStream(pipeName, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
                await pipe.WaitForConnectionAsync(stop.Token);
                using var message = new MemoryStream();
                var buffer = new byte[8192];
                int read;
                while ((read = await pipe.ReadAsync(buffer, stop.Token)) > 0)
                {
                    if (message.Length + read > MaximumMessage) throw new InvalidDataException("轉交的參數過長。");
                    message.Write(buffer, 0, read);
                }
                onArgs(JsonSerializer.Deserialize<string[]>(message.ToArray()) ?? []);
            }
            catch (OperationCanceledException) when (stop.IsCancellationRequested) { return; }
            catch (Exception ex) { onError(ex); }
        }
    });

    public void Dispose()
    {
        stop.Cancel();
        if (owned) { mutex.ReleaseMutex(); owned = false; }
        mutex.Dispose();
    }
}
