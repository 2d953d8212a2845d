/*
 * Serializes references to workspace objects as their GUID. Saving writes the object's Identifier
 * through the injected Guid serializer. Loading reads a Guid and looks the object up in the
 * workspace, throwing when none matches. The extension registers a factory that answers for every
 * type assignable to IIdentifiable, shares one serializer per registration, and wraps it in
 * SerializerAdapter for more derived types.
 */
using System;
using System.Diagnostics;
using Veltedor.Kernel;
using Veltedor.Modules.Injecting;
using Veltedor.Modules.Serializing.Utilities;

namespace Veltedor.Modules.Serializing.Serializers.Workspace;

public class IdentifiableObjectSerializer(IWorkspace workspace) : ISnapshotSerializer<IIdentifiable>
{
	[field: DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private IWorkspace Workspace = workspace;

	public required ISnapshotSerializer<Guid> GuidSerializer { get; init; }
	
	public void GenerateJsonSchema(SchemaWriter schema)
	{
		schema.DefineType(SchemaType.String);
		schema.DefineDescription("GUID of the workspace object.");
	}

	public void NewInstance(out IIdentifiable? target)
	{
		// Loading replaces the target with the workspace's own object, so no instance is created
		// here.
		target = null;
	}

	public void LoadSnapshot(ref IIdentifiable? target, SnapshotReader reader)
	{
		GuidSerializer.LoadSnapshot(out var identifier, reader);
		
		target = Workspace.GetObject(identifier) ?? throw new Exception($"Cannot find workspace object with ID \"{identifier}\"");
	}

	public void SaveSnapshot(in IIdentifiable? target, SnapshotWriter writer)
	{
		GuidSerializer.SaveSnapshot(target.Identifier, writer);
	}
	
	void ISnapshotSerializer<IIdentifiable>.SaveSnapshot(in IIdentifiable? target, SnapshotWriter writer) => SaveSnapshot(in target, writer);
}

public static class WorkspaceObjectByIdentifierSerializerExtensions
{
	public static TSerializationContext WithIdentifiableObjectSupport<TSerializationContext>(this TSerializationContext context, IWorkspace workspace, string? name = null)
		where TSerializationContext : SerializationContext
	{
		// The default name includes the workspace's Identifier, so registrations for different
		// workspaces get different names.
		name ??= $"Identifiable#{workspace.Identifier}";

		IdentifiableObjectSerializer? serializer = null;

		context.AddSerializerFactory((type, container) =>
		{
			if (!type.IsAssignableTo(typeof(IIdentifiable))) return null;

			// Created on the first matching request and then reused by the closure. Its Guid
			// serializer comes from that first request's injection provider.
			serializer ??= new(workspace) { GuidSerializer = container.RequireInjection<ISnapshotSerializer<Guid>>() };

			return type == typeof(IIdentifiable)
				 ? serializer
				 : SerializerAdapter.New(typeof(IIdentifiable), type, serializer);
		}, name);

		return context;
	}
}
