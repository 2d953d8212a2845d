/*
 * A member entry that adds only the IMemberEntry marker to TextEntry's texts.
 */
namespace Veltedor.Modules.Documenting.Text;

public class TextMemberEntry : TextEntry, IMemberEntry
{
#region Properties

#endregion
}
