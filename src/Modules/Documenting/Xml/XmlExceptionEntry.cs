using System.Xml;

namespace Veltedor.Modules.Documenting.Xml;

/// <summary>
///     Represents an entry of a documented exception which the method may throw
/// </summary>
public class XmlExceptionEntry : IExceptionEntry
{
#region Constructors

	/// <summary>
	///     Initializes a new instance of <see cref="XmlExceptionEntry" /> from a given element
	/// </summary>
	/// <param name="element">The XML element to read documentation from</param>
	public XmlExceptionEntry(XmlElement element)
	{
		// GetAttribute returns an empty string, not null, when cref is absent. The description is
		// trimmed, as in XmlParameterEntry.
		TypeEntryName = element.GetAttribute("cref");
		Description = element.GetTrimmedInnerText();
	}

#endregion

#region Properties

	/// <inheritdoc />
	public string TypeEntryName { get; }

	/// <inheritdoc />
	public string? Description { get; }

#endregion
}
