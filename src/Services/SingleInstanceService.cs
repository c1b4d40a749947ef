using System.IO;
using System.IO.Pipes;

namespace Daremote.Client.Services;

// One client per user: a locked file is the lock, a named pipe carries activation.
internal sealed class SingleInstanceService : IDisposable
{
    private static readonly string LockFolder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Daremote.Client");
    private static readonly string PipeName = "Daremote.Client." + Environment.UserName;

    private FileStream? _lock;
    private CancellationTokenSource? _listening;
    private Task? _listener;

    public bool IsAcquired => _lock != null;

    public bool TryAcquire()
    {
        try
        {
            Directory.CreateDirectory(LockFolder);
            // No other open succeeds, in this process either; the OS frees it if the process dies.
            _lock = File.Open(Path.Combine(LockFolder, "instance.lock"), FileMode.OpenOrCreate,
                FileAccess.ReadWrite, FileShare.None);
        }
        catch (IOException)
        {
        }

        return IsAcquired;
    }

    public bool TrySignalExistingInstance(int timeoutMilliseconds)
    {
        try
        {
            using var client = new NamedPipeClientStream(".", PipeName, PipeDirection.Out);
            client.Connect(timeoutMilliseconds);
            return true;
        }
        catch (TimeoutException)
        {
            return false;
        }
    }

    public void StartActivationListener(Action onActivateRequested)
    {
        _listening = new CancellationTokenSource();
        var token = _listening.Token;
        _listener = Task.Run(async () =>
        {
            // A connection is the signal; each one gets a fresh pipe.
            while (true)
            {
                using var server = new NamedPipeServerStream(PipeName, PipeDirection.In, 1,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                try
                {
                    await server.WaitForConnectionAsync(token);
                }
                catch (OperationCanceledException)
                {
                    return;
                }

                onActivateRequested();
            }
        });
    }

    public void ReleaseForRelaunch()
    {
        _listening?.Cancel();
        // Waits for the pipe to close, so a relaunched process can open its own.
        _listener?.Wait();
        _lock?.Dispose();
        _lock = null;
    }

    public void Dispose() => ReleaseForRelaunch();
}
