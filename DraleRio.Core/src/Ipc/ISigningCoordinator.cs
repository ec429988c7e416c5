/*
 * The contract between the local signing pipe and whatever gets a signature approved: the pipe
 * hands over the container, the hash and the caller, and the coordinator returns the signature or
 * refuses with a message meant for the calling program.
 */
namespace DraleRio.Core.Ipc;

/// <summary>Gets one hash signed for a local program, asking the user as needed.</summary>
public interface ISigningCoordinator
{
    /// <summary>Signs <paramref name="hashBytes"/> with the certificate of <paramref name="container"/>;
    /// throws <see cref="IpcRequestException"/> when the request is refused.</summary>
    Task<byte[]> RequestSignatureAsync(string container, byte[] hashBytes, string hashAlg,
                                       IpcCallerInfo? caller, CancellationToken ct);
}

/// <summary>A pipe request that failed, with the message the calling program receives.</summary>
public sealed class IpcRequestException : Exception
{
    public IpcRequestException(string message) : base(message)
    {
    }
}
