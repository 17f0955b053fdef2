/*
 * Byte-backed unit kinds; count is zero and the default value.
 */
namespace SeltaDex.Enumerations
{
    public enum Units : byte
    {
        count,
        area,
        volume,
        skip,
    }
}
