/*
 * Holds one set of measurement rules for an area: for walls, doors and windows a side type plus
 * whether each is included, then include/exclude settings for stairs, columns, windows and low
 * head height, and a name; the extensions test these settings by plain equality.
 */
namespace Walkthrough2D.AreaModule
{
    public static class MeasurementTypeExtension
    {
        /// <summary>
        /// A value matches only the one condition passed, so testing against several values takes
        /// one call per value.
        /// </summary>
        public static bool IsSideType(this SideType sideType, SideType condition)
        {
            return sideType == condition;
        }

        public static bool IsIncluded(this Inclusion inclusion, Inclusion condition)
        {
            return inclusion == condition;
        }
    }

    public class MeasurementType
    {
        public SideType perimeterWalls;
        /// <summary>
        /// Walls start included and every other setting starts excluded; the side-type fields keep
        /// their type's default value until assigned.
        /// </summary>
        public Inclusion includedWalls = Inclusion.INCLUDE;

        public SideType perimeterDoors;
        public Inclusion includedDoors = Inclusion.EXCLUDE;

        public SideType perimeterWindows;
        public Inclusion includedWindow = Inclusion.EXCLUDE;

        public Inclusion stairs = Inclusion.EXCLUDE;
        public Inclusion columns = Inclusion.EXCLUDE;
        public Inclusion windows = Inclusion.EXCLUDE;
        public Inclusion lowHeadHeight = Inclusion.EXCLUDE;

        public string name;
    }
}
