using Veltedor.Modules.Serializing.Utilities;

namespace Veltedor.Modules.Remoting;

/// <summary>
/// Represents an RPC client instance, encapsulating serialization logic to send requests to a remote RPC server.
/// </summary>
/// <remarks>
/// <para>This interface is a part of the RPC module and should not be used outside of it.</para>
/// <para>
/// A client instance will be automatically generated for each interface decorated with the
/// <see cref="RemoteCallApiAttribute{TClient,TServer}"/>.
/// </para>
/// <para>
/// Do not implement this interface. Client instances are automatically emitted.
/// </para>
/// </remarks>
public interface IRemoteCallClient
{
    /// <summary>
    /// The ID of the RPC server target that the client wants to talk to.
    /// </summary>
    Guid Target { get; }
    
    /// <summary>
    /// Additional context for fine-grained client operations.
    /// </summary>
    RemoteCallClientContext Context { get; }
}
