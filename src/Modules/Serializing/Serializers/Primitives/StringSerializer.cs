/*
 * Reads and writes a string as a string value and describes it as a string in the schema.
 * PrimitiveSerializerBase handles nulls before these methods run, so they only see present values.
 */
using MongoDB.Bson;
using Veltedor.Modules.Serializing.Utilities;
using System;
using System.Runtime.CompilerServices;

namespace Veltedor.Modules.Serializing.Serializers.Primitives
{
#pragma warning disable

    public class StringSerializer : PrimitiveSerializerBase<string>
    {
        public override void GenerateJsonSchema(SchemaWriter schema)
        {
            schema.DefineType(SchemaType.String);
        }

        protected override void OnLoadSnapshot(ref string target, SnapshotReader reader)
        {
            target = reader.ReadString();
        }

        protected override void OnSaveSnapshot(in string target, SnapshotWriter writer)
        {
            writer.WriteString(target);
        }
    }
}
