/*
 * Holds documentation texts that are set directly through object initializers; EntryName and
 * MemberName must be given, and every other text may stay null.
 */
namespace Veltedor.Modules.Documenting.Text;

public class TextEntry : IEntry
{
#region Properties

	public required string EntryName { get; init; }
	public required string MemberName { get; init; }

	public string? Summary { get; init; }
	public string? Remarks { get; init; }
	public string? Example { get; init; }
	public string? Code { get; init; }
	public string? Value { get; init; }

	public IReadOnlyList<string>? SeeAlsoEntryNames { get; init; }

#endregion
}
