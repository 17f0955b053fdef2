/*
 * Two carbon filter kinds, Impcat and Intensity; Impcat is the default value.
 */
namespace SeltaDex.Enumerations
{
    public enum CarbonFilterType
    {
        Impcat,
        Intensity
    }
}
