using System.Reflection;
using Veltedor.Modules.Injecting;

namespace Veltedor.Modules.Documenting;

/// <summary>
///     Provides extensions for reading and loading <see cref="IDocumentationProvider" />'s
/// </summary>
public static class DocumentationCollectionExtensions
{
#region Methods

	/// <summary>
	///     Appends a documentation provider as the next fallback to the internal documentation collection
	/// </summary>
	/// <param name="container">The container to operate on</param>
	/// <param name="documentation">The documentation to add</param>
	/// <returns>The specified collection</returns>
	public static TInjectionContainer AddDocumentation<TInjectionContainer>(this TInjectionContainer container,
		IDocumentationProvider documentation)
		where TInjectionContainer : IInjectionContainer
	{
		// The first call creates and registers the context. Later calls reuse it, so providers are
		// queried in the order they were added.
		var context = container.GetInjection<DocumentationContext>();
		if (context == null)
		{
			context = new DocumentationContext();
			container.AddConstant(context);
			// Requests for IDocumentationProvider are redirected to the context, so consumers
			// query direct entries and all providers through one object.
			container.AddRedirection<IDocumentationProvider, DocumentationContext>();
		}

		// Appended last, so this provider is consulted only when every earlier one returned null.
		context.Providers.AddLast(documentation);

		return container;
	}

#endregion
}

/// <summary>
/// Each overload builds the entry name and casts the result. An entry of another kind under that
/// name throws InvalidCastException instead of returning null. The overload follows the static
/// argument type, so a MethodInfo typed as MemberInfo gets the member overload.
/// </summary>
public static class DocumentationEntryNameExtensions
{
#region Methods

	/// <summary>
	///     Get an entry by the entry name of a type
	/// </summary>
	/// <param name="fileDocumentation">The documentation instance to query</param>
	/// <param name="type">The type to query</param>
	/// <returns>A type entry relating to the type or null if not found</returns>
	public static ITypeEntry? GetEntry(this IDocumentationProvider fileDocumentation, Type type) =>
		(ITypeEntry?)fileDocumentation.GetEntry(EntryName.Get(type));

	/// <summary>
	///     Get an entry by the entry name of a member
	/// </summary>
	/// <param name="fileDocumentation">The documentation instance to query</param>
	/// <param name="member">The member to query</param>
	/// <returns>A member entry relating to the member or null if not found</returns>
	public static IMemberEntry? GetEntry(this IDocumentationProvider fileDocumentation, MemberInfo member) =>
		(IMemberEntry?)fileDocumentation.GetEntry(EntryName.Get(member));

	/// <summary>
	///     Get an entry by the entry name of a method
	/// </summary>
	/// <param name="fileDocumentation">The documentation instance to query</param>
	/// <param name="method">The method to query</param>
	/// <returns>A method entry relating to the method or null if not found</returns>
	public static IMethodEntry? GetEntry(this IDocumentationProvider fileDocumentation, MethodInfo method) =>
		(IMethodEntry?)fileDocumentation.GetEntry(EntryName.Get(method));

	/// <summary>
	///     Get an entry by the entry name of a constructor
	/// </summary>
	/// <param name="fileDocumentation">The documentation instance to query</param>
	/// <param name="constructor">The constructor to query</param>
	/// <returns>A method entry relating to the constructor or null if not found</returns>
	public static IMethodEntry? GetEntry(this IDocumentationProvider fileDocumentation, ConstructorInfo constructor) =>
		(IMethodEntry?)fileDocumentation.GetEntry(EntryName.Get(constructor));

	/// <summary>
	///     Get an entry by the entry name of a field
	/// </summary>
	/// <param name="fileDocumentation">The documentation instance to query</param>
	/// <param name="field">The field to query</param>
	/// <returns>A member entry relating to the field or null if not found</returns>
	public static IMemberEntry? GetEntry(this IDocumentationProvider fileDocumentation, FieldInfo field) =>
		(IMemberEntry?)fileDocumentation.GetEntry(EntryName.Get(field));

	/// <summary>
	///     Get an entry by the entry name of a property
	/// </summary>
	/// <param name="fileDocumentation">The documentation instance to query</param>
	/// <param name="property">The property to query</param>
	/// <returns>A member entry relating to the property or null if not found</returns>
	public static IMemberEntry? GetEntry(this IDocumentationProvider fileDocumentation, PropertyInfo property) =>
		(IMemberEntry?)fileDocumentation.GetEntry(EntryName.Get(property));

	/// <summary>
	///     Get an entry by the entry name of an event
	/// </summary>
	/// <param name="fileDocumentation">The documentation instance to query</param>
	/// <param name="event">The event to query</param>
	/// <returns>A member entry relating to the event or null if not found</returns>
	public static IMemberEntry? GetEntry(this IDocumentationProvider fileDocumentation, EventInfo @event) =>
		(IMemberEntry?)fileDocumentation.GetEntry(EntryName.Get(@event));

#endregion
}
