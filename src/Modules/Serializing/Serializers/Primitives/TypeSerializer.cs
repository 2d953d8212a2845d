/*
 * Stores a Type as its name and reads it back by reflection. Saving writes the full name for types
 * from System.Private.CoreLib and the assembly-qualified name for all others. Loading splits the
 * name into type and assembly parts, resolving a single part with Type.GetType and two or more
 * through the named assembly.
 */
using MongoDB.Bson;
using Veltedor.Modules.Serializing.Utilities;
using System;
using System.Runtime.CompilerServices;

namespace Veltedor.Modules.Serializing.Serializers.Primitives
{
    public class TypeSerializer : PrimitiveSerializerBase<Type>
    {
        public override void GenerateJsonSchema(SchemaWriter schema)
        {
            schema.DefineType(SchemaType.String);
        }

        protected override void OnLoadSnapshot(ref Type target, SnapshotReader reader)
        {
            // Splitting at the first comma after the type's last bracket, so generic arguments stay
            // whole, tokens[0] is the type name and tokens[1] the assembly name; any later tokens are
            // ignored by the loader.
            string name = reader.ReadString();
            int split = name.IndexOf(',', name.LastIndexOf(']') + 1);
            // For "Foo.Bar, Lib" there is no ']', so the search starts at 0, split is 7 and the
            // tokens are "Foo.Bar" and " Lib". For "System.Int32" split is -1 and the one token is
            // the whole name.
            string[] tokens = split < 0 ? [name] : [name[..split], .. name[(split + 1)..].Split(",")];

            switch (tokens.Length)
            {
                case 1: target = Type.GetType(tokens[0]) ?? throw new Exception($"Failed to load type \"{tokens[0]}\" within the snapshot."); break;
                default:
                    {
                        var assembly = System.Reflection.Assembly.Load(tokens[1]);
                        target = assembly.GetType(tokens[0]) ?? throw new Exception($"Failed to load type \"{tokens[0]}\" within the snapshot.");
                        break;
                    }
            }
        }

        protected override void OnSaveSnapshot(in Type target, SnapshotWriter writer)
        {
            if (target.Assembly.IsDynamic) throw new Exception($"Cannot save dynamic types to the snapshot.");

            // CoreLib types are written by full name, so they later take the single-token
            // Type.GetType path; all others carry their assembly and take the Assembly.Load path.
            writer.WriteString((target.Assembly.GetName().Name == "System.Private.CoreLib" ? target.FullName : target.AssemblyQualifiedName) ?? throw new Exception("Type name is null."));
        }
    }
}
