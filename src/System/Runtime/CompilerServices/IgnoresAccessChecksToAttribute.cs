/*
 * Defines an assembly-level attribute naming another assembly. Create builds a
 * CustomAttributeBuilder for it from that assembly's simple name, so the attribute can be set on a
 * dynamically built assembly.
 */
using System.Reflection;
using System.Reflection.Emit;

namespace System.Runtime.CompilerServices;

[AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
public class IgnoresAccessChecksToAttribute(string assemblyName) : Attribute
{
	public string AssemblyName { get; } = assemblyName;

	public static CustomAttributeBuilder Create(Assembly assembly)
	{
		return new CustomAttributeBuilder(
			typeof(IgnoresAccessChecksToAttribute).GetConstructor([ typeof(string) ])!,
			[ assembly.GetName().Name ]
		);
	}
}
