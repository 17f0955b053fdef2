// Stand-in for the Revit API: the enumerations the add-in names. Values are this stand-in's own.
namespace Autodesk.Revit.DB
{
    /// <summary>A category's id equals its BuiltInCategory value.</summary>
    public enum BuiltInCategory
    {
        OST_Walls = -2001,
        OST_Floors = -2002,
        OST_Roofs = -2003,
        OST_Ceilings = -2004,
        OST_StructuralColumns = -2005,
        OST_Windows = -2006,
        OST_RvtLinks = -2007,
    }

    public enum BuiltInParameter
    {
        STRUCTURAL,
        HOST_AREA_COMPUTED,
    }

    public enum BuiltInParameterGroup
    {
        PG_DATA,
    }

    public enum ParameterType
    {
        Text,
        MultilineText,
        YesNo,
        Length,
        Area,
    }

    public enum StorageType
    {
        Integer,
        Double,
        String,
        ElementId,
    }

    public enum UnitType
    {
        UT_Undefined,
        UT_Length,
        UT_Area,
        UT_Volume,
    }

    public enum DisplayUnitType
    {
        DUT_DECIMAL_FEET,
        DUT_FEET_FRACTIONAL_INCHES,
        DUT_DECIMAL_INCHES,
        DUT_FRACTIONAL_INCHES,
        DUT_METERS,
        DUT_DECIMETERS,
        DUT_CENTIMETERS,
        DUT_MILLIMETERS,
        DUT_METERS_CENTIMETERS,
        DUT_SQUARE_METERS,
        DUT_CUBIC_METERS,
    }

    public enum TransactionStatus
    {
        Uninitialized,
        Started,
        Committed,
        RolledBack,
    }

    public enum ElementOnPhaseStatus
    {
        None,
        Existing,
        New,
        Future,
    }

    public enum TemporaryViewMode
    {
        TemporaryHideIsolate,
    }

    public enum ViewFamily
    {
        ThreeDimensional,
    }
}

namespace Autodesk.Revit.Attributes
{
    public enum TransactionMode
    {
        Manual,
    }

    [System.AttributeUsage(System.AttributeTargets.Class)]
    public class TransactionAttribute : System.Attribute
    {
        public TransactionAttribute(TransactionMode mode)
        {
            Mode = mode;
        }

        public TransactionMode Mode { get; }
    }
}
