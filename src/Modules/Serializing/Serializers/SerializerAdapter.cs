/*
 * Lets a serializer for a base type TFromTarget serve a derived type TToTarget. Saving and loading
 * cast the target up to the base type, call the wrapped serializer, and cast any replaced instance
 * back. The static SerializerAdapter checks that the types are assignable and builds the closed
 * adapter type by reflection.
 */
using System;
using System.Diagnostics;
using Veltedor.Modules.Serializing.Utilities;

namespace Veltedor.Modules.Serializing.Serializers;

public class SerializerAdapter<TFromTarget, TToTarget>(ISnapshotSerializer<TFromTarget> serializer) : ISnapshotSerializer<TToTarget>
	where TToTarget : TFromTarget
{
	[field: DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private ISnapshotSerializer<TFromTarget> Serializer = serializer;

	public void NewInstance(out TToTarget target)
	{
		// Unlike the other members, this does not delegate to the wrapped serializer, because that
		// serializer can only produce a base instance. The derived type is created through its
		// parameterless constructor.
		target = Activator.CreateInstance<TToTarget>();
	}

	public void GenerateJsonSchema(SchemaWriter schema)
	{
		Serializer.GenerateJsonSchema(schema);
	}
	
	public void LoadSnapshot(ref TToTarget target, SnapshotReader reader)
	{
		var innerTarget = (TFromTarget)target!;

		Serializer.LoadSnapshot(ref innerTarget!, reader);

		// The wrapped serializer may replace the instance through ref. A null result stays null; a
		// result that is not a TToTarget is rejected.
		if (innerTarget is not null and not TToTarget) throw new
			Exception("SerializerAdapter cannot be used with serializers which will replace the target instance with a instance of a different type.");

		target = (TToTarget)innerTarget!;
	}

	public void SaveSnapshot(in TToTarget target, SnapshotWriter writer)
	{
		var innerTarget = (TFromTarget)target!;

		Serializer.SaveSnapshot(in innerTarget!, writer);
	}
	
	void ISnapshotSerializer<TToTarget>.SaveSnapshot(in TToTarget target, SnapshotWriter writer) => SaveSnapshot(in target, writer);
}

public static class SerializerAdapter
{
	
	/// <summary>
	/// Returns the closed adapter type for callers that construct it themselves. For example,
	/// Wrap(typeof(IIdentifiable), typeof(T)) gives SerializerAdapter&lt;IIdentifiable, T&gt;.
	/// </summary>
	public static Type Wrap(Type fromTarget, Type toTarget)
	{
		if (!fromTarget.IsAssignableFrom(toTarget)) throw new
			ArgumentException($"The wrap-to target type '{toTarget}' is not assignable to wrap-from target type '{fromTarget}'.");

		return typeof(SerializerAdapter<,>).MakeGenericType([fromTarget, toTarget]);
	}
	
	public static ISnapshotSerializer New(Type fromTarget, Type toTarget, ISnapshotSerializer serializer)
	{
		if (!fromTarget.IsAssignableFrom(toTarget)) throw new
			ArgumentException($"The wrap-to target type '{toTarget}' is not assignable to wrap-from target type '{fromTarget}'.");

		// The untyped serializer must implement ISnapshotSerializer over fromTarget, because the
		// adapter's constructor takes exactly that type.
		if (!typeof(ISnapshotSerializer<>).MakeGenericType([fromTarget]).IsInstanceOfType(serializer)) throw new
			ArgumentException($"The serializer is not a serializer for the specified wrap-from target type '{fromTarget}'.");

		return (ISnapshotSerializer)Activator.CreateInstance(Wrap(fromTarget, toTarget), [serializer])!;
	}
}
