/*
 * Lists the tab identifiers; None comes first, so a default ActiveTabs value is None.
 */
namespace SeltaDex.Enumerations
{
    public enum ActiveTabs
    {
        None,
        LinkedModels,
        Phases,
        Categories,
        Materials,
        Results,
        CostData,
        LogIn,
        Settings,
        Save
    }
}
