/*
 * A parameter entry: the name is required, and the description must be assigned yet may be null.
 */
namespace Veltedor.Modules.Documenting.Text;

public class TextParameterEntry : IParameterEntry
{
#region Properties

	public required string ParameterName { get; init; }

	/// <inheritdoc />
	public required string? Description { get; init; }

#endregion
}
