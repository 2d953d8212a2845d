/*
 * Connects the typed serializer contract to the untyped ISnapshotSerializer through default
 * interface implementations, so an implementer only writes the TTarget methods. The untyped load
 * reuses a target of the right type and otherwise loads into a fresh instance. The extension
 * always creates a new instance before loading.
 */
using Veltedor.Modules.Serializing.Utilities;

namespace Veltedor.Modules.Serializing;

public interface ISnapshotSerializer<TTarget>
    : ISnapshotSerializer
{
    void NewInstance(out TTarget target);

    void ISnapshotSerializer.NewInstance(out object target)
    {
        NewInstance(out TTarget result);
        target = result!;
    }

    void LoadSnapshot(ref TTarget target, SnapshotReader reader);

    void SaveSnapshot(in TTarget target, SnapshotWriter writer);

    void ISnapshotSerializer.LoadSnapshot(ref object target, SnapshotReader reader)
    {
        TTarget typedTarget;
        // A null target also fails this type test, so null is replaced by a new instance rather
        // than loaded into.
        if (target is not TTarget)
        {
            NewInstance(out typedTarget);
            LoadSnapshot(ref typedTarget, reader);
            target = typedTarget!;
        }
        else
        {
            typedTarget = (TTarget)target;
            LoadSnapshot(ref typedTarget, reader);
            target = typedTarget!;
        }
    }

    void ISnapshotSerializer.SaveSnapshot(in object target, SnapshotWriter writer)
    {
        SaveSnapshot((TTarget)target, writer);
    }
}

public static class SnapshotSerializerExtensions
{
    public static void LoadSnapshot<TTarget>(this ISnapshotSerializer<TTarget> serializer,
        out TTarget target, SnapshotReader reader)
    {
        serializer.NewInstance(out target!);
        serializer.LoadSnapshot(ref target, reader);
    }
}
