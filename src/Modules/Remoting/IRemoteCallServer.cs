using System.Reflection;
using Veltedor.Modules.Serializing.Utilities;

namespace Veltedor.Modules.Remoting;

/// <summary>
/// Represents an RPC server instance, encapsulating serialization logic to handle requests from RPC clients.
/// </summary>
/// <remarks>
/// <para>This interface is a part of the RPC module and should not be used outside of it.</para>
/// <para>
/// A server instance will be automatically generated for each interface decorated with the
/// <see cref="RemoteCallApiAttribute{TClient,TServer}"/>.
/// </para>
/// <para>
/// Do not implement this interface. Server instances are automatically emitted.
/// </para>
/// </remarks>
public interface IRemoteCallServer
{
    /// <summary>
    /// This method will refer to a verified RPC method of the target, and serialize accordingly.
    /// </summary>
    /// <param name="method">The ID of the method being used to respond to the remote call.</param>
    /// <param name="arguments">Details of the arguments that were passed from the remote caller.</param>
    /// <param name="result">Write-only snapshot used to write the result of the call.</param>
    /// <returns>A boolean indicating whether the RPC call was valid and handled.</returns>
    /// <remarks>
    /// Method will return <see langword="false"/> if the method ID is not defined,
    /// or if there is an argument mismatch.
    /// </remarks>
    bool HandleRemoteCall(int method, SnapshotReader arguments, SnapshotWriter result);
    
    /// <summary>
    /// Lookup table of registered methods based on ID.
    /// </summary>
    IReadOnlyDictionary<int, MethodInfo> RemoteMethods { get; }
}

/// <summary>
/// Represents an RPC server for a target of type <typeparamref name="TTarget"/>,
/// </summary>
/// <typeparam name="TTarget">The type being targeted by the RPC server instance.</typeparam>
public interface IRemoteCallServer<out TTarget> : IRemoteCallServer
{
    /// <summary>
    /// The instance that RPC methods will be invoked on.
    /// </summary>
    TTarget Target { get; }
}
