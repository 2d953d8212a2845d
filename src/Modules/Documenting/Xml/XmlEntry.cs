using System.Xml;

namespace Veltedor.Modules.Documenting.Xml;

/// <summary>
///     Represents an entry of a documented name to the documentation comment tags shared by every kind of member
/// </summary>
public abstract class XmlEntry : IEntry
{
#region Constructors

	/// <summary>
	///     Initializes a new instance of <see cref="XmlEntry" /> from a given <c>member</c> element
	/// </summary>
	/// <param name="element">The XML element to read documentation from</param>
	protected XmlEntry(XmlElement element)
	{
		EntryName = element.GetAttribute("name");

		// The member name is the last segment before any parameter list, e.g. "Method" for
		// "M:Namespace.Type.Method(System.Int32)" and "#ctor" for a constructor.
		var name = EntryName[(EntryName.IndexOf(':') + 1)..];
		var parameters = name.IndexOf('(');
		if (parameters >= 0) name = name[..parameters];
		MemberName = name[(name.LastIndexOf('.') + 1)..];

		Summary = element.AggregateContent("summary");
		Remarks = element.AggregateContent("remarks");
		Example = element.AggregateContent("example");
		Code = element.AggregateContent(".//code");
		Value = element.AggregateContent("value");
		SeeAlsoEntryNames = element.SelectElements("seealso")?.Select(seeAlso => seeAlso.GetAttribute("cref")).ToList() ?? [];
	}

#endregion

#region Properties

	/// <inheritdoc />
	public string EntryName { get; }

	/// <inheritdoc />
	public string MemberName { get; }

	/// <inheritdoc />
	public string? Summary { get; }

	/// <inheritdoc />
	public string? Remarks { get; }

	/// <inheritdoc />
	public string? Example { get; }

	/// <inheritdoc />
	public string? Code { get; }

	/// <inheritdoc />
	public string? Value { get; }

	/// <inheritdoc />
	public IReadOnlyList<string> SeeAlsoEntryNames { get; }

#endregion
}
