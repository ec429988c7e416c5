/*
 * Creates the agent's named-pipe server with an access list that holds a single allow rule, for
 * the current user's SID, so other local accounts cannot open the pipe. The server allows one
 * instance, runs in byte mode with asynchronous I/O, and has a handle that child processes do not
 * inherit.
 */
using System.IO;
using System.IO.Pipes;
using System.Security.Principal;

namespace DraleRio.Agent.Services;

/// <summary>
/// Creates the named-pipe server with an ACL that grants access only to the current user's SID, instead of
/// the default ACL that lets other local accounts connect to the pipe.
/// </summary>
internal static class SecurePipeServerFactory
{
    public static NamedPipeServerStream Create(string pipeName)
    {
        var acl = new PipeSecurity();
        // With no SID there is no rule to write, so creation fails instead of falling back to the
        // default access list.
        var sid = WindowsIdentity.GetCurrent().User
            ?? throw new InvalidOperationException("Cannot resolve the current user's SID for the named-pipe ACL.");
        acl.AddAccessRule(new PipeAccessRule(sid, PipeAccessRights.FullControl, System.Security.AccessControl.AccessControlType.Allow));
        return NamedPipeServerStreamAcl.Create(
            pipeName,
            PipeDirection.InOut,
            1,
            PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous,
            inBufferSize: 0,
            outBufferSize: 0,
            pipeSecurity: acl,
            inheritability: HandleInheritability.None,
            additionalAccessRights: default);
    }
}
