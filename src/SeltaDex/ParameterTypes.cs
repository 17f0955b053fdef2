/*
 * Where a parameter comes from; EnumHelper labels these Material, Instance and Type.
 */
namespace SeltaDex
{
    public enum ParameterTypes
    {
        None,
        Material,
        Element,
        ElementType
    }
}
