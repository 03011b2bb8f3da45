/*
 * What the startup list reads besides the registry: where the two Startup folders are.
 */
namespace Pulse.Core.Platform;

public partial interface ISystem
{
    /// <summary>The Startup folder of this user, or of all users; "" when there is none.</summary>
    string StartupFolder(bool allUsers);
}
