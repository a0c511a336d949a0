/*
 * Codes 0 to 8 in declared order. Group is 0, and the two characteristic kinds end the list at 7
 * and 8.
 */
namespace bravelia.MDF.V4
{
    public enum HierarchyType
    {
        Group = 0,
        Function = 1,
        Structure = 2,
        MapList = 3,
        InMeasurement = 4,
        OutMeasurement = 5,
        LocMeasurement = 6,
        DefCharacteristic = 7,
        RefCharacteristic = 8
    }
}
