using System.Xml;

namespace Veltedor.Modules.Documenting.Xml;

/// <summary>
///     Represents an entry of a member type parameter or a member's parameter to documentation comment tags
/// </summary>
public class XmlParameterEntry : IParameterEntry
{
#region Constructors

	/// <summary>
	///     Initializes a new instance of <see cref="XmlParameterEntry" /> from a given element
	/// </summary>
	/// <param name="element">The XML element to read documentation from</param>
	public XmlParameterEntry(XmlElement element)
	{
		// A missing name attribute yields an empty string.
		ParameterName = element.GetAttribute("name");
		// Trimmed, as exception and summary texts are, so the XML layout does not remain in the
		// description.
		Description = element.GetTrimmedInnerText();
	}

#endregion

#region Properties

	/// <inheritdoc />
	public string ParameterName { get; }

	/// <inheritdoc />
	public string? Description { get; }

#endregion
}
