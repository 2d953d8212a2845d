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

    /// <summary>
    /// The module's assembly may also ignore access checks to the assemblies of the type's generic
    /// arguments, so a type such as Action&lt;Order&gt; can use an Order that is not public.
    /// </summary>
    public Type GetDynamicType(Type type) => _types.GetValue(type, target =>
    {
        var module = GetDynamicModule(target.Assembly);
        foreach (var argument in target.GetGenericArguments())
            ((AssemblyBuilder)module.Assembly).SetCustomAttribute(IgnoresAccessChecksToAttribute.Create(argument.Assembly));
        return creator(module, target);
    });
}
