/*
 * What kind of resource a pin member is: how it is taken and whether it comes back.
 */
namespace ResourcePins
{
    public enum MemberKind
    {
        /// <summary>A deposit that goes away when mined.</summary>
        Mined,
        /// <summary>A pickable or root that grows back after a pick.</summary>
        Regrows,
        /// <summary>A pickable that is gone once picked.</summary>
        Oneshot,
        /// <summary>The single member of a place pin.</summary>
        Place,
    }
}
