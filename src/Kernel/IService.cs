namespace Veltedor.Kernel;

/// <summary>
/// Represents a service managed by a workspace, either on the workspace level or as a user service.
/// </summary>
public interface IService : IIdentifiable;
