using System.Xml;

namespace Veltedor.Modules.Documenting.Xml;

/// <summary>
///     Provides extensions used for simplifying some selection operations in xml members
/// </summary>
public static class XmlElementExtensions
{
#region Methods

	/// <summary>
	///     Executes a query and aggregates the results into a single value
	/// </summary>
	/// <param name="element">The element to perform the query on</param>
	/// <param name="xpath">The query to select elements with</param>
	/// <returns>A string with all joint contents or null if no elements were found</returns>
	public static string? AggregateContent(this XmlElement element, string xpath) => element.SelectNodes(xpath) is
		{ Count: not 0 } nodes
		? string.Join('\n', nodes.Cast<XmlElement>().Select(node => node.GetTrimmedInnerText()))
		: null;

	/// <summary>
	///     Executes a query and returns a collection of XML elements for each node
	/// </summary>
	/// <param name="element">The element to query</param>
	/// <param name="xpath">The query to execute</param>
	/// <returns>A collection of elements or null if the query was badly formatted</returns>
	public static IEnumerable<XmlElement>? SelectElements(this XmlElement element, string xpath) =>
		element.SelectNodes(xpath)?.Cast<XmlElement>();

	/// <summary>
	///     Gets the trimmed inner text of an element
	/// </summary>
	/// <param name="element">The element to read from</param>
	/// <returns>A trimmed inner text string</returns>
	public static string GetTrimmedInnerText(this XmlElement element) => element.InnerText.Trim();

#endregion
}
