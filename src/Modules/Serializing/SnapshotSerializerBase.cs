/*
 * Base class for snapshot serializers of TTarget. LoadSnapshot and SaveSnapshot handle BSON null
 * themselves and hand every other value to the abstract OnLoadSnapshot and OnSaveSnapshot. When
 * EnableSubtypeIdentification is on, a value whose runtime type differs from TTarget is instead
 * wrapped in a document: "!Type" holds the runtime type and "!Value" holds the value, and both are
 * written and read through Provider so the subtype's own serializer handles the payload. Provider
 * is required, so it must be set when the serializer is initialized.
 */
using System;
using MongoDB.Bson.IO;
using Veltedor.Modules.Serializing.Utilities;
using Veltedor.Modules.Serializing;

namespace Veltedor.Modules.Serializing;

public abstract class SnapshotSerializerBase<TTarget> : ISnapshotSerializer<TTarget>
{
    /// <summary>
    /// Because this is static in a generic class, there is one value per closed TTarget. It is
    /// compared with runtime types to decide whether the subtype wrapper is needed.
    /// </summary>
    public static Type TargetType { get; } = typeof(TTarget);

    public required ISerializationProvider Provider { get; init; }

    /// <summary>
    /// The default needs a public parameterless constructor on TTarget; override this for types
    /// that lack one.
    /// </summary>
    public virtual void NewInstance(out TTarget target)
    {
        target = Activator.CreateInstance<TTarget>();
    }

    public virtual void GenerateJsonSchema(SchemaWriter schema)
    {
        schema.DefineType(SchemaType.Object);
    }

    public void LoadSnapshot(ref TTarget target, SnapshotReader reader)
    {
        // The null token is consumed so the reader moves past it, and the target becomes default
        // rather than a new instance.
        if (reader.GetCurrentBsonType() == MongoDB.Bson.BsonType.Null)
        {
            reader.ReadNull();
            target = default;
            return;
        }

        // Only a special header named "!Type" takes the wrapper path; any other header falls
        // through to the normal load below.
        if (EnableSubtypeIdentification)
            if (reader.CheckSpecialHeader(out string name))
            {
                switch (name)
                {
                    case "!Type":
                        reader.ReadStartDocument();
                        reader.Locate("!Type");
                        Type type = null;
                        Provider.LoadSnapshot(ref type, reader);
                        // A missing type or one outside TTarget's hierarchy fails here. For
                        // example, TTarget Animal with a stored type of string throws a
                        // FormatException.
                        if (type == null || !TargetType.IsAssignableFrom(type))
                            throw new FormatException(
                                $"Type '{type}' in snapshot is not assignable to '{TargetType}'.");
                        // "!Type" is read before "!Value", the same order in which SaveSnapshot
                        // writes them.
                        reader.Locate("!Value");
                        object obj = null;
                        Provider.LoadSnapshot(type, ref obj, reader);
                        target = (TTarget)obj;
                        reader.ReadEndDocument();
                        return;
                }
            }

        // An existing target is filled in place; a new instance is created only when the target is
        // null.
        if (target == null) NewInstance(out target);
        OnLoadSnapshot(ref target, reader);
    }

    public void SaveSnapshot(in TTarget target, SnapshotWriter writer)
    {
        // For value types this test is always false, so they never go through the null path.
        if (target == null)
        {
            writer.WriteNull();
            return;
        }

        if (EnableSubtypeIdentification)
        {
            Type dynamicType = target.GetType();
            // For example, a Dog passed to an Animal serializer is wrapped. An exact Animal goes
            // straight to OnSaveSnapshot and keeps its plain form.
            if (dynamicType != TargetType)
            {
                writer.WriteStartDocument();
                writer.WriteName("!Type");
                Provider.SaveSnapshot(dynamicType, writer);
                writer.WriteName("!Value");
                Provider.SaveSnapshot(dynamicType, target, writer);
                writer.WriteEndDocument();
                return;
            }
        }

        OnSaveSnapshot(target, writer);
    }

    /// <summary>
    /// On by default only for reference types that are not arrays, since value types cannot hold a
    /// subtype.
    /// </summary>
    public bool EnableSubtypeIdentification { get; set; } = !typeof(TTarget).IsValueType && !typeof(TTarget).IsArray;

    protected abstract void OnLoadSnapshot(ref TTarget target, SnapshotReader reader);

    protected abstract void OnSaveSnapshot(in TTarget target, IBsonWriter writer);

    /// <summary>
    /// The explicit interface implementation forwards to the public method, so both entry points
    /// share the null and subtype handling.
    /// </summary>
    void ISnapshotSerializer<TTarget>.SaveSnapshot(in TTarget target, SnapshotWriter writer)
    {
        SaveSnapshot(target, writer);
    }
}
