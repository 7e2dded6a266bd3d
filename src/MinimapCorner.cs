/*
 * Where the minimap sits on the screen.
 */
namespace HostEssentials;

internal enum MinimapCorner
{
    TopRight,
    TopLeft,
    MiddleLeft,
    MiddleRight,
}
