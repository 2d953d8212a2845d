using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;

namespace Veltedor.Modules.Utilities.EmitExtensions;

public class DynamicTypeCache(
    Func<ModuleBuilder, Type, Type> creator,
    AssemblyBuilderAccess access = AssemblyBuilderAccess.RunAndCollect,
    string moduleNamePrefix = "DynamicModule_",
    string moduleNamePostfix = "")
{
    /// <summary>
    /// Both tables hold their keys weakly, so cached entries go away once the source assembly or
    /// type is collected.
    /// </summary>
    private readonly ConditionalWeakTable<Assembly, ModuleBuilder> _modules = [];
    private readonly ConditionalWeakTable<Type, Type> _types = [];

    public ModuleBuilder GetDynamicModule(Assembly assembly)
    {
        return _modules.GetValue(assembly, target =>
        {
            // With the default affixes, an assembly named Orders gets a dynamic assembly named
            // DynamicModule_Orders.
            var builder = AssemblyBuilder.DefineDynamicAssembly(
                new(moduleNamePrefix + target.GetName().Name + moduleNamePostfix),
                access
            );
            builder.SetCustomAttribute(IgnoresAccessChecksToAttribute.Create(target));
            return builder.DefineDynamicModule("Manifest");
        });
    }

    public Type GetDynamicType(Type type) => _types.GetValue(type, target => creator(GetDynamicModule(target.Assembly), target));
}
