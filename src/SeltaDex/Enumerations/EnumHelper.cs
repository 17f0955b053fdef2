/*
 * Maps enum values to display strings. Unit and required-property names come from localized
 * project resources, while parameter types map to fixed words: Element is shown as Instance and
 * ElementType as Type. Each overload returns an empty string for any value it does not list, so
 * callers get empty text rather than an exception.
 */
using SeltaDex.Enumerations;

namespace SeltaDex.Enumerations
{
    public static class EnumHelper
    {
        public static string GetName(Units enumValue)
        {
            switch (enumValue)
            {
                case Units.count:
                    return SeltaDex.Properties.Resources.enumUnitsCount;

                case Units.area:
                    return SeltaDex.Properties.Resources.enumUnitsArea;

                case Units.volume:
                    return SeltaDex.Properties.Resources.enumUnitsVolume;

                case Units.skip:
                    return SeltaDex.Properties.Resources.enumUnitsSkip;

                // Reached only by a numeric value cast outside count through skip, since all four
                // named members are handled above.
                default:
                    return string.Empty;
            }
        }

        public static string GetName(RequeredProperties enumValue)
        {
            switch (enumValue)
            {
                case RequeredProperties.Area:
                    return SeltaDex.Properties.Resources.propertArea;

                case RequeredProperties.Thickness:
                    return SeltaDex.Properties.Resources.propertyThickness;

                default:
                    // Only a cast value other than Area or Thickness ends up here.
                    return string.Empty;
            }
        }

        public static string GetName(ParameterTypes enumValue)
        {
            switch (enumValue)
            {
                // None is listed explicitly but gives the same empty result as the default branch.
                case ParameterTypes.None:
                    return string.Empty;

                case ParameterTypes.Material:
                    return "Material";

                case ParameterTypes.Element:
                    return "Instance";

                case ParameterTypes.ElementType:
                    return "Type";

                default:
                    return string.Empty;
            }
        }
    }
}
