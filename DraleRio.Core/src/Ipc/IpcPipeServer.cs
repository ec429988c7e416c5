/*
 * Serves the local signing pipe: one connection at a time, one request line in and one answer line
 * out, then the connection is closed and the next one awaited, until cancelled. The pipe comes from
 * the factory the host gives (on Windows one with an access list for the current user) or is a
 * plain single-instance byte-mode pipe. A failed connection goes to onError and the loop goes on.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Text;

namespace DraleRio.Core.Ipc;

/// <summary>The named-pipe server that local programs connect to for listing and signing.</summary>
public sealed class IpcPipeServer
{
    private static readonly UTF8Encoding Utf8 = new(encoderShouldEmitUTF8Identifier: false);

    private readonly AgentIpcHandler _handler;
    private readonly Action<Exception>? _onError;
    private readonly string _pipeName;
    private readonly Func<string, NamedPipeServerStream> _pipeFactory;

    public IpcPipeServer(AgentIpcHandler handler, Action<Exception>? onError = null, string pipeName = "DorvaRo",
                         Func<string, NamedPipeServerStream>? pipeFactory = null)
    {
        _handler = handler ?? throw new ArgumentNullException(nameof(handler));
        _onError = onError;
        _pipeName = pipeName;
        _pipeFactory = pipeFactory ?? (name => new NamedPipeServerStream(
            name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous));
    }

    /// <summary>Serves connections until <paramref name="ct"/> is cancelled.</summary>
    public async Task RunAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            NamedPipeServerStream pipe;
            try
            {
                pipe = _pipeFactory(_pipeName);
            }
            catch (Exception ex)
            {
                // The name may still be held by a closing instance: report it and try again shortly.
                Report(ex);
                try { await Task.Delay(TimeSpan.FromSeconds(1), ct).ConfigureAwait(false); }
                catch (OperationCanceledException) { return; }
                continue;
            }

            await using (pipe)
            {
                try
                {
                    await pipe.WaitForConnectionAsync(ct).ConfigureAwait(false);
                    await ServeAsync(pipe, ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    return;
                }
                catch (Exception ex)
                {
                    Report(ex);
                }
            }
        }
    }

    private async Task ServeAsync(NamedPipeServerStream pipe, CancellationToken ct)
    {
        using var reader = new StreamReader(pipe, Utf8, detectEncodingFromByteOrderMarks: false, leaveOpen: true);
        string line = await reader.ReadLineAsync(ct).ConfigureAwait(false)
                      ?? throw new IOException("The client closed the connection before sending a request.");

        string answer = await _handler.HandleAsync(line, CallerOf(pipe), ct).ConfigureAwait(false);

        // The answer goes out even when cancellation ended the request, so the caller learns why.
        byte[] bytes = Utf8.GetBytes(answer + "\n");
        await pipe.WriteAsync(bytes, CancellationToken.None).ConfigureAwait(false);
        await pipe.FlushAsync(CancellationToken.None).ConfigureAwait(false);
        if (OperatingSystem.IsWindows()) pipe.WaitForPipeDrain();
    }

    private void Report(Exception ex)
    {
        try { _onError?.Invoke(ex); } catch { /* a failing error sink never stops the server */ }
    }

    /// <summary>The connected client's process on Windows; null elsewhere or when it can't be read.</summary>
    private static IpcCallerInfo? CallerOf(NamedPipeServerStream pipe)
    {
        if (!OperatingSystem.IsWindows()) return null;
        try
        {
            if (!GetNamedPipeClientProcessId(pipe.SafePipeHandle.DangerousGetHandle(), out uint pid)) return null;
            string? name = null;
            try
            {
                using var process = Process.GetProcessById((int)pid);
                name = process.MainModule?.FileName is { } path ? Path.GetFileName(path) : process.ProcessName;
            }
            catch (Exception) { /* the process may have exited or be out of reach */ }
            return new IpcCallerInfo((int)pid, name);
        }
        catch (Exception)
        {
            return null;
        }
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetNamedPipeClientProcessId(IntPtr pipe, out uint clientProcessId);
}
