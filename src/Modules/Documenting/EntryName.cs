using System.Reflection;

namespace Veltedor.Modules.Documenting;

/// <summary>
///     Builds the entry names that the C# compiler writes into XML documentation files, such as
///     <c>T:Namespace.Type`1</c> or <c>M:Namespace.Type.Method(System.Int32)</c>
/// </summary>
public static class EntryName
{
#region Methods

	/// <summary>
	///     Gets the entry name of a type or a member
	/// </summary>
	/// <param name="member">The type, method, constructor, property, field or event to name</param>
	/// <returns>The documentation entry name of the member</returns>
	public static string Get(MemberInfo member)
	{
		if (member is Type type)
			return "T:" + GetTypeName(type, false);

		// Members of constructed generic types and generic method instances are named by their
		// definitions, as the compiler names them.
		if (member is MethodInfo { IsConstructedGenericMethod: true } instance)
			member = instance.GetGenericMethodDefinition();
		if (member.DeclaringType!.IsConstructedGenericType)
			member = member.DeclaringType.GetGenericTypeDefinition().GetMemberWithSameMetadataDefinitionAs(member);

		// Explicit interface implementations keep their dots as '#', and ".ctor" becomes "#ctor".
		var name = GetTypeName(member.DeclaringType!, false) + "." + member.Name.Replace('.', '#');

		return member switch
		{
			MethodBase method => "M:" + name + (method.IsGenericMethod ? "``" + method.GetGenericArguments().Length : "")
			                     + GetParameterList(method.GetParameters())
			                     + (method is MethodInfo { Name: "op_Implicit" or "op_Explicit" } conversion ? "~" + GetTypeName(conversion.ReturnType, true) : ""),
			PropertyInfo property => "P:" + name + GetParameterList(property.GetIndexParameters()),
			FieldInfo => "F:" + name,
			EventInfo => "E:" + name,
			_ => throw new ArgumentException($"Member \"{member.Name}\" of kind {member.MemberType} has no entry name.", nameof(member))
		};
	}

	/// <summary>
	///     Parameterless members have no parentheses at all
	/// </summary>
	private static string GetParameterList(ParameterInfo[] parameters) => parameters.Length == 0
		? ""
		: "(" + string.Join(",", parameters.Select(parameter => GetTypeName(parameter.ParameterType, true))) + ")";

	/// <summary>
	///     Names a type; inside a parameter list generic arguments are written in braces, elsewhere as the arity
	/// </summary>
	private static string GetTypeName(Type type, bool isParameter)
	{
		if (type.IsGenericParameter)
			return (type.DeclaringMethod != null ? "``" : "`") + type.GenericParameterPosition;
		if (type.IsByRef)
			return GetTypeName(type.GetElementType()!, isParameter) + "@";
		if (type.IsPointer)
			return GetTypeName(type.GetElementType()!, isParameter) + "*";
		if (type.IsArray)
			return GetTypeName(type.GetElementType()!, isParameter) +
			       (type.IsSZArray ? "[]" : "[" + string.Join(",", Enumerable.Repeat("0:", type.GetArrayRank())) + "]");

		return GetNamedTypeName(type, type.GetGenericArguments(), isParameter);
	}

	/// <summary>
	///     A nested type carries the generic arguments of its declaring types first, so each level takes its own share
	/// </summary>
	private static string GetNamedTypeName(Type type, Type[] arguments, bool isParameter)
	{
		var outer = type.DeclaringType;
		var outerCount = outer?.GetGenericArguments().Length ?? 0;
		var prefix = outer != null
			? GetNamedTypeName(outer, arguments[..outerCount], isParameter) + "."
			: string.IsNullOrEmpty(type.Namespace) ? "" : type.Namespace + ".";

		var name = type.Name;
		var tick = name.IndexOf('`');
		if (tick >= 0) name = name[..tick];

		var own = arguments[outerCount..];
		if (own.Length == 0) return prefix + name;

		return prefix + name + (isParameter
			? "{" + string.Join(",", own.Select(argument => GetTypeName(argument, true))) + "}"
			: "`" + own.Length);
	}

#endregion
}
