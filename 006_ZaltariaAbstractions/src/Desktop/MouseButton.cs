/*
 * Identifies which mouse button a pointer input acts on.
 */
namespace Zaltaria.Abstractions.Desktop;

public enum MouseButton
{
    Left,
    Right,
    Middle
}
