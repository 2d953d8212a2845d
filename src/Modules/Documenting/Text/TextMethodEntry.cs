/*
 * Adds optional return text and lists of type parameters, parameters and exceptions to member
 * entries; any that are not set stay null.
 */
namespace Veltedor.Modules.Documenting.Text;

public class TextMethodEntry : TextMemberEntry, IMethodEntry
{
#region Properties

	public string? Returns { get; init; }
	public IReadOnlyList<IParameterEntry>? TypeParameters { get; init; }
	public IReadOnlyList<IParameterEntry>? Parameters { get; init; }
	public IReadOnlyList<IExceptionEntry>? Exceptions { get; init; }

#endregion
}
