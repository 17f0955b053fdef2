/*
 * Property kinds Area and Thickness, each given a resource-based name by EnumHelper.
 */
namespace SeltaDex {
    public enum RequeredProperties {
        Area,
        Thickness
    }
}
