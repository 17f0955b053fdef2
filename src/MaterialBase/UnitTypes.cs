/*
 * Thickness unit. ExcelExport.FillSheet uses In to swap which thickness value goes in which
 * column.
 */
namespace MaterialBase
{
    public enum UnitTypes
    {
        MM,
        In
    }
}
