/*
 * Who is on the other end of a local signing request: the process id and executable name read
 * from the pipe's client, shown to the user as the requestor of a signature.
 */
namespace DraleRio.Core.Ipc;

/// <summary>The local process that sent a signing request.</summary>
public sealed record IpcCallerInfo(int ProcessId, string? ProcessName);
