/*
 * Holds a zone location with its place category and interior flag.
 */
namespace ResourcePins
{
    internal sealed class PlaceDef
    {
        public ZoneSystem.ZoneLocation Location;
        public string Category;
        public bool Interior;
    }
}
