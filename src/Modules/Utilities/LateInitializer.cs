/*
 * Delegate shape for initializing an instance within a scope, with optional extra data.
 */
namespace Veltedor.Modules.Utilities;

public delegate void LateInitializer(object instance, LateInitializationScope scope, object? data = null);
