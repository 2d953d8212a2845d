using System.Xml;

namespace Veltedor.Modules.Documenting.Xml;

/// <summary>
///     Represents an entry of a method full name to documentation comment tags
/// </summary>
public class XmlMethodEntry : XmlMemberEntry, IMethodEntry
{
#region Constructors

	/// <summary>
	///     Initializes a new instance of <see cref="XmlMethodEntry" /> from a given element
	/// </summary>
	/// <param name="element">The XML element to read documentation from</param>
	public XmlMethodEntry(XmlElement element) : base(element)
	{
		Returns = element.AggregateContent("returns");
		TypeParameters = element.SelectElements("typeparam")?.Select(IParameterEntry (entry) => new XmlParameterEntry(entry)).ToList() ?? [];
		Parameters = element.SelectElements("param")?.Select(IParameterEntry (entry) => new XmlParameterEntry(entry)).ToList() ?? [];
		Exceptions = element.SelectElements("exception")?.Select(IExceptionEntry (entry) => new XmlExceptionEntry(entry)).ToList() ?? [];
	}

#endregion

#region Properties

	/// <inheritdoc />
	public string? Returns { get; }

	/// <inheritdoc />
	public IReadOnlyList<IParameterEntry> TypeParameters { get; }

	/// <inheritdoc />
	public IReadOnlyList<IParameterEntry> Parameters { get; }

	/// <inheritdoc />
	public IReadOnlyList<IExceptionEntry> Exceptions { get; }

#endregion
}
