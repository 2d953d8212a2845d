/*
 * Creates a dynamic assembly with one module named "Manifest", taking the assembly name as an
 * AssemblyName or a string; by default the assembly is collectible (RunAndCollect).
 */
using System.Reflection;
using System.Reflection.Emit;

namespace Veltedor.Modules.Utilities.EmitExtensions;

public static class DynamicModule
{
    public static ModuleBuilder Define(AssemblyName name,
        AssemblyBuilderAccess access = AssemblyBuilderAccess.RunAndCollect) => AssemblyBuilder
            .DefineDynamicAssembly(name, access)
            .DefineDynamicModule("Manifest");
    
    public static ModuleBuilder Define(string name,
        AssemblyBuilderAccess access = AssemblyBuilderAccess.RunAndCollect) => Define(new AssemblyName(name), access);
}
