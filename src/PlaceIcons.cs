/*
 * Picks the place icon from a fixed allowed set, never the same as the pin icon.
 */
using System.Linq;

namespace ResourcePins;

public static class PlaceIcons
{
    public const int Icon0 = 0, Icon1 = 1, Icon2 = 2, Icon4 = 6, Default = Icon1;
    static readonly int[] Allowed = { Default, Icon0, Icon2, Icon4 };

    public static int Resolve(int requested, int pinIcon, out bool fellBack)
    {
        // With requested 2 and pinIcon 1, it returns 2; with both set to 1, Default is skipped and
        // Icon0 is used.
        fellBack = requested == pinIcon || System.Array.IndexOf(Allowed, requested) < 0;
        return fellBack ? Allowed.First(i => i != pinIcon) : requested;
    }
}
