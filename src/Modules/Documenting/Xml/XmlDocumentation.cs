using System.Reflection;
using System.Xml;

namespace Veltedor.Modules.Documenting.Xml;

/// <summary>
///     Represents the entries of an XML documentation comments file, indexed by entry name
/// </summary>
public class XmlDocumentation : IDocumentationProvider
{
#region Constructors

	/// <summary>
	///     Initializes a new instance of <see cref="XmlDocumentation" /> from a loaded documentation file
	/// </summary>
	/// <param name="document">The XML document to read the <c>member</c> elements from</param>
	public XmlDocumentation(XmlDocument document)
	{
		foreach (XmlElement element in document.SelectNodes("/doc/members/member")!)
		{
			var name = element.GetAttribute("name");
			// Types and methods carry more tags than the other members, so each prefix gets its own entry kind.
			_entries[name] = name[..2] switch
			{
				"T:" => new XmlTypeEntry(element),
				"M:" => new XmlMethodEntry(element),
				_ => new XmlMemberEntry(element)
			};
		}
	}

#endregion

#region Fields

	private readonly Dictionary<string, IEntry> _entries = [];

#endregion

#region Methods

	/// <inheritdoc />
	public IEntry? GetEntry(string entryName) => _entries.GetValueOrDefault(entryName);

	/// <summary>
	///     Loads the documentation file that the compiler writes beside an assembly, named after it with the extension xml
	/// </summary>
	/// <param name="assembly">The assembly to load documentation for</param>
	/// <returns>The documentation or null if the assembly has no documentation file</returns>
	public static XmlDocumentation? LoadForAssembly(Assembly assembly)
	{
		if (string.IsNullOrEmpty(assembly.Location)) return null;

		var path = Path.ChangeExtension(assembly.Location, ".xml");
		if (!File.Exists(path)) return null;

		var document = new XmlDocument();
		document.Load(path);
		return new XmlDocumentation(document);
	}

#endregion
}
