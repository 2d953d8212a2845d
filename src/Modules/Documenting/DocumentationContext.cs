using System.Collections.Concurrent;

namespace Veltedor.Modules.Documenting;

/// <summary>
///     Represents a collection of <see cref="IDocumentationProvider" /> used to access
///     <see cref="IEntry" />'s by a fully qualified entry name string
/// </summary>
public class DocumentationContext : IDocumentationProvider
{
#region Fields

	private readonly ConcurrentDictionary<string, IEntry> _entries = [];

#endregion

#region Properties

	/// <summary>
	///     A list of all <see cref="IDocumentationProvider" />'s, added via <see cref="AddXmlDocumentation(string)" />
	/// </summary>
	public LinkedList<IDocumentationProvider> Providers { get; } = [];

#endregion

#region Methods

	/// <inheritdoc />
	public IEntry? GetEntry(string entryName)
	{
		// Entries set here take precedence over every registered provider.
		if (_entries.TryGetValue(entryName, out var entry)) return entry;

		/* Query the registered documentation and return the first produced value */
		return Providers.Select(provider => provider.GetEntry(entryName)).FirstOrDefault(value => value != null);
	}

	/// <inheritdoc />
	public void SetEntry(string entryName, IEntry? entry)
	{
		// A null entry removes the direct entry, so lookups fall back to the providers again.
		if (entry == null)
			_entries.TryRemove(entryName, out _);
		else
			_entries[entryName] = entry;
	}

#endregion
}
