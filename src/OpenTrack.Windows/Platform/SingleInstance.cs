using System.IO.Pipes;
using System.Text.Json;

namespace OpenTrack.Windows.Platform;

/// <summary>
/// One running app per user: the first launch holds a named mutex and serves a named pipe; a later launch
/// finds the mutex taken and forwards its arguments (a callback URL, <c>--toggle</c>…) through the pipe.
/// </summary>
public sealed class SingleInstance : IDisposable
{
    /// <summary>
    /// Includes the user name, so each user on the machine gets their own instance.
    /// </summary>
    private static readonly string Name = $"{AppInfo.AppId}.{Environment.UserName}";

    private readonly Mutex _mutex;
    private readonly CancellationTokenSource _stop = new();

    private SingleInstance(Mutex mutex) => _mutex = mutex;

    /// <summary>The instance when this is the first launch; null when another one already runs.</summary>
    public static SingleInstance? TryAcquire()
    {
        // Local\ scopes the mutex to the session. Ownership is requested at creation; `created`
        // tells whether this launch made it.
        var mutex = new Mutex(true, @"Local\" + Name, out var created);
        if (created) return new SingleInstance(mutex);
        mutex.Dispose();
        return null;
    }

    /// <summary>Hands <paramref name="args"/> to the running instance; false when it could not be reached.</summary>
    public static bool Forward(string[] args)
    {
        try
        {
            using var pipe = new NamedPipeClientStream(".", Name, PipeDirection.Out, PipeOptions.CurrentUserOnly);
            // Waits up to 5 s for the running instance to serve the pipe.
            pipe.Connect(5000);
            using var writer = new StreamWriter(pipe);
            // The writer is disposed before the pipe, which flushes the JSON; the server reads
            // until the pipe closes.
            writer.Write(JsonSerializer.Serialize(args));
            return true;
        }
        catch (Exception ex) when (ex is TimeoutException or IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>Serves the pipe in the background, handing each forwarded batch of arguments to <paramref name="handler"/>.</summary>
    public void Listen(Action<string[]> handler) => _ = Task.Run(async () =>
    {
        while (!_stop.IsCancellationRequested)
        {
            try
            {
                // A single-connection server, made anew on each pass, takes one forwarded batch at
                // a time.
                await using var pipe = new NamedPipeServerStream(Name, PipeDirection.In, 1,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
                await pipe.WaitForConnectionAsync(_stop.Token);
                using var reader = new StreamReader(pipe);
                // A JSON "null" body deserializes to null and is skipped.
                if (JsonSerializer.Deserialize<string[]>(await reader.ReadToEndAsync(_stop.Token)) is { } args)
                    handler(args);
            }
            catch (OperationCanceledException)
            {
                // Cancellation from Dispose ends the loop.
                return;
            }
            catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
            {
                // One bad batch is logged and dropped; the loop keeps serving.
                Log.Write($"Forwarded arguments lost: {ex.Message}");
            }
        }
    });

    public void Dispose()
    {
        // Cancelling aborts a pending WaitForConnectionAsync or read.
        _stop.Cancel();
        // Only the thread that took the mutex may release it; closing the handle frees it either way.
        try { _mutex.ReleaseMutex(); }
        catch (ApplicationException) { }
        _mutex.Dispose();
    }
}
