using System.Xml;

namespace Veltedor.Modules.Documenting.Xml;

/// <summary>
///     Represents an entry of a member full name to documentation comment tags
/// </summary>
public class XmlMemberEntry : XmlEntry, IMemberEntry
{
#region Constructors

	/// <summary>
	///     Initializes a new instance of <see cref="XmlMemberEntry" /> from a given element
	/// </summary>
	/// <param name="element">The XML element to read documentation from</param>
	public XmlMemberEntry(XmlElement element) : base(element)
	{
	}

#endregion
}
