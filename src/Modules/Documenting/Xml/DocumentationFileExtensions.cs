using System.Reflection;
using System.Xml;
using Veltedor.Modules.Injecting;

namespace Veltedor.Modules.Documenting.Xml;

/// <summary>
///     Provides extensions for reading and loading <see cref="IDocumentationProvider" />'s for XML doc comments
/// </summary>
public static class DocumentationFileExtensions
{
#region Methods

	/// <summary>
	///     Appends an XML documentation comments file as the next fallback to the internal documentation collection
	/// </summary>
	/// <param name="path">The path of the file to read</param>
	/// <returns>The specified collection</returns>
	public static DocumentationContext AddXmlDocumentation(this DocumentationContext collection, string path)
	{
		/* Parse and load the xml document */
		var document = new XmlDocument();
		// Load throws on a missing file or malformed XML. In that case no provider is added.
		document.Load(path);

		/* Add the resulting documentation as a provider and return the collection */
		collection.Providers.AddLast(new XmlDocumentation(document));
		return collection;
	}

	/// <summary>
	///     Appends an XML documentation comments file loaded from the annotated path in a given assembly
	/// </summary>
	/// <param name="assembly">The assembly to load documentation for</param>
	/// <returns>The specified collection</returns>
	public static DocumentationContext AddXmlDocumentation(this DocumentationContext collection, Assembly assembly)
	{
		/* Attempt loading documentation for the assembly */
		var document = XmlDocumentation.LoadForAssembly(assembly);
		// A null result adds nothing, so the call does nothing for such an assembly.
		if (document != null)
			collection.Providers.AddLast(document);

		return collection;
	}

	/// <summary>
	///     Appends the default XML documentation comments file in the given assembly located by annotated path as the next
	///     fallback to the internal documentation collection
	/// </summary>
	/// <param name="container">The container to operate on</param>
	/// <param name="assembly">The assembly to load documentation for</param>
	/// <returns>The specified collection</returns>
	public static TInjectionContainer AddXmlDocumentation<TInjectionContainer>(this TInjectionContainer container,
		Assembly assembly)
		where TInjectionContainer : IInjectionContainer
	{
		/* Attempt loading documentation for the assembly */
		var document = XmlDocumentation.LoadForAssembly(assembly);
		// Goes through AddDocumentation, which creates the context on first use. The overloads
		// above need a context that already exists.
		if (document != null)
			container.AddDocumentation(document);

		return container;
	}

#endregion
}
