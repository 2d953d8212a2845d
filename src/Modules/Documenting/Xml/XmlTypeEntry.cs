using System.Xml;

namespace Veltedor.Modules.Documenting.Xml;

/// <summary>
///     Represents an entry of a type full name to documentation comment tags
/// </summary>
public class XmlTypeEntry : XmlMethodEntry, ITypeEntry
{
#region Constructors

	/// <summary>
	///     Initializes a new instance of <see cref="XmlTypeEntry" /> from a given element
	/// </summary>
	/// <param name="element">The XML element to read documentation from</param>
	public XmlTypeEntry(XmlElement element) : base(element)
	{
	}

#endregion
}
