/*
 * A type entry that inherits every method-entry field, so types can carry parameters, returns and
 * exceptions.
 */
namespace Veltedor.Modules.Documenting.Text;

public class TextTypeEntry : TextMethodEntry, ITypeEntry
{
#region Properties

#endregion
}
