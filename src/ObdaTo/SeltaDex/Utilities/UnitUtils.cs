/*
 * Picks the thickness unit reported to MaterialBase from the document's length display units: the
 * feet and inch formats map to inches, and every other unit maps to millimetres.
 */
namespace SeltaDex.Utilities
{
    using Autodesk.Revit.DB;

    internal static class UnitUtils
    {
        #region Methods
        public static MaterialBase.UnitTypes GetThicknessUnitType(Document document)
        {
            var formatOptions = document.GetUnits().GetFormatOptions(UnitType.UT_Length);
            switch (formatOptions.DisplayUnits)
            {
                case DisplayUnitType.DUT_DECIMAL_FEET:
                case DisplayUnitType.DUT_FEET_FRACTIONAL_INCHES:
                case DisplayUnitType.DUT_FRACTIONAL_INCHES:
                case DisplayUnitType.DUT_DECIMAL_INCHES:
                    return MaterialBase.UnitTypes.In;
                case DisplayUnitType.DUT_METERS:
                case DisplayUnitType.DUT_CENTIMETERS:
                case DisplayUnitType.DUT_MILLIMETERS:
                case DisplayUnitType.DUT_METERS_CENTIMETERS:
                case DisplayUnitType.DUT_DECIMETERS:
                    return MaterialBase.UnitTypes.MM;
                // Any length unit not listed above also falls back to millimetres, so the metric
                // cases give the same result as this default.
                default:
                    return MaterialBase.UnitTypes.MM;
            }
        }
        #endregion
    }
}
