using System.Windows.Controls.Primitives;

namespace Pulse.App;

public sealed partial class Switch
{
    /// <summary>Shows where the user's own setting stood, and whether the switch now stands elsewhere.</summary>
    private void UpdateWitness()
    {
        bool? origin = Origin;
        SetValue(HasOriginKey, origin is not null);
        SetValue(OriginOnKey, origin == true);
        SetValue(IsDisplacedKey, origin is not null && origin != (IsChecked == true));
    }
}
