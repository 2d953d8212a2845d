/*
 * An exception entry built by an initializer; both values must be assigned, yet either may be
 * null.
 */
namespace Veltedor.Modules.Documenting.Text;

public class TextExceptionEntry : IExceptionEntry
{
#region Properties

	public required string? TypeEntryName { get; init; }
	public required string? Description { get; init; }

#endregion
}
