// Stand-in for the engine's EUM definitions (LANNOLOR.Generic.MikeZero): item and unit enums (names only) and a plain quantity holder.

namespace LANNOLOR.Generic.MikeZero
{
    public enum eumItem
    {
        eumIBacteriaConc,
        eumIConcentration,
        eumIDischarge,
        eumIItemGeometry1D,
        eumIItemUndefined,
        eumIL,
        eumIResidenceTime,
        eumIStorageDepth,
        eumITemperature
    }

    public enum eumUnit
    {
        eumUUnitUndefined,
        eumUdegreeCelsius,
        eumUkgPerM3,
        eumUmgPerL,
        eumUper100ml,
        eumUsec
    }

    public class eumQuantity
    {
        public eumQuantity(eumItem item, eumUnit unit)
        {
            Item = item;
            Unit = unit;
        }

        public eumItem Item { get; set; }

        public eumUnit Unit { get; set; }
    }
}
