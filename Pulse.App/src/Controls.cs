/*
 * The namespace ChangeItemViewModel imports. Nothing in it is needed yet, so it is only declared.
 */
namespace Pulse.App.Controls
{
}
